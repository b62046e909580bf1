/*
 * Carries the outcome of a quantity check to event handlers: a change flag, int values keyed by a
 * decimal id, and int values nested under two decimal ids.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Utils;
using Nexus.Retail.Shared.ViewModels;

namespace Nexus.Retail.Server.Services;

public class QuantityLimitationEventArgs : EventArgs
{
    public bool HasChanges { get; set; }
    public Dictionary<decimal, int> LimitedProducts { get; set; } = [];
    public Dictionary<decimal, Dictionary<decimal, int>> LimitedOptions { get; set; } = [];
}
