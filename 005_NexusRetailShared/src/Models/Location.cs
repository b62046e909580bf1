/*
 * Maps a retail location row with its service flags, coordinates and proximity radius, and links
 * it to an address through a two-part key, to its points of sale and to its settings. The online
 * point of sale is worked out in memory from the loaded point-of-sale list, so that list must be
 * loaded for the lookup to find anything.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("Location", Schema = "retail")]
public partial class Location
{
    [Key]
    [Column(Order = 0)]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }
    public string Name { get; set; }
    public bool IsActive { get; set; }
    public bool SupportsDelivery { get; set; }
    public bool SupportsPickup { get; set; }
    public bool IsOnSite { get; set; }
    public decimal? OnlinePosId { get; set; }
    public decimal AddressId { get; set; }
    public short AddressWorkplaceId { get; set; }
    public bool? ProximityRestriction { get; set; }
    public double? Longitude { get; set; }
    public double? Latitude { get; set; }
    public double? ProximityRadiusMeters { get; set; }

    /// <summary>
    /// The key is composite: AddressId and AddressWorkplaceId together must match the address
    /// view's key.
    /// </summary>
    [ForeignKey("AddressId,AddressWorkplaceId")]
    public virtual AddressView? AddressView { get; set; }

    public virtual List<PointOfSaleView> PointOfSaleViews { get; set; } = [];

    /// <summary>
    /// Worked out on each read: first the point of sale whose Id equals OnlinePosId, else the first
    /// whose PosInterface is "a", else null. A null OnlinePosId matches nothing, so only the second
    /// test can succeed.
    /// </summary>
    [NotMapped]
    public PointOfSaleView? OnlinePos => PointOfSaleViews.FirstOrDefault(p => p.Id == OnlinePosId)
                                         ?? PointOfSaleViews.FirstOrDefault(p => p.PosInterface == "a")
                                         ?? null;

    /// <summary>
    /// Kept only in memory and never persisted; starts as an empty dictionary.
    /// </summary>
    [NotMapped]
    public Dictionary<decimal, List<PhysicalTableView>> SalonsWithTables { get; set; } = [];

    public virtual List<LocationSetting> LocationSettings { get; set; } = [];
}
