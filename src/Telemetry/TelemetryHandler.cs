/*
 * Measures each outgoing HTTP request that passes through the handler chain. It records a duration
 * histogram, a response-size histogram, a request counter and an up-down counter of requests in
 * flight, and can optionally wrap the call in a client Activity for tracing. SendAsync first
 * checks the Enabled flag and the exclusion regexes. It then builds base tags from the request,
 * starts a stopwatch and an activity, forwards the request, and records metrics in a finally block
 * so that failures are counted too. Tags are built twice: base tags before the call, and final
 * tags after it that add either the status code or the exception type. The instruments and
 * ActivitySource live as long as the handler and are released in Dispose.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorvivio.Connector.Telemetry;

/// <summary>
/// A DelegatingHandler that collects telemetry data for HTTP requests
/// using OpenTelemetry-compatible metrics and traces.
/// </summary>
public class TelemetryHandler : DelegatingHandler, IDisposable
{
    /// <summary>
    /// Read on every request, so later changes to the options object affect later calls.
    /// ServiceName is the exception, since it names the source and meter once at construction.
    /// </summary>
    private readonly TelemetryOptions _options;
    private readonly ActivitySource _activitySource;
    private readonly Meter _meter;
    private readonly Histogram<double> _requestDuration;
    private readonly Histogram<long> _responseSize;
    private readonly Counter<long> _requestCount;
    /// <summary>
    /// Incremented before and decremented after the inner call with the same base tags, so each tag
    /// combination returns to zero once its requests end.
    /// </summary>
    private readonly UpDownCounter<long> _activeRequests;
    /// <summary>
    /// Guards Dispose so the source and meter are disposed only once, even if Dispose runs
    /// repeatedly.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a new TelemetryHandler with the specified options.
    /// </summary>
    public TelemetryHandler(TelemetryOptions options)
    {
        // A null options object fails here, at construction, rather than on the first request.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Listeners subscribe by this name, so traces and metrics reach a collector only if it is
        // registered for ServiceName. The version string is fixed.
        _activitySource = new ActivitySource(_options.ServiceName, "1.0.0");
        _meter = new Meter(_options.ServiceName, "1.0.0");

        // Initialize metrics using OpenTelemetry semantic conventions
        // See: https://opentelemetry.io/docs/specs/semconv/http/http-metrics/
        _requestDuration = _meter.CreateHistogram<double>(
            "http.client.request.duration",
            unit: "ms",
            description: "Duration of HTTP client requests");

        // The unit By is the unit code for bytes; values come only from the response's
        // Content-Length header.
        _responseSize = _meter.CreateHistogram<long>(
            "http.client.response.size",
            unit: "By",
            description: "Size of HTTP client responses");

        // Counts finished requests, including ones that threw. It is gated by RecordStatusCodes
        // because the status code is carried as a tag on this counter.
        _requestCount = _meter.CreateCounter<long>(
            "http.client.request.count",
            unit: "{request}",
            description: "Number of HTTP client requests");

        _activeRequests = _meter.CreateUpDownCounter<long>(
            "http.client.active_requests",
            unit: "{request}",
            description: "Number of active HTTP client requests");
    }

    /// <summary>
    /// Creates a new TelemetryHandler with the specified options and inner handler.
    /// </summary>
    public TelemetryHandler(TelemetryOptions options, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        // Repeats the first constructor's setup after handing the inner handler to
        // DelegatingHandler. Both must create identical instruments, or metrics would depend on
        // which constructor was used.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _activitySource = new ActivitySource(_options.ServiceName, "1.0.0");
        _meter = new Meter(_options.ServiceName, "1.0.0");

        _requestDuration = _meter.CreateHistogram<double>(
            "http.client.request.duration",
            unit: "ms",
            description: "Duration of HTTP client requests");

        _responseSize = _meter.CreateHistogram<long>(
            "http.client.response.size",
            unit: "By",
            description: "Size of HTTP client responses");

        _requestCount = _meter.CreateCounter<long>(
            "http.client.request.count",
            unit: "{request}",
            description: "Number of HTTP client requests");

        _activeRequests = _meter.CreateUpDownCounter<long>(
            "http.client.active_requests",
            unit: "{request}",
            description: "Number of active HTTP client requests");
    }

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Disabled or excluded requests are forwarded with no tags, stopwatch, activity or
        // metrics, so they appear in no instrument.
        if (!_options.Enabled || ShouldExclude(request))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // Base tags are built before sending, so the in-flight counter can be raised and lowered
        // with exactly the same set.
        var tags = BuildTags(request);
        var stopwatch = Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        Exception? exception = null;

        // Start activity for distributed tracing
        using var activity = _options.EnableTracing
            ? _activitySource.StartActivity($"HTTP {request.Method}", ActivityKind.Client)
            : null;

        // StartActivity returns null when no listener samples the source, so every use of activity
        // below is null-checked even with EnableTracing on. The activity ends when the method
        // exits, after the finally block.
        try
        {
            // Enrich activity with request info
            if (activity is not null)
            {
                // Request tags are set before the send, so they exist on the span even if the call
                // throws.
                await EnrichActivityFromRequestAsync(activity, request, cancellationToken);
            }

            if (_options.RecordActiveRequests)
            {
                _activeRequests.Add(1, tags);
            }

            try
            {
                // Awaited inside the inner try so that the finally records metrics on both the
                // success path and the exception path.
                response = await base.SendAsync(request, cancellationToken);

                if (activity is not null)
                {
                    EnrichActivityFromResponse(activity, response);
                }

                return response;
            }
            catch (Exception ex)
            {
                // Captured so the finally block can tag metrics with the exception type when no
                // response exists.
                exception = ex;

                // The span gets the full type name, such as System.Net.Http.HttpRequestException,
                // while BuildFinalTags gives the metric the short HttpRequestException.
                if (activity is not null && _options.RecordErrors)
                {
                    activity.SetStatus(ActivityStatusCode.Error, ex.Message);
                    activity.AddTag("error.type", ex.GetType().FullName);
                    activity.AddTag("error.message", ex.Message);
                }

                // Plain throw keeps the original stack, and the failure still reaches the caller
                // after telemetry is recorded.
                throw;
            }
            finally
            {
                // Stopped before any recording, so the duration leaves out tag building and
                // callbacks.
                stopwatch.Stop();
                var finalTags = BuildFinalTags(tags, response, exception);

                if (_options.RecordRequestDuration)
                {
                    // Elapsed covers the whole inner pipeline, including any handlers after this
                    // one; a 1.5 s call records 1500.
                    _requestDuration.Record(stopwatch.Elapsed.TotalMilliseconds, finalTags);
                }

                if (_options.RecordStatusCodes)
                {
                    _requestCount.Add(1, finalTags);
                }

                // ContentLength is null when the body length cannot be determined, and then no
                // size sample is recorded.
                if (_options.RecordResponseSize && response?.Content is not null)
                {
                    var contentLength = response.Content.Headers.ContentLength;
                    if (contentLength.HasValue)
                    {
                        _responseSize.Record(contentLength.Value, finalTags);
                    }
                }

                if (_options.RecordActiveRequests)
                {
                    // Uses the base tags, not finalTags, so this decrement pairs with the earlier
                    // increment on the same series.
                    _activeRequests.Add(-1, tags);
                }

                // Call user's span enrichment callback
                if (activity is not null)
                {
                    // Runs last, after metrics, and also on failure, when response is null.
                    _options.EnrichSpan?.Invoke(activity, request, response);
                }
            }
        }
        finally
        {
            // Activity is disposed automatically via `using`
        }
    }

    /// <summary>
    /// Tests PathAndQuery, not the host. Patterns are unanchored and case-insensitive, so the
    /// default /health also excludes /api/Healthz?x=1. A request without a URI is tested as the
    /// empty string.
    /// </summary>
    private bool ShouldExclude(HttpRequestMessage request)
    {
        var path = request.RequestUri?.PathAndQuery ?? "";

        foreach (var pattern in _options.ExcludePatterns)
        {
            if (Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private KeyValuePair<string, object?>[] BuildTags(HttpRequestMessage request)
    {
        // Four standard tags always come first; a request without a URI gets host unknown, port 0
        // and scheme unknown.
        var tags = new List<KeyValuePair<string, object?>>
        {
            new("http.method", request.Method.Method),
            new("server.address", request.RequestUri?.Host ?? "unknown"),
            new("server.port", request.RequestUri?.Port ?? 0),
            new("url.scheme", request.RequestUri?.Scheme ?? "unknown")
        };

        // Custom tags are appended after the standard ones and may repeat their keys; this list
        // does not remove duplicates.
        foreach (var customTag in _options.CustomTags)
        {
            tags.Add(new KeyValuePair<string, object?>(customTag.Key, customTag.Value));
        }

        if (_options.TagGenerator is not null)
        {
            // TagGenerator runs once per instrumented request, and its entries are appended last.
            foreach (var generatedTag in _options.TagGenerator(request))
            {
                tags.Add(new KeyValuePair<string, object?>(generatedTag.Key, generatedTag.Value));
            }
        }

        return tags.ToArray();
    }

    private KeyValuePair<string, object?>[] BuildFinalTags(
        KeyValuePair<string, object?>[] baseTags,
        HttpResponseMessage? response,
        Exception? exception)
    {
        // Copies the base array so the original stays unchanged for the active-request decrement.
        var tags = new List<KeyValuePair<string, object?>>(baseTags);

        if (response is not null)
        {
            // Exactly one extra tag is added. A 404 response adds http.response.status_code = 404;
            // a thrown TaskCanceledException adds error.type = TaskCanceledException.
            tags.Add(new KeyValuePair<string, object?>("http.response.status_code", (int)response.StatusCode));
        }
        else if (exception is not null)
        {
            tags.Add(new KeyValuePair<string, object?>("error.type", exception.GetType().Name));
        }

        return tags.ToArray();
    }

    private async Task EnrichActivityFromRequestAsync(Activity activity, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        activity.SetTag("http.request.method", request.Method.Method);
        // The full URL goes through SanitizeUrl so query values are not recorded, while url.path
        // carries AbsolutePath, which has no query.
        activity.SetTag("url.full", SanitizeUrl(request.RequestUri?.ToString() ?? ""));
        activity.SetTag("url.path", request.RequestUri?.AbsolutePath ?? "");
        activity.SetTag("server.address", request.RequestUri?.Host ?? "unknown");
        activity.SetTag("server.port", request.RequestUri?.Port ?? 0);

        if (_options.IncludeHeaders)
        {
            foreach (var header in request.Headers)
            {
                // ExcludedHeaders defaults to an OrdinalIgnoreCase set, so authorization in any
                // casing is skipped. A replacement set keeps whatever comparer it was built with.
                if (!_options.ExcludedHeaders.Contains(header.Key))
                {
                    // The header name is lowercased into the tag key and multiple values are
                    // joined with comma-space. For example, Accept with two values becomes
                    // http.request.header.accept = application/json, text/plain.
                    activity.SetTag($"http.request.header.{header.Key.ToLowerInvariant()}",
                        string.Join(", ", header.Value));
                }
            }
        }

        if (_options.IncludeRequestBody && request.Content is not null)
        {
            // The content is buffered first, so reading it here leaves it whole for the send. The
            // tag holds at most MaxRequestBodySize characters.
            await request.Content.LoadIntoBufferAsync(cancellationToken);
            var body = await request.Content.ReadAsStringAsync(cancellationToken);
            activity.SetTag("http.request.body",
                body.Length > _options.MaxRequestBodySize ? body[.._options.MaxRequestBodySize] : body);
        }

        // Custom tags go on the span as well; SetTag replaces an earlier tag with the same key.
        foreach (var customTag in _options.CustomTags)
        {
            activity.SetTag(customTag.Key, customTag.Value);
        }
    }

    private void EnrichActivityFromResponse(Activity activity, HttpResponseMessage response)
    {
        activity.SetTag("http.response.status_code", (int)response.StatusCode);

        // No Content-Length means no body-size tag, the same rule SendAsync applies to the size
        // metric.
        if (response.Content.Headers.ContentLength.HasValue)
        {
            activity.SetTag("http.response.body.size", response.Content.Headers.ContentLength.Value);
        }

        if (_options.IncludeHeaders)
        {
            foreach (var header in response.Headers)
            {
                if (!_options.ExcludedHeaders.Contains(header.Key))
                {
                    activity.SetTag($"http.response.header.{header.Key.ToLowerInvariant()}",
                        string.Join(", ", header.Value));
                }
            }
        }

        // Set status based on HTTP status code
        if ((int)response.StatusCode >= 400)
        {
            // Any status of 400 or above marks the span as an error; 404 gives the description
            // HTTP 404, and lower codes mark it Ok.
            activity.SetStatus(ActivityStatusCode.Error, $"HTTP {(int)response.StatusCode}");
        }
        else
        {
            activity.SetStatus(ActivityStatusCode.Ok);
        }
    }

    /// <summary>
    /// A URL ending in /items?id=7&amp;flag becomes .../items?id=REDACTED&amp;flag. Parts without =
    /// or with = at index 0 are kept verbatim, and a URL with no ? is returned as is.
    /// </summary>
    private static string SanitizeUrl(string url)
    {
        // Redact query parameter values
        var queryIndex = url.IndexOf('?');
        if (queryIndex > 0)
        {
            var baseUrl = url[..queryIndex];
            var query = url[(queryIndex + 1)..];
            var sanitizedQuery = string.Join("&", query.Split('&')
                .Select(p =>
                {
                    var eqIndex = p.IndexOf('=');
                    if (eqIndex > 0)
                    {
                        var paramName = p[..eqIndex];
                        // Keep param name, redact value
                        return $"{paramName}=REDACTED";
                    }
                    return p;
                }));
            return $"{baseUrl}?{sanitizedQuery}";
        }
        return url;
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Source and meter are disposed only on the explicit dispose path; disposing the meter
        // stops publication of its instruments.
        if (!_disposed && disposing)
        {
            _activitySource.Dispose();
            _meter.Dispose();
            _disposed = true;
        }
        base.Dispose(disposing);
    }
}
