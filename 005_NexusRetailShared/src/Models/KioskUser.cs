/*
 * MemoryPack-serializable kiosk account bound to one point of sale, one location and a device.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class KioskUser : BaseUser
{
    public required decimal AssignedPosId { get; set; }
    public required decimal AssignedLocationId { get; set; }
    public required string DeviceName { get; set; }
}
