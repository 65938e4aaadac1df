using Newtonsoft.Json;

namespace Pelridex.Shared.Infrastructure;

/// <summary>
/// The trans token service's answer.
/// </summary>
public class MsTokenResponse
{
    [JsonProperty("token")]
    public string Token { get; set; }
}
