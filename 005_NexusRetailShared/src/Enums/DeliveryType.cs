/*
 * Delivery partners; unlike ExternalOrderProvider it has no Unknown, so Wolt is zero.
 */
namespace Nexus.Retail.Shared.Enums;

public enum DeliveryType
{
    Wolt,
    Glovo
}
