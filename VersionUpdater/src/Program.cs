using Meltelix.Core.Infrastructure.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pelridex.Shared.Infrastructure;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.VersionUpdater.RepositoryServices;

// Settings come from appsettings.json beside the program, then the environment and the command line.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
Config.Load(builder.Configuration);
ServiceRegistrar.RegisterServices(builder.Services);

// The host is not disposed: the session watchdog's and the heartbeat's timers run until the process
// ends and keep using its logger factory and services.
var host = builder.Build();
ApplicationLoggerFactory.AddLoggerFactory(host.Services.GetRequiredService<ILoggerFactory>());

Directory.CreateDirectory(ProcessInfo.PrimaryDataPath);
Directory.CreateDirectory(ProcessInfo.SecondaryDataPath);
await CreateDatabaseAsync<SharedDbContext>();
await CreateDatabaseAsync<UpdaterDbContext>();
await CreateDatabaseAsync<LoggerDbContext>();

using var scope = host.Services.CreateScope();
var scopedService = scope.ServiceProvider.GetRequiredService<ScopedService>();
await scopedService.StartAsync(CancellationToken.None);
await host.StartAsync();
await host.WaitForShutdownAsync();
await scopedService.StopAsync(CancellationToken.None);

async Task CreateDatabaseAsync<TContext>() where TContext : DbContext
{
    await using var dbContext = await host.Services.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContextAsync();
    await dbContext.Database.EnsureCreatedAsync();
}
