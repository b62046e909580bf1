/*
 * Adds a receipt number and a creation timestamp to ReadReceiptBaseType; the internal constructor
 * lets the base take the shared fields from FReadReceiptSale, then copies these two strings
 * unchanged.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class ReadReceiptSale : ReadReceiptBaseType
    {
        public string ReceiptNumber { get; set; }
        public string CreateTimeStamp { get; set; }

        public ReadReceiptSale() { }

        internal ReadReceiptSale(FReadReceiptSale input) : base(input)
        {
            ReceiptNumber = input.ReceiptNumber;
            CreateTimeStamp = input.CreateTimeStamp;
        }
    }
}
