/*
 * Copies the payment reply fields as raw strings without numeric parsing, so Subtotal, Change and
 * Residual keep the device's text form.
 */
namespace VelleLia.Entity
{
    /// <summary>
    /// Fizetés adata
    /// </summary>
    public class Payment
    {
        public string PaidCode { get; set; }
        public string Residual { get; set; }
        public string Subtotal { get; set; } 
        public string Change { get; set; }
        public string Unsupport { get; set; }
        public PayList PaymentList { get; set; }

        public Payment() { }
        internal Payment(Results.FPayment input)
        {
            this.PaidCode = input.paidcode;
            this.Residual = input.residual;
            this.Subtotal = input.subtotalamount;
            this.Change = input.changeamount;
            this.Unsupport = input.unsupport;
            // The nested pay list is built by PayList, which walks input.paylist.item1 to fill its
            // Items.
            this.PaymentList = new PayList(input.paylist);
        }
    }
}
