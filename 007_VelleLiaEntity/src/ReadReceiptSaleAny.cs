/*
 * Lets a ReadReceiptInvoice be built from either an FReadReceiptInvoice or an FReadReceiptSale by
 * passing the input straight to the matching base constructor.
 */
using LoggerrStandard;
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class ReadReceiptSaleAny : ReadReceiptInvoice
    {
        public ReadReceiptSaleAny() { }
        internal ReadReceiptSaleAny(FReadReceiptInvoice input) : base(input) { }
        internal ReadReceiptSaleAny(FReadReceiptSale input) : base(input) { }
    }
}
