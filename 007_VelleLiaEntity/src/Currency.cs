namespace VelleLia.Entity
{
    /// <summary>
    /// Devizás nyugta adatok
    /// </summary>
    public class Currency
    {
        /// <summary>
        /// Currency name
        /// </summary>
        public string CurrencyName{ get; set; }
        /// <summary>
        /// Exchange rate
        /// </summary>
        public decimal ExchangeRate{ get; set; }

        public Currency() { }

        internal Currency(Results.FCurrency input)
        {
            this.CurrencyName = input.name;
            // The name is taken as is; only the exchange rate is parsed and may throw.
            this.ExchangeRate = ConverterHelp.TryDecimal(input.exchangerate, "CurrencyExchangeRate");
        }
    }
}
