using System;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Serializers;

namespace Meltelix.Core.Infrastructure.Security;

/// <summary>
/// Keys are scoped by tenant and product, and each is a versioned SensitiveDataKey, so older data
/// stays readable after a new key is added.
/// </summary>
public interface ISensitiveDataKeyProvider
{
    /// <summary>
    /// Adds a client specific encryption key
    /// </summary>
    /// <param name="encryptionKey"></param>
    Task<SensitiveDataKey> AddKeyAsync(string encryptionKey, string masterKey = null);
    /// <summary>
    /// The optional masterKey is passed along with the new key for this tenant and product.
    /// </summary>
    Task<SensitiveDataKey> AddKeyAsync(Guid tenantId, int productId, string key, string masterKey = null);

    /// <summary>
    /// Used when persisting the processed payload, returns the latest key of the tenant and product
    /// </summary>
    /// <param name="tenantId"></param>
    /// <param name="productId"></param>
    Task<SensitiveDataKey> GetLatestKeyAsync(Guid tenantId, int productId, string masterKey = null);

    /// <summary>
    /// Use when deserializing & reverting back actual message content
    /// </summary>
    /// <param name="tenantId"></param>
    /// <param name="productId"></param>
    /// <param name="currentVersion"></param>
    Task<SensitiveDataKey> GetPreviousKey(Guid tenantId, int productId, int currentVersion, string masterKey = null);

    /// <summary>
    /// Used only in self-hosted environment
    /// </summary>
    Task<SensitiveDataKey> GetLatestKeyAsync();
    /// <summary>
    /// Self-hosted counterpart of GetPreviousKey, without any tenant or product scope.
    /// </summary>
    Task<SensitiveDataKey> GetPreviousKey(int currentVersion);
}
