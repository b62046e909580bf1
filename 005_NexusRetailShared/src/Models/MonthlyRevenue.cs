/*
 * Pairs a year-month label with its revenue amount, serializable with MemoryPack.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class MonthlyRevenue
{
    public string YearMonth { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
}
