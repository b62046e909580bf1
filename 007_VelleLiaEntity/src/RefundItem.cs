namespace VelleLia.Entity
{
    /// <summary>
    /// Visszatérítési sor elem
    /// </summary>
    public class RefundItem
    {
        /// <summary>
        /// Sor sorszáma
        /// </summary>
        public int Rownum { get; set; }

        /// <summary>
        /// Tétel mennyisége
        /// </summary>
        public decimal Qty { get; set; }

        /// <summary>
        /// Visszatérítést megjelenítő sztring
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Formats as row number, colon, quantity, with the decimal separator forced to a dot,
            // e.g. row 3 and quantity 1.5 give "3:1.5".
            return $"{Rownum}:{Extensions.GetDecimalStringWithDot(Qty)}";
        }
    }
}
