/*
 * Checks the file helper, the distributed-cache JSON extensions, the application logger factory
 * with PerformanceLogger, and URL-backed email attachments against real local resources. The file
 * test builds a temporary tree, zips, counts, extracts and deletes it through the registered
 * IFileHelper. The logging test installs a capturing provider in the static application factory,
 * so what it records is shared process-wide. The download test runs a loopback HttpListener that
 * answers a single request.
 */
using System.Net;
using System.Text;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Meltelix.Core.Infrastructure.Tests;

public class IoTests
{
    public class Profile
    {
        public string Name { get; set; }
    }

    [Fact]
    public async Task FileHelperZipsCountsUnzipsSavesAndDeletes()
    {
        // IFileHelper is resolved through the infrastructure registration, not built directly.
        var fileHelper = new ServiceCollection().AddInfrastructureServices().BuildServiceProvider().GetRequiredService<IFileHelper>();
        var root = Directory.CreateTempSubdirectory().FullName;
        // Only root exists at this point, so saving must create the missing "source" directory.
        await fileHelper.SaveByteArrayToFile("one"u8.ToArray(), Path.Combine(root, "source", "a.txt"));
        await fileHelper.SaveByteArrayToFile("two"u8.ToArray(), Path.Combine(root, "source", "b.txt"));

        // The "zip" directory does not exist yet either; success is reported as true.
        Assert.True(await fileHelper.CreateZipFromDirectory(Path.Combine(root, "source"), Path.Combine(root, "zip", "all.zip")));
        Assert.Equal(2, await fileHelper.GetItemsCountInZip(Path.Combine(root, "zip", "all.zip")));
        // Each extracted entry carries its file name and the path it was written to.
        var extracted = await fileHelper.ExtractZipFileToDirectory(Path.Combine(root, "zip", "all.zip"), Path.Combine(root, "out"));

        Assert.Equal(new[] { "a.txt", "b.txt" }, extracted.Select(file => file.fileName).OrderBy(n => n));
        Assert.Equal("two", File.ReadAllText(extracted.Single(file => file.fileName == "b.txt").destinationPath));
        await fileHelper.DeleteFile(Path.Combine(root, "out", "a.txt"));
        Assert.False(File.Exists(Path.Combine(root, "out", "a.txt")));
        // Deleting root succeeds while it still holds files, so the removal is recursive.
        await fileHelper.DeleteDirectory(root);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task DistributedCacheStoresJsonUnderNormalisedKeys()
    {
        IDistributedCache cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));

        // The key is trimmed and lowercased before storing, and the JSON that was stored is
        // returned.
        var json = await cache.AddOrUpdateAsync(" User:1 ", new Profile { Name = "ann" });

        Assert.Equal("{\"Name\":\"ann\"}", json);
        Assert.Equal("ann", (await cache.GetAsync<Profile>("user:1")).Name);
        // Lookups in other casings reach the same entry through the synchronous path too.
        Assert.Equal("ann", cache.Get<Profile>("USER:1").Name);
        Assert.Null(await cache.GetAsync<Profile>("user:2"));
        await cache.SetStringAsync("broken", "{not json");
        // Stored text that isn't valid JSON reads back as null instead of throwing.
        Assert.Null(await cache.GetAsync<Profile>("broken"));
        // A blank key is refused with an ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => cache.GetAsync<Profile>(" "));
    }

    /// <summary>
    /// Serves as both provider and logger, recording each entry as "eventId:message".
    /// </summary>
    private class ListLogger(List<string> lines) : ILogger, ILoggerProvider
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            lines.Add($"{eventId.Id}:{formatter(state, exception)}");
        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
    }

    [Fact]
    public void PerformanceLoggerWritesThroughTheApplicationFactory()
    {
        var lines = new List<string>();
        ApplicationLoggerFactory.AddLoggerFactory(LoggerFactory.Create(builder => builder.AddProvider(new ListLogger(lines))));

        ApplicationLoggerFactory.CreateLogger("test").LogWarning("plain");
        // Disposing the PerformanceLogger writes the elapsed time for the named block.
        using (new PerformanceLogger("block-1"))
        {
        }

        Assert.Contains("0:plain", lines);
        // Timing entries use event id 20 and a "name - Time: " prefix.
        Assert.Contains(lines, line => line.StartsWith("20:block-1 - Time: "));
    }

    [Fact]
    public void DownloadsAttachmentsFromAUrl()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again for HttpListener
        // to claim.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("file body"));
            context.Response.Close();
        });

        // The attachment downloads the body while being built, so its stream is ready at once.
        var attachment = new EmailAttachment($"http://127.0.0.1:{port}/report.txt", "text/plain", "report.txt");

        Assert.Equal("file body", new StreamReader(attachment.MemoryStream).ReadToEnd());
        // A null string maps to a null stream.
        Assert.Null(((string)null).ToMemoryStream());
    }
}
