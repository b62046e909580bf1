/*
 * Holds the forint–euro exchange rate, parsed as a decimal from the device reply value.
 */
namespace VelleLia.Entity
{
    public class FtEuroRate
    {
        public decimal ExchangeRate { get; set; }

        public FtEuroRate() { }

        internal FtEuroRate(Results.FFtEuroRate input)
        {
            this.ExchangeRate = ConverterHelp.TryDecimal(input.fiscatValue, "ExchangeRate");
        }
    }
}
