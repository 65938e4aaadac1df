using IdentityModel.Client;
using Microsoft.EntityFrameworkCore;

namespace Pelridex.Shared.Infrastructure;

public sealed partial class AccessTokenProvider
{
    /// <summary>
    /// The status check: brings the stored subscription of this device (Tid, Eid, Mid) into
    /// GlobalData.DeviceSubscription, then ensures the name identifier, fetching and saving the
    /// tenant credential when none is stored.
    /// </summary>
    private async Task<(bool success, string? accessToken, bool aboutToExpire)> GetAccessTokenFromSql(CancellationToken ct)
    {
        await using (var dbContext = await _dbContextFactory.CreateDbContextAsync(ct))
        {
            var stored = await dbContext.AssetSubscriptions.AsNoTracking()
                .FirstOrDefaultAsync(b => b.Tid == GlobalData.Tid && b.Eid == GlobalData.Eid && b.Mid == GlobalData.Mid, ct);
            if (stored != null)
            {
                GlobalData.DeviceSubscription.Tn = stored.Tn;
                GlobalData.DeviceSubscription.Pn = stored.Pn;
                GlobalData.DeviceSubscription.Cid = stored.Cid;
                GlobalData.DeviceSubscription.Cs = stored.Cs;
            }
        }

        var (nameIdentifier, aboutToExpire) = await EnsureAccessTokenInternalAsync(ct);
        return (nameIdentifier != null, nameIdentifier, aboutToExpire);
    }

    /// <summary>
    /// Loads the token server's discovery document once, then asks for a client-credentials token
    /// with the subscription's client id and secret and keeps it with its expiry. Failures count on
    /// the host connection, and the cached token (while unexpired) is answered instead.
    /// </summary>
    private async Task<(string?, bool)> GetNewTokenFromTokenServerAsync(bool forceRefresh, CancellationToken ct)
    {
        if (_defaultConfig == null)
        {
            var discovery = await _httpClient.GetDiscoveryDocumentAsync(Config.ReadValue("TokenServerUrl"), ct);
            if (discovery.IsError)
            {
                _hostConnection.RecordFailure();
                _logger.LogTroubleshoot($"Discovery document failed: {discovery.Error}", _logCategory,
                    nameof(GetNewTokenFromTokenServerAsync), _logCommandBus, writeToConsole: false);
                return (ReadValidCachedToken(), _aboutToExpire);
            }

            _defaultConfig = discovery;
        }

        var response = await _httpClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
        {
            Address = _defaultConfig.TokenEndpoint,
            ClientId = GlobalData.DeviceSubscription.Cid,
            ClientSecret = GlobalData.DeviceSubscription.Cs
        }, ct);

        if (response.IsError)
        {
            _hostConnection.RecordFailure();
            _logger.LogTroubleshoot($"Token request failed (forced: {forceRefresh}): {response.Error}", _logCategory,
                nameof(GetNewTokenFromTokenServerAsync), _logCommandBus, writeToConsole: false);
            // The server answered and refused the client, so the cached token is no longer trusted.
            if (response.ErrorType == ResponseErrorType.Protocol)
            {
                ResetCachedToken();
            }

            return (ReadValidCachedToken(), _aboutToExpire);
        }

        _hostConnection.RecordSuccess();
        _currentToken = response.AccessToken;
        _expiresAt = DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn);
        return (_currentToken, _aboutToExpire);
    }
}
