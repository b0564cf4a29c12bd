/*
 * Sends three overlapping GETs and then one later GET to a server that takes 200 ms per answer.
 * With caching, the later GET is served from storage, leaving one request; without caching, it
 * makes a second trip.
 */
using Lorvivio.Connector.Extensions;

namespace Lorvivio.Connector.Tests;

public class ConnectorFeaturesTests
{
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public async Task FeaturesWorkTogetherAndCanBeSwitchedOff(bool caching, int expectedRequests)
    {
        using var server = new LoopbackServer(async c =>
        {
            await Task.Delay(200);
            await LoopbackServer.WriteAsync(c, "ok");
        });
        var client = server.Client(b => b.AddConnectorFeatures(o => o.EnableCaching = caching));

        await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => client.GetStringAsync("a")));
        Assert.Equal("ok", await client.GetStringAsync("a"));

        Assert.Equal(expectedRequests, server.Requests);
    }
}
