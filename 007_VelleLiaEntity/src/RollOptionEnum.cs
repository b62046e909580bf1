namespace VelleLia.Entity
{
    /// <summary>
    /// BothPaper 3 equals ReceiptPaper 1 combined with JournalPaper 2 as bits.
    /// </summary>
    public enum RollOptionEnum //!< Papírfeltekeréshez kérdezés
    {
        NoEffect = 0, //!< Nincs hatásom a beállításra
		ReceiptPaper = 1, //!< Blokk papírt tekerjem fel
		JournalPaper = 2, //!< Naplópapírt tekerjem fel
		BothPaper = 3, //!< Blokk és naplózó
    }
}
