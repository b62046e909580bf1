/*
 * Splits the slash-separated receipt number from the change-payment reply into suffix, AP number,
 * Z count and receipt number.
 */
using System;

namespace VelleLia.Entity
{
    /// <summary>
    /// Pénzváltás eredmény
    /// </summary>
    public class ChangePayment: CloseReceiptBase
    {
        public string Suffix { get; set; }
        public string ApNum { get; set; }

        public ChangePayment() { }

        internal ChangePayment(Results.FChangePayment input)
        {
            var data = input.ReceiptNum.Split('/');
            
            // Only a value with exactly four parts is parsed. For example, "A/B/12/34" gives
            // Zcount 12 and ReceiptNum 34. Any other part count leaves every property at its
            // default without an error.
            if (data.Length == 4)
            {
                this.Suffix = data[0];
                this.ApNum = data[1];
                this.Zcount = ConverterHelp.TryInt(data[2], "Zcount");
                this.ReceiptNum = ConverterHelp.TryInt(data[3], "ReceiptNum");
                
            }
        }
    }
}
