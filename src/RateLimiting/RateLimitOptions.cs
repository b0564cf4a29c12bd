namespace Lorvivio.Connector.RateLimiting;

/// <summary>
/// Configuration options for rate limiting behavior.
/// </summary>
public class RateLimitOptions
{
    /// <summary>
    /// Gets or sets whether rate limiting is enabled. Default: true.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum requests per second globally.
    /// Default: 10 requests/second.
    /// </summary>
    public double MaxRequestsPerSecond { get; set; } = 10;

    /// <summary>
    /// Gets or sets the maximum concurrent requests.
    /// Default: 5 concurrent requests.
    /// </summary>
    public int MaxConcurrentRequests { get; set; } = 5;

    /// <summary>
    /// Gets or sets the maximum queue size for pending requests.
    /// Default: 100 requests.
    /// </summary>
    public int MaxQueueSize { get; set; } = 100;

    /// <summary>
    /// Gets or sets the maximum time to wait in queue.
    /// Default: 30 seconds.
    /// </summary>
    public TimeSpan QueueTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets or sets whether to respect Retry-After headers from 429 responses.
    /// Default: true.
    /// </summary>
    public bool RespectRetryAfterHeader { get; set; } = true;

    /// <summary>
    /// Gets or sets the default delay to wait when Retry-After is not specified.
    /// Default: 1 second.
    /// </summary>
    public TimeSpan DefaultRetryAfterDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Gets or sets the maximum retry delay from Retry-After header.
    /// Default: 60 seconds.
    /// </summary>
    public TimeSpan MaxRetryAfterDelay { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Gets or sets the maximum number of retries on 429 responses.
    /// Default: 3.
    /// </summary>
    public int MaxRetryOn429 { get; set; } = 3;

    /// <summary>
    /// Gets or sets whether to use sliding window rate limiting.
    /// Default: true.
    /// </summary>
    public bool UseSlidingWindow { get; set; } = true;

    /// <summary>
    /// Gets or sets the sliding window size.
    /// Default: 1 second.
    /// </summary>
    public TimeSpan WindowSize { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Gets or sets URL patterns to exclude from rate limiting (regex).
    /// Useful for health checks and metrics endpoints.
    /// </summary>
    public List<string> BypassPatterns { get; set; } = new();

    /// <summary>
    /// Gets or sets a function to generate per-resource rate limit keys.
    /// If not set, all requests share a global rate limit.
    /// </summary>
    public Func<HttpRequestMessage, string>? RateLimitKeyGenerator { get; set; }

    /// <summary>
    /// Gets or sets a callback invoked when a request is rate limited.
    /// </summary>
    public Action<RateLimitEvent>? OnRateLimited { get; set; }

    /// <summary>
    /// Gets or sets a callback invoked when a request is rejected (queue timeout).
    /// </summary>
    public Action<HttpRequestMessage>? OnRequestRejected { get; set; }
}

/// <summary>
/// Event data for rate limiting events.
/// </summary>
public class RateLimitEvent
{
    /// <summary>
    /// Gets or sets the request that was rate limited.
    /// </summary>
    public HttpRequestMessage Request { get; set; } = null!;

    /// <summary>
    /// Gets or sets the delay before the request proceeds.
    /// </summary>
    public TimeSpan Delay { get; set; }

    /// <summary>
    /// Gets or sets the queue position of the request.
    /// </summary>
    public int QueuePosition { get; set; }

    /// <summary>
    /// Gets or sets the reason for rate limiting.
    /// </summary>
    public RateLimitReason Reason { get; set; }
}
