/*
 * Text styles numbered 0 to 3; Normal is 0, so it is the default.
 */
namespace VelleLia.Entity
{
    public enum TextFormatEnum
    {
        Normal = 0,
        Bold = 1,
        Double = 2,
        UnderLine = 3
    }
}
