namespace VelleLia.Entity
{
    /// <summary>
    /// Numeric values 0 to 7 differ from the Description codes, which are letters of one or two
    /// characters.
    /// </summary>
    public enum DiscountModeEnum
    {
        [System.ComponentModel.Description("M")]
        PercentDiscount = 0,//, 'M' -> Engedmény
        [System.ComponentModel.Description("P")]
        PercentSurcharge = 1,// 'P' -> Felár
        [System.ComponentModel.Description("D")]
        FixAmountDiscount = 2,// 'D' -> Fix engedmény
        [System.ComponentModel.Description("I")]
        FixAmountSurcharge = 3,// 'I' -> Fix felár
        /// <summary>
        /// The T modes repeat the first four with a T prefix, so value minus 4 gives the plain
        /// mode: TD 6 pairs with D 2.
        /// </summary>
        [System.ComponentModel.Description("TM")]
        TaxPercentDiscount = 4,// 'TM' -> Tax függő engedmény
        [System.ComponentModel.Description("TP")]
        TaxPercentSurcharge = 5,// 'TP' -> Tax függő felár
        [System.ComponentModel.Description("TD")]
        TaxFixAmountDiscount = 6,// 'TD' -> Tax függő fix engedmény
        [System.ComponentModel.Description("TI")]
        TaxFixAmountSurcharge = 7,// 'TI' -> Tax függő fix felár
    }
}
