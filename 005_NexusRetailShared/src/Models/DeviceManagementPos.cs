/*
 * Keyless retail-schema row linking a device identifier to a POS identifier; EF Core can query it
 * but cannot track or update it.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table(nameof(DeviceManagementPos), Schema = "retail")]
[Keyless]
public partial class DeviceManagementPos {
	[ForeignKey($"{nameof(DeviceId)}")]
	public required string DeviceId {
		get;
		set;
	}

	[ForeignKey($"{nameof(PosId)}")]
	public required decimal PosId {
		get;
		set;
	}
}
