/*
 * Maps a read-only view of retail points of sale, so one class serves both as a database entity
 * and as a MemoryPack payload. Composite foreign keys link each row to its address and management
 * views. The two computed properties are derived from PosInterface and are excluded from both
 * mapping and serialization.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("PointOfSaleView", Schema = "retail")]
public partial class PointOfSaleView
{
    [Key]
    public decimal Id { get; set; }

    [StringLength(100)]
    public string PosName { get; set; } = string.Empty;

    /// <summary>
    /// A one-character code: "k" makes IsPhysicalKiosk true and PosType "On Site", "a" gives
    /// "Online", and any other value is shown unchanged as the type.
    /// </summary>
    [StringLength(1)]
    public string PosInterface { get; set; } = string.Empty;

    public short ManagementWorkplaceId { get; set; }

    public decimal ManagementId { get; set; }

    [StringLength(100)]
    public string TipPercentage { get; set; } = string.Empty;

    [StringLength(50)]
    public string NexusDeviceAddress { get; set; } = string.Empty;

    public short? DeviceNumber { get; set; }

    public int DeviceId { get; set; }

    public short? TipWorkplaceId { get; set; }

    public decimal? TipId { get; set; }

    public string? TipName { get; set; }

    public string? TipCode { get; set; }

    public string? TipType { get; set; }

    public decimal? RapidEcrCardId { get; set; }

    [StringLength(100)]
    public string? BankPosName { get; set; }

    public bool? BankPosIsActive { get; set; }

    /// <summary>
    /// A length of int.MaxValue leaves these user lists effectively unbounded text.
    /// </summary>
    [StringLength(int.MaxValue)]
    public string OperatingUsers { get; set; } = string.Empty;

    [StringLength(int.MaxValue)]
    public string AdminUsers { get; set; } = string.Empty;

    public short AddressWorkplaceId { get; set; }

    public decimal AddressId { get; set; }

    public int PaperWidth { get; set; }

    public string CloseRegisterType { get; set; } = string.Empty;

    public short? PrinterDeviceNumber { get; set; }

    public bool ProtocolConfigured { get; set; }

    public bool CheckStock { get; set; }

    public DateTime? OpenDate { get; set; }

    public string? ValidDeliveryPlatforms { get; set; }

    /// <summary>
    /// The key columns are listed in order, id first and workplace id second; null! only suppresses
    /// nullable warnings, so the reference is null until loaded.
    /// </summary>
    [ForeignKey("AddressId, AddressWorkplaceId")]
    public virtual AddressView AddressView { get; set; } = null!;

    [ForeignKey("ManagementId, ManagementWorkplaceId")]
    public virtual ManagementView ManagementView { get; set; } = null!;

    public List<PointOfSaleSetting> PointOfSaleSettings { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list, while PointOfSaleSettings stays null until assigned.
    /// </summary>
    public virtual List<DeviceManagement> Devices { get; set; } = [];

    [NotMapped]
    [MemoryPackIgnore]
    public bool IsPhysicalKiosk => this.PosInterface == "k";

    [NotMapped]
    [MemoryPackIgnore]
    public string PosType => this.PosInterface switch
    {
        "a" => "Online",
        "k" => "On Site",
        _ => this.PosInterface,
    };
}
