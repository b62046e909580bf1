namespace VelleLia.Entity
{
    /// <summary>
    /// Other is 0 here, while RefundReasonEnum uses 3 for Other and leaves 0 unused, so the two
    /// lists do not share codes.
    /// </summary>
    public enum VoidReasonEnum //!< Sztornó oka
    {
        Other = 0, //!< Egyéb
        CustomerWithdrawal = 1, //!< Vevő elállása
        IncorrectData = 2, //!< Téves bevitel
        IncorrectCurrency = 3, //!< Eladási árfolyam hibás
        OutOfStockProduct = 4, //!< Selejt, vagy elveszett áru
        IncorrectReceiptType = 5, //!< Hibás nyomtatás
        UnsuccessfulPayment = 6, //!< Sikertelen fizetés
        IncorrectCustomerData = 7, //!< Téves vevői adatok
        TestPurchase = 8,//!< Beszerzési próbavásárlás
    }
}
