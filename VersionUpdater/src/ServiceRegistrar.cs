/*
 * Fills the dependency-injection container for the updater process: the two command buses are
 * singletons, while token providers, serialization, HTTP request building and log publishing
 * services get one instance per scope. Three SQLite context factories are registered, two on the
 * primary data file and the logger on a separate secondary file. A named HTTP client with its own
 * timeouts is added for callers that request it by name.
 */
using System;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelridex.Shared.Infrastructure;
using Pelridex.Shared.Infrastructure.CommandHandlers;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Shared.Infrastructure.RepositoryServices;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.VersionUpdater.RepositoryServices;
using Meltelix.Core.Infrastructure;
using Meltelix.Core.Infrastructure.Serializers;
using Pelridex.Shared.Infrastructure.PublishingServices;

internal class ServiceRegistrar
{
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<ILogCommandBus, LogCommandBus>();
        services.AddSingleton<ICommandBus, CommandBus>();
        services.AddScoped<ITransTokenProvider, TransTokenProvider>();
        services.AddScoped<IAccessTokenProvider, AccessTokenProvider>();
        // Updater and shared contexts get identical connection strings, so both open the same
        // database file; path and name are joined with no separator added, and Pooling=false turns
        // off connection pooling for these connections.
        services.AddDbContextFactory<UpdaterDbContext>(
          o => o.UseSqlite($"Data Source={ProcessInfo.PrimaryDataPath}{ProcessInfo.ShortName};Pooling=false;"));
        services.AddDbContextFactory<SharedDbContext>(
            o => o.UseSqlite($"Data Source={ProcessInfo.PrimaryDataPath}{ProcessInfo.ShortName};Pooling=false;"));
        services.AddDbContextFactory<LoggerDbContext>(
            o => o.UseSqlite($"Data Source={ProcessInfo.SecondaryDataPath}{ProcessInfo.ShortName};Pooling=false;"));

        services.AddScoped<IHttpRequestFactory, HttpRequestFactory>();
        services.AddScoped<ITextSerializer, JsonTextSerializer>();
        services.AddScoped<LogPublishingService>();
        services.AddScoped<ITokenProvider, TokenProvider>();
        services.AddScoped<LogCommandHandlers>();
        services.AddScoped<LogPublishScheduler>();

        services.AddScoped<ScopedService>()
            .AddScoped<SessionTaskScheduler>();

        // The client is resolved by this name through IHttpClientFactory.
        services.AddHttpClient(Constants.HttpClientNames.TransTokenProviderBackchannelClient, client =>
            {
                // The 30-second timeout bounds each whole request, while the 5-second connect
                // timeout bounds only opening the connection; the two-minute lifetime retires
                // pooled connections so fresh ones are made.
                client.Timeout = TimeSpan.FromSeconds(30);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(4),
                ConnectTimeout = TimeSpan.FromSeconds(5),
            });
    }
}
