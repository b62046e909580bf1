/*
 * Declares the MagicOnion gRPC contract for external orders, found by provider plus provider order
 * id or by internal order id. Create returns the new decimal id. Later calls use that id to link
 * an internal order and to update the internal status, the pickup time and the provider status.
 */
using System;
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

/// <summary>
/// gRPC service contract for external-order mapping maintenance.
/// </summary>
public interface IExternalOrderService : IService<IExternalOrderService>
{
    UnaryResult<ExternalOrder?> GetByProviderOrderIdAsync(ExternalOrderProvider provider, string providerOrderId);

    UnaryResult<ExternalOrder?> GetByInternalOrderIdAsync(decimal orderId);

    UnaryResult<Dictionary<decimal, ExternalOrder>> GetByInternalOrderIdsAsync(List<decimal> orderIds);

    UnaryResult<decimal> CreateAsync(ExternalOrder externalOrder);

    UnaryResult<bool> LinkInternalOrderAsync(decimal externalOrderId, decimal orderId);

    UnaryResult<bool> UpdateInternalStatusAsync(decimal externalOrderId, OrderStatus status);

    UnaryResult<bool> UpdatePickupEtaAsync(decimal externalOrderId, DateTime? pickupEta);

    UnaryResult<bool> UpdateProviderStatusAsync(decimal externalOrderId, string? providerStatus);

    /// <summary>
    /// Omitted arguments give maxAgeHours 24 and limit 50 here, while the confirmed-preorder query
    /// defaults to a limit of 100.
    /// </summary>
    UnaryResult<List<ExternalOrder>> GetUnprocessedOrdersAsync(ExternalOrderProvider provider, int maxAgeHours = 24, int limit = 50);

    UnaryResult<List<ExternalOrder>> GetConfirmedPreordersAsync(int maxAgeHours = 24, int limit = 100);
}
