/*
 * Adds caching, rate limiting, duplicate-request merging and telemetry handlers to a named or
 * typed HttpClient during service registration. Each Add method builds its options object, runs
 * the caller's callback on it right away, registers it as a singleton, and appends a handler
 * factory that hands that same options object to each handler, so clients registered with
 * different settings each keep their own. AddConnectorFeatures calls these methods
 * in a fixed order, driven by the switches and callbacks in ConnectorFeaturesOptions. That order
 * decides how the handlers nest around each outgoing request.
 */
using Lorvivio.Connector.Caching;
using Lorvivio.Connector.RateLimiting;
using Lorvivio.Connector.Deduplication;
using Lorvivio.Connector.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Connector.Extensions;

/// <summary>
/// Extension methods for configuring HttpClientBuilder with connector features.
/// </summary>
public static class HttpClientBuilderExtensions
{
    /// <summary>
    /// Adds caching support to the HttpClient.
    /// </summary>
    public static IHttpClientBuilder AddCaching(
        this IHttpClientBuilder builder,
        Action<CacheOptions>? configure = null)
    {
        // The callback runs once, here at registration time, not each time a client is created; a
        // null callback leaves every option at its default.
        var options = new CacheOptions();
        configure?.Invoke(options);

        // Register options and cache store so they are available via DI and the cached client
        builder.Services.AddSingleton(options);
        // The store is built lazily on first use and reads MaxCacheSize from the captured options,
        // so a callback setting it to 500 yields a MemoryCacheStore(500) for this client.
        var store = new Lazy<ICacheStore>(() => new MemoryCacheStore(options.MaxCacheSize));
        builder.Services.AddSingleton<ICacheStore>(sp =>
        {
            return store.Value;
        });

        // The factory runs whenever the client's handler chain is built, so each chain gets a
        // fresh CachingHandler. Because the store is built once, cached entries outlive any
        // single handler instance.
        return builder.AddHttpMessageHandler(sp =>
        {
            return new CachingHandler(store.Value, options);
        });
    }

    /// <summary>
    /// Adds caching support to the HttpClient with a custom cache store.
    /// </summary>
    public static IHttpClientBuilder AddCaching(
        this IHttpClientBuilder builder,
        ICacheStore cacheStore,
        Action<CacheOptions>? configure = null)
    {
        var options = new CacheOptions();
        configure?.Invoke(options);

        // Register options and provided cache store for DI consumers
        builder.Services.AddSingleton(options);
        // The caller's instance is registered as is, so other services resolving it share the same
        // entries as this handler.
        builder.Services.AddSingleton(cacheStore);

        return builder.AddHttpMessageHandler(sp =>
        {
            // The handler takes the cacheStore argument directly rather than resolving
            // ICacheStore, so it always uses the instance passed to this method.
            return new CachingHandler(cacheStore, options);
        });
    }

    /// <summary>
    /// Adds rate limiting support to the HttpClient.
    /// </summary>
    public static IHttpClientBuilder AddRateLimiting(
        this IHttpClientBuilder builder,
        Action<RateLimitOptions>? configure = null)
    {
        var options = new RateLimitOptions();
        configure?.Invoke(options);

        builder.Services.AddSingleton(options);

        // Like the caching factory, this creates a new handler per chain from this call's
        // options, so every handler instance of this client reads the same settings object.
        return builder.AddHttpMessageHandler(sp =>
        {
            return new RateLimitingHandler(options);
        });
    }

    /// <summary>
    /// Adds deduplication support to the HttpClient.
    /// </summary>
    public static IHttpClientBuilder AddDeduplication(
        this IHttpClientBuilder builder,
        Action<DeduplicationOptions>? configure = null)
    {
        var options = new DeduplicationOptions();
        configure?.Invoke(options);

        builder.Services.AddSingleton(options);

        return builder.AddHttpMessageHandler(sp =>
        {
            return new DeduplicationHandler(options);
        });
    }

    /// <summary>
    /// Adds telemetry/metrics collection to the HttpClient.
    /// </summary>
    public static IHttpClientBuilder AddTelemetry(
        this IHttpClientBuilder builder,
        Action<TelemetryOptions>? configure = null)
    {
        var options = new TelemetryOptions();
        configure?.Invoke(options);

        builder.Services.AddSingleton(options);

        return builder.AddHttpMessageHandler(sp =>
        {
            return new TelemetryHandler(options);
        });
    }

    /// <summary>
    /// Configures all connector features at once.
    /// </summary>
    public static IHttpClientBuilder AddConnectorFeatures(
        this IHttpClientBuilder builder,
        Action<ConnectorFeaturesOptions>? configure = null)
    {
        // With no callback, all four features are enabled with default settings.
        var options = new ConnectorFeaturesOptions();
        configure?.Invoke(options);

        // The call order below sets the nesting, because earlier-added handlers wrap later ones.
        // Telemetry is outermost, then deduplication, then caching, with rate limiting closest to
        // the primary handler. Reordering these calls changes which requests each handler sees.
        if (options.EnableTelemetry)
        {
            // A null ConfigureTelemetry is passed through unchanged and results in default
            // TelemetryOptions.
            builder.AddTelemetry(options.ConfigureTelemetry);
        }

        if (options.EnableDeduplication)
        {
            builder.AddDeduplication(options.ConfigureDeduplication);
        }

        if (options.EnableCaching)
        {
            builder.AddCaching(options.ConfigureCaching);
        }

        if (options.EnableRateLimiting)
        {
            builder.AddRateLimiting(options.ConfigureRateLimiting);
        }

        // Returns the same builder so callers can keep chaining registrations.
        return builder;
    }
}

/// <summary>
/// Options for configuring all connector features together.
/// </summary>
public class ConnectorFeaturesOptions
{
    /// <summary>
    /// Each Enable flag defaults to true; setting one to false skips that feature entirely, and a
    /// null Configure callback keeps that feature's defaults.
    /// </summary>
    public bool EnableCaching { get; set; } = true;
    public Action<CacheOptions>? ConfigureCaching { get; set; }

    public bool EnableRateLimiting { get; set; } = true;
    public Action<RateLimitOptions>? ConfigureRateLimiting { get; set; }

    public bool EnableDeduplication { get; set; } = true;
    public Action<DeduplicationOptions>? ConfigureDeduplication { get; set; }

    public bool EnableTelemetry { get; set; } = true;
    public Action<TelemetryOptions>? ConfigureTelemetry { get; set; }
}
