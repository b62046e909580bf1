namespace VelleLia.Entity
{
    /// <summary>
    /// Nyugta zárás eredménye
    /// </summary>
    public class CloseNonFiscal
    {
        /// <summary>
        /// Lezárt nem fiskális nyugta száma
        /// </summary>
        public string CloseNonFiscalReceiptNumber { get; set; }

        public CloseNonFiscal() { }

        internal CloseNonFiscal(Results.FCloseNonFiscal input)
        {
            // The number is kept as the raw string from the reply, without parsing.
            this.CloseNonFiscalReceiptNumber = input.c_issued_receipts;
        }
    }
}
