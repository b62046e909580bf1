namespace Nexus.Retail.Shared.Enums;

/// <summary>
/// Culture codes of the texts; the name is the code stored in CountryCode.
/// </summary>
public enum CultureTypes
{
    RO
}
