/*
 * Groups named constants: the name of a named HTTP client, a circuit-breaker retry delay in
 * seconds and a warm-up check interval in minutes.
 */
namespace Pelridex.Shared.Infrastructure;

public static class Constants
{
    public static class HttpClientNames
    {
        /// <summary>
        /// The named client that the updater registers.
        /// </summary>
        public const string TransTokenProviderBackchannelClient = "HttpClientWithSSLUntrusted";
    }
}

public static class TenantApiInsecurePathConstants
{
    public const int CircuitBreakerRetryDelaySeconds = 30;
}

public static class TransTokenApiPathConstants
{
    public const int WarmingUpChecksIntervalMinutes = 5;
}
