namespace Lorvivio.Connector.Caching;

/// <summary>
/// Configuration options for response caching.
/// </summary>
public class CacheOptions
{
    /// <summary>
    /// Gets or sets the maximum number of entries the default in-memory store holds.
    /// Default: 1000 entries.
    /// </summary>
    public int MaxCacheSize { get; set; } = 1000;

    /// <summary>
    /// Gets or sets how long a stored response stays fresh.
    /// Default: 5 minutes.
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);
}
