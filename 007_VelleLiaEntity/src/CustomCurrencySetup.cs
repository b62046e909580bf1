/*
 * Formats a custom currency as its name, a tab, and the exchange rate with a dot separator.
 * ToString also rewrites CurrencyName, turning null into empty and cutting "ABCD" to "ABC".
 */
using VelleLia;
using VelleLia.Entity;

namespace VelleLia.Entity
{
	public class CustomCurrencySetup
	{
		public string CurrencyName { get; set; }
		public decimal ExchangeRate { get; set; }
		public override string ToString()
		{
			if (string.IsNullOrEmpty(CurrencyName))
			{
				CurrencyName = "";
			}
			if (CurrencyName.Length>3)
			{
				CurrencyName = CurrencyName.Substring(0,3);
			}

			return CurrencyName + "\t" + ExchangeRate.GetDecimalStringWithDot();
		}
	}
}
