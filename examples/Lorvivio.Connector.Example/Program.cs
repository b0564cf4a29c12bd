// Shows each feature of the library once against ExampleApi, a loopback stand-in for a remote
// service, and prints what came back and how many requests the server saw. Any failed call ends
// the program with an exception and a non-zero exit code.
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Lorvivio.Connector.Clients;
using Lorvivio.Connector.Example;
using Lorvivio.Connector.Extensions;
using Lorvivio.Connector.Pagination;
using Microsoft.Extensions.DependencyInjection;
using Refit;

// ExampleApi's constructor starts listening on a free loopback port. Disposing it at the end
// closes the listener.
using var api = new ExampleApi();

// Telemetry goes to the default source and meter name, Lorvivio.Connector.
var measurements = new List<string>();
// Only instruments of the meter named Lorvivio.Connector get measurement events. Any other meter
// published in the process is ignored.
using var meterListener = new MeterListener
{
    InstrumentPublished = (instrument, listener) =>
    {
        if (instrument.Meter.Name == "Lorvivio.Connector")
            listener.EnableMeasurementEvents(instrument);
    }
};
// Both callbacks take the list's lock, because measurements may be recorded by requests running at
// the same time, such as the five concurrent GETs below.
meterListener.SetMeasurementEventCallback<double>((i, value, _, _) => { lock (measurements) measurements.Add($"{i.Name}={value:F1}"); });
meterListener.SetMeasurementEventCallback<long>((i, value, _, _) => { lock (measurements) measurements.Add($"{i.Name}={value}"); });
meterListener.Start();
// Each activity that stops overwrites this variable, so the line printed later shows only the most
// recent one.
Activity? lastActivity = null;
// Without a Sample callback that returns a recording result, no activity would be created for this
// listener, and its tags would not be filled.
using var activityListener = new ActivityListener
{
    ShouldListenTo = source => source.Name == "Lorvivio.Connector",
    Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
    ActivityStopped = activity => lastActivity = activity
};
ActivitySource.AddActivityListener(activityListener);

var services = new ServiceCollection();
// Only the api client gets the connector features. Its cached responses stay fresh for one minute
// instead of the default five.
services.AddHttpClient("api", c => c.BaseAddress = new Uri(api.Url))
    .AddConnectorFeatures(o => o.ConfigureCaching = cache => cache.CacheDuration = TimeSpan.FromMinutes(1));
// This client has no connector features, so its GETs are never cached, and the list read after the
// delete reflects the delete.
services.AddHttpClient("todos", c => c.BaseAddress = new Uri(api.Url + "todos"));
services.AddPagination();
using var provider = services.BuildServiceProvider();
var factory = provider.GetRequiredService<IHttpClientFactory>();
var client = factory.CreateClient("api");

// Report prints how many requests the server received since the previous Report, then moves this
// baseline. For example, if the second hello is served from the cache, it prints 1 request(s).
var seen = api.Requests;
void Report(string what, object result)
{
    Console.WriteLine($"{what}: {result} (server saw {api.Requests - seen} request(s))");
    seen = api.Requests;
}

var first = await client.GetStringAsync("hello");
var second = await client.GetStringAsync("hello");
Report("cached GET, twice", $"{first} / {second}");

// The /slow endpoint pauses 500 ms, so the five GETs overlap. Separate trips would usually carry
// different timestamps in their bodies, so one distinct answer means they shared a response.
var merged = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => client.GetStringAsync("slow")));
Report("5 concurrent GETs", $"{merged.Distinct().Count()} distinct answer(s)");

var watch = Stopwatch.StartNew();
// /limited answers 429 only on its first call, because its counter reaches 1 only once. The
// elapsed time therefore includes any wait before the call that succeeds.
var limited = await client.GetStringAsync("limited");
Report("429 with Retry-After", $"{limited} after {watch.Elapsed.TotalSeconds:F1} s");

Console.WriteLine($"telemetry: {measurements.Count} measurements, e.g. {string.Join(", ", measurements.Take(3))}");
Console.WriteLine($"last activity: {lastActivity?.DisplayName} {lastActivity?.GetTagItem("url.path")} -> {lastActivity?.GetTagItem("http.response.status_code")}");

// The server uses 20 items per page by default, so 45 items come in pages of 20, 20 and 5. For the
// cursor style, the cursors are "20", then "40", then null, which stops the paging.
var pages = provider.GetRequiredService<IPaginatedClientFactory>().Create("api");
Report("page style", (await pages.GetAllAsync<Item>("items").ToListAsync()).Count + " items");
Report("offset style", (await pages.GetAllWithOffsetAsync<Item>("items").ToListAsync()).Count + " items");
Report("cursor style", (await pages.GetAllWithCursorAsync<Item>("items/cursor").ToListAsync()).Count + " items");
Report("Link header style", (await pages.GetAllWithLinkHeaderAsync<Item>("items").ToListAsync()).Count + " items");

var todos = RestService.For<IRefitClient<Todo, int>>(factory.CreateClient("todos"));
var created = await todos.CreateAsync(new Todo(0, "try the library"));
Report("Refit create", created);
// PUT succeeds only for an id the server already holds. An unknown id gets a 404.
Report("Refit update", await todos.UpdateAsync(created.Id, created with { Title = "tried the library" }));
Report("Refit get by id", await todos.GetByIdAsync(created.Id));
Report("Refit get all", string.Join(", ", await todos.GetAllAsync()));
await todos.DeleteAsync(created.Id);
Report("Refit delete", $"{(await todos.GetAllAsync()).Count()} todos left");
