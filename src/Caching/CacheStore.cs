/*
 * The store that CachingHandler reads and writes, its in-memory implementation, and the stored
 * form of a response. A CachedResponse holds the status, headers and whole body of a response, so
 * that any number of callers can each get a fresh HttpResponseMessage of their own from it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Lorvivio.Connector.Caching;

/// <summary>
/// A store of cached responses by key.
/// </summary>
public interface ICacheStore
{
    /// <summary>
    /// Gets the entry stored under the key, fresh or not.
    /// </summary>
    bool TryGet(string key, [NotNullWhen(true)] out CachedResponse? entry);

    /// <summary>
    /// Stores the entry under the key, replacing any earlier one.
    /// </summary>
    void Set(string key, CachedResponse entry);
}

/// <summary>
/// An in-memory store that holds at most maxSize entries; when full, the entry stored first is
/// evicted to make room.
/// </summary>
public class MemoryCacheStore : ICacheStore
{
    private readonly int _maxSize;
    private readonly Dictionary<string, CachedResponse> _entries = new();
    /// <summary>
    /// Keys in the order they were stored, oldest first. Guarded, with the dictionary, by its own
    /// lock.
    /// </summary>
    private readonly LinkedList<string> _order = new();

    public MemoryCacheStore(int maxSize)
    {
        _maxSize = Math.Max(1, maxSize);
    }

    public bool TryGet(string key, [NotNullWhen(true)] out CachedResponse? entry)
    {
        lock (_order)
        {
            return _entries.TryGetValue(key, out entry);
        }
    }

    public void Set(string key, CachedResponse entry)
    {
        lock (_order)
        {
            if (_entries.Remove(key))
            {
                _order.Remove(key);
            }
            else if (_entries.Count >= _maxSize)
            {
                _entries.Remove(_order.First!.Value);
                _order.RemoveFirst();
            }

            _entries[key] = entry;
            _order.AddLast(key);
        }
    }
}

/// <summary>
/// The status, headers and body of a response, read once and handed out as new response objects.
/// </summary>
public class CachedResponse
{
    public HttpStatusCode StatusCode { get; init; }
    public string? ReasonPhrase { get; init; }
    public Version Version { get; init; } = HttpVersion.Version11;
    public KeyValuePair<string, string[]>[] Headers { get; init; } = [];
    public KeyValuePair<string, string[]>[] ContentHeaders { get; init; } = [];
    public byte[] Body { get; init; } = [];

    /// <summary>
    /// When the entry stops being fresh.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Reads the whole response, then disposes it.
    /// </summary>
    public static async Task<CachedResponse> FromResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using (response)
        {
            return new CachedResponse
            {
                StatusCode = response.StatusCode,
                ReasonPhrase = response.ReasonPhrase,
                Version = response.Version,
                Headers = response.Headers.Select(h => KeyValuePair.Create(h.Key, h.Value.ToArray())).ToArray(),
                ContentHeaders = response.Content.Headers.Select(h => KeyValuePair.Create(h.Key, h.Value.ToArray())).ToArray(),
                Body = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            };
        }
    }

    /// <summary>
    /// Builds a new response of the caller's own, carrying the stored status, headers and body.
    /// </summary>
    public HttpResponseMessage ToResponse(HttpRequestMessage request)
    {
        var response = new HttpResponseMessage(StatusCode)
        {
            ReasonPhrase = ReasonPhrase,
            Version = Version,
            RequestMessage = request,
            Content = new ByteArrayContent(Body)
        };

        foreach (var header in Headers)
        {
            response.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (var header in ContentHeaders)
        {
            response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return response;
    }
}
