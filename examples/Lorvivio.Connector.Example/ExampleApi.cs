/*
 * A small API on 127.0.0.1 that stands in for the remote service a user of the library would
 * call. It serves items 1 to 45 in pages (page/per_page, offset/limit, or cursor/limit under
 * /items/cursor, with a Link header pointing at the next page), an in-memory /todos collection,
 * /limited, which answers 429 with Retry-After once before it succeeds, and /slow, which answers
 * after a pause. It counts the requests it receives.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Lorvivio.Connector.Example;

public record Item(int Id, string Name);

public record Todo(int Id, string Title);

public sealed class ExampleApi : IDisposable
{
    private static readonly Item[] Items = Enumerable.Range(1, 45).Select(i => new Item(i, $"item {i}")).ToArray();
    private readonly LoopbackServer _server;
    private readonly ConcurrentDictionary<int, Todo> _todos = new();
    private int _nextTodoId;
    private int _limitedCalls;

    public ExampleApi()
    {
        _server = new LoopbackServer(AnswerAsync);
    }

    public string Url => _server.Url;

    public int Requests => _server.Requests;

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var status = 200;
        object? body;

        if (path.StartsWith("/items"))
        {
            var q = request.QueryString;
            var size = int.Parse(q["per_page"] ?? q["limit"] ?? "20");
            var start = int.Parse(q["offset"] ?? q["cursor"] ?? "0") + (int.Parse(q["page"] ?? "1") - 1) * size;
            var page = Items.Skip(start).Take(size).ToArray();
            var more = start + size < Items.Length;
            if (more)
                context.Response.AddHeader("Link", $"<{Url}items?offset={start + size}&limit={size}>; rel=\"next\"");
            body = path == "/items/cursor" ? new { data = page, next_cursor = more ? $"{start + size}" : null } : page;
        }
        else if (path.StartsWith("/todos"))
        {
            var id = path.Length > 6 ? int.Parse(path[7..]) : 0;
            var sent = request.HasEntityBody
                ? await JsonSerializer.DeserializeAsync<Todo>(request.InputStream, JsonSerializerOptions.Web)
                : null;
            switch (request.HttpMethod)
            {
                case "GET" when id == 0: body = _todos.Values.OrderBy(t => t.Id); break;
                case "GET": body = _todos.GetValueOrDefault(id); break;
                case "POST": id = Interlocked.Increment(ref _nextTodoId); body = _todos[id] = sent! with { Id = id }; break;
                case "PUT": body = _todos.ContainsKey(id) ? _todos[id] = sent! with { Id = id } : null; break;
                default: body = _todos.TryRemove(id, out _) ? "deleted" : null; break;
            }
            status = body is null ? 404 : 200;
        }
        else if (path == "/limited" && Interlocked.Increment(ref _limitedCalls) == 1)
        {
            context.Response.AddHeader("Retry-After", "1");
            (status, body) = (429, "slow down");
        }
        else
        {
            if (path == "/slow")
                await Task.Delay(500);
            body = $"{request.HttpMethod} {path} at {DateTime.UtcNow:HH:mm:ss.fff}";
        }

        await LoopbackServer.WriteAsync(context, JsonSerializer.Serialize(body, JsonSerializerOptions.Web), status);
    }

    public void Dispose() => _server.Dispose();
}
