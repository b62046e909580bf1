/*
 * Describes a registered device stored in retail.DeviceManagement. The required members force
 * object initializers to set Id, Name, SecretKey and AppMode.
 */
#nullable disable

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Models;

[Table("DeviceManagement", Schema = "retail")]
[MemoryPackable]
public partial class DeviceManagement
{
    [Key] public required string Id { get; set; }

    public required string Name { get; set; }

    public required string SecretKey { get; set; }

    public required AppMode AppMode { get; set; }

    public bool IsActive { get; set; } = false;
    /// <summary>
    /// Nullable to allow a third, unset state, which is the default.
    /// </summary>
    public bool? IsUsed { get; set; } = null;
}
