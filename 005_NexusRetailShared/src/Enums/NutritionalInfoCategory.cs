/*
 * Nutrition grouping; None comes last, so the default zero is Energy.
 */
namespace Nexus.Retail.Shared.Enums;

public enum NutritionalInfoCategory
{
    Energy,
    SubGroup,
    ShouldBeLowered,
    None
}
