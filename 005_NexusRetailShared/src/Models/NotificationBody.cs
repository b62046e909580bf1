namespace Nexus.Retail.Shared.Models;

/// <summary>
/// The title and text shown for a device notification.
/// </summary>
public class NotificationBody
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
