namespace VelleLia.Entity
{
    /// <summary>
    /// PaymentTypeChange is 8 here, while CashOutReasonEnum uses 11 for the same name, so compare
    /// by enum type, not by name.
    /// </summary>
    public enum CashInReasonEnum //!< Műveletváltozás típusok
    {
        ExchangeMoney = 0, //!< Pénzváltás
		CashierCashIn = 1, //!< Pénztáros Betét
		FeeCollection = 2, //!< Betétbefizetés
		LotteryTicket = 3, //!< Szerencsejáték
		DownPayment = 4, //!< Előleg
		CashShortage = 5, //!< Hiánypótlás
		Tip = 6, //!< Borravaló
		OtherCashIn = 7, //!< Egyéb bevétel
        PaymentTypeChange = 8 //!< Fizetőeszköz topup
    }
}
