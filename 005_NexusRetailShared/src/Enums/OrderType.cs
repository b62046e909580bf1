/*
 * Order channel; Delivery is zero, so an unset value reads Delivery.
 */
namespace Nexus.Retail.Shared.Enums;

public enum OrderType
{
    Delivery,
    Pickup,
    InRestaurant
}
