/*
 * An HTTP server on 127.0.0.1 and a free port that answers each request with the given handler
 * and counts the requests it receives. ExampleApi runs on it, and the tests link this file for
 * their own servers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lorvivio.Connector.Example;

public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Interlocked.Increment(ref _requests);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await handle(context);
                        context.Response.Close();
                    }
                    catch
                    {
                        // A handler that throws drops the connection in the middle of the body.
                        context.Response.ContentLength64 = 1;
                        context.Response.OutputStream.Flush();
                        context.Response.Abort();
                    }
                });
            }
        });
    }

    public string Url { get; }

    public int Requests => Volatile.Read(ref _requests);

    public static async Task WriteAsync(HttpListenerContext context, string body, int status = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
