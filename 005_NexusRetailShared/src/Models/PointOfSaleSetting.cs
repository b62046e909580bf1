using MemoryPack;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Data only: this library carries it between client and server and reads none of its members.
/// </summary>
[MemoryPackable]
public partial class PointOfSaleSetting
{
}
