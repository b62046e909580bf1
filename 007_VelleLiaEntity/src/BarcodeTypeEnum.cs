/*
 * Each barcode type carries a short code in its Description attribute, kept separate from its
 * integer value.
 */
namespace VelleLia.Entity
{
    public enum BarcodeTypeEnum
    {
        [System.ComponentModel.Description("1")]
        EAN13,
        [System.ComponentModel.Description("2")]
        EAN8,
        [System.ComponentModel.Description("3")]
        CODE39,
        [System.ComponentModel.Description("4")]
        Code128,
        /// <summary>
        /// QR is the only member whose code is a letter and not a digit.
        /// </summary>
        [System.ComponentModel.Description("q")]
        QR
    }
}
