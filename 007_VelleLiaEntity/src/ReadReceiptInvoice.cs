/*
 * Adds an invoice identifier to sale receipt data.
 */
namespace VelleLia.Entity
{
    public class ReadReceiptInvoice : ReadReceiptSale
    {
        public string InvoiceId { get; set; }
        public ReadReceiptInvoice() { }
        internal ReadReceiptInvoice(Results.FReadReceiptInvoice input) : base(input)
        {
            this.InvoiceId = input.InvoiceId;
        }
        /// <summary>
        /// A plain sale record has no invoice id, so InvoiceId is set to an empty string rather
        /// than left null.
        /// </summary>
        internal ReadReceiptInvoice(Results.FReadReceiptSale input) : base(input)
        {
            this.InvoiceId = "";
        }
    }

}
