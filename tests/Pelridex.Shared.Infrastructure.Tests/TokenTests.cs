/*
 * Tests the token providers against a StandInServer process: the trans token, the access token
 * obtained with a saved device subscription, and the secret code behind ITokenProvider. Each test
 * resolves its provider from a fresh service scope. Some provider state is static, such as
 * GlobalData and a private static secret in TokenProvider. For that reason StartServices resets
 * GlobalData.DeviceSubscription, and one test clears the secret field by reflection to simulate a
 * new process. The second test class uses a separate server fixture started with a short token
 * lifetime.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Tests;

namespace Pelridex.Shared.Infrastructure.Tests;

/// <summary>
/// A stand-in whose tokens live 22 seconds, inside the 20-second renewal margin soon after issue.
/// </summary>
public class ShortLivedTokenServer() : StandInServer("--TokenLifetimeSeconds=22");

public class TokenTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public async Task TransTokenIsFetchedCachedAndRefreshed()
    {
        using var services = TestEnvironment.StartServices(server);
        var provider = services.CreateScope().ServiceProvider.GetRequiredService<ITransTokenProvider>();

        // Each call returns the token and whether it came from cache. The first call fetches, the
        // second is served from cache, and forceRefresh fetches a new, different token.
        var (first, firstCached) = await provider.GetTokenAsync();
        var (again, againCached) = await provider.GetTokenAsync();
        var (refreshed, refreshedCached) = await provider.GetTokenAsync(forceRefresh: true);

        Assert.False(string.IsNullOrEmpty(first));
        Assert.Equal((first, false, true), (again, firstCached, againCached));
        Assert.NotEqual(first, refreshed);
        Assert.False(refreshedCached);
    }

    [Fact]
    public async Task FailedTransTokenRequestIsReportedAndThrown()
    {
        // Pointing TransTokenUrl at a path the server lacks makes it answer NotFound.
        using var services = TestEnvironment.StartServices(server, new() { ["TransTokenUrl"] = server.Url + "/trans/missing" });
        var provider = services.CreateScope().ServiceProvider.GetRequiredService<ITransTokenProvider>();

        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetTokenAsync());

        // The failure is also reported to the server's log endpoint. The test waits for a report
        // with the expected code and then checks that a report names the NotFound status.
        var reports = await TestEnvironment.WaitFor(server.ReceivedLogs, logs => logs.Any(log => log.Contains("E.IP.3017")));
        Assert.Contains(reports, log => log.Contains("ACRNMCR") && log.Contains("NotFound"));
    }

    [Fact]
    public async Task AccessTokenComesFromTheTokenServerWithTheSavedSubscription()
    {
        // A machine id that gets no answer from the server yields a null token. A separate
        // provider with default settings follows.
        using var unknown = TestEnvironment.StartServices(server, new() { ["GlobalData:Mid"] = "unknown-machine" });
        var (noToken, _) = await unknown.CreateScope().ServiceProvider.GetRequiredService<IAccessTokenProvider>().GetAccessTokenAsync();
        Assert.Null(noToken);

        using var services = TestEnvironment.StartServices(server);
        var provider = services.CreateScope().ServiceProvider.GetRequiredService<IAccessTokenProvider>();

        var (token, _) = await provider.GetAccessTokenAsync();
        var (cached, _) = await provider.GetAccessTokenAsync();

        Assert.False(string.IsNullOrEmpty(token));
        Assert.Equal(token, cached);
        // The successful request saves the returned subscription into AssetSubscriptions, stamped
        // with GlobalData.Tid, GlobalData.Eid and the machine id, and also sets it on
        // GlobalData.DeviceSubscription.
        await using var shared = services.GetRequiredService<IDbContextFactory<SharedDbContext>>().CreateDbContext();
        var saved = shared.AssetSubscriptions.Single();
        Assert.Equal(("Acme", "Pelridex", "acme-device", "acme-device-secret"), (saved.Tn, saved.Pn, saved.Cid, saved.Cs));
        Assert.Equal((GlobalData.Tid, GlobalData.Eid, "machine-01"), (saved.Tid, saved.Eid, saved.Mid));
        Assert.Equal("acme-device", GlobalData.DeviceSubscription.Cid);
    }
}

public class TokenProviderTests(ShortLivedTokenServer server) : IClassFixture<ShortLivedTokenServer>
{
    [Fact]
    public async Task TransportTokenIsDiscoveredKeptAndRenewedForAStaleCode()
    {
        using var services = TestEnvironment.StartServices(server);
        var provider = services.CreateScope().ServiceProvider.GetRequiredService<ITokenProvider>();
        // Opens a new LoggerDbContext on each call, so every poll counts the rows written so far.
        int Discoveries()
        {
            using var logs = services.GetRequiredService<IDbContextFactory<LoggerDbContext>>().CreateDbContext();
            return logs.Troubleshoots.Count(t => t.Log.Contains("Secret Code Discovered"));
        }

        var secretCode = await provider.GetTransportToken();

        Assert.False(string.IsNullOrEmpty(secretCode));
        Assert.Equal(secretCode, await provider.GetTransportToken());
        // A renewal request naming a code that is no longer current returns the kept code.
        // Renewing the current code still ends with the same code.
        Assert.Equal(secretCode, await provider.GetTransportToken(true, "stale-code"));
        Assert.Equal(secretCode, await provider.GetTransportToken(true, secretCode));
        // Only the first call and the renewal of the current code ask the stand-in again.
        Assert.Equal(2, await TestEnvironment.WaitFor(Discoveries, count => count >= 2));
    }

    [Fact]
    public async Task AccessTokenIsIssuedThenRenewedNearExpiry()
    {
        using var services = TestEnvironment.StartServices(server);
        var provider = services.CreateScope().ServiceProvider.GetRequiredService<ITokenProvider>();

        var token = await provider.GetAccessToken();
        var cached = await provider.GetAccessToken();
        // After 2.5 seconds a 22-second token has 19.5 seconds left, which is inside the 20-second
        // margin, so the next call renews it.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        var renewed = await provider.GetAccessToken();

        // A second provider as a new process starts it: only the saved row, no subscription or secret in memory.
        GlobalData.DeviceSubscription = new();
        // Clears the private static secret by reflection. The name must match the field in
        // TokenProvider; otherwise GetField returns null and the call fails with a
        // NullReferenceException.
        typeof(TokenProvider).GetField("_applicationActiveSecret", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var restarted = await services.CreateScope().ServiceProvider.GetRequiredService<ITokenProvider>().GetAccessToken(true);

        Assert.False(string.IsNullOrEmpty(token));
        Assert.Equal(token, cached);
        Assert.NotEqual(token, renewed);
        Assert.False(string.IsNullOrEmpty(restarted));
        // The restarted provider recovers the client secret from the saved row and puts it back
        // into GlobalData.
        Assert.Equal("acme-device-secret", GlobalData.DeviceSubscription.Cs);
        await using var shared = services.GetRequiredService<IDbContextFactory<SharedDbContext>>().CreateDbContext();
        Assert.Equal("acme-device", shared.AssetSubscriptions.Single().Cid);
    }
}
