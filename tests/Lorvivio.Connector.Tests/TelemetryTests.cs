/*
 * Checks that the telemetry handler records metrics and activities for a request, and that each
 * client tags its request body only as its own options say. Each test uses a fresh Guid-based name
 * for its meter and activity source, and the listeners match only that name, so telemetry from
 * other tests is not picked up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Lorvivio.Connector.Extensions;

namespace Lorvivio.Connector.Tests;

public class TelemetryTests
{
    // Listens to the activities of one source name and returns them as they stop.
    private static (ActivityListener, ConcurrentQueue<Activity>) Listen(string source)
    {
        var activities = new ConcurrentQueue<Activity>();
        var listener = new ActivityListener
        {
            ShouldListenTo = s => s.Name == source,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = activities.Enqueue
        };
        // The registration is global until the listener is disposed, so callers dispose it with
        // using.
        ActivitySource.AddActivityListener(listener);
        return (listener, activities);
    }

    [Fact]
    public async Task RequestIsMeasuredAndTraced()
    {
        var name = $"Tests.{Guid.NewGuid()}";
        using var server = new LoopbackServer(c => LoopbackServer.WriteAsync(c, "{}"));
        var measurements = new ConcurrentQueue<(string, object?)>();
        using var meterListener = new MeterListener
        {
            InstrumentPublished = (i, l) => { if (i.Meter.Name == name) l.EnableMeasurementEvents(i); }
        };
        // Long measurements (the request count) are kept with their status code tag. Double
        // measurements (the duration) are kept with their value.
        meterListener.SetMeasurementEventCallback<long>((i, v, tags, _) =>
            measurements.Enqueue((i.Name, tags.ToArray().FirstOrDefault(t => t.Key == "http.response.status_code").Value)));
        meterListener.SetMeasurementEventCallback<double>((i, v, _, _) => measurements.Enqueue((i.Name, v)));
        meterListener.Start();
        var (listener, activities) = Listen(name);
        using var _ = listener;
        var client = server.Client(b => b.AddTelemetry(o => o.ServiceName = name));

        await client.GetStringAsync("items");

        Assert.Contains(measurements, m => m.Item1 == "http.client.request.count" && Equals(m.Item2, 200));
        Assert.Contains(measurements, m => m.Item1 == "http.client.request.duration");
        var activity = Assert.Single(activities);
        // The status code tag is stored as an int, so it is compared with 200 and not with "200".
        Assert.Equal(200, activity.GetTagItem("http.response.status_code"));
        Assert.Equal(ActivityStatusCode.Ok, activity.Status);
    }

    [Fact]
    public async Task RequestBodyIsTaggedOnlyWhenIncluded()
    {
        var name = $"Tests.{Guid.NewGuid()}";
        var received = new ConcurrentQueue<string>();
        using var server = new LoopbackServer(async c =>
        {
            received.Enqueue(await new StreamReader(c.Request.InputStream).ReadToEndAsync());
            await LoopbackServer.WriteAsync(c, "{}");
        });
        var (listener, activities) = Listen(name);
        using var _ = listener;
        var body = "{\"name\":\"a rather long body\"}";
        // Both clients in one container, each with its own settings.
        var clients = server.Clients(b => b.AddTelemetry(o =>
        {
            o.ServiceName = name;
            o.IncludeRequestBody = true;
            // With a 10-character limit, the tag holds body[..10] and not the whole body.
            o.MaxRequestBodySize = 10;
        }), b => b.AddTelemetry(o => o.ServiceName = name));
        var (client, plainClient) = (clients[0], clients[1]);

        await client.PostAsync("items", new StringContent(body));
        await plainClient.PostAsync("items", new StringContent(body));

        // Both requests reach the server with the full body; the size limit trims only the tag.
        Assert.Equal([body, body], received);
        // The calls run one after another, so activities stop in the same order: the including
        // client's comes first, and the plain client's has no body tag.
        Assert.Equal([body[..10], null], activities.Select(a => a.GetTagItem("http.request.body")));
    }
}
