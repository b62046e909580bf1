namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Result of checking if data exists in the client's IndexedDB cache.
/// </summary>
public class CacheCheckResult
{
    /// <summary>
    /// Whether data exists in the cache.
    /// </summary>
    public bool Exists { get; set; }

    /// <summary>
    /// ISO timestamp of when the data was cached. Null if not cached.
    /// </summary>
    public string? CachedAt { get; set; }
}
