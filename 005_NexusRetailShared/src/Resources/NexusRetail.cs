namespace Nexus.Retail.Shared.Resources;

/// <summary>
/// Marker class for localization resources.
/// </summary>
public class NexusRetail
{
    /// <summary>
    /// Constructor
    /// </summary>
    public NexusRetail()
    {
    }
}
