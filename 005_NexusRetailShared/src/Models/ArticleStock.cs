/*
 * A MemoryPack-serializable stock record holding an article's identifiers, code, available
 * quantity and an out-of-stock flag.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Lightweight model for article stock check purposes
/// </summary>
[MemoryPackable]
public partial class ArticleStock
{
    public decimal ArticleId { get; set; }

    public short ArticleWorkplaceId { get; set; }

    public string ArticleCode { get; set; }

    /// <summary>
    /// Maps this property to a column named Quantity instead of its property name.
    /// </summary>
    [Column("Quantity")]
    public decimal AvailableQuantity { get; set; }

    public bool IsOutOfStock { get; set; }
}
