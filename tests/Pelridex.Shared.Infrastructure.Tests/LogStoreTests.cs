/*
 * Exercises the log store end to end. Each test starts a fresh service provider against the shared
 * StandInServer fixture, writes rows either through ILogCommandBus or directly through
 * LoggerDbContext, and then polls the database with TestEnvironment.WaitFor because bus delivery
 * happens in the background. Identical errors are expected to merge into one row whose Count
 * grows. Troubleshooting rows are stored only when GlobalData:EnableTroubleshoot is true.
 * LogPublishingService prunes old rows when started, and publishes frequent recent errors only
 * once a Premium subscription exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelridex.Shared.Infrastructure.Commands;
using Pelridex.Shared.Infrastructure.PublishingServices;
using Pelridex.Shared.Infrastructure.RepositoryServices;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;
using Pelridex.Tests;

namespace Pelridex.Shared.Infrastructure.Tests;

public class LogStoreTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// Creates a new context from the registered factory on every call, so each poll reads the
    /// current database contents instead of entities tracked by an earlier context.
    /// </summary>
    private static LoggerDbContext Logs(IServiceProvider services) =>
        services.GetRequiredService<IDbContextFactory<LoggerDbContext>>().CreateDbContext();

    private static async Task AddLogs(IServiceProvider services, params LogsEntity[] logs)
    {
        await using var dbContext = Logs(services);
        dbContext.Logs.AddRange(logs);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Builds an error-level row (LogLevel 4) whose HashKey equals its text, with StartedAt and
    /// LastOccurredAt both daysAgo days in the past. For example, Error("old", 5, 11) gives an
    /// eleven-day-old row that occurred five times.
    /// </summary>
    private static LogsEntity Error(string text, int count, int daysAgo) => new()
    {
        Id = Guid.NewGuid(), Log = text, Context = "Tests.Publish", HashKey = text, LogLevel = 4, Count = count,
        StartedAt = DateTime.UtcNow.AddDays(-daysAgo), LastOccurredAt = DateTime.UtcNow.AddDays(-daysAgo)
    };

    [Fact]
    public async Task ErrorsAndTroubleshootingReachTheirTablesThroughTheBus()
    {
        using var services = TestEnvironment.StartServices(server, new() { ["GlobalData:EnableTroubleshoot"] = "true" });
        var bus = services.GetRequiredService<ILogCommandBus>();

        // Waiting for the first row before logging the same exception again makes the second one
        // arrive after the first is stored, so the test checks merging into an existing row rather
        // than two concurrent inserts.
        NullLogger.Instance.LogException("disk failed", new IOException("full"), "Store", "Save", bus);
        await TestEnvironment.WaitFor(() => Logs(services).Logs.Count(), count => count == 1);
        NullLogger.Instance.LogException("disk failed", new IOException("full"), "Store", "Save", bus);
        NullLogger.Instance.LogTroubleshoot("checking", "Store", "Save", bus);

        // The same message, context and exception give a single row whose Count reaches 2. The
        // context is built from the class and method arguments joined by a dot.
        var error = await TestEnvironment.WaitFor(() => Logs(services).Logs.Single(), log => log.Count == 2);
        Assert.Equal(2, error.Count);
        Assert.Contains("disk failed", error.Log);
        Assert.Equal("Store.Save", error.Context);
        await TestEnvironment.WaitFor(() => Logs(services).Troubleshoots.Count(t => t.Log.Contains("checking")), count => count == 1);
        Assert.Equal(1, Logs(services).Troubleshoots.Count(t => t.Log.Contains("checking")));
        // With troubleshooting on, the logged exception also lands in Troubleshoots and is merged
        // there as well, reaching Count 2.
        var merged = await TestEnvironment.WaitFor(() => Logs(services).Troubleshoots.Single(t => t.Log.Contains("disk failed")), t => t.Count == 2);
        Assert.Equal(2, merged.Count);
    }

    [Fact]
    public async Task TroubleshootingOffStoresNothing()
    {
        using var services = TestEnvironment.StartServices(server, new() { ["GlobalData:EnableTroubleshoot"] = "false" });
        var bus = services.GetRequiredService<ILogCommandBus>();

        NullLogger.Instance.LogTroubleshoot("quiet", "Store", "Save", bus);
        // An error sent straight through the bus still reaches Logs, so the switch only affects
        // troubleshooting rows.
        await bus.AddLogCommandAsync(new AddLogCommand { Context = "Store.Save", LogLevel = Microsoft.Extensions.Logging.LogLevel.Error, Message = "loud" });

        Assert.Empty(Logs(services).Troubleshoots);
        Assert.Single(Logs(services).Logs);
    }

    [Fact]
    public async Task CleanupPrunesOldRowsAtMostOnceADay()
    {
        using var services = TestEnvironment.StartServices(server);
        // The eleven-day-old error and the thirty-one-day-old troubleshoot row are expected to be
        // pruned and the one-day-old error kept, so the combined count settles at 1.
        await AddLogs(services, Error("old", 5, 11), Error("recent", 5, 1));
        await using (var dbContext = Logs(services))
        {
            dbContext.Troubleshoots.Add(new TroubleshootEntity { Id = Guid.NewGuid(), Log = "old", StartedAt = DateTime.UtcNow.AddDays(-31) });
            await dbContext.SaveChangesAsync();
        }
        var service = services.CreateScope().ServiceProvider.GetRequiredService<LogPublishingService>();

        await service.StartAsync(CancellationToken.None);
        await TestEnvironment.WaitFor(() => Logs(services).Logs.Count() + Logs(services).Troubleshoots.Count(), count => count == 1);
        await service.StopAsync(CancellationToken.None);
        Assert.Equal("recent", Logs(services).Logs.Single().Log);
        Assert.Empty(Logs(services).Troubleshoots);

        // A second start of the same service instance on the same day must not prune again, so the
        // new eleven-day-old row survives next to the kept one, giving 2. The fixed 500 ms delay
        // gives an unwanted prune time to happen.
        await AddLogs(services, Error("old again", 5, 11));
        await service.StartAsync(CancellationToken.None);
        await Task.Delay(500);
        await service.StopAsync(CancellationToken.None);
        Assert.Equal(2, Logs(services).Logs.Count());
    }

    [Fact]
    public async Task OnlyAPremiumSubscriptionPublishesFrequentRecentErrorsOnceADay()
    {
        using var services = TestEnvironment.StartServices(server);
        var marker = Guid.NewGuid().ToString();
        // A unique marker separates these rows from logs that other tests sent to the shared
        // server. The rows are Count 3 from one day ago, Count 1 from one day ago and Count 9 from
        // eleven days ago. Only the first is expected to be published.
        await AddLogs(services, Error("frequent " + marker, 3, 1), Error("rare " + marker, 1, 1), Error("old " + marker, 9, 11));
        var service = services.CreateScope().ServiceProvider.GetRequiredService<LogPublishingService>();

        // With no subscription saved, handling the command publishes none of the marked rows.
        await service.Handle(new PublishLogCommand());
        Assert.DoesNotContain(server.ReceivedLogs(), log => log.Contains(marker));

        await using (var shared = services.GetRequiredService<IDbContextFactory<SharedDbContext>>().CreateDbContext())
        {
            shared.Subscriptions.Add(new SubscriptionEntity
            {
                Id = Guid.NewGuid(),
                TransportToken = { new TransportTokenEntity { Id = Guid.NewGuid(), Scheme = "UserTokenScheme", Level = "Premium" } }
            });
            await shared.SaveChangesAsync();
        }
        // Handling twice on the same day must publish the frequent row only once, and the row then
        // records one publication dated today.
        await service.Handle(new PublishLogCommand());
        await service.Handle(new PublishLogCommand());

        var published = server.ReceivedLogs().Where(log => log.Contains(marker)).ToList();
        Assert.Single(published);
        Assert.Contains("frequent " + marker, published[0]);
        var marked = Logs(services).Logs.Single(log => log.Log.StartsWith("frequent"));
        Assert.Equal((1, DateTime.UtcNow.Date), (marked.NumberOfTimesPublished, marked.LastPublishedAt.Date));
    }
}
