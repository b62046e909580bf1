/*
 * Describes one item to be sold, with a VAT category, a unit price and a Collector that defaults
 * to "00".
 */
namespace VelleLia.Entity
{
    public class SaleItem
    {
        public string BarCode { get; set; }
        public string ItemName { get; set; }
        public string FisCatComment { get; set; }
        public string MeasureCode { get; set; }
        public string Comment { get; set; }
        public VatEnum VatCategory { get; set; }
        public decimal UnitPrice { get; set; }
        public string Collector { get; set; } = "00";

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the copy shares every string with this item and
        /// only UnitPrice changes: 250 becomes -250, and -250 becomes 250.
        /// </summary>
        public SaleItem GetVoidVersion()
        {
            SaleItem temp = (SaleItem)this.MemberwiseClone();
            temp.UnitPrice = -(temp.UnitPrice);
            return temp;
        }
    }
}
