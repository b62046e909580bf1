/*
 * Extends the shared receipt data with refund fields. These are copied as strings from the raw
 * refund record after the base constructor has converted the common fields, and none of them are
 * parsed or checked.
 */
namespace VelleLia.Entity
{
    /// <summary>
    /// Visszatérítési bizonylat adatai
    /// </summary>
    public class ReadReceiptRefund : ReadReceiptBaseType
    {
        public string RefundReceiptNumber { get; set; }
        public string OriginalRefundReceiptNumber { get; set; }
        public string RSN { get; set; }
        public string PCR { get; set; }

        public ReadReceiptRefund() { }

        internal ReadReceiptRefund(Results.FReadReceiptRefund input) : base(input)
        {
            this.RefundReceiptNumber = input.RefundReceiptNumber;
            this.OriginalRefundReceiptNumber = input.OriginalRefundReceiptNumber;
            this.RSN = input.RSN;
            this.PCR = input.PCR;
        }
    }
    
}
