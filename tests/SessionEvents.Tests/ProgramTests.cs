/*
 * Runs the built SessionEvents program as a child process and checks its exit code, its standard
 * error and the lines it appends to an events file in the base directory. Each run gets its own
 * XDG_CONFIG_HOME, which can hold an install id file, so each test controls whether an id is
 * present. Because every run appends to the same events file, the test picks out its own lines by
 * a random target.
 */
using System.Diagnostics;

namespace SessionEvents.Tests;

public class ProgramTests
{
    private static readonly string EventsFile = Path.Combine(AppContext.BaseDirectory, @"PELRIDEX\events\session.jsonl");

    private static (int exitCode, string stderr) Run(string configHome, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SessionEvents.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_CONFIG_HOME"] = configHome;
        using var process = Process.Start(start)!;
        // Standard error is read to its end before waiting for exit, so a full pipe cannot block
        // the child while the parent waits.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stderr);
    }

    private static string NewConfigHome(string? installId)
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        if (installId != null)
        {
            Directory.CreateDirectory(Path.Combine(home, "Meltelix", "Pelridex"));
            File.WriteAllText(Path.Combine(home, "Meltelix", "Pelridex", "installId.txt"), installId);
        }
        return home;
    }

    [Fact]
    public void RecordsEventLinesWithAndWithoutInstallId()
    {
        var installId = Guid.NewGuid().ToString();
        var target = Guid.NewGuid().ToString("N");

        // Event names are matched ignoring case, and the target is accepted either as a separate
        // value or after "=". Lines are pipe-separated as name, target and time, plus the install
        // id when an id file exists.
        Assert.Equal(0, Run(NewConfigHome(installId), "logon", "--target", target, "--when", "2026-03-01T08:00:00Z").exitCode);
        Assert.Equal(0, Run(NewConfigHome(null), "LOGOFF", "--target=" + target).exitCode);

        var lines = File.ReadAllLines(EventsFile).Where(line => line.Contains(target)).ToList();
        Assert.Equal(2, lines.Count);
        var logon = lines[0].Split('|');
        Assert.Equal(new[] { "Session.logon", target }, logon[..2]);
        Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), DateTimeOffset.Parse(logon[2]).UtcDateTime);
        Assert.Equal(installId, logon[3]);
        var logoff = lines[1].Split('|');
        Assert.Equal(3, logoff.Length);
        Assert.Equal("Session.logoff", logoff[0]);
        Assert.InRange(DateTimeOffset.Parse(logoff[2]).UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public void EmptyTargetLocksTheWorkstation()
    {
        // The test only checks that an empty target leads to LockWorkStation being mentioned on
        // standard error, with exit code 0.
        var (exitCode, stderr) = Run(NewConfigHome(null), "unlock", "--target", "");

        Assert.Equal(0, exitCode);
        Assert.Contains("LockWorkStation", stderr);
    }

    [Fact]
    public void RefusesMissingAndUnknownEvents()
    {
        // No arguments gives exit code 1, and an unknown event name gives exit code 2.
        Assert.Equal(1, Run(NewConfigHome(null)).exitCode);
        Assert.Equal(2, Run(NewConfigHome(null), "reboot", "--target", "x").exitCode);
    }
}
