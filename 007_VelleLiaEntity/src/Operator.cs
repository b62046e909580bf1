/*
 * Builds clerk data from the device reply. The ID goes through ConverterHelp.TryInt and the name
 * is copied as is.
 */
using System;

namespace VelleLia.Entity
{
    public class Operator
    {
        public int ClerkID { get; set; }
        public string ClerkName { get; set; }

        /// <summary>
        /// Devices password
        /// </summary>
        public int PassWord { get; set; }

        public Operator() { }

        internal Operator(Results.FOperator input)
        {
            this.ClerkID = ConverterHelp.TryInt(input.ClerkID, "ClerkID");
            this.ClerkName = input.ClerkName;
            // Int32.Parse throws FormatException or OverflowException on non-numeric or
            // out-of-range text.
            this.PassWord = Int32.Parse(input.PassWord);
        }
    }
}
