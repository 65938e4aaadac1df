using Microsoft.Win32.TaskScheduler;
using Pelridex.Shared.Infrastructure;

/// <summary>
/// The scheduled task that starts the main app for the current user at logon.
/// </summary>
internal static class ScheduledTasks
{
    /// <summary>
    /// Registers the task {ConfigFileName}_{user id}, which starts {Adp}/{PelridexProcessName}.exe at the
    /// user's logon, and runs it now.
    /// </summary>
    internal static System.Threading.Tasks.Task RegisterAndRunTaskAsync()
    {
        var folder = Path.GetFullPath(GlobalData.Adp);
        using var task = TaskService.Instance.AddTask(
            ProcessInfo.ConfigFileName + $"_{GlobalData.CurrentUser.UserId.Value}",
            new LogonTrigger { UserId = GlobalData.CurrentUser.UserName },
            new ExecAction(Path.Combine(folder, GlobalData.PelridexProcessName + ".exe"), null, folder));
        task.Run();
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
