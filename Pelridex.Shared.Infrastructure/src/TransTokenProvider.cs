/*
 * Hands out an access token fetched by an empty-bodied POST to a configured URL and caches it in
 * memory for five hours. Each call passes through a one-slot semaphore, so the cache check and any
 * fetch happen for one caller at a time. A waiting caller then usually finds the token already
 * stored. Failures are logged locally, published to the log command bus, and rethrown.
 */
using System.Net.Http;
using System.Threading;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Shared.Infrastructure.RepositoryServices;

namespace Pelridex.Shared.Infrastructure;

public sealed class TransTokenProvider : ITransTokenProvider
{
    /// <summary>
    /// Lifetime is fixed here, not taken from the token response.
    /// </summary>
    private static readonly TimeSpan TokenTtl = TimeSpan.FromHours(5);
    private const int TimeoutSeconds = 120;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogCommandBus _logCommandBus;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly string _url;
    private readonly ILogger _logger;

    private string? _cachedToken;
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public TransTokenProvider(IHttpClientFactory httpClientFactory, ILogCommandBus logCommandBus)
    {
        _httpClientFactory = httpClientFactory;
        _logCommandBus = logCommandBus;
        _url = Config.ReadValue("TransTokenUrl");
        _logger = ApplicationLoggerFactory.CreateLogger<TransTokenProvider>();
    }

    public async Task<(string accessToken, bool fromCache)> GetTokenAsync(bool forceRefresh = false,
        CancellationToken ct = default)
    {
        // One deadline covers both the semaphore wait and the HTTP exchange: the caller's token or
        // 120 seconds, whichever fires first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
        var cancellationToken = linked.Token;

        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cached = _cachedToken;
            // Reuse stops 30 seconds before expiry, so a token fetched at time zero is served
            // until 4h59m30s.
            if (!forceRefresh && cached is not null && DateTimeOffset.UtcNow < _expiresAt - TimeSpan.FromSeconds(30))
                return (cached, true);

            // A forced refresh drops the old token first, so if the fetch fails no stale token
            // stays cached.
            if (forceRefresh)
                _cachedToken = null;

            try
            {
                var response = await _httpClientFactory.CreateClient().PostAsync(_url, null, cancellationToken)
                    .ConfigureAwait(false);
                // The body is read before the status check so a failing response can be logged
                // with it.
                var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Trans token request failed: {response.StatusCode}. Response: {raw}");
                    throw new HttpRequestException($"Trans token request failed: {response.StatusCode}", null,
                        response.StatusCode);
                }

                try
                {
                    var payload = JsonConvert.DeserializeObject<MsTokenResponse>(raw);
                    // A null payload or missing token both end here as an exception.
                    var token = payload?.Token ?? throw new InvalidOperationException("Trans token response missing 'token'.");

                    _cachedToken = token;
                    _expiresAt = DateTimeOffset.UtcNow + TokenTtl;
                    return (token, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to parse trans token response: {ex.Message}. Raw response: {raw}");
                    // Rethrown into the outer handler below, which also publishes it.
                    throw;
                }
            }
            catch (HttpRequestException ex)
            {
                // The publish task is not awaited, and the original exception still reaches the
                // caller.
                _ = _logCommandBus.PublishAsync(new StandardCommandParameters("ACRNMCR", IpProvider.GetIpAddress(), "E.IP.3017",
                    ex.ToString()));
                throw;
            }
            catch (Exception ex)
            {
                _ = _logCommandBus.PublishAsync(new StandardCommandParameters("ACRNMCR", IpProvider.GetIpAddress(), "E.IP.3017",
                    ex.ToString()));
                throw;
            }
        }
        finally
        {
            // Runs on every path, including the early cache return and thrown exceptions.
            _mutex.Release();
        }
    }
}
