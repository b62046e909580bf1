/*
 * How an order is served; TakeAway is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum DiningOptions
{
    TakeAway,
    DineIn,
    Delivery,
    PickUp
}
