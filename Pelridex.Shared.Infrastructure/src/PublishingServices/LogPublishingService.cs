/*
 * Keeps the local logger database small and forwards recurring errors upstream. A hosted loop
 * wakes every six minutes and calls Cleanup, which does work only once a day has passed since its
 * last run, deleting old log and troubleshoot rows. Separately, Handle checks the subscription's
 * transport token level in the shared database, selects up to fifty qualifying log rows, publishes
 * each through the log command bus, and stamps each successful row in the logger database. Every
 * database step opens its own short-lived context from a factory; the only mutable field,
 * _lastCleanup, is read and written by the loop alone.
 */
namespace Pelridex.Shared.Infrastructure.PublishingServices;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using HttpClientHelpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Commands;
using Models;
using Newtonsoft.Json;
using RepositoryServices;
using RepositoryServices.SqliteDb;
using RepositoryServices.SqliteDb.Entities;

/// <summary>
/// Hosted loop that prunes the local logger database about once a day; as the handler of
/// PublishLogCommand it picks frequent recent errors and hands them to the log command bus.
/// </summary>
public class LogPublishingService : BackgroundService, ICommandHandler<PublishLogCommand>
{
    private readonly IHttpRequestFactory _httpRequest;
    private readonly ILogCommandBus _logCommandBus;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Time between loop passes; because of the one-day gate in Cleanup, most passes return without
    /// touching the database.
    /// </summary>
    private TimeSpan _delay;
    /// <summary>
    /// Held only in memory and starts at default, so the first pass after each start of the service
    /// always prunes.
    /// </summary>
    private DateTime _lastCleanup;
    private IAccessTokenProvider _accessTokenProvider;
    /// <summary>
    /// Selects which of the subscription's transport tokens UserCanPublish reads the level from.
    /// </summary>
    private readonly string _scheme;

    /// <summary>
    /// The shared database holds subscriptions, while the logger database holds the log and
    /// troubleshoot rows.
    /// </summary>
    private readonly IDbContextFactory<SharedDbContext> _sharedDbContextFactory;
    private readonly IDbContextFactory<LoggerDbContext> _loggerDbContextFactory;

    public LogPublishingService(IHttpRequestFactory httpRequest,
        ILogCommandBus logCommandBus,
        IAccessTokenProvider accessTokenProvider,
        IDbContextFactory<SharedDbContext> sharedDbContextFactory,
        IDbContextFactory<LoggerDbContext> loggerDbContextFactory)
    {
        _httpRequest = httpRequest;
        _logCommandBus = logCommandBus;
        _accessTokenProvider = accessTokenProvider;
        _sharedDbContextFactory = sharedDbContextFactory;
        _loggerDbContextFactory = loggerDbContextFactory;
        _logger = ApplicationLoggerFactory.CreateLogger<LogPublishingService>();
        _delay = TimeSpan.FromMinutes(6);
        _scheme = "UserTokenScheme";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation($"Started {nameof(LogPublishingService)}");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Failures inside Cleanup are swallowed here so that one bad pass does not
                    // stop the loop.
                    await Cleanup(stoppingToken);
                }
                catch (Exception)
                {
                }

