/*
 * Relates a location, a device and a point of sale by their ids. It is keyless, so EF Core can
 * query it but does not track its rows.
 */
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

using Microsoft.EntityFrameworkCore;

namespace Nexus.Retail.Shared.Models;

[Table("LocationPosDevice", Schema = "retail")]
[MemoryPackable]
[Keyless]
public partial class LocationPosDevice
{
    /// <summary>
    /// All three ids are required members, so every object initializer must set each of them.
    /// </summary>
    [ForeignKey("LocationId")]
    public required decimal LocationId { get; set; }

    [ForeignKey("DeviceId")]
    public required string DeviceId { get; set; }

    [ForeignKey("PosId")]
    public required decimal PosId { get; set; }
}
