namespace VelleLia.Entity
{
    /// <summary>
    /// Each value selects one diagnostic block, from 0 to 5.
    /// </summary>
    public enum DiagnInfoEnum
    {
        Clerk = 0, //Pénztáros összesítők
		Depart = 1, //Osztály (EVK) összesítők
		System = 2, //Rendszer paraméterek
		Machine = 3, //Eszköz beállítások
		Service = 4, //Szerviz paraméterek
		Printer = 5 //Nyomtatóparaméterek
    }
}
