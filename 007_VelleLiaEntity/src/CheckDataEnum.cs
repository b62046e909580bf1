namespace VelleLia.Entity
{
    /// <summary>
    /// Values 0 to 4 name separate settings, not bits, so they are not combined.
    /// </summary>
    public enum CheckDataEnum
    {
        ForceTender = 0, //Kényszerített fizetés (fizetéshatókör)
		AutoShowEuroAmount = 1, //Euró összeg automatikus megmutatása
		PrintXZReport = 2, //X,Z jelentés nyomtatása
		AutoPrintDepartReport = 3, //Részleg jelentés nyomtatása
		AutoPrintPluReport = 4 //PLU jelentés nyomtatása
    }
}
