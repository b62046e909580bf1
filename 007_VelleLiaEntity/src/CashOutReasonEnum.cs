namespace VelleLia.Entity
{
    /// <summary>
    /// Skim is 0, so an unset field reads as Skim.
    /// </summary>
    public enum CashOutReasonEnum //!< Műveletváltozás típus
    {
        Skim = 0,
		CashierCashOut = 1, //!< Pénztáros Kivét
		VoucherOut = 2, //!< Utalvány kifizetés
		GiftCardOut = 3, //!< GiftCard kifizetése
		SalaryPayments = 4, //!< Bérkifizetések
		SalaryAdvance = 5, //!< Munkabér előleg
		PostalFee = 6, //!< Postaköltség
		OtherOverhead = 7, //!< Egyéb rezsi
		GoodsPurchase = 8, //!< Árubeszerzés
		WithdrawalOfClosingAmount = 9, //!< Zárópénz kivét
		OtherCashOut = 10, //!< Egyéb kiadás
        /// <summary>
        /// Same name as CashInReasonEnum.PaymentTypeChange, which is 8.
        /// </summary>
        PaymentTypeChange = 11 //!< Fizetőeszköz tickoff
    }
}
