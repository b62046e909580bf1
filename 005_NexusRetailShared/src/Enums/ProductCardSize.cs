/*
 * Card sizes numbered 0 to 4, with Small first and Kiosk last.
 */
namespace Nexus.Retail.Shared.Enums;

public enum ProductCardSize
{
    Small,
    Medium,
    Large,
    ExtraLarge,
    Kiosk
}
