/*
 * Provides the shared test harness. StandInServer runs the stub server as a separate dotnet
 * process on a free loopback port and blocks until it answers. TestEnvironment builds a configured
 * service provider with new data folders and created databases. Tests share one StandInServer per
 * class through IClassFixture and call StartServices in each test, so every test gets new SQLite
 * files while talking to the same server. WaitFor polls a reading until a condition holds or a
 * timeout passes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelridex.Shared.Infrastructure;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.VersionUpdater.RepositoryServices;

namespace Pelridex.Tests;

/// <summary>
/// The stand-in server of stubs/, started as its own process on a free local port.
/// </summary>
public class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer() : this(Array.Empty<string>())
    {
    }

    protected StandInServer(params string[] args)
    {
        Port = FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The path expects the stub to be built with the same configuration and target framework
        // as the tests, under the repository root.
        start.ArgumentList.Add(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "StandInServer", "bin", TestEnvironment.Configuration, "net10.0", "StandInServer.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Url);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // The output is drained and discarded, so the child never stalls on a full redirected
        // pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = new HttpClient();
        // Polls the /ip endpoint every 200 ms until the server answers. After 100 failed retries,
        // about 20 seconds, the exception filter stops catching and the constructor throws.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                client.GetStringAsync(Url + "/ip").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    public string[] ReceivedLogs()
    {
        using var client = new HttpClient();
        // Asks the server for the log messages it has received. Tests filter these by unique
        // markers because one server serves a whole test class.
        return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(client.GetStringAsync(Url + "/Global/Log").GetAwaiter().GetResult())!;
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits for it to exit before disposing.
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is read back and released so
        // the caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public static class TestEnvironment
{
    /// <summary>
    /// Going five levels up from tests/&lt;project&gt;/bin/&lt;configuration&gt;/&lt;framework&gt;/
    /// leads to bin/&lt;configuration&gt;, then bin, the project, tests and finally the repository
    /// root.
    /// </summary>
    public static string RepositoryRoot => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

    /// <summary>
    /// The parent of the framework folder is named after the build configuration, for example
    /// Debug.
    /// </summary>
    public static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// The updater's shipped settings with the server addresses pointed at the stand-in and the data
    /// folders in a new temporary folder.
    /// </summary>
    public static Dictionary<string, string?> Settings(StandInServer server, string dataFolder) => new()
    {
        ["GlobalData:BU"] = server.Url + "/tenant/",
        ["TransTokenUrl"] = server.Url + "/trans/token",
        ["TokenServerUrl"] = server.Url,
        ["API_URI"] = server.Url + "/",
        ["IpServices"] = server.Url + "/ip",
        ["ProcessInfo:PrimaryDataPath"] = Path.Combine(dataFolder, "data") + "/",
        ["ProcessInfo:SecondaryDataPath"] = Path.Combine(dataFolder, "data", "logs") + "/"
    };

    /// <summary>
    /// Loads the settings as the updater does, registers the services through ServiceRegistrar and
    /// creates the databases.
    /// </summary>
    public static ServiceProvider StartServices(StandInServer server, Dictionary<string, string?>? overrides = null)
    {
        var settings = Settings(server, Directory.CreateTempSubdirectory().FullName);
        // Overrides replace or add keys after the defaults are built, so a test can change a
        // single setting.
        foreach (var (key, value) in overrides ?? new()) settings[key] = value;
        // The in-memory settings are added after appsettings.json and so take precedence over the
        // shipped values.
        Config.Load(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings)
            .Build());
        // Clears the static device subscription so a value set by an earlier test does not carry
        // into this provider.
        GlobalData.DeviceSubscription = new();

        var services = new ServiceCollection();
        ServiceRegistrar.RegisterServices(services);
        var provider = services.BuildServiceProvider();
        // The data folders must exist before EnsureCreated can create the SQLite files inside
        // them.
        Directory.CreateDirectory(ProcessInfo.PrimaryDataPath);
        Directory.CreateDirectory(ProcessInfo.SecondaryDataPath);
        Create<SharedDbContext>(provider);
        Create<UpdaterDbContext>(provider);
        Create<LoggerDbContext>(provider);
        return provider;
    }

    private static void Create<TContext>(IServiceProvider provider) where TContext : DbContext
    {
        using var dbContext = provider.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContext();
        dbContext.Database.EnsureCreated();
    }

    /// <summary>
    /// Reads once immediately, then every 100 ms until done is true or the time runs out, and
    /// returns the last reading without failing, leaving the callers to assert on it. With the
    /// default of 10 seconds that allows about 100 polls.
    /// </summary>
    public static async Task<T> WaitFor<T>(Func<T> read, Func<T, bool> done, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        var value = read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            await Task.Delay(100);
            value = read();
        }
        return value;
    }
}
