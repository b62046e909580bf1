/*
 * Ingredient roles numbered 0 to 2; Primary is the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum IngredientType
{
    Primary,
    Secondary,
    Optional
}
