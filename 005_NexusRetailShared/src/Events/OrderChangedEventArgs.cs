/*
 * Carries a changed order's id and an optional client to event handlers.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Events;

public class OrderChangedEventArgs(decimal orderId, Client client = null) : EventArgs
{
    public decimal OrderId { get; } = orderId;
    public Client Client { get; } = client;
}
