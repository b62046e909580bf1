/*
 * Selling modes numbered 0 to 2; SoldFromStock is the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum SellingType
{
    SoldFromStock,
    MadeToOrder,
    ProducedWhereRecipeExists
}
