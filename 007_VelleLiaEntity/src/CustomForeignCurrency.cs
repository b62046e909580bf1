/*
 * Holds the device's list of user-programmable foreign currencies. Each raw entry is converted
 * into a Currency with a name and a decimal exchange rate.
 */
using System.Collections.Generic;

namespace VelleLia.Entity
{
    /// <summary>
    /// Felhasználó által beprogramozható devizák listája
    /// </summary>
    public class CustomForeignCurrency
    {
        /// <summary>
        /// Darab
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Név és árfolyam
        /// </summary>
        public List<Currency> Currencies { get; set; }

        public CustomForeignCurrency() { }

        internal CustomForeignCurrency(Results.FCustomForeignCurrency input)
        {
            // Count comes from the reply's own count field and is not compared with the number of
            // entries converted below, so the two can differ.
            this.Count = ConverterHelp.TryInt(input.count, "CustomForeignCurrencyCount");
            this.Currencies = new List<Currency>();
            foreach (var item in input.foreign_currency)
            {
                this.Currencies.Add(new Currency(item));
            }
        }
    }
}
