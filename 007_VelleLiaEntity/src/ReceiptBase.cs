/*
 * Turns the receipt-number text returned by several register commands into a Z count, a receipt
 * number and a suffix string. Every constructor parses only the text before the first comma and
 * splits it at '/'. Two-part text gives Zcount and ReceiptNumber directly, while four-part text
 * takes them from the last two parts and the suffix from the first. Empty input or a wrong part
 * count throws FisCatResponseException, and number parsing goes through ConverterHelp.TryInt.
 */
using VelleLia.Entity.Results;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    public class ReceiptBase
    {
        public int Zcount { get; set; }
        public int ReceiptNumber { get; set; }
        public string Suffix { get; set; }
        public ReceiptBase() { }

        /// <summary>
        /// Example: "12/345" gives Zcount 12, ReceiptNumber 345 and Suffix "SZ"; "12/345,x" splits
        /// into two comma parts, so Suffix becomes "NY".
        /// </summary>
        internal ReceiptBase(FOpenFiscalReceipt input)
        {
            if (string.IsNullOrEmpty(input?.receipt_no))
            {
                throw new FisCatResponseException("FisCat response value error: FOpenFiscalReceipt has no receiptno");
            }
            // Only t[0] is checked for the '/' format; whatever follows the first comma matters
            // here only through the count of comma parts.
            string[] t = input?.receipt_no.Split(',');
            string[] s = t[0].Split('/');
            if (s.Length != 2)
            {
                throw new FisCatResponseException("FisCat response value format error: FOpenFiscalReceipt has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[0], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[1], nameof(ReceiptNumber));
            if (t.Length > 1)
            {
                Suffix = "NY";
            }
            else
            {
                Suffix = "SZ";
            }
        }

        /// <summary>
        /// Parses the same two-part form as the FOpenFiscalReceipt constructor but picks the suffix
        /// the other way round: one comma part gives "NY" and two give "SZ".
        /// </summary>
        internal ReceiptBase(FCloseReceipt input)
        {
            if (string.IsNullOrEmpty(input?.receipt_no))
            {
                throw new FisCatResponseException("FisCat response value error: FCloseReceipt has no receiptno");
            }
            string[] t = input?.receipt_no.Split(',');
            string[] s = t[0].Split('/');
            if (s.Length != 2)
            {
                throw new FisCatResponseException("FisCat response value format error: FCloseReceipt has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[0], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[1], nameof(ReceiptNumber));
            // With three or more comma parts neither branch runs and Suffix stays null.
            if (t.Length == 1)
            {
                Suffix = "NY";
            }
            else if (t.Length == 2)
            {
                Suffix = "SZ";
            }
        }
        /// <summary>
        /// Parses the same two-part form but takes the suffix from the caller, ignoring any comma
        /// parts.
        /// </summary>
        internal ReceiptBase(FCloseReceipt input, string suffix)
        {
            if (string.IsNullOrEmpty(input?.receipt_no))
            {
                throw new FisCatResponseException("FisCat response value error: FCloseReceipt has no receiptno");
            }
            string[] s = input?.receipt_no.Split(',')[0].Split('/');
            if (s.Length != 2)
            {
                throw new FisCatResponseException("FisCat response value format error: FCloseReceipt has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[0], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[1], nameof(ReceiptNumber));
            Suffix = suffix;
        }
        /// <summary>
        /// Expects four '/' parts before the first comma: "A/B/12/345" gives Suffix "A", Zcount 12
        /// and ReceiptNumber 345, and the second part is never read.
        /// </summary>
        internal ReceiptBase(FPaidOutResult input)
        {
            if (string.IsNullOrEmpty(input?.receiptnum))
            {
                throw new FisCatResponseException("FisCat response value error: FPaidOutResult has no receiptnum");
            }
            string[] s = input?.receiptnum.Split(',')[0].Split('/');
            if (s.Length != 4)
            {
                throw new FisCatResponseException("FisCat response value format error: FPaidOutResult has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[2], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[3], nameof(ReceiptNumber));
            Suffix = s[0];
        }
        /// <summary>
        /// Parses its receiptnum exactly like the FPaidOutResult constructor: four '/' parts, with
        /// the suffix from the first and the numbers from the last two.
        /// </summary>
        internal ReceiptBase(FRaisAmountResult input)
        {
            if (string.IsNullOrEmpty(input?.receiptnum))
            {
                throw new FisCatResponseException("FisCat response value error: FRaisAmountResult has no receiptnum");
            }
            string[] s = input?.receiptnum.Split(',')[0].Split('/');
            if (s.Length != 4)
            {
                throw new FisCatResponseException("FisCat response value format error: FRaisAmountResult has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[2], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[3], nameof(ReceiptNumber));
            Suffix = s[0];
        }
        /// <summary>
        /// Accepts either form from raw text. Both arguments must be non-empty, even though the
        /// four-part form ignores the suffix argument.
        /// </summary>
        internal ReceiptBase(string receiptsting, string suffix)
        {
            if (string.IsNullOrEmpty(receiptsting))
            {
                throw new FisCatResponseException("FisCat response value error: fiscatreceipt_no is empty");
            }
            if (string.IsNullOrEmpty(suffix))
            {
                throw new FisCatResponseException("FisCat response value error: suffix is empty");
            }
            string[] t = receiptsting.Split(',');
            string[] s = t[0].Split('/');
            // Two parts: "7/21" gives Zcount 7 and ReceiptNumber 21, and Suffix comes from the
            // argument.
            if (s.Length == 2)
            {
                Zcount = ConverterHelp.TryInt(s[0], nameof(Zcount));
                ReceiptNumber = ConverterHelp.TryInt(s[1], nameof(ReceiptNumber));
                Suffix = suffix;
            }
            else if (s.Length == 4)
            {
                Zcount = ConverterHelp.TryInt(s[2], nameof(Zcount));
                ReceiptNumber = ConverterHelp.TryInt(s[3], nameof(ReceiptNumber));
                Suffix = s[0];
            }
            else
            {
                throw new FisCatResponseException("FisCat response value format error: receiptsting has wrong format");
            }
        }
        /// <summary>
        /// Accepts only the two-part form and always sets Suffix to "V".
        /// </summary>
        internal ReceiptBase(FCloseRefundReceipt input)
        {
            if (string.IsNullOrEmpty(input?.receipt_no))
            {
                throw new FisCatResponseException("FisCat response value error: FCloseRefundReceipt has no receiptno");
            }
            string[] s = input?.receipt_no.Split(',')[0].Split('/');
            if (s.Length != 2)
            {
                throw new FisCatResponseException("FisCat response value format error: FCloseRefundReceipt has wrong format");
            }
            Zcount = ConverterHelp.TryInt(s[0], nameof(Zcount));
            ReceiptNumber = ConverterHelp.TryInt(s[1], nameof(ReceiptNumber));
            Suffix = "V";
        }
    }
}
