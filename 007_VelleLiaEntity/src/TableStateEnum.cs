namespace VelleLia.Entity
{
    /// <summary>
    /// Idle is 0, so an unset state means no table is selected.
    /// </summary>
    public enum TableStateEnum {
        Idle = 0, //!<Nincs kiválasztott asztal
        SelectedTable = 1, //!<Összválasztottuk az asztalt
		Ordering = 2 , //!< Rendelésfelvétel folyamatban
		Payment = 3 //!< Fizetés mód
    }

}
