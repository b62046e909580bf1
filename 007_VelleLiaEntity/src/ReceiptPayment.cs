/*
 * Wraps a list of payment strings. The constructor assigns the input's list reference, so both
 * objects share one list.
 */
using VelleLia.Entity.Results;
using System.Collections.Generic;

namespace VelleLia.Entity
{
    public class ReceiptPayment
    {
        public List<string> Payment { get; set; }
        public ReceiptPayment() { }
        internal ReceiptPayment(FReceiptPayment input)
        {
            Payment = input.Payment;
        }
    }
}
