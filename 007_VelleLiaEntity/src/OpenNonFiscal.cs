namespace VelleLia.Entity
{
    /// <summary>
    /// Nem fiskális nyugta nyitás eredménye
    /// </summary>
    public class OpenNonFiscal
    {
        /// <summary>
        /// Nyitott nem fiskális nyugta száma
        /// </summary>
        public string OpenNonFiscalReceiptNumber { get; set; }

        public OpenNonFiscal() { }

        internal OpenNonFiscal(Results.FOpenNonFiscal input)
        {
            // Stored as the raw string from the reply.
            this.OpenNonFiscalReceiptNumber = input.o_issued_receipts;
        }
    }

}
