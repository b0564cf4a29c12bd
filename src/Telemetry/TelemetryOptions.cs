using System.Diagnostics;

namespace Lorvivio.Connector.Telemetry;

/// <summary>
/// Configuration options for telemetry collection.
/// </summary>
public class TelemetryOptions
{
    /// <summary>
    /// Gets or sets whether telemetry is enabled. Default: true.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the service name to use in telemetry data.
    /// Default: "Lorvivio.Connector".
    /// </summary>
    public string ServiceName { get; set; } = "Lorvivio.Connector";

    /// <summary>
    /// Gets or sets whether to record HTTP request duration metrics.
    /// Default: true.
    /// </summary>
    public bool RecordRequestDuration { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to record HTTP response size metrics.
    /// Default: true.
    /// </summary>
    public bool RecordResponseSize { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to record status code metrics.
    /// Default: true.
    /// </summary>
    public bool RecordStatusCodes { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to record active request count.
    /// Default: true.
    /// </summary>
    public bool RecordActiveRequests { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to create distributed tracing activities.
    /// Default: true.
    /// </summary>
    public bool EnableTracing { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to propagate trace context in outgoing requests.
    /// Default: true.
    /// </summary>
    public bool PropagateTraceContext { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to include request/response headers in traces.
    /// Default: false (for security and privacy).
    /// </summary>
    public bool IncludeHeaders { get; set; } = false;

    /// <summary>
    /// Gets or sets whether to include request body in traces.
    /// Default: false (for security and privacy).
    /// </summary>
    public bool IncludeRequestBody { get; set; } = false;

    /// <summary>
    /// Gets or sets the maximum body size to include in traces (bytes).
    /// Default: 4096 (4KB).
    /// </summary>
    public int MaxRequestBodySize { get; set; } = 4096;

    /// <summary>
    /// Gets or sets custom tags to add to all metrics and traces.
    /// </summary>
    public Dictionary<string, object?> CustomTags { get; set; } = new();

    /// <summary>
    /// Gets or sets a function to generate custom dimension tags based on request.
    /// </summary>
    public Func<HttpRequestMessage, Dictionary<string, object?>>? TagGenerator { get; set; }

    /// <summary>
    /// Gets or sets a function to enrich the span/activity with additional data.
    /// </summary>
    public Action<Activity, HttpRequestMessage, HttpResponseMessage?>? EnrichSpan { get; set; }

    /// <summary>
    /// Gets or sets URL path patterns to exclude from telemetry (regex).
    /// </summary>
    public List<string> ExcludePatterns { get; set; } = new()
    {
        @"/health",
        @"/ready",
        @"/live"
    };

    /// <summary>
    /// Gets or sets whether to record error details on traces.
    /// Default: true.
    /// </summary>
    public bool RecordErrors { get; set; } = true;

    /// <summary>
    /// Gets or sets header names to exclude from telemetry (for sensitive data).
    /// </summary>
    public HashSet<string> ExcludedHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Cookie",
        "Set-Cookie",
        "X-Api-Key",
        "Api-Key"
    };
}
