/*
 * Supplies an access token paired with an error flag, with optional forceRefresh and cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure;

public interface IAccessTokenProvider
{
    Task<(string accessToken, bool error)> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken ct = default);
}
