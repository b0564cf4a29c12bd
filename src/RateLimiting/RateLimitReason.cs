namespace Lorvivio.Connector.RateLimiting;

/// <summary>
/// Why a request was rate limited.
/// </summary>
public enum RateLimitReason
{
    /// <summary>
    /// The client's own requests-per-second budget made the request wait.
    /// </summary>
    RequestsPerSecond,

    /// <summary>
    /// The server answered 429 Too Many Requests and the request is retried after a delay.
    /// </summary>
    ServerRateLimited
}
