namespace VelleLia.Entity
{
    /// <summary>
    /// The Description letter is the code for the original receipt, and it differs from the values
    /// 0 to 2.
    /// </summary>
    public enum OriginalReceiptTypeEnum //Eredetiblokk típusa
    {
        [System.ComponentModel.Description("F")]
        FiscalReceipt = 0, // 'F' -> Fiskális blokk
        [System.ComponentModel.Description("I")]
        InvoceReceipt = 1, // 'I' -> Számlanyomtatás
        [System.ComponentModel.Description("P")]
        PharmacieReceipt = 2 // 'P' -> Gyógyszerészeti blokk
    }
}
