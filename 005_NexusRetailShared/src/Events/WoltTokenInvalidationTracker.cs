namespace Nexus.Retail.Shared.Events;

/// <summary>
/// Tracks tenants whose Wolt token was invalidated. Keyed by tenant name, case-insensitive.
/// </summary>
public static class WoltTokenInvalidationTracker
{
    // Guarded by _lock so concurrent callers never observe a stale or duplicated entry.
    private static readonly HashSet<string> _invalidatedTenants = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One shared lock object covers every read and write, because HashSet is not safe for
    /// concurrent access.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Marks a tenant as having an invalidated Wolt token.
    /// </summary>
    public static void Invalidate(string tenantName)
    {
        // Null or blank names are ignored, so they can never be flagged; adding an already flagged
        // tenant leaves a single entry.
        if (string.IsNullOrWhiteSpace(tenantName)) return;
        lock (_lock)
        {
            _invalidatedTenants.Add(tenantName);
        }
    }

    /// <summary>
    /// Returns true if the tenant was flagged and clears the flag.
    /// </summary>
    public static bool CheckAndClear(string tenantName)
    {
        if (string.IsNullOrWhiteSpace(tenantName)) return false;
        lock (_lock)
        {
            // Remove and test happen in one step under the lock, so when two callers race on one
            // flag, only one of them sees true.
            return _invalidatedTenants.Remove(tenantName);
        }
    }

    /// <summary>
    /// Pure non-mutating read. Checks whether the tenant is flagged without clearing the flag.
    /// </summary>
    public static bool IsInvalidated(string tenantName)
    {
        if (string.IsNullOrWhiteSpace(tenantName)) return false;
        lock (_lock)
        {
            return _invalidatedTenants.Contains(tenantName);
        }
    }
}
