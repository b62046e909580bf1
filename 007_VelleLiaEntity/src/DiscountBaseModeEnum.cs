namespace VelleLia.Entity
{
    /// <summary>
    /// Chooses whether a discount is back-calculated as a percent or a fixed amount.
    /// </summary>
    public enum DiscountBaseModeEnum //!< Kedvezmény számítási módja
    {
        Percent = 0, //!< Százalékos visszakalkuláció
		FixAmount = 1 //!< Fixösszeges visszakalkuláció
    }
}
