/*
 * Whether an order was created; the default zero is OrderNotCreated.
 */
namespace Nexus.Retail.Shared.Enums;

public enum CreateOrderStatus
{
    OrderNotCreated,
    OrderCreated
}
