using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Connector.Tests;

public static class ClientBuilding
{
    /// <summary>
    /// A client from IHttpClientFactory, registered with the server as base address and the given
    /// features added to its builder.
    /// </summary>
    public static HttpClient Client(this LoopbackServer server, Action<IHttpClientBuilder> configure)
    {
        var services = new ServiceCollection();
        configure(services.AddHttpClient("test", c => c.BaseAddress = new Uri(server.Url)));
        return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("test");
    }
}
