/*
 * Categories A to E are 1 to 5; Empty is 0 and the default.
 */
namespace VelleLia.Entity
{
    public enum VatEnum
    {
        Empty = 0,
        A = 1,
        B = 2,
        C = 3,
        D = 4, 
        E = 5
    }
}
