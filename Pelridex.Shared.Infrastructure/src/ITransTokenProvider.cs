using System.Threading;
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure;

public interface ITransTokenProvider
{
    /// <summary>
    /// Returns a token and whether it came from the cache; a failed request throws. With
    /// forceRefresh a new token is fetched.
    /// </summary>
    Task<(string accessToken, bool fromCache)> GetTokenAsync(
        bool forceRefresh = false,
        CancellationToken ct = default
        );
}
