namespace VelleLia.Entity
{
    /// <summary>
    /// Starts at 1, so the default value 0 matches no member.
    /// </summary>
    public enum CashFlowTypesEnum
    {
        OpenDay = 1, //!< Nyitónap
		Payment = 2, //!< Fizetés blokkon
		RaiseAmount = 3, //!< Tőkeemelés
		PaidOut = 4, //!< Be, vagy kifizetés
		Drawer = 5, //!< Drawer nyitás
    }
}
