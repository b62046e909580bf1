/*
 * Holds one set of cash-flow figures and builds them from an FRXData whose fields arrive as text.
 * Each field goes through ConverterHelp into an enum, a bool or decimals, and the conversion name
 * passed along goes with any error it raises. The one combined text field is cut into two decimals
 * before parsing.
 */
using VelleLia.Entity.Results;
using VelleLia.Exceptions;
using System;

namespace VelleLia.Entity
{
    public class RXData
    {
        public CashFlowTypesEnum XType { get; set; }
        public bool EuroMode { get; set; }
        public decimal Euro { get; set; }
        public decimal EuroHufValue { get; set; }
        public decimal LocalCash { get; set; }
        public decimal Credit { get; set; }
        public decimal[] Others { get; set; }
        public decimal[] CustomPayments { get; set; }
        public decimal[] CustomForeignPayments { get; set; }

        public RXData() { }
        internal RXData(FRXData input)
        {
            XType = ConverterHelp.TryEnum<CashFlowTypesEnum>(input.XType);
            EuroMode = ConverterHelp.TryBool(input.EuroMode, nameof(EuroMode));
            LocalCash = ConverterHelp.TryDecimal(input.LocalCash, nameof(LocalCash));

            // ForeignCash is split at '(': the text before the first '(' is parsed as
            // EuroHufValue, and the text after it, with its last four characters cut off, is
            // parsed as Euro. Input with no '(' fails on s[1] with IndexOutOfRangeException, and a
            // second part shorter than four characters makes Substring throw.
            string[] s = input.ForeignCash.Split('(');
            Euro = ConverterHelp.TryDecimal(s[1].Substring(0, s[1].Length - 4), nameof(Euro));
            EuroHufValue = ConverterHelp.TryDecimal(s[0], nameof(EuroHufValue));

            Credit = ConverterHelp.TryDecimal(input.Credit, nameof(Credit));
            Others = ConverterHelp.TryDecimal(input.Others, nameof(Others));
            CustomPayments = ConverterHelp.TryDecimal(input.CustomPayments, "CustomerPayments");
            CustomForeignPayments = ConverterHelp.TryDecimal(input.CustomForeignPayments, "CustomerPayments");
        }
    }
}
