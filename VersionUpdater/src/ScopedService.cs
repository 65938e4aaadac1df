using Pelridex.Shared.Infrastructure.Commands;
using Pelridex.Shared.Infrastructure.PublishingServices;
using Pelridex.Shared.Infrastructure.RepositoryServices;

/// <summary>
/// Sets the updater going: joins the publishing handler to the command bus, runs the log cleanup loop,
/// and brings up the session watchdog and the publishing heartbeat (their timers start when they are
/// created).
/// </summary>
internal class ScopedService(
    ICommandBus commandBus,
    LogPublishingService logPublishingService,
    SessionTaskScheduler sessionTaskScheduler,
    LogPublishScheduler logPublishScheduler)
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await commandBus.RegisterHandler<PublishLogCommand>(typeof(LogPublishingService));
        await logPublishingService.StartAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => logPublishingService.StopAsync(cancellationToken);
}
