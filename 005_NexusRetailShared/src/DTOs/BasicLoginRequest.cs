using MemoryPack;

namespace Nexus.Retail.Shared.DTOs;

[MemoryPackable]
public partial record BasicLoginRequest(string Username, string Password);