                // Cancelling stoppingToken during the wait throws out of Task.Delay, which ends
                // the loop through the outer catch and then the finally.
                await Task.Delay(_delay, stoppingToken);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"{nameof(LogPublishingService)} has caught an exception");
        }
        finally
        {
            _logger.LogInformation($"{nameof(LogPublishingService)} has completed task execution.");
        }
    }

    /// <summary>
    /// When the subscription allows it, each picked log is published and, once published, marked so
    /// that it is not picked again the same day.
    /// </summary>
    public async Task Handle(PublishLogCommand command)
    {
        if (!await UserCanPublish(CancellationToken.None))
        {
            return;
        }

        foreach (var log in await GetLogsToUpload(CancellationToken.None))
        {
            // Only the success flag matters here; a failed publish leaves the row unmarked, so it
            // can be picked again on a later command.
            var (success, _) = await Publish(log, CancellationToken.None);
            if (!success)
            {
                continue;
            }

            // ExecuteUpdateAsync issues one UPDATE with no change tracking, so the untracked copy
            // from GetLogsToUpload never has to be attached; the increment is computed by the
            // database from the stored column value.
            await using var dbContext = await _loggerDbContextFactory.CreateDbContextAsync();
            await dbContext.Logs.Where(x => x.Id == log.Id).ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.LastPublishedAt, DateTime.UtcNow)
                .SetProperty(x => x.NumberOfTimesPublished, x => x.NumberOfTimesPublished + 1));
        }
    }

    private async Task<bool> UserCanPublish(CancellationToken ct)
    {
        var canPublish = false;

        await using (var dbContext = await _sharedDbContextFactory.CreateDbContextAsync(ct))
        {
            // Without an ordering, any non-deleted subscription may come first; if there is none,
            // the null flows through and the result is false.
            var subscription = await dbContext.Subscriptions.FirstOrDefaultAsync(e => !e.Deleted);

            var transportToken = subscription?.TransportToken?.FirstOrDefault(x => x.Scheme == _scheme);

            // A missing token or level gives false, and only these two exact strings allow
            // publishing.
            canPublish = transportToken?.Level is "Premium" or "Pro";
        }

        return canPublish;
    }

    private async Task<List<LogsEntity>> GetLogsToUpload(CancellationToken ct)
    {
        var logs = new List<LogsEntity>();

        await using (var dbContext = await _loggerDbContextFactory.CreateDbContextAsync(ct))
        {
            // A row qualifies when seen more than twice, last seen within ten days, not yet
            // published since today's UTC midnight and published fewer than three times. For
            // example, a row published at 23:00 UTC yesterday qualifies again after midnight, but
            // never after its third publish.
            logs = await dbContext.Logs
                .AsNoTracking()
                .Where(x => x.Count > 2 && x.LastOccurredAt > DateTime.UtcNow.AddDays(-10)
                                        && (x.LastPublishedAt == default ||
                                            x.LastPublishedAt < DateTime.UtcNow.Date)
                                        && x.NumberOfTimesPublished < 3)
                .OrderByDescending(x => x.Count)
                .Take(50)
                .ToListAsync(ct);
        }

        return logs;
    }

    private async Task Cleanup(CancellationToken ct)
    {
        // With a last cleanup at 08:00, every pass until 08:00 the next day returns here, and the
        // first pass after that prunes.
        if (_lastCleanup != default
            && _lastCleanup > DateTime.UtcNow.AddDays(-1))
        {
            return;
        }

        // Stamped before the deletes, so a failing delete still waits a full day before it is
        // retried.
        _lastCleanup = DateTime.UtcNow;

        try
        {
            // Each delete has its own try, so troubleshoot pruning still runs when log pruning
            // fails.
            await using (var dbContext = await _loggerDbContextFactory.CreateDbContextAsync(ct))
            {
                await dbContext.Logs
                    .Where(x => x.LastOccurredAt == default || x.LastOccurredAt < DateTime.UtcNow.AddDays(-10))
                    .ExecuteDeleteAsync(ct);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            await using (var dbContext = await _loggerDbContextFactory.CreateDbContextAsync(ct))
            {
                await dbContext.Troubleshoots
                    .Where(x => x.StartedAt < DateTime.UtcNow.AddDays(-30))
                    .ExecuteDeleteAsync(ct);
            }
        }
        catch (Exception)
        {
        }
    }

    public async Task<(bool success, bool removeFromPublish)> Publish(LogsEntity log, CancellationToken ct)
    {
        // Both flags stay false unless every step below completes without throwing.
        var success = false;
        var removeFromPublish = false;

        try
        {
            var uri = _httpRequest.GetUri(Settings.API_URI, "Global/Log");

            // The wire model stamps machine, user, IP address and tenant when it is built.
            var data = new LogInputModel
            {
                LogLevel = log.LogLevel,
                Log = log.Log,
                Context = log.Context,
                HashKey = log.HashKey,
                Count = log.Count,
                StartedAt = log.StartedAt,
                LastOccurredAt = log.LastOccurredAt,
                LastPublishedAt = log.LastPublishedAt,
                NumberOfTimesPublished = log.NumberOfTimesPublished
            };

            // The model's property names become the JSON keys, so renaming a member changes the
            // payload.
            var jsonData = JsonConvert.SerializeObject(data);

            var errorMessage = new ExceptionNotificationMessage(jsonData);

            // Success means only that this call returned without throwing; delivery is not
            // confirmed here.
            _logCommandBus.Publish(errorMessage);

            success = true;
            removeFromPublish = true;
        }
        catch (Exception e)
        {
            // The error goes only to the console and reaches Handle as success being false.
            Console.WriteLine(e);
        }

        return (success, removeFromPublish);
    }
}
