namespace VelleLia.Entity
{
    /// <summary>
    /// X reports take values 0 to 12, Z reports 13 to 18, and CloseDay is 19.
    /// </summary>
    public enum GeneralRiportTypesEnum
    {
        X_Tax = 0, //x Áfa
		X_Collector = 1, //x Fizetési mód(ok)
        X_Daily = 2, //x Napi
        X_Depart = 3, //x Osztály EVK
        X_Plu = 4, //x Plu
        X_Clerk = 5, //x Pénztáros
        X_All = 6, //x Összes
        X_TaxTerm = 7, //x Áfa (várható)
        X_CollectorTerm = 8, //x Fizetési mód(ok) (várható)
        X_DepartTerm = 9, //x Osztály EVK (várható)
        X_PluTerm = 10, //x Plu (várható)
        X_ClerkTerm = 11, //x Pénztáros (várható)
        X_AllTerm = 12, //x Összes (lezárt idő)
        /// <summary>
        /// The Z kinds exist only as Term variants and have no plain counterpart.
        /// </summary>
        Z_TaxTerm = 13,  //Z Áfa
        Z_CollectorTerm = 14, //Z Fizetési mód(ok)
        Z_DepartTerm = 15, //Z Osztály EVK
        Z_PluTerm = 16, //Z Plu
        Z_ClerkTerm = 17, //Z Pénztáros
        Z_AllTerm = 18, //Z Összes (lezárt idő)
        CloseDay = 19, //Napzárás
    }
}
