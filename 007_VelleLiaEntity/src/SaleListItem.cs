/*
 * Holds one line of a sale list. The internal constructor copies the text fields and parses
 * UnitPrice, Quantity and TotalValue through ConverterHelp.TryDecimal, using each property's name
 * for errors.
 */
using VelleLia.Entity.Results;
using System.Collections.Generic;
using System.Linq;

namespace VelleLia.Entity
{
    public class SaleListItem
    {
        public string Name { get; set; }
        public string BarCode { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; }
        public string Measure { get; set; }
        public string Suffix { get; set; }
        public decimal TotalValue { get; set; }
        public string VatCode { get; set; }
        public List<string> RM { get; set; }

        public SaleListItem() { }

        /// <summary>
        /// The three decimal fields are parsed independently, so TotalValue is not checked against
        /// UnitPrice times Quantity.
        /// </summary>
        internal SaleListItem(FSaleListItem input)
        {
            Name = input.Name;
            BarCode = input.BarCode;
            UnitPrice = ConverterHelp.TryDecimal(input.UnitPrice, nameof(UnitPrice));
            Quantity = ConverterHelp.TryDecimal(input.Quantity, nameof(Quantity));
            // The input's Unit field is stored under the name Measure.
            Measure = input.Unit;
            Suffix = input.Suffix;
            TotalValue = ConverterHelp.TryDecimal(input.TotalValue, nameof(TotalValue));
            VatCode = input.VatCode;
            // An absent RM list from the register becomes an empty list.
            RM = input.RM?.ToList<string>() ?? new List<string>();
        }
    }
}
