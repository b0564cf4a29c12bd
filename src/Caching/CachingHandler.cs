/*
 * Answers repeated GET requests from an ICacheStore. The key is the request URL; a fresh entry is
 * turned into a new response for each caller, and a missing or stale one sends the request on and
 * stores a successful answer for CacheOptions.CacheDuration. Other methods, and responses that are
 * not successful, pass through untouched.
 */
namespace Lorvivio.Connector.Caching;

/// <summary>
/// A DelegatingHandler that caches successful GET responses.
/// </summary>
public class CachingHandler : DelegatingHandler
{
    private readonly ICacheStore _cacheStore;
    private readonly CacheOptions _options;

    /// <summary>
    /// Creates a new CachingHandler over the given store.
    /// </summary>
    public CachingHandler(ICacheStore cacheStore, CacheOptions options)
    {
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Get || request.RequestUri is null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var key = request.RequestUri.ToString();
        if (_cacheStore.TryGet(key, out var cached) && cached.ExpiresAt > DateTimeOffset.UtcNow)
        {
            return cached.ToResponse(request);
        }

        var response = await base.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return response;
        }

        var entry = await CachedResponse.FromResponseAsync(response, cancellationToken);
        entry.ExpiresAt = DateTimeOffset.UtcNow + _options.CacheDuration;
        _cacheStore.Set(key, entry);
        return entry.ToResponse(request);
    }
}
