/*
 * Operating modes numbered 0 to 3; RetailMode is the default value.
 */
namespace VelleLia.Entity
{
    public enum WorkingModeEnum
    {
        RetailMode = 0,
        RestaurantMode = 1,
        PharmacyMode = 2,
        SelfServiceMode = 3
    }
}
