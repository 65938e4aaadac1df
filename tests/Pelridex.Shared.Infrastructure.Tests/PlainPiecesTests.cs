/*
 * Tests small infrastructure pieces that need no StandInServer process: the HTTP request factory,
 * IP address discovery, the session user lookup and LocalMemoryQueue. The HTTP and IP tests run
 * against RecordingServer, an in-process HttpListener that queues every request and replies with
 * whatever its answer delegate returns. Test parallelization is switched off for the assembly
 * because Config.Load sets process-wide settings, which the IP test replaces twice.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelridex.Shared.Infrastructure.Tests;

public class PlainPiecesTests
{
    /// <summary>
    /// One captured request. Body is already decompressed when the request was gzip-encoded.
    /// Authorization and ContentEncoding are null when the header is absent.
    /// </summary>
    private record Received(string Method, string Path, string Body, string? Authorization, string? ContentEncoding);

    /// <summary>
    /// A small HTTP server on this machine that keeps what it receives and answers with answer().
    /// </summary>
    private sealed class RecordingServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public RecordingServer(Func<string> answer)
        {
            Url = $"http://127.0.0.1:{StandInServer.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs on the thread pool and serves one request at a time, so
            // Requests keeps the order in which the requests were sent. It stops once Dispose
            // closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Unwrapping a gzip body here lets PostGZipAsync be checked against the plain
                    // JSON it compressed.
                    Stream body = context.Request.Headers["Content-Encoding"] == "gzip"
                        ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                        : context.Request.InputStream;
                    Requests.Enqueue(new Received(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                        await new StreamReader(body).ReadToEndAsync(), context.Request.Headers["Authorization"],
                        context.Request.Headers["Content-Encoding"]));
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer()));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public ConcurrentQueue<Received> Requests { get; } = new();

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task RequestFactorySendsEachVerbWithItsBody()
    {
        using var server = new RecordingServer(() => "ok");
        var factory = new HttpRequestFactory();
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "file content");

        // Each request is awaited before the next is sent, so the seven captured entries line up
        // by index with the expected arrays. GetUri combines the base URL and "items" into the
        // path /items.
        await factory.GetAsync(factory.GetUri(server.Url, "items"), "token-1");
        await factory.PostAsync(server.Url + "items", new { Name = "post" });
        await factory.PutAsync(server.Url + "items", new { Name = "put" }, "token-2");
        await factory.PatchAsync(server.Url + "items", new { Name = "patch" });
        // The blank token string produces no Authorization header, matching the fifth expected
        // value of null.
        await factory.DeleteAsync(server.Url + "items/1", " ");
        await factory.PostGZipAsync(server.Url + "zipped", new { Name = "zip" }, "token-3");
        var upload = await factory.PostFileAsync(server.Url + "files", file, "document");

        Assert.True(upload.IsSuccessStatusCode);
        var requests = server.Requests.ToArray();
        Assert.Equal(new[] { "GET", "POST", "PUT", "PATCH", "DELETE", "POST", "POST" }, requests.Select(r => r.Method));
        Assert.Equal(new[] { "Bearer token-1", null, "Bearer token-2", null, null, "Bearer token-3", null }, requests.Select(r => r.Authorization));
        Assert.Equal("/items", requests[0].Path);
        Assert.Equal("{\"Name\":\"post\"}", requests[1].Body);
        Assert.Equal("{\"Name\":\"patch\"}", requests[3].Body);
        Assert.Equal(("gzip", "{\"Name\":\"zip\"}"), (requests[5].ContentEncoding, requests[5].Body));
        // The upload body carries the field name passed as the third argument together with the
        // text of the temporary file.
        Assert.Contains("name=document", requests[6].Body);
        Assert.Contains("file content", requests[6].Body);
    }

    [Fact]
    public void IpAddressComesFromTheConfiguredServiceThenFromCache()
    {
        var calls = 0;
        // The first request gets an empty answer and every later one gets the address. The first
        // configured service therefore yields nothing, and the provider has to move on to the
        // second.
        using var server = new RecordingServer(() => Interlocked.Increment(ref calls) > 1 ? "10.1.2.3" : "");
        Config.Load(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["IpServices"] = $"{server.Url}missing-service-answers-nothing, {server.Url}ip",
            ["RouteProbeAddress"] = "127.0.0.1"
        }).Build());

        // fetchFresh forces a lookup. The plain call after it must answer from cache, which the
        // unchanged request count proves.
        Assert.Equal("10.1.2.3", IpProvider.GetIpAddress(fetchFresh: true));
        var callsAfterFirst = calls;
        Assert.Equal("10.1.2.3", IpProvider.GetIpAddress());
        Assert.Equal(callsAfterFirst, calls);

        // With only a closed port configured, the lookup cannot succeed, and the expected result
        // is the configured RouteProbeAddress value.
        Config.Load(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["IpServices"] = $"http://127.0.0.1:{StandInServer.FreePort()}/closed",
            ["RouteProbeAddress"] = "127.0.0.1"
        }).Build());
        Assert.Equal("127.0.0.1", IpProvider.GetIpAddress(fetchFresh: true));
    }

    [Fact]
    public void SessionUserIsTheCurrentUser()
    {
        var sessionId = Process.GetCurrentProcess().SessionId;

        // Passing false gives the bare user name. By default the name is prefixed with the machine
        // name and a backslash, which the next line compares ignoring case.
        Assert.Equal(Environment.UserName, ProcessInfoProvider.GetUsername(sessionId, false));
        Assert.Equal($"{Environment.MachineName}\\{Environment.UserName}", ProcessInfoProvider.GetUsername(sessionId), ignoreCase: true);
        Assert.Equal(Environment.UserName, GlobalData.CurrentUser.UserName);
    }

    [Fact]
    public async Task LocalQueueHandsItemsToItsProcessorAndRefusesADuplicateName()
    {
        var seen = new ConcurrentQueue<int>();
        var name = Guid.NewGuid().ToString();
        // The cast gives the method group a concrete Action<int> type for the processor. Items are
        // handled in the background, which is why the test waits for both.
        var queue = new LocalMemoryQueue(name, (Action<int>)seen.Enqueue);

        queue.Enqueue(1);
        queue.Enqueue(2);
        await TestEnvironment.WaitFor(() => seen.Count, count => count == 2);

        // The items are sorted before comparing, so the assertion does not depend on processing
        // order.
        Assert.Equal(new[] { 1, 2 }, seen.OrderBy(n => n));
        // A second queue under a name already in use throws, while CreateQueueIfNotExist returns
        // the existing instance.
        Assert.Throws<InvalidOperationException>(() => new LocalMemoryQueue(name, (Action<int>)seen.Enqueue));
        Assert.Same(queue, LocalMemoryQueue.CreateQueueIfNotExist(name, (Action<int>)seen.Enqueue));
    }

    [Fact]
    public void LocalQueueOutlivesAFailingItemAndDisposeWaitsForTheItemInHand()
    {
        var seen = new ConcurrentQueue<int>();
        using var started = new ManualResetEventSlim();
        // Item 0 throws inside the processor. Item 1 signals started and then sleeps for 300 ms,
        // so Dispose is called while it is still being handled.
        var queue = new LocalMemoryQueue(Guid.NewGuid().ToString(), (Action<int>)(number =>
        {
            if (number == 0) throw new InvalidOperationException();
            started.Set();
            Thread.Sleep(300);
            seen.Enqueue(number);
        }));

        queue.Enqueue(0);
        queue.Enqueue(1);
        started.Wait(TimeSpan.FromSeconds(5));
        queue.Dispose();

        // Only 1 is recorded. The failing item did not stop the queue, and Dispose returned only
        // after the sleeping item finished; had it returned earlier, seen would still be empty.
        Assert.Equal(new[] { 1 }, seen);
    }
}
