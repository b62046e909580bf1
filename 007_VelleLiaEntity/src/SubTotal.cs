/*
 * Holds a subtotal: the total amount and five tax amounts, VatA to VatE.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class SubTotal
    {
        public decimal TotalAmount { get; set; }
        public decimal VatA { get; set; }
        public decimal VatB { get; set; }
        public decimal VatC { get; set; }
        public decimal VatD { get; set; }
        public decimal VatE { get; set; }

        public SubTotal() { }

        /// <summary>
        /// Each tax_amount_a to tax_amount_e text goes into the matching VatA to VatE through
        /// ConverterHelp.TryDecimal with the property's name, and the values are not checked
        /// against TotalAmount.
        /// </summary>
        internal SubTotal(FSubTotal input)
        {
            TotalAmount = ConverterHelp.TryDecimal(input.total_amount, nameof(TotalAmount));
            VatA = ConverterHelp.TryDecimal(input.tax_amount_a, nameof(VatA));
            VatB = ConverterHelp.TryDecimal(input.tax_amount_b, nameof(VatB));
            VatC = ConverterHelp.TryDecimal(input.tax_amount_c, nameof(VatC));
            VatD = ConverterHelp.TryDecimal(input.tax_amount_d, nameof(VatD));
            VatE = ConverterHelp.TryDecimal(input.tax_amount_e, nameof(VatE));
        }
    }
}
