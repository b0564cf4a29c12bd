/*
 * Sends requests through a local loopback server to check three behaviours of the client's rate
 * limiting: retrying a 429 after its Retry-After delay, spreading a burst over time with either
 * window kind, and rejecting calls once the wait queue is full. Each test counts what the server
 * actually received and compares it with what the client and its callbacks reported.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Lorvivio.Connector.Extensions;
using Lorvivio.Connector.RateLimiting;

namespace Lorvivio.Connector.Tests;

public class RateLimitingTests
{
    [Fact]
    public async Task TooManyRequestsIsRetriedAfterRetryAfter()
    {
        var count = 0;
        using var server = new LoopbackServer(c =>
        {
            // The atomic increment makes only the first request get the Retry-After header and a
            // 429; every later request gets 200.
            if (Interlocked.Increment(ref count) == 1)
                c.Response.AddHeader("Retry-After", "1");
            return LoopbackServer.WriteAsync(c, "ok", count == 1 ? 429 : 200);
        });
        var events = new List<RateLimitEvent>();
        var client = server.Client(b => b.AddRateLimiting(o => o.OnRateLimited = events.Add));

        var watch = Stopwatch.StartNew();
        Assert.Equal("ok", await client.GetStringAsync("limited"));

        Assert.Equal(2, server.Requests);
        // The retry waited about the one second the header asked for; the margin below a full
        // second allows for timer resolution.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(0.9));
        Assert.Equal(RateLimitReason.ServerRateLimited, Assert.Single(events).Reason);
        // The reported delay is the header's value, one second.
        Assert.Equal(TimeSpan.FromSeconds(1), events[0].Delay);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BurstIsSpreadOverTheSeconds(bool slidingWindow)
    {
        var arrivals = new ConcurrentBag<TimeSpan>();
        var watch = Stopwatch.StartNew();
        using var server = new LoopbackServer(c =>
        {
            arrivals.Add(watch.Elapsed);
            return LoopbackServer.WriteAsync(c, "ok");
        });
        var client = server.Client(b => b.AddRateLimiting(o =>
        {
            o.MaxRequestsPerSecond = 20;
            // The concurrency limit is set well above the 60 requests, so only the per-second rate
            // can hold them back.
            o.MaxConcurrentRequests = 100;
            o.UseSlidingWindow = slidingWindow;
        }));

        await Task.WhenAll(Enumerable.Range(0, 60).Select(_ => client.GetStringAsync("burst")));

        // At 20 a second, the 40 requests beyond the first 20 take two more seconds; a burst let
        // through would send them within the first. A busy machine only delays arrivals further.
        var last = arrivals.Max();
        Assert.True(last >= TimeSpan.FromSeconds(1.5), $"last arrival at {last}");
    }

    [Fact]
    public async Task RequestsBeyondTheQueueAreRejected()
    {
        using var server = new LoopbackServer(async c =>
        {
            // Holding each response for 300 ms keeps the first call in flight while the others
            // arrive, so the queue fills.
            await Task.Delay(300);
            await LoopbackServer.WriteAsync(c, "ok");
        });
        var rejected = 0;
        // A client registered after this one, with the default limits, leaves these in force.
        var client = server.Clients(b => b.AddRateLimiting(o =>
        {
            // With one call running and one waiting, five simultaneous calls split as 1 sent, 1
            // queued and sent after it, and 3 rejected, which gives the 2 and 3 asserted below.
            o.MaxConcurrentRequests = 1;
            o.MaxQueueSize = 1;
            o.OnRequestRejected = _ => Interlocked.Increment(ref rejected);
        }), b => b.AddRateLimiting())[0];

        var calls = Enumerable.Range(0, 5).Select(_ => client.GetStringAsync("slow")).ToArray();
        var results = await Task.WhenAll(calls.Select(async call =>
        {
            // Turning a rejection into a marker lets WhenAll wait for every call instead of
            // faulting on the first rejection.
            try { return await call; }
            catch (RateLimitExceededException) { return "rejected"; }
        }));

        Assert.Equal(2, results.Count(r => r == "ok"));
        Assert.Equal(3, rejected);
        Assert.Equal(2, server.Requests);
    }
}
