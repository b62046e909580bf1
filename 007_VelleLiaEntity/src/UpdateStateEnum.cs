namespace VelleLia.Entity
{
    /// <summary>
    /// NoUpdate is 0, so an unset state reads as no update in progress.
    /// </summary>
    public enum UpdateStateEnum //!< Frissítési állapotok
    {
        NoUpdate = 0,   //!< Nincs frissítés folyamatban
		Downloading = 1,//!< Letöltés folyamatban
		ReadyToInstall = 2,//!< Elkezdett telepítés prepare állapotban van
		ConfirmInstal = 3//!< Telepítésre vár
    }
}
