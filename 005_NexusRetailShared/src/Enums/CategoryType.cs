/*
 * Category selection styles, numbered 0 to 2 in declared order.
 */
namespace Nexus.Retail.Shared.Enums;

public enum CategoryType
{
    BinarySelection,
    QuantitySelection,
    SliderSelection
}
