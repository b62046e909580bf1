/*
 * Carries one device's state as a MemoryPack-serializable class whose Id must be set when the
 * object is created.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class DeviceManagementInfo
{
    public required string Id { get; set; }
    /// <summary>
    /// Starts as an empty list, so pairs can be added without a null check unless the property is
    /// reassigned.
    /// </summary>
    public List<(decimal, decimal)> LocationPosPairs { get; set; } = new();
    public string DeviceName { get; set; }
    public bool IsActive { get; set; }
    public AppMode AppMode { get; set; }
    public bool IsUsed { get; set; }
}
