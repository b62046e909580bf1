/*
 * Two-state visibility flag; Hide is 0, so the default value hides.
 */
namespace VelleLia.Entity
{
    public enum DisplayEnum
    {
        Hide = 0,
        Show = 1
    }
}
