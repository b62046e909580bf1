/*
 * Contract for creating, reading, updating and deleting orders and for assigning tables to them.
 * Changes are announced through OrderChanged. Reads and updates take an optional Client, while
 * create and table assignment require one.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Events;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IOrderService
{
    event EventHandler<OrderChangedEventArgs>? OrderChanged;
    ValueTask<Order> GetOrderByIdAsync(decimal orderId, Client? client = null);
    ValueTask<List<Order>> GetOrdersByIdsAsync(List<decimal> orderIds, Client? client = null, CancellationToken cancellationToken = default);
    ValueTask<(decimal orderId, string orderNumber)> CreateOrderAsync(Order order, Client client);
    ValueTask<bool> UpdateOrderAsync(decimal id, Order order, Client? client = null);
    ValueTask<bool> DeleteOrderAsync(decimal id);
    /// <summary>
    /// DeleteOrderAsync returns only a bool, while this variant returns a DeleteOrderResult that
    /// tells NotFound and ReceiptVoided apart from Failed.
    /// </summary>
    ValueTask<DeleteOrderResult> DeleteOrderWithResultAsync(decimal id);
    ValueTask<bool> AssignTableToOrderAsync(OrderTableAssignment assignment, Client client);
}
