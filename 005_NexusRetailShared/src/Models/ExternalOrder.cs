/*
 * Represents an order received from an external provider, stored in the retail.ExternalOrders
 * table through data annotations and serializable with MemoryPack. It keeps the provider's own
 * identifiers and status text beside optional links to an internal order and point of sale, a
 * mapped internal status, monetary totals, customer details and raw text payloads.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("ExternalOrders", Schema = "retail")]
[MemoryPackable]
public partial class ExternalOrder
{
    /// <summary>
    /// The key is a decimal that the database fills on insert, so this class leaves it at zero
    /// until then.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }

    public ExternalOrderProvider Provider { get; set; }

    [MaxLength(128)]
    public string ProviderOrderId { get; set; } = string.Empty;

    [MaxLength(256)]
    public string StoreOrVenueId { get; set; } = string.Empty;

    public decimal? OrderId { get; set; }
    public decimal? PosId { get; set; }

    // Provider status as string
    [MaxLength(64)]
    public string? StatusProvider { get; set; }

    // Mapped internal enum (nullable)
    [Column(TypeName = "varchar(50)")]
    public OrderStatus? StatusInternal { get; set; }

    /// <summary>
    /// Defaults to the UTC time when the object is constructed, not when it is inserted.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }

    public DateTime? PickupEta { get; set; }

    // Monetary fields as decimal types
    public decimal? Subtotal { get; set; }
    public decimal? FeesTotal { get; set; }
    public decimal? DiscountsTotal { get; set; }
    public decimal? Total { get; set; }
    [MaxLength(8)]
    public string? Currency { get; set; }

    // Provider identifiers and metadata
    [MaxLength(32)]
    public string? OrderCode { get; set; }

    public DateTime? ProviderOrderTime { get; set; }

    [MaxLength(256)]
    public string? CustomerName { get; set; }

    [MaxLength(64)]
    public string? CustomerPhone { get; set; }

    /// <summary>
    /// These text fields have no MaxLength, unlike the other strings here.
    /// </summary>
    public string? AddressJson { get; set; }

    public string? ProviderMetadata { get; set; }

    public string? RawPayload { get; set; }

    public DateTime? LastStatusSyncAt { get; set; }
}
