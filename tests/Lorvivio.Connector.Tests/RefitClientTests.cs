using System.Collections.Concurrent;
using System.Text.Json;
using Lorvivio.Connector.Clients;
using Refit;

namespace Lorvivio.Connector.Tests;

public class RefitClientTests
{
    public record Todo(int Id, string Title);

    [Fact]
    public async Task CrudCallsReachTheServerThroughTheCheckedInClient()
    {
        // An in-memory /todos collection.
        var todos = new ConcurrentDictionary<int, Todo>();
        using var server = new LoopbackServer(async c =>
        {
            var segments = c.Request.Url!.Segments;
            var id = segments.Length > 2 ? int.Parse(segments[2]) : 0;
            var sent = c.Request.HasEntityBody
                ? await JsonSerializer.DeserializeAsync<Todo>(c.Request.InputStream, JsonSerializerOptions.Web)
                : null;
            // A POST takes the id Count + 1, so the first create gets 1 and the second 2. A delete
            // answers "" when it removed something, and null otherwise.
            object? result = (c.Request.HttpMethod, id) switch
            {
                ("GET", 0) => todos.Values.OrderBy(t => t.Id),
                ("GET", _) => todos.GetValueOrDefault(id),
                ("POST", _) => todos[todos.Count + 1] = sent! with { Id = todos.Count + 1 },
                ("PUT", _) => todos[id] = sent! with { Id = id },
                _ => todos.TryRemove(id, out var _) ? "" : null
            };
            // A null result, from an unknown id, becomes a 404, which Refit raises as the
            // ApiException checked at the end.
            await LoopbackServer.WriteAsync(c, JsonSerializer.Serialize(result, JsonSerializerOptions.Web), result is null ? 404 : 200);
        });
        var api = RestService.For<IRefitClient<Todo, int>>(new HttpClient { BaseAddress = new Uri(server.Url + "todos") });

        // Pins which Refit implementation type serves the generic interface.
        Assert.Equal("Refit.Implementation.GeneratedLorvivio_Connector+LorvivioConnectorClientsIRefitClient`2",
            api.GetType().GetGenericTypeDefinition().FullName);
        // The id 0 that is sent is ignored, because the server assigns it.
        Assert.Equal(new Todo(1, "write"), await api.CreateAsync(new Todo(0, "write")));
        Assert.Equal(new Todo(2, "test"), await api.CreateAsync(new Todo(0, "test")));
        Assert.Equal(new Todo(2, "ship"), await api.UpdateAsync(2, new Todo(0, "ship")));
        Assert.Equal(new Todo(2, "ship"), await api.GetByIdAsync(2));
        await api.DeleteAsync(1);
        Assert.Equal([new Todo(2, "ship")], await api.GetAllAsync());
        var missing = await Assert.ThrowsAsync<ApiException>(() => api.GetByIdAsync(1));
        Assert.Equal(404, (int)missing.StatusCode);
    }
}
