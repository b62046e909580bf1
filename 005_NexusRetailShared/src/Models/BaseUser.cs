namespace Nexus.Retail.Shared.Models;

/// <summary>
/// What every kind of account shares: its id.
/// </summary>
public class BaseUser
{
    public string Id { get; set; } = string.Empty;
}
