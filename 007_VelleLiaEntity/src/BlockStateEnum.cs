namespace VelleLia.Entity
{
    /// <summary>
    /// Values 0 to 3 are single levels, not bits, so blocks cannot be combined.
    /// </summary>
    public enum BlockStateEnum
    {
        None = 0, //Nincs blokkolás
		AEEBlock = 1, //AEE parancsok blokkolva
		DeviceBlock = 2, //Eszköz parancsok, printer iniciálás stb. is blokkolva változatlanul
		ServerBlock = 3, //Server kommunikáció blokkolva
    }
}
