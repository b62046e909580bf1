namespace VelleLia.Entity
{
    /// <summary>
    /// Starts at 1, so the default value 0 matches no reason.
    /// </summary>
    public enum RefundReasonEnum //Reklamáció oka
    {
        FaultyProduct = 1, //Hibás termék
        CustomerWithdrawal = 2, //Vevő elállása
        Other = 3 //Egyéb
    }
}
