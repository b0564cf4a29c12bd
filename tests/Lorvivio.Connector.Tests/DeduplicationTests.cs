/*
 * Checks request merging against a server that waits 300 ms, so calls started together overlap,
 * and that numbers its answers, so a shared trip shows up as equal bodies. It also checks that
 * different URLs, later calls and POSTs each get their own trip, and that a dropped connection
 * fails every merged caller.
 */
using Lorvivio.Connector.Extensions;

namespace Lorvivio.Connector.Tests;

public class DeduplicationTests
{
    // Answers slowly with the path and a running count; /broken drops the connection instead.
    private static LoopbackServer Server()
    {
        var count = 0;
        return new LoopbackServer(async c =>
        {
            await Task.Delay(300);
            if (c.Request.Url!.AbsolutePath == "/broken")
                throw new IOException("connection dropped");
            await LoopbackServer.WriteAsync(c, $"{c.Request.Url.AbsolutePath} {Interlocked.Increment(ref count)}");
        });
    }

    [Fact]
    public async Task ConcurrentIdenticalGetsShareOneTrip()
    {
        using var server = Server();
        // A client registered after this one, merging nothing, leaves this one's settings in force.
        var client = server.Clients(b => b.AddDeduplication(), b => b.AddDeduplication(o => o.Methods.Clear()))[0];

        var bodies = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => client.GetStringAsync("a")));

        Assert.All(bodies, body => Assert.Equal("/a 1", body));
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task OnlyIdenticalInFlightSafeRequestsAreMerged()
    {
        using var server = Server();
        var client = server.Client(b => b.AddDeduplication());

        // The two /a calls merge and /b goes on its own, so the server sees 2 requests.
        await Task.WhenAll(client.GetStringAsync("a"), client.GetStringAsync("b"), client.GetStringAsync("a"));
        Assert.Equal(2, server.Requests);

        // The earlier trip has ended and been unregistered, so this call starts a new one: request
        // 3.
        await client.GetStringAsync("a");
        Assert.Equal(3, server.Requests);

        // POST is not among the default methods, so both calls reach the server, bringing the
        // count to 5.
        await Task.WhenAll(client.PostAsync("a", null), client.PostAsync("a", null));
        Assert.Equal(5, server.Requests);
    }

    [Fact]
    public async Task FailedTripFailsEveryWaitingCaller()
    {
        using var server = Server();
        var client = server.Client(b => b.AddDeduplication());

        var calls = Enumerable.Range(0, 3).Select(_ => client.GetStringAsync("broken")).ToArray();

        foreach (var call in calls)
            await Assert.ThrowsAsync<HttpRequestException>(() => call);
        // All three failing calls shared one trip, so the server saw one request.
        Assert.Equal(1, server.Requests);
    }
}
