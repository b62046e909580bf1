/*
 * Maps a retail QrCodeTableLinks row, keyed by a QR code GUID, to a table's number, salon,
 * workplace and location; MemoryPack can serialize it.
 */
using MemoryPack;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Nexus.Retail.Shared.Models;

[Table("QrCodeTableLinks", Schema = "retail")]
[MemoryPackable]
public partial class QrCodeTableLink
{
    [Key]
    public Guid QrCodeId { get; set; }

    [Required]
    [Column(TypeName = "numeric(18,0)")]
    public decimal TableId { get; set; }

    public Int16? TableWorkplaceId { get; set; }

    [Column(TypeName = "numeric(18,0)")]
    public decimal? TableSalonId { get; set; }

    [Required]
    [Column(TypeName = "numeric(18,0)")]
    public decimal TableNumber { get; set; }

    [Column(TypeName = "numeric(18,0)")]
    public decimal? LocationId { get; set; }

    /// <summary>
    /// New links start enabled and stamped with the UTC time of construction; UpdatedAt stays null
    /// until set.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }
}
