/*
 * A one-shot timer, re-armed after each tick, keeps making sure the current user's session has the
 * scheduled task running. Each tick calls StartAsync. If ProcessInfo.IsEnabled is set, it only
 * sets the poll interval to 3 seconds. If a process with the configured name already runs under
 * the current user's name, it does nothing. Otherwise it runs the user's existing scheduled task,
 * or registers and runs one. The interval, flag and counter are static, so all instances share
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using Pelridex.Shared.Infrastructure;
using Pelridex.Shared.Infrastructure.RepositoryServices;

#pragma warning disable S1118
internal class SessionTaskScheduler
{
    private readonly ILogCommandBus _logCommandBus;
    private static TimeSpan _frequencyCheckSession = TimeSpan.FromSeconds(5);
    private readonly ILogger _logger;
    private static bool _hasFirstRound;
    /// <summary>
    /// Counts runs of an existing task since the last registration. Once it reaches 10, the next
    /// tick re-registers instead, which resets it to 0.
    /// </summary>
    private static int _sessionCheckFailedCount;

    public SessionTaskScheduler(ILogCommandBus logCommandBus)
    {
        _logCommandBus = logCommandBus;
        _logger = ApplicationLoggerFactory.CreateLogger("TaskScheduleWorker");
        // Polling starts from the constructor, and the first tick fires after 1 second.
        StartSessionTimer();
    }

    internal async Task StartAsync()
    {
        _logger.LogTroubleshoot($"HasService: {ProcessInfo.IsEnabled}", nameof(StartAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);
        if (ProcessInfo.IsEnabled)
        {
            _frequencyCheckSession = TimeSpan.FromSeconds(3);
            return;
        }

        _logger.LogTroubleshoot("CheckPelridexProcessUsers()", nameof(StartAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);
        if (CheckPelridexProcessUsers())
        {
            _logger.LogTroubleshoot("This is ran in main process running in context of the current user", nameof(StartAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);
            return;
        }

        _logger.LogTroubleshoot("RegisterScheduledTaskAsync()", nameof(StartAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);
        await RegisterScheduledTaskAsync();
        _frequencyCheckSession = TimeSpan.FromSeconds(5);
    }

    internal async Task RegisterScheduledTaskAsync()
    {
        try
        {
            // The task name is the config file name, an underscore and the user id, so id 42 gives
            // "<name>_42". Passing true makes the search cover subfolders as well.
            using var task = Microsoft.Win32.TaskScheduler.TaskService.Instance.FindTask(ProcessInfo.ConfigFileName + $"_{GlobalData.CurrentUser.UserId.Value}", true);
            // Example: with the task found and the count at 9, it runs and the count becomes 10.
            // On the next tick the check fails and execution falls through to registration.
            if (!(task is null) && _sessionCheckFailedCount < 10)
            {
                _sessionCheckFailedCount++;
                _logger.LogTroubleshoot($"Run {ProcessInfo.ConfigFileName + $"_{GlobalData.CurrentUser.UserId.Value}"}", nameof(RegisterScheduledTaskAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);

                task.Run();
                _hasFirstRound = true;
                _frequencyCheckSession = TimeSpan.FromSeconds(5);
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(nameof(SessionTaskScheduler), ex, nameof(RegisterScheduledTaskAsync), nameof(SessionTaskScheduler), _logCommandBus, true);
        }
        // This is reached when no task was found, when the count hit 10, or when the lookup or run
        // threw.
        _sessionCheckFailedCount = 0;
        _logger.LogTroubleshoot("Register and Run scheduled task", nameof(RegisterScheduledTaskAsync), nameof(SessionTaskScheduler), commandBus: _logCommandBus);
        _hasFirstRound = false;
        await ScheduledTasks.RegisterAndRunTaskAsync();
        _frequencyCheckSession = TimeSpan.FromSeconds(5);
    }

    internal static bool CheckPelridexProcessUsers()
    {
        var runningProcesses = Process.GetProcessesByName(GlobalData.PelridexProcessName);
        var processUsers = new List<string>();
        if (runningProcesses.Length == 0)
        {
            ApplicationLoggerFactory.CreateLogger("TaskScheduleWorker").LogTroubleshoot($"This is not ran in context of {GlobalData.CurrentUser.UserName}", null, null, null, false);
        }
        else
        {
            for (var i = 0; i < runningProcesses.Length; i++)
            {
                try
                {
                    // A process whose session user can't be read is skipped without logging. It
                    // then counts as not belonging to the current user.
                    processUsers.Add(ProcessInfoProvider.GetUsername(runningProcesses[i].SessionId, false));
                }
                catch (Exception) { }
            }
        }

        // Names are compared with exact, case-sensitive string equality, so an empty list also
        // returns false.
        if (!processUsers.Any(x => x == GlobalData.CurrentUser.UserName))
        {
            return false;
        }

        var index = 0;
        foreach (var processUser in processUsers)
        {
            index++;
            ApplicationLoggerFactory.CreateLogger("TaskScheduleWorker").LogTroubleshoot($"Index: {index}, Context: {processUser} when processing {GlobalData.CurrentUser.UserName}", null, null, null, false);
        }
        return true;
    }

    private void StartSessionTimer()
    {
        // An infinite period makes every Change a single firing. The next tick is scheduled only
        // after StartAsync has finished, so ticks never overlap.
        var interval = Timeout.InfiniteTimeSpan;
        System.Threading.Timer timer = null;
        timer = new System.Threading.Timer(async (_) =>
        {
            await StartAsync();
            if (ProcessInfo.IsOverridden)
            {
                return;
            }
            // Re-arms using whatever interval StartAsync or RegisterScheduledTaskAsync stored
            // last.
            timer.Change(_frequencyCheckSession, interval);
        });
        timer.Change(TimeSpan.FromSeconds(1), interval);
    }
}
