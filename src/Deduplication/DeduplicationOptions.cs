namespace Lorvivio.Connector.Deduplication;

/// <summary>
/// Configuration options for merging identical in-flight requests.
/// </summary>
public class DeduplicationOptions
{
    /// <summary>
    /// Gets or sets the HTTP methods whose identical in-flight requests are merged.
    /// Default: GET and HEAD.
    /// </summary>
    public HashSet<HttpMethod> Methods { get; set; } = new() { HttpMethod.Get, HttpMethod.Head };
}
