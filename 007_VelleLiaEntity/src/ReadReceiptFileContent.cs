/*
 * Groups read-back receipt documents by kind. Invoice and Fiscal both use the ReadReceiptInvoice
 * type.
 */
using System;

namespace VelleLia.Entity
{
    public class ReadReceiptFileContent
    {
        public ReadReceiptInvoice Invoice { get; set; }
        public ReadReceiptVoid Void { get; set; }
        public ReadReceiptRefund Refund { get; set; }
        public ReadReceiptInvoice Fiscal { get; set; }
    }
}
