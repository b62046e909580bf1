/*
 * Declares a MagicOnion gRPC contract for orders: single reads, id lists by user, by POS or for
 * the dashboard, create, update, delete, monthly revenue and table assignment. A server-streaming
 * call returns orders for a list of ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MagicOnion;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IOrderService : IService<IOrderService>
{
    UnaryResult<Order?> GetOrderByIdAsync(decimal orderId);
    UnaryResult<List<decimal>> GetOrdersIdsByUserAsync(string? userId  = null, int offset = 0, int count = 0);
    /// <summary>
    /// Returns order IDs for a POS, scoped from the given date.
    /// </summary>
    UnaryResult<List<decimal>> GetOrdersIdsByPosAsync(decimal posId, DateTime startingFromDate = default);
    /// <summary>
    /// Create returns a value tuple of the new decimal id and a string external number.
    /// </summary>
    UnaryResult<(decimal id, string externalNumber)> CreateOrderAsync(Order order);
    UnaryResult<bool> UpdateOrderAsync(decimal id, Order order);
    UnaryResult<bool> DeleteOrderAsync(decimal id);
    UnaryResult<DeleteOrderResult> DeleteOrderWithResultAsync(decimal id);

    UnaryResult<List<MonthlyRevenue>> GetMonthlyRevenueAsync(DateTime startDate = default, DateTime endDate = default);
    UnaryResult<bool> AssignTableToOrderAsync(OrderTableAssignment assignment);
    UnaryResult<List<decimal>> GetDashboardOrdersByPosAsync(decimal posId);
    
    /// <summary>
    /// Unlike the unary calls, this returns a Task of ServerStreamingResult, so the client awaits
    /// the call and then reads orders from the response stream.
    /// </summary>
    Task<ServerStreamingResult<Order>> StreamOrdersByIdsAsync(List<decimal> orderIds);
}
