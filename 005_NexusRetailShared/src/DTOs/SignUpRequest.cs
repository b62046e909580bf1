using MemoryPack;

namespace Nexus.Retail.Shared.DTOs;

[MemoryPackable]
public partial record SignUpRequest(string FirstName, string LastName, string Email, string PhoneNumber, string Password);
