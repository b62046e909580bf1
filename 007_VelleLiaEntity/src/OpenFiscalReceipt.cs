/*
 * Parses the receipt number returned when a fiscal receipt is opened. Its form is "Z/receipt",
 * optionally followed by a comma and more text. The internal constructor infers the suffix from
 * the comma part, while the public constructor takes the suffix from the caller.
 */
using System;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Nyugta nyitása
    /// </summary>
    public class OpenFiscalReceipt
    {
        public int Zcount { get; set; }
        public int ReceiptNumber { get; set; }
        public string Suffix { get; set; }

        public OpenFiscalReceipt() { }

        internal OpenFiscalReceipt(Results.FOpenFiscalReceipt input)
        {
            // A null input or an empty receipt_no throws before any splitting, so the splits below
            // always work on a non-empty string.
            if (string.IsNullOrEmpty(input?.receipt_no)) throw new FisCatResponseException("FisCat response value error: FOpenFiscalReceipt has no receiptno");

            var mutliSplit = input?.receipt_no.Split(',');
            // Only the text before the first comma is parsed. It must split into exactly two
            // slash-separated fields. For example, "15/203" gives Zcount 15 and ReceiptNumber 203.
            var divide = mutliSplit[0].Split('/');

            if (divide.Length != 2) throw new FisCatResponseException("FisCat response value format error: FOpenFiscalReceipt has wrong format");
            Zcount = ConverterHelp.TryInt(divide[0], "Zcount");
            ReceiptNumber = ConverterHelp.TryInt(divide[1], "ReceiptNumber");
            // One comma part gives "NY" and two give "SZ", so "15/203,X" becomes SZ. Three or more
            // parts leave Suffix null.
            if (mutliSplit.Length == 1)
            {
                Suffix = "NY";
            }
            else if (mutliSplit.Length == 2)
            {
                Suffix = "SZ";
            }
        }

        /// <summary>
        /// Nyugta nyitás eredménye megadott típussal
        /// </summary>
        /// <param name="input"></param>
        /// <param name="suffix">Típus (NY/SZ)</param>
        public OpenFiscalReceipt(Results.FOpenFiscalReceipt input, string suffix)
        {
            if (string.IsNullOrEmpty(input?.receipt_no)) throw new FisCatResponseException("FisCat response value error: FOpenFiscalReceipt has no receiptno");

            // Uses the same format checks as the internal constructor, but ignores everything
            // after the first comma.
            var divide = input?.receipt_no.Split(',')[0].Split('/');
            
            if (divide.Length != 2) throw new FisCatResponseException("FisCat response value format error: FOpenFiscalReceipt has wrong format");
            
            Zcount = ConverterHelp.TryInt(divide[0], "Zcount");
            ReceiptNumber = ConverterHelp.TryInt(divide[1], "ReceiptNumber");
            Suffix = suffix;
        }
    }
}
