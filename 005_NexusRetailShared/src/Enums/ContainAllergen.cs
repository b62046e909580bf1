/*
 * Allergen presence numbered 0 to 2, so an unset value reads No.
 */
namespace Nexus.Retail.Shared.Enums;

public enum ContainAllergen
{
    No,
    Maybe,
    Yes
}
