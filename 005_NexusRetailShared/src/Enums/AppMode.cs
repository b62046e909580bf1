/*
 * Application modes with explicit numbers 0 to 7; App is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum AppMode
{
    App = 0,
    Register = 1,
    Rider = 2,
    Admin = 3,
    Orders = 4,
    Kiosk = 5,
    Waiter = 6,
    Presentation = 7
}
