/*
 * Checks the caching handler against a loopback server whose bodies carry a running count. A body
 * reused from the cache repeats an older number than a new trip would, and the server's request
 * count confirms which calls went out. The tests cover repeated GETs, a store passed in by the
 * caller, expiry and eviction, and failed responses.
 */
using Lorvivio.Connector.Caching;
using Lorvivio.Connector.Extensions;

namespace Lorvivio.Connector.Tests;

public class CachingTests
{
    // Answers every request with its own method, path and a running count, and 500 for /fail.
    private static LoopbackServer Server()
    {
        // The count is shared by every request to one server, so a body ending in n is the
        // server's nth request.
        var count = 0;
        return new LoopbackServer(c => LoopbackServer.WriteAsync(c,
            $"{c.Request.HttpMethod} {c.Request.Url!.AbsolutePath} {Interlocked.Increment(ref count)}",
            c.Request.Url.AbsolutePath == "/fail" ? 500 : 200));
    }

    [Fact]
    public async Task RepeatedGetIsAnsweredFromTheCache()
    {
        using var server = Server();
        var client = server.Client(b => b.AddCaching());

        Assert.Equal("GET /a 1", await client.GetStringAsync("a"));
        Assert.Equal("GET /a 1", await client.GetStringAsync("a"));
        Assert.Equal("GET /b 2", await client.GetStringAsync("b"));
        Assert.Equal(2, server.Requests);

        // POSTs bypass the cache, so both reach the server, and its count goes from 2 to 4.
        await client.PostAsync("a", null);
        await client.PostAsync("a", null);
        Assert.Equal(4, server.Requests);
    }

    [Fact]
    public async Task GivenStoreHoldsTheEntries()
    {
        using var server = Server();
        var store = new MemoryCacheStore(10);
        var client = server.Client(b => b.AddCaching(store));

        await client.GetStringAsync("a");

        // The key is the full request URL, meaning the base address plus the relative path, as
        // CachingHandler builds it from RequestUri.
        Assert.True(store.TryGet(server.Url + "a", out var entry));
        Assert.Equal("GET /a 1", System.Text.Encoding.UTF8.GetString(entry.Body));
    }

    [Fact]
    public async Task ExpiredAndEvictedEntriesAreFetchedAgain()
    {
        using var server = Server();
        // A client registered after this one, with the default settings, leaves these in force.
        var client = server.Clients(b => b.AddCaching(o =>
        {
            // With room for one entry, storing /b evicts /a, so the next /a is trip 3 and the one
            // after it comes from the cache. After 1.2 s the one-second entry is stale, so /a
            // becomes trip 4.
            o.MaxCacheSize = 1;
            o.CacheDuration = TimeSpan.FromSeconds(1);
        }), b => b.AddCaching())[0];

        await client.GetStringAsync("a");
        await client.GetStringAsync("b");
        Assert.Equal("GET /a 3", await client.GetStringAsync("a"));
        Assert.Equal("GET /a 3", await client.GetStringAsync("a"));

        await Task.Delay(1200);
        Assert.Equal("GET /a 4", await client.GetStringAsync("a"));
    }

    [Fact]
    public async Task FailedResponseIsNotStored()
    {
        using var server = Server();
        var client = server.Client(b => b.AddCaching());

        // The first 500 response is not stored, so this second call also reaches the server and
        // reads count 2.
        using var first = await client.GetAsync("fail");
        using var second = await client.GetAsync("fail");

        Assert.Equal(500, (int)second.StatusCode);
        Assert.Equal("GET /fail 2", await second.Content.ReadAsStringAsync());
    }
}
