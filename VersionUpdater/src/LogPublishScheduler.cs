/*
 * Queues a PublishLogCommand on the injected command bus over and over. The constructor starts a
 * timer that first fires after five seconds. Each callback queues the command, then pushes the
 * next run ten seconds out.
 */
using System;
using Pelridex.Shared.Infrastructure.Commands;
using Pelridex.Shared.Infrastructure.RepositoryServices;


class LogPublishScheduler
{
    private readonly ICommandBus _commandBus;
    private System.Threading.Timer? _heartbeatTimer;
    private TimeSpan _heartbeatInterval;
    public LogPublishScheduler(ICommandBus commandBus)
    {
        _commandBus = commandBus;
        SetupHeartBeat();
    }

    private void SetupHeartBeat()
    {
        _heartbeatTimer = new System.Threading.Timer(async (state) =>
        {
            try
            {
                await _commandBus.AddCommandAsync(new PublishLogCommand());
            }
            catch (Exception)
            {
            }
            finally
            {
                _heartbeatTimer.Change(TimeSpan.FromSeconds(10), _heartbeatInterval);
            }
        });
        // The single-argument Timer constructor leaves the timer idle, so the period is set here
        // before Change first starts it.
        _heartbeatInterval = TimeSpan.FromMilliseconds(9900);
        _heartbeatTimer.Change(TimeSpan.FromSeconds(5), _heartbeatInterval);
    }

}
