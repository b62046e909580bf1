/*
 * Key and value pair, both required, serializable with MemoryPack.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class ClientSetting
{
	public required string SettingKey
	{
		get; set;
	}

	public required string Value
	{
		get; set;
	}
}
