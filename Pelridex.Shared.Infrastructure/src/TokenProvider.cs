/*
 * Obtains and caches the credentials this client uses with its backend. A transport secret is
 * fetched from the secret/discover endpoint with retries and kept per instance. GetTransportToken
 * and GetAccessToken decide when to reuse that secret or fetch it again. A static
 * ConcurrentDictionary acts as a non-blocking guard, so concurrent callers skip a refresh that is
 * already running instead of waiting for it. GetActiveSecret builds a lowercased secret from a
 * tenant and product name, which it takes from a static cache, from GlobalData, or from an
 * encrypted server reply that is decrypted with the transport secret and then stored through
 * SaveSubscription.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Meltelix.Core.Infrastructure;
using Meltelix.Core.Infrastructure.Logging;
using Meltelix.Core.Infrastructure.Security;
using Meltelix.Core.Infrastructure.Serializers;
using IdentityModel.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Shared.Infrastructure.Models;
using Pelridex.Shared.Infrastructure.PublishingServices;
using Pelridex.Shared.Infrastructure.RepositoryServices;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

namespace Pelridex.Shared.Infrastructure;
public partial class TokenProvider : ITokenProvider
{
	private IHttpRequestFactory _httpRequestFactory;
	private ITextSerializer _textSerializer;
	private IDbContextFactory<SharedDbContext> _dbContextFactory;
	private ILogCommandBus _logCommandBus;
	private readonly string _controllerName = nameof(LogPublishingService);
	private readonly ILogger _logger = ApplicationLoggerFactory.CreateLogger<LogPublishingService>();
	/// <summary>
	/// These three fields are static, so the expiry, the access token and the active secret are
	/// shared by every TokenProvider instance, while _secretCode belongs to each instance.
	/// </summary>
	private static DateTime _transportTokenExpiryAt;
	private static string _authenticationSecretCode;
	private static string _applicationActiveSecret;
	private string _secretCode;
	private const int _discoveryStaggerCount = 120;
	/// <summary>
	/// GetAccessToken subtracts this many seconds from _transportTokenExpiryAt, so a token is
	/// renewed shortly before it actually expires.
	/// </summary>
	private const int _transportTokenBufferExpirySeconds = 20;
	private const int _initialDiscoveryDelayMs = 200;
	private const int _discoveryMaxAttempts = 3;
	private const int _discoveryRetryDelayMs = 1000;

	/// <summary>
	/// The keys act as try-locks: TryAdd succeeds for only one caller, and that caller removes the
	/// key in a finally block so a failed refresh does not leave it held. Because the dictionary is
	/// static, the guard spans all instances.
	/// </summary>
	private static readonly ConcurrentDictionary<string, bool> _refreshTransportTokenLocks =
		new ConcurrentDictionary<string, bool>();

	public TokenProvider(IHttpRequestFactory httpRequestFactory, ITextSerializer textSerializer, IDbContextFactory<SharedDbContext> dbContextFactory, ILogCommandBus logCommandBus)
	{
		_httpRequestFactory = httpRequestFactory;
		_textSerializer = textSerializer;
		_dbContextFactory = dbContextFactory;
		_logCommandBus = logCommandBus;
	}

	/// <summary>
	/// Returns the transport secret, discovering it when none is cached or when renewal is
	/// requested, and returns null when offline.
	/// </summary>
	public async Task<string> GetTransportToken(bool shouldRenew = false, string? existingSecretCode = null)
	{
		if (!Internet.IsConnected())
		{
			return null;
		}
		if (shouldRenew)
		{
			LoggerExtension.LogTroubleshoot(_logger, "Reset Transport Token", _controllerName, nameof(GetTransportToken), _logCommandBus);
			// Suppose a caller passes the secret it saw fail, "A", while _secretCode is already
			// "B". That caller gets "B" back, because another call has already renewed the secret.
			if (!string.IsNullOrWhiteSpace(existingSecretCode))
			{
				if (!string.IsNullOrWhiteSpace(_secretCode))
				{
					if (_secretCode != existingSecretCode)
					{
						return _secretCode;
					}
				}
			}
			// If another renewal holds the key, this call returns the current secret at once
			// without waiting for the renewal to finish.
			if (!_refreshTransportTokenLocks.TryAdd("resetSecret", true))
			{
				return _secretCode;
			}
			try
			{
				await DiscoverToken();
			}
			finally
			{
				_refreshTransportTokenLocks.TryRemove("resetSecret", out _);
			}
			return _secretCode;
		}
		if (!string.IsNullOrWhiteSpace(_secretCode))
		{
			return _secretCode;
		}
		await DiscoverToken();
		return _secretCode;
	}

	public async Task<string> GetAccessToken(bool forceTokenRenewal = false)
	{
		try
		{
			if (!Internet.IsConnected())
			{
				return null;
			}
			// A default expiry means no token has been obtained yet, and this path runs without
			// the refresh guard.
			if (_transportTokenExpiryAt == default || forceTokenRenewal)
			{
				await DiscoverToken();
				if (_secretCode == null)
				{
					return null;
				}
				return await RequestIdentityToken();
			}
			// With 15 s left, expiry minus 20 s is already past, so a refresh runs. With 25 s
			// left, the cached token is returned.
			if (_transportTokenExpiryAt.Subtract(TimeSpan.FromSeconds(_transportTokenBufferExpirySeconds)) < DateTimeOffset.UtcNow)
			{
				// A caller that loses the guard falls through and returns the cached token, which
				// may be close to expiry.
				if (_refreshTransportTokenLocks.TryAdd("refreshToken", true))
				{
					try
					{
						await DiscoverToken();
						if (_secretCode == null)
						{
							return null;
						}
						return await RequestIdentityToken();
					}
					finally
					{
						_refreshTransportTokenLocks.TryRemove("refreshToken", out _);
					}
				}
			}
			return _authenticationSecretCode;
		}
		catch (Exception ex)
		{
			// Any failure is logged and reported as null rather than thrown.
			_logger.LogException("Token retrieval failed", ex, _controllerName, nameof(GetAccessToken), _logCommandBus, true);
		}

		return null;
	}

	private async Task DiscoverToken()
	{
		LoggerExtension.LogTroubleshoot(_logger, $"DiscoverToken: Get Discover Token Pool {GlobalData.BU}secret/discover/{GlobalData.Tid}/{GlobalData.Pid}/{GlobalData.Eid}/{GlobalData.Mid}", _controllerName, nameof(DiscoverToken), _logCommandBus);
		// Makes up to three attempts, with a one-second pause after each unsuccessful one, and an
		// offline check ends the loop early. If no attempt succeeds, _secretCode keeps whatever
		// value it had.
		for (int i = 0; i < _discoveryMaxAttempts; i++)
		{
			if (!Internet.IsConnected()) break;
			try
			{
				var response = await _httpRequestFactory.GetAsync($"{GlobalData.BU}secret/discover/{GlobalData.Tid}/{GlobalData.Pid}/{GlobalData.Eid}/{GlobalData.Mid}");
				var secretCode = await response.Content.ReadAsAsync<string>();
				if (response.IsSuccessStatusCode)
				{
					LoggerExtension.LogTroubleshoot(_logger, "Secret Code Discovered", _controllerName, nameof(DiscoverToken), _logCommandBus);
					_secretCode = secretCode;
					return;
				}
				LoggerExtension.LogTroubleshoot(_logger, $"Secret Discovery Failed, Status Code : {response.StatusCode}", _controllerName, nameof(DiscoverToken), _logCommandBus);
			}
			catch (Exception ex)
			{
				// Exceptions from earlier attempts are swallowed, and only the last one is logged.
				if (i >= _discoveryMaxAttempts - 1)
					_logger.LogException($"Application Backup Retry Failed ({_discoveryMaxAttempts} Times)", ex, _controllerName, nameof(DiscoverToken), _logCommandBus, true);
			}
			await Task.Delay(_discoveryRetryDelayMs);
		}
	}

	private async Task<string> GetActiveSecret()
	{
		// Sources are tried in order: the cached static secret, then the subscription already
		// loaded in GlobalData, then the server.
		if (!string.IsNullOrWhiteSpace(_applicationActiveSecret) && GlobalData.Eid != default)
		{
			_logger.LogTroubleshoot($"Reusing Active Secret, Eid : {GlobalData.Eid}", _controllerName, nameof(GetActiveSecret), _logCommandBus);
			return _applicationActiveSecret;
		}
		if (HasStoredSubscription())
		{
			return IssueAccessToken(GlobalData.DeviceSubscription.Tn, GlobalData.DeviceSubscription.Pn);
		}

		var discoveryResponse = await _httpRequestFactory.GetAsync($"{GlobalData.BU}integration/accessToken/{GlobalData.Tid}/{GlobalData.Pid}/{GlobalData.Eid}/{GlobalData.Mid}");
		// Only a 400 response is rejected here, and any other status goes on to decryption.
		if (discoveryResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
		{
			_logger.LogException($"Application Backup Failed for Tid : {GlobalData.Tid}, {GlobalData.Pid}, {GlobalData.Eid}, {GlobalData.Mid}", null,
				_controllerName, nameof(GetActiveSecret), _logCommandBus, true);
			return null;
		}

		var encryptedDto = await discoveryResponse.Content.ReadAsAsync<string>();
		// The reply is decrypted with _secretCode as the password, so DiscoverToken must have set
		// it first.
		var decryptedDto = EncryptionSymmetricHelper.SimpleDecryptWithPassword(encryptedDto, _secretCode, 0, false);
		var json = _textSerializer.Deserialize<JObject>(decryptedDto, null, true);
		var dto = json.ToObject<TenantViewModel>();
		if (dto == null)
		{
			_logger.LogException("Secret Decoding Failed", null, _controllerName, nameof(GetActiveSecret), _logCommandBus, true);
			return null;
		}
		_logger.LogTroubleshoot($"Decoded Active Secret, Tenant:{dto.TenantName}, ClientId:{dto.ClientId}", _controllerName, nameof(GetActiveSecret), _logCommandBus);
		// Persisting also fills GlobalData.DeviceSubscription, which HasStoredSubscription checks
		// on later calls.
		await SaveSubscription(dto);
		return IssueAccessToken(dto.TenantName, dto.ProductName);
	}

	/// <summary>
	/// True only when all four stored fields are non-blank and Eid is set.
	/// </summary>
	private bool HasStoredSubscription()
	{
		if (string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Tn)
			|| string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Pn)
			|| string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Cid)
			|| string.IsNullOrWhiteSpace(GlobalData.DeviceSubscription.Cs))
		{
			return false;
		}
		return GlobalData.Eid != default;
	}

	private async Task SaveSubscription(TenantViewModel tenant)
	{
		await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
		// A row is keyed by the Tid, Eid and Mid in GlobalData. A new row gets a fresh Id and the
		// current UTC time as EffectiveFrom.
		var entity = await dbContext.AssetSubscriptions.FirstOrDefaultAsync(x => x.Tid == GlobalData.Tid && x.Eid == GlobalData.Eid && x.Mid == GlobalData.Mid);
		var isNew = entity == null;
		if (isNew)
			entity = new AssetSubscriptionEntity()
			{
				Id = Guid.NewGuid(),
				Tid = GlobalData.Tid,
				Eid = GlobalData.Eid,
				Mid = GlobalData.Mid,
				EffectiveFrom = DateTime.UtcNow
			};
		LoggerExtension.LogTroubleshoot(_logger, DescribeSubscription(entity), _controllerName, nameof(GetActiveSecret), _logCommandBus);
		LoggerExtension.LogTroubleshoot(_logger, $"Tenant:{tenant.TenantName}, Product:{tenant.ProductName}, ClientId:{tenant.ClientId}", _controllerName, nameof(GetActiveSecret), _logCommandBus);
		// Tenant values are copied only into a new row. An existing row keeps its stored values,
		// and those are loaded into GlobalData.
		if (isNew)
		{
			entity.Pn = tenant.ProductName;
			GlobalData.DeviceSubscription.Pn = tenant.ProductName;
			entity.Cid = tenant.ClientId;
			GlobalData.DeviceSubscription.Cid = tenant.ClientId;
			entity.Tn = tenant.TenantName;
			GlobalData.DeviceSubscription.Tn = tenant.TenantName;
			entity.Cs = tenant.ClientSecret;
			GlobalData.DeviceSubscription.Cs = tenant.ClientSecret;
			await dbContext.AssetSubscriptions.AddAsync(entity);
		}
		else
		{
			GlobalData.DeviceSubscription.Tn = entity.Tn;
			GlobalData.DeviceSubscription.Pn = entity.Pn;
			GlobalData.DeviceSubscription.Cid = entity.Cid;
			GlobalData.DeviceSubscription.Cs = entity.Cs;
			// The existing row is marked modified and saved with its stored values.
			dbContext.AssetSubscriptions.Update(entity);
		}

		await dbContext.SaveChangesAsync();
		LoggerExtension.LogTroubleshoot(_logger, DescribeSubscription(entity), _controllerName, nameof(GetActiveSecret), _logCommandBus);
	}

	private static string DescribeSubscription(AssetSubscriptionEntity entity)
	{
		return $"Subscription Id:{entity.Id}, Tid:{entity.Tid}, Eid:{entity.Eid}, Mid:{entity.Mid}, Tenant:{entity.Tn}, Product:{entity.Pn}, ClientId:{entity.Cid}, EffectiveFrom:{entity.EffectiveFrom}";
	}

	private static string IssueAccessToken(string tenant, string productName)
	{
		// Concatenates tenant, product and GlobalData.hp, lowercases the result and caches it for
		// the first branch of GetActiveSecret. For example, "North" and "Desk" give "northdesk"
		// followed by hp in lower case.
		_applicationActiveSecret = $"{tenant}{productName}{GlobalData.hp}".ToLower();
		return _applicationActiveSecret;
	}
}
