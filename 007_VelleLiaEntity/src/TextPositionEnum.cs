/*
 * Text alignment values 0 to 2, with Left as the default value.
 */
namespace VelleLia.Entity
{
    public enum TextPositionEnum
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
