/*
 * Each value is a distinct power of two from 1 to 1024, so values can be combined bitwise.
 */
namespace VelleLia.Entity
{
    public enum ReportReceiptTypeEnum //!< Areceipt típusok
	{
        Sale = 1,
        CloseDay = 2,
        OpenDay = 4,
        XReport = 8,
        ZReport = 16,
        PoRa = 32,
        Return = 64,
        Storno = 128,
        Pharmacie = 256,
        PharmacieStorno = 512,
        Restaurant= 1024
	}
}
