/*
 * Extends ReadReceiptBaseType with four strings for a voided receipt; the internal constructor
 * lets the base read the shared fields from FReadReceiptVoid, then copies VoidReceiptNumber,
 * OriginalVoidReceiptNumber, RSN and PCR as they are, with no check or conversion.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class ReadReceiptVoid : ReadReceiptBaseType
    {
        public string VoidReceiptNumber { get; set; }
        public string OriginalVoidReceiptNumber { get; set; }
        public string RSN { get; set; }
        public string PCR { get; set; }
        public ReadReceiptVoid() { }
        internal ReadReceiptVoid(FReadReceiptVoid input) : base(input)
        {
            VoidReceiptNumber = input.VoidReceiptNumber;
            OriginalVoidReceiptNumber = input.OriginalVoidReceiptNumber;
            RSN = input.RSN;
            PCR = input.PCR;
        }
    }
}
