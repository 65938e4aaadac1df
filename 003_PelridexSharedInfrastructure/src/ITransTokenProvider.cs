using System.Threading;
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure;

public interface ITransTokenProvider
{
    /// <summary>
    /// Returns a token and an error flag, and callers check the flag first. With forceRefresh a new
    /// token is fetched.
    /// </summary>
    Task<(string accessToken, bool error)> GetTokenAsync(
        bool forceRefresh = false,
        CancellationToken ct = default
        );
}
