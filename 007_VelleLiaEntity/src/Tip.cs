/*
 * Builds a tip string from the tax letter followed by Amount with commas changed to dots: 'A' and
 * "1,50" give "A1.50"; a null Amount throws NullReferenceException.
 */
namespace VelleLia.Entity
{
    public class Tip
    {
        public char TaxLetter { get; set; }
        public string Amount { get; set; }

        public string GetTipString()
        {
            return string.Format("{0}{1}", this.TaxLetter, this.Amount.Replace(',', '.'));
        }
    }
}
