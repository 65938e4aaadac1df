/*
 * Tests the VersionUpdater host. One test launches the built program as a process with
 * command-line settings and stops it with SIGTERM. The others resolve its services from
 * TestEnvironment.StartServices and watch the effects. Results are read back from the SQLite
 * files, the process table, the scheduled tasks and the server's received logs, polling with
 * TestEnvironment.WaitFor because the work runs in the background. Parallel test runs are disabled
 * for the assembly because the tests share static settings and start real processes.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelridex.Shared.Infrastructure;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;
using Pelridex.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VersionUpdater.Tests;

public class UpdaterTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// Lists table names from sqlite_master. Pooling=false means disposing the connection closes
    /// the file instead of keeping it in a pool.
    /// </summary>
    private static List<string> Tables(string databaseFile)
    {
        using var connection = new SqliteConnection($"Data Source={databaseFile};Pooling=false");
        connection.Open();
        using var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection);
        using var reader = command.ExecuteReader();
        var tables = new List<string>();
        while (reader.Read()) tables.Add(reader.GetString(0));
        return tables;
    }

    /// <summary>
    /// Returns 0 while the file is missing or the Troubleshoot table does not exist yet, so it can
    /// be polled while the updater is still creating the database.
    /// </summary>
    private static long TroubleshootRows(string databaseFile)
    {
        if (!File.Exists(databaseFile)) return 0;
        using var connection = new SqliteConnection($"Data Source={databaseFile};Pooling=false");
        connection.Open();
        using var command = new SqliteCommand("SELECT count(*) FROM Troubleshoot", connection);
        try
        {
            return (long)command.ExecuteScalar()!;
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    [Fact]
    public async Task StartsWithTheShippedSettingsCreatesTheDatabasesAndStopsCleanly()
    {
        var workFolder = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workFolder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VersionUpdater.dll"));
        // Each setting becomes a --key=value argument, a form the .NET command-line configuration
        // provider reads.
        foreach (var (key, value) in TestEnvironment.Settings(server, workFolder)) start.ArgumentList.Add($"--{key}={value}");
        start.ArgumentList.Add($"--GlobalData:Adp={workFolder}");
        using var updater = Process.Start(start)!;
        // Both streams are read in the background, so the process cannot block on a full pipe.
        // Only the output is kept, for the shutdown message check.
        var output = updater.StandardOutput.ReadToEndAsync();
        _ = updater.StandardError.ReadToEndAsync();

        var logsFile = Path.Combine(workFolder, "data", "logs", "VersionUpdater.db");
        // Troubleshoot rows appearing show that the host has started and created its log database.
        // Up to 30 seconds are allowed for this.
        var rows = await TestEnvironment.WaitFor(() => TroubleshootRows(logsFile), count => count > 0, 30);
        // SIGTERM lets the host shut down gracefully, which the test expects to print the shutdown
        // message and end with exit code 0.
        Process.Start("kill", ["-TERM", updater.Id.ToString()]).WaitForExit();
        await updater.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(rows > 0);
        Assert.Equal(0, updater.ExitCode);
        Assert.Contains("Application is shutting down", await output);
        Assert.Contains("AssetSubscriptions", Tables(Path.Combine(workFolder, "data", "VersionUpdater.db")));
        Assert.Contains("Subscriptions", Tables(Path.Combine(workFolder, "data", "VersionUpdater.db")));
        Assert.Contains("Logs", Tables(logsFile));
        Assert.Contains("Troubleshoot", Tables(logsFile));
    }

    [Fact]
    public async Task WatchdogStartsTheMainAppOnceForTheCurrentUser()
    {
        var appFolder = Directory.CreateTempSubdirectory().FullName;
        // A random name keeps this test's process from matching any other running process.
        var appName = "pxm" + Random.Shared.Next(10000, 99999);
        using var services = TestEnvironment.StartServices(server, new()
        {
            ["GlobalData:Adp"] = appFolder,
            ["GlobalData:PelridexProcessName"] = appName
        });
        // The main app: a script named {name}.exe that execs a program named {name}.
        File.Copy("/bin/sleep", Path.Combine(appFolder, appName));
        // Running the .exe script execs the copied sleep binary, so the running process carries
        // the bare name that GetProcessesByName searches for and lives for 60 seconds.
        File.WriteAllText(Path.Combine(appFolder, appName + ".exe"), $"#!/bin/sh\nexec \"$(dirname \"$0\")/{appName}\" 60\n");
        File.SetUnixFileMode(Path.Combine(appFolder, appName + ".exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Before the scheduler exists, no such process is running for the user.
        Assert.False(SessionTaskScheduler.CheckPelridexProcessUsers());

        try
        {
            // Resolving SessionTaskScheduler is enough to start its work. The extra 7 seconds give
            // it time to start a duplicate, which Assert.Single would catch.
            services.CreateScope().ServiceProvider.GetRequiredService<SessionTaskScheduler>();
            var started = await TestEnvironment.WaitFor(() => Process.GetProcessesByName(appName).Length, count => count > 0, 15);
            await Task.Delay(TimeSpan.FromSeconds(7));

            Assert.Equal(1, started);
            Assert.Single(Process.GetProcessesByName(appName));
            Assert.True(SessionTaskScheduler.CheckPelridexProcessUsers());
            // A scheduled task named from the config file name and the current user's id must have
            // been registered.
            Assert.NotNull(Microsoft.Win32.TaskScheduler.TaskService.Instance.FindTask($"{ProcessInfo.ConfigFileName}_{GlobalData.CurrentUser.UserId.Value}"));
        }
        finally
        {
            ProcessInfo.IsOverridden = true;
            foreach (var process in Process.GetProcessesByName(appName)) process.Kill();
        }
    }

    [Fact]
    public async Task HeartbeatHandsPublishLogCommandToItsHandler()
    {
        using var services = TestEnvironment.StartServices(server, new() { ["ProcessInfo:IsEnabled"] = "true" });
        var marker = Guid.NewGuid().ToString();
        await using (var shared = services.GetRequiredService<IDbContextFactory<SharedDbContext>>().CreateDbContext())
        {
            // A subscription with a Pro-level token and an error row seen three times just now
            // give the handler something to publish.
            shared.Subscriptions.Add(new SubscriptionEntity
            {
                Id = Guid.NewGuid(),
                TransportToken = { new TransportTokenEntity { Id = Guid.NewGuid(), Scheme = "UserTokenScheme", Level = "Pro" } }
            });
            await shared.SaveChangesAsync();
        }
        await using (var logs = services.GetRequiredService<IDbContextFactory<LoggerDbContext>>().CreateDbContext())
        {
            logs.Logs.Add(new LogsEntity { Id = Guid.NewGuid(), Log = marker, Count = 3, LogLevel = 4, LastOccurredAt = DateTime.UtcNow });
            await logs.SaveChangesAsync();
        }

        // With ProcessInfo:IsEnabled set to true, starting ScopedService starts its heartbeat. The
        // heartbeat must pass a PublishLogCommand on so that the marked row reaches the server
        // within 20 seconds.
        var scoped = services.CreateScope().ServiceProvider.GetRequiredService<ScopedService>();
        await scoped.StartAsync(CancellationToken.None);
        var received = await TestEnvironment.WaitFor(server.ReceivedLogs, all => all.Any(log => log.Contains(marker)), 20);
        await scoped.StopAsync(CancellationToken.None);

        Assert.Contains(received, log => log.Contains(marker));
    }
}
