// Stand-in for the TaskScheduler package (Windows' Task Scheduler), for machines without Windows.
// It keeps the registered tasks in this process and starts a task's program when the task runs;
// triggers are kept but never fire by themselves.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Microsoft.Win32.TaskScheduler;

public class TaskService
{
    private readonly ConcurrentDictionary<string, Task> _tasks = new();

    public static TaskService Instance { get; } = new();

    public Task FindTask(string name, bool searchAllFolders = true) => _tasks.GetValueOrDefault(name);

    public Task AddTask(string path, Trigger trigger, Action action, string UserId = null)
    {
        return _tasks[path] = new Task(path, trigger, action);
    }
}

public class Task(string name, Trigger trigger, Action action) : IDisposable
{
    public string Name { get; } = name;
    public Trigger Trigger { get; } = trigger;
    public Action Action { get; } = action;

    public void Run()
    {
        if (Action is not ExecAction exec) return;
        try
        {
            Process.Start(new ProcessStartInfo(exec.Path, exec.Arguments ?? string.Empty)
            {
                WorkingDirectory = exec.WorkingDirectory ?? string.Empty,
                UseShellExecute = false
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // As with the real scheduler, a program that can't start fails the run, not the caller.
            Console.Error.WriteLine($"Task {Name}: {exec.Path} could not start: {ex.Message}");
        }
    }

    // The real task holds scheduler references; this one holds nothing to release.
    public void Dispose()
    {
    }
}

public abstract class Trigger
{
}

public class LogonTrigger : Trigger
{
    public string UserId { get; set; }
}

public abstract class Action
{
}

public class ExecAction(string path, string arguments = null, string workingDirectory = null) : Action
{
    public string Path { get; } = path;
    public string Arguments { get; } = arguments;
    public string WorkingDirectory { get; } = workingDirectory;
}
