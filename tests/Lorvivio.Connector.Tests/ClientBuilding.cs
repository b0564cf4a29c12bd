using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Connector.Tests;

public static class ClientBuilding
{
    /// <summary>
    /// A client from IHttpClientFactory, registered with the server as base address and the given
    /// features added to its builder.
    /// </summary>
    public static HttpClient Client(this LoopbackServer server, Action<IHttpClientBuilder> configure)
        => server.Clients(configure)[0];

    /// <summary>
    /// Clients registered in one container, in the order given, each as Client registers its one.
    /// </summary>
    public static HttpClient[] Clients(this LoopbackServer server, params Action<IHttpClientBuilder>[] configure)
    {
        var services = new ServiceCollection();
        for (var i = 0; i < configure.Length; i++)
            configure[i](services.AddHttpClient($"test{i}", c => c.BaseAddress = new Uri(server.Url)));
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return configure.Select((_, i) => factory.CreateClient($"test{i}")).ToArray();
    }
}
