namespace VelleLia.Entity
{
    /// <summary>
    /// Explicit values 0 to 3; keep them fixed wherever states are stored or sent as numbers.
    /// </summary>
    public enum AEEStateEnum
    {
        Idle = 0, //!< Nincs nyitva eladás
		Sale = 1, //!< Nyitott eladás
		Payment = 2, //!< Fizetés hatókörében vagyunk
		PaymentEnded = 3, //!< Fizetés hatáskör befejezve, és túlóra vagy visszajáró megjelenítése
    }
}
