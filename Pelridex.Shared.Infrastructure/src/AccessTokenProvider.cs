/*
 * Supplies an access token to callers. It serves the token from an in-memory cache while enough
 * lifetime remains; otherwise it takes a semaphore and calls GetAccessTokenFromSql or
 * GetNewTokenFromTokenServerAsync. A forced refresh on a still-valid token is throttled by a
 * process-wide timestamp, and an interrupted host connection falls back to whatever cached token
 * is still unexpired. Separately, a name identifier is resolved from, in order, a static cache,
 * subscription values already held in GlobalData, or a tenant record fetched with a trans token,
 * decrypted with that token and saved to the database and GlobalData. Static fields are shared by
 * every instance, while the token, its expiry and the discovery document belong to each instance.
 */
using System.Net;
using System.Net.Http.Formatting;
using System.Reflection;
using Meltelix.Core.Infrastructure.Helpers;
using Meltelix.Core.Infrastructure.Logging;
using Meltelix.Core.Infrastructure.Serializers;
using Meltelix.Core.Infrastructure.Security;
using IdentityModel.Client;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Shared.Infrastructure.Models;
using Pelridex.Shared.Infrastructure.RepositoryServices;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

namespace Pelridex.Shared.Infrastructure;

[UsedImplicitly]
public sealed partial class AccessTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// Used as a safety margin: the unforced fast path in GetAccessTokenAsync serves the cached
    /// token only if it stays valid for more than this many seconds.
    /// </summary>
    private const int RequestTimeoutSeconds = 120;
    /// <summary>
    /// Passed to HostConnection as its retry count.
    /// </summary>
    private const int RetryCount = 5;
    private const int CircuitBreakerCount = 3;
    private const int CircuitBreakerDurationMilliseconds = 1000;
    private const int CircuitBreakDelayMilliseconds = 500;

    /// <summary>
    /// Static, so the identifier built by RetrieveNameIdentifier is reused by every instance for
    /// the life of the process; EnsureAccessTokenInternalAsync returns it only while GlobalData.Eid
    /// is non-empty.
    /// </summary>
    private static string? _nameIdentifier;
    /// <summary>
    /// Process-wide UTC time of the last forced refresh that was let through, compared against the
    /// warming-up interval.
    /// </summary>
    private static DateTime _lastTransActiveCheckTime;
    /// <summary>
    /// Static flag returned alongside cached tokens; because it is shared, a write by any instance
    /// changes what every instance reports.
    /// </summary>
    private static bool _aboutToExpire;

    private readonly ITransTokenProvider _trans;
    private readonly IHttpRequestFactory _httpRequestFactory;
    private readonly ITextSerializer _textSerializer;
    private readonly IDbContextFactory<SharedDbContext> _dbContextFactory;
    private readonly ILogCommandBus _logCommandBus;
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly string _logCategory;
    private readonly HostConnection _hostConnection;
    /// <summary>
    /// Lets one caller at a time into the SQL and token-server section of GetAccessTokenAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock;
    private string? _currentToken;
    /// <summary>
    /// MinValue equals default for DateTimeOffset, so every check below treats this starting value
    /// as no token.
    /// </summary>
    private DateTimeOffset _expiresAt;
    /// <summary>
    /// While null, GetAccessTokenAsync consults GetAccessTokenFromSql before the token server.
    /// </summary>
    private DiscoveryDocumentResponse? _defaultConfig;

    public AccessTokenProvider(
        ITransTokenProvider trans,
        System.Net.Http.IHttpClientFactory httpClientFactory,
        IHttpRequestFactory httpRequestFactory,
        ITextSerializer textSerializer,
        IDbContextFactory<SharedDbContext> dbContextFactory,
        ILogCommandBus logCommandBus)
    {
        _trans = trans;
        _httpRequestFactory = httpRequestFactory;
        _textSerializer = textSerializer;
        _dbContextFactory = dbContextFactory;
        _logCommandBus = logCommandBus;
        _httpClient = httpClientFactory.CreateClient(Constants.HttpClientNames
            .TransTokenProviderBackchannelClient);
        _logger = ApplicationLoggerFactory.CreateLogger<AccessTokenProvider>();
        // Resolves to the full name of AccessTokenProvider, since the current method is this
        // constructor.
        _logCategory = MethodBase.GetCurrentMethod()?.DeclaringType?.FullName ?? string.Empty;

        _hostConnection = new HostConnection(
            RetryCount,
            TimeSpan.FromSeconds(TenantApiInsecurePathConstants.CircuitBreakerRetryDelaySeconds));

        _lock = new SemaphoreSlim(1, 1);
        _expiresAt = DateTimeOffset.MinValue;
    }

    public async Task<(string?, bool)> GetAccessTokenAsync(
        bool forceRefresh = false,
        CancellationToken ct = new CancellationToken())
    {
        if (!forceRefresh)
        {
            // Example: with expiry at 10:05:00 and the clock at 10:03:30, only 90 seconds remain,
            // under the 120-second margin, so the call falls through to a refresh although the
            // token is still valid.
            if (_expiresAt != default && _expiresAt > DateTimeOffset.UtcNow.AddSeconds(RequestTimeoutSeconds))
            {
                return (ReadValidCachedToken(), _aboutToExpire);
            }
        }

        // Checked before any forced-refresh handling, so even a forced call gets only the cached
        // token while the connection is down, and that may be null if it has expired.
        if (_hostConnection.IsInterrupted)
        {
            _logger.LogTroubleshoot(
                "Host connection is interrupted, using the cached token",
                _logCategory,
                nameof(GetAccessTokenAsync),
                _logCommandBus,
                writeToConsole: false);
            return (ReadValidCachedToken(), _aboutToExpire);
        }

        // A forced refresh on a still-valid token goes through at most once per
        // WarmingUpChecksIntervalMinutes across all instances. Example: with a 5-minute interval
        // and a check at 10:00, a forced call at 10:03 returns the cached token and one at 10:06
        // proceeds. An expired token skips this throttle.
        if (forceRefresh)
        {
            if (_expiresAt != default && _expiresAt > DateTimeOffset.UtcNow)
            {
                if (_lastTransActiveCheckTime != default)
                {
                    if (_lastTransActiveCheckTime.AddMinutes(TransTokenApiPathConstants
                            .WarmingUpChecksIntervalMinutes) > DateTime.UtcNow)
                    {
                        _logger.LogTroubleshoot(
                            $"TransActiveCheck has been performed recently. _lastTransActiveCheckTime: {_lastTransActiveCheckTime}",
                            _logCategory,
                            nameof(GetAccessTokenAsync),
                            _logCommandBus,
                            writeToConsole: false);
                        return (ReadValidCachedToken(), _aboutToExpire);
                    }
                }

                // Stamped before the lock is taken, so the next forced call is throttled even if
                // this refresh later fails.
                _lastTransActiveCheckTime = DateTime.UtcNow;
            }
        }

        // The remote calls below run under the lock. If cancellation fires while waiting,
        // WaitAsync throws before the try, so the finally never releases a lock that was not
        // acquired.
        await _lock.WaitAsync(ct);
        try
        {
            if (_defaultConfig == null)
            {
                var (success, accessToken, aboutToExpire) = await GetAccessTokenFromSql(ct);
                // On failure the SQL result is returned as is and the token server is not
                // contacted.
                if (!success)
                {
                    _logger.LogTroubleshoot(
                        $"Token status check failed. Has token: {accessToken != null}, about to expire: {aboutToExpire}.",
                        _logCategory,
                        nameof(GetAccessTokenAsync),
                        _logCommandBus,
                        writeToConsole: false);
                    return (accessToken, aboutToExpire);
                }
            }

            return await GetNewTokenFromTokenServerAsync(forceRefresh, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Has no margin, unlike the fast path: a token valid for even one more second is returned. An
    /// expired token is also cleared from memory.
    /// </summary>
    private string? ReadValidCachedToken()
    {
        if (_expiresAt != default && _expiresAt >= DateTimeOffset.UtcNow)
            return _currentToken;

        _currentToken = null;
        return null;
    }

    /// <summary>
    /// Clears both token and expiry so every read path sees the cache as empty.
    /// </summary>
    private void ResetCachedToken()
    {
        _currentToken = null;
        _expiresAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Resolves the name identifier from the cheapest available source. A non-null result is always
    /// paired with true, and each such path also sets the shared _aboutToExpire flag to true.
    /// </summary>
    private async Task<(string? Token, bool AboutToExpire)> EnsureAccessTokenInternalAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_nameIdentifier) && GlobalData.Eid != Guid.Empty)
        {
            _aboutToExpire = true;
            return (_nameIdentifier, true);
        }

        // Subscription values may come from an earlier SaveSubscriptionAsync in this process; this
        // path also refreshes the static identifier.
        if (HasSubscriptionVariables())
        {
            _aboutToExpire = true;
            return (RetrieveNameIdentifier(
                GlobalData.DeviceSubscription.Tn!,
                GlobalData.DeviceSubscription.Pn!), true);
        }

        // Reached only when neither cache can supply the identifier; the trans token doubles as
        // the decryption password for the tenant payload.
        var (accessToken, aboutToExpire) = await _trans.GetTokenAsync(false, ct);
        if (string.IsNullOrEmpty(accessToken))
        {
            _logger.LogTroubleshoot(
                $"Trans token is empty, about to expire: {aboutToExpire}",
                _logCategory,
                nameof(EnsureAccessTokenInternalAsync),
                _logCommandBus,
                writeToConsole: false);
            _logger.LogException(
                "Could not obtain the trans token",
                null,
                _logCategory,
                nameof(EnsureAccessTokenInternalAsync),
                _logCommandBus,
                true);
            // Passes the trans provider's flag through unchanged.
            return (null, aboutToExpire);
        }

        var tenantViewModel = await FetchTenantAsync(accessToken, ct);
        if (tenantViewModel == null)
        {
            _logger.LogTroubleshoot($"CredentialFromSqlDb is null", _logCategory,
                nameof(EnsureAccessTokenInternalAsync), _logCommandBus, writeToConsole: false);
            // Returns false here whatever value FetchTenantAsync may have just written to
            // _aboutToExpire.
            return (null, false);
        }

        // Persistence errors are logged inside SaveSubscriptionAsync and do not stop the
        // identifier from being returned.
        await SaveSubscriptionAsync(tenantViewModel, ct);

        _aboutToExpire = true;
        return (RetrieveNameIdentifier(tenantViewModel.TenantName, tenantViewModel.ProductName), true);
    }

    /// <summary>
    /// True only when all four subscription strings are non-blank and Eid is set; any blank field
    /// sends the caller on to the remote fetch.
    /// </summary>
    private bool HasSubscriptionVariables()
    {
        if (string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Tn) ||
            string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Pn) ||
            string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Cid) ||
            string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Cs))
        {
            return false;
        }

        return GlobalData.Eid != default;
    }

    private async Task<TenantViewModel?> FetchTenantAsync(string password, CancellationToken ct)
    {
        try
        {
            // Path segments come straight from GlobalData, so they must be filled before this
            // call; an empty value leaves an empty segment.
            var tenantUrl =
                $"{GlobalData.BU}{GlobalData.Tid}/{GlobalData.Pid}/{GlobalData.Eid}/{GlobalData.Mid}";
            // The cancellation token is not passed to this request; it only affects reading the
            // body.
            var response = await _httpRequestFactory.GetAsync(tenantUrl);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogTroubleshoot(
                    $"Obtaining Transient Token resulting {response.StatusCode}",
                    _logCategory,
                    nameof(FetchTenantAsync),
                    _logCommandBus,
                    writeToConsole: false);

                // 404 and 418 set _aboutToExpire to false; any other failure status sets it to
                // true.
                var isKnownStatus = response.StatusCode == HttpStatusCode.NotFound ||
                                    (int)response.StatusCode == 418;
                _aboutToExpire = !isKnownStatus;
                return null;
            }

            // Any exception from reading, decrypting or deserializing goes to the catch below,
            // which returns null and leaves _aboutToExpire untouched.
            var encryptedData = await response.Content.ReadAsAsync<string>(ct);
            var decryptedValue = EncryptionSymmetricHelper.SimpleDecryptWithPassword(
                encryptedData,
                password,
                0,
                false);

            // Parsed to a JObject first and then mapped to TenantViewModel.
            var tenantViewModel = _textSerializer.Deserialize<JObject>(decryptedValue, null, true)
                .ToObject<TenantViewModel>();
            if (tenantViewModel is null)
            {
                _logger.LogTroubleshoot(
                    "Deserialization result in an empty object of Transient Token",
                    _logCategory,
                    nameof(FetchTenantAsync),
                    _logCommandBus,
                    writeToConsole: false);
                _logger.LogException(
                    "Tenant credential could not be read",
                    new InvalidOperationException("Tenant credential is empty"),
                    _logCategory,
                    nameof(FetchTenantAsync),
                    _logCommandBus,
                    true);
                _aboutToExpire = false;
                return null;
            }

            return tenantViewModel;
        }
        catch (Exception e)
        {
            _logger.LogException(
                "Could not fetch the tenant credential",
                e,
                _logCategory,
                nameof(FetchTenantAsync),
                _logCommandBus,
                true);
            return null;
        }
    }

    private async Task SaveSubscriptionAsync(TenantViewModel tenantViewModel, CancellationToken ct)
    {
        try
        {
            var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);

            await using (dbContext)
            {
                // The subscription row is keyed by Tid, Eid and Mid from GlobalData; the first
                // match is reused.
                var assetSubscription = await (from b in dbContext.AssetSubscriptions
                    where b.Tid == GlobalData.Tid && b.Eid == GlobalData.Eid && b.Mid == GlobalData.Mid
                    select b).FirstOrDefaultAsync(ct);

                assetSubscription ??= new AssetSubscriptionEntity();
                assetSubscription.Tn = tenantViewModel.TenantName;
                assetSubscription.Pn = tenantViewModel.ProductName;
                assetSubscription.Cid = tenantViewModel.ClientId;
                assetSubscription.Cs = tenantViewModel.ClientSecret;
                // GlobalData is updated before SaveChangesAsync, so even if the save throws,
                // HasSubscriptionVariables can be satisfied on the next call.
                GlobalData.DeviceSubscription.Tn = tenantViewModel.TenantName;
                GlobalData.DeviceSubscription.Pn = tenantViewModel.ProductName;
                GlobalData.DeviceSubscription.Cid = tenantViewModel.ClientId;
                GlobalData.DeviceSubscription.Cs = tenantViewModel.ClientSecret;
                // A new entity has an empty Id, which marks it for insert along with its key
                // fields; a loaded row is updated instead.
                if (assetSubscription.Id == default)
                {
                    assetSubscription.Id = Guid.NewGuid();
                    assetSubscription.Tid = GlobalData.Tid;
                    assetSubscription.Eid = GlobalData.Eid;
                    assetSubscription.Mid = GlobalData.Mid;

                    await dbContext.AssetSubscriptions.AddAsync(assetSubscription, ct);
                }
                else
                {
                    dbContext.AssetSubscriptions.Update(assetSubscription);
                }

                await dbContext.SaveChangesAsync(ct);
            }
        }
        catch (Exception e)
        {
            // Errors are swallowed after logging; the caller continues with the tenant data it
            // already holds.
            _logger.LogException(
                $"Retrieved Credential from ClientApiPermission on ApiClientDelegatingHandler",
                e,
                _logCategory,
                nameof(SaveSubscriptionAsync),
                _logCommandBus,
                true);
        }
    }

    /// <summary>
    /// Example: if GlobalData.hp were "Hub", tenant "North" and product "Main" give "hub north
    /// main". The result is also cached in the static _nameIdentifier.
    /// </summary>
    private static string RetrieveNameIdentifier(string tenantName, string productName)
    {
        _nameIdentifier = $"{GlobalData.hp} {tenantName} {productName}".ToLower();
        return _nameIdentifier;
    }
}
