/*
 * Registers pagination defaults and a client factory in a dependency injection container. Both
 * overloads build one PaginationOptions instance, run the optional configure callback on it once
 * at registration, and add it as a singleton; the second also passes caller-given JSON options to
 * the factory.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Lorvivio.Connector.Pagination;

/// <summary>
/// Extension methods for adding pagination services.
/// </summary>
public static class PaginationServiceCollectionExtensions
{
    /// <summary>
    /// Adds pagination services to the service collection.
    /// </summary>
    public static IServiceCollection AddPagination(
        this IServiceCollection services,
        Action<PaginationOptions>? configureDefaults = null)
    {
        var options = new PaginationOptions();
        configureDefaults?.Invoke(options);

        services.AddSingleton(options);
        services.AddSingleton<IPaginatedClientFactory, PaginatedClientFactory>();

        return services;
    }

    /// <summary>
    /// Adds pagination services with custom JSON options.
    /// </summary>
    public static IServiceCollection AddPagination(
        this IServiceCollection services,
        JsonSerializerOptions jsonOptions,
        Action<PaginationOptions>? configureDefaults = null)
    {
        var options = new PaginationOptions();
        configureDefaults?.Invoke(options);

        services.AddSingleton(options);
        // Resolving this needs an IHttpClientFactory registration, such as from AddHttpClient, or
        // GetRequiredService throws.
        services.AddSingleton<IPaginatedClientFactory>(sp =>
            new PaginatedClientFactory(sp.GetRequiredService<IHttpClientFactory>(), jsonOptions));

        return services;
    }
}
