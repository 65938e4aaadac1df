/*
 * Exposes two token getters, transport and access, each of which can be forced to renew.
 */
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure;

public interface ITokenProvider
{
    Task<string> GetTransportToken(bool shouldRenew = false, string existingSecretCode = null);
    
    Task<string> GetAccessToken(bool forceTokenRenewal = false);
}
