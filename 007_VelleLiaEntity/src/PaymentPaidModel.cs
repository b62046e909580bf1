/*
 * Payment categories with values 0 to 12; Foreign comes last, after the eight numbered Other
 * slots.
 */
namespace VelleLia.Entity
{
    public enum PaymentPaidModel
    {
        Cash = 0,
        Credit = 1,
        Cheques = 2,
        Debit = 3,
        Other1 = 4,
        Other2 = 5,
        Other3 = 6,
        Other4 = 7,
        Other5 = 8,
        Other6 = 9,
        Other7 = 10,
        Other8 = 11,
        Foreign = 12
    }
}
