/*
 * Obtains an identity token through the OAuth client-credentials grant, using the device
 * subscription's Cid and Cs, and stores the token and its expiry in fields that the rest of
 * TokenProvider reads. Any failure is logged and yields null.
 */
using IdentityModel.Client;
using Meltelix.Core.Infrastructure.Logging;

namespace Pelridex.Shared.Infrastructure;

public partial class TokenProvider
{
	/// <summary>
	/// Static, so every TokenProvider instance shares one HttpClient and the cached discovery
	/// result.
	/// </summary>
	private static readonly HttpClient TokenServerClient = new();
	private static DiscoveryDocumentResponse _discoveryDocument;

	/// <summary>
	/// Gets the active secret, then the identity token from the token server with the
	/// subscription's client id and secret, and keeps it with its expiry.
	/// </summary>
	private async Task<string> RequestIdentityToken()
	{
		var activeSecret = await GetActiveSecret();
		if (activeSecret == null)
		{
			return null;
		}

		if (_discoveryDocument == null)
		{
			var discovery = await TokenServerClient.GetDiscoveryDocumentAsync(Config.ReadValue("TokenServerUrl"));
			if (discovery.IsError)
			{
				_logger.LogException($"Token server discovery failed: {discovery.Error}", null, _controllerName, nameof(RequestIdentityToken), _logCommandBus, true);
				return null;
			}
			// Only a successful discovery is cached; a failed one is retried on the next call.
			_discoveryDocument = discovery;
		}

		var response = await TokenServerClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
		{
			Address = _discoveryDocument.TokenEndpoint,
			ClientId = GlobalData.DeviceSubscription.Cid,
			ClientSecret = GlobalData.DeviceSubscription.Cs
		});
		if (response.IsError)
		{
			_logger.LogException($"Identity token request failed: {response.Error}", null, _controllerName, nameof(RequestIdentityToken), _logCommandBus, true);
			return null;
		}

		_authenticationSecretCode = response.AccessToken;
		// ExpiresIn is in seconds: 3600 puts the expiry one hour past the current UTC time.
		_transportTokenExpiryAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn);
		return _authenticationSecretCode;
	}
}
