namespace VelleLia.Entity
{
    /// <summary>
    /// Lezárási bázis adatai
    /// </summary>
    public class CloseReceiptBase
    {
        /// <summary>
        /// Z szám
        /// </summary>
        public int Zcount { get; set; }
        /// <summary>
        /// Nyugta szám
        /// </summary>
        public int ReceiptNum { get; set; }
    }
}
