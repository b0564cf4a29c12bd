/*
 * Merges identical requests that are in flight at the same time. The first request for a method
 * and URL starts a trip to the server and registers it; identical requests arriving before it
 * ends await that same trip. The trip reads the whole response once, so each caller gets a
 * response object of its own, and a failed trip fails every caller waiting on it. When the trip
 * ends it is unregistered, so the next identical request goes to the server again.
 */
using System.Collections.Concurrent;
using Lorvivio.Connector.Caching;

namespace Lorvivio.Connector.Deduplication;

/// <summary>
/// A DelegatingHandler that lets identical concurrent requests share one trip to the server.
/// </summary>
public class DeduplicationHandler : DelegatingHandler
{
    private readonly DeduplicationOptions _options;
    private readonly ConcurrentDictionary<string, Lazy<Task<CachedResponse>>> _inFlight = new();

    /// <summary>
    /// Creates a new DeduplicationHandler with the specified options.
    /// </summary>
    public DeduplicationHandler(DeduplicationOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (!_options.Methods.Contains(request.Method) || request.RequestUri is null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var key = $"{request.Method} {request.RequestUri}";
        // Lazy makes sure only the registered trip is started, even when two callers race to add
        // one. The trip is not tied to this caller's token, so one caller cancelling does not fail
        // the others; each caller stops waiting on its own token.
        var trip = _inFlight.GetOrAdd(key, _ => new Lazy<Task<CachedResponse>>(() => SendSharedAsync(key, request)));
        var shared = await trip.Value.WaitAsync(cancellationToken);
        return shared.ToResponse(request);
    }

    private async Task<CachedResponse> SendSharedAsync(string key, HttpRequestMessage request)
    {
        try
        {
            var response = await base.SendAsync(request, CancellationToken.None);
            return await CachedResponse.FromResponseAsync(response, CancellationToken.None);
        }
        finally
        {
            _inFlight.TryRemove(key, out _);
        }
    }
}
