/*
 * Register discount scope: None, AllEmployees or OnlyAdmins; None is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum RegisterDiscounts
{
    None,
    AllEmployees,
    OnlyAdmins
}
