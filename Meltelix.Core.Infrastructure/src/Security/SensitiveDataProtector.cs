/*
 * Encrypts and decrypts objects, and string payloads built from them, with keys taken from a key
 * provider either by tenant and product or from the provider's latest key. Overloads chain from
 * ids to a key record to a key string. String payloads then go to the text serializer, and
 * in-memory objects go through Json.NET with a protecting or unprotecting contract resolver. The
 * reading methods start from the newest key and ask the provider for older versions until one
 * works, so data written under an earlier key can still be read. The key provider and serializer
 * are injected; only the logger is made here.
 */
using System.Reflection;
using System.Runtime.Serialization;

using Meltelix.Core.Infrastructure.Logging;
using Meltelix.Core.Infrastructure.Serializers;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Meltelix.Core.Infrastructure.Security;

/// <summary>
/// Encrypts and decrypts the members of types marked with SensitiveAttribute, using per-tenant and
/// per-product keys from the key provider.
/// </summary>
public class SensitiveDataProtector : ISensitiveDataProtector
{
    /// <summary>
    /// Source of key records; each record carries Key, Version, TenantId and ProductId, and
    /// GetPreviousKey steps back from a given Version.
    /// </summary>
    private readonly ISensitiveDataKeyProvider _keyProvider;
    /// <summary>
    /// Does the work for string payloads: ProtectAndSerialize and the string-based readers hand it
    /// the payload and key string unchanged.
    /// </summary>
    private readonly ITextSerializer _textSerializer;
    private readonly ILogger _logger;


    public SensitiveDataProtector(ISensitiveDataKeyProvider keyProvider, ITextSerializer textSerializer)
    {
        _keyProvider = keyProvider;
        _textSerializer = textSerializer;
        // The logger comes from the static factory rather than from the constructor's parameters.
        _logger = ApplicationLoggerFactory.CreateLogger<SensitiveDataProtector>();
    }

    /// <summary>
    /// The tenant and product come from the key provider's latest key, not from the caller.
    /// </summary>
    public async Task<string> ProtectAndSerialize<T>(T data, bool shouldIncludeDotNetType = true) where T : class
    {
        var key = await _keyProvider.GetLatestKeyAsync();
        if (key == null)
        {
            throw new InvalidOperationException("Could not get the encryption key");
        }

        // Only the ids are passed on, so the next overload fetches the latest key again for that
        // tenant and product: two provider calls for one write.
        return await ProtectAndSerialize(data, key.TenantId, key.ProductId, shouldIncludeDotNetType);
    }

    public async Task<string> ProtectAndSerialize<T>(T data, Guid tenantId, int productId,
        bool shouldIncludeDotNetType = true)
        where T : class
    {
        // A null object gives a null result before any key lookup, so no error is raised for
        // missing ids.
        if (data == null)
        {
            return null;
        }

        ThrowException.IfDefault(tenantId, nameof(tenantId),
            "TenantId is required to find encryption key to protect data");
        ThrowException.IfDefault(productId, nameof(productId),
            "ProductId is required to find encryption key to protect data");
        // Writing always uses the newest key for the pair; older versions matter only when
        // reading.
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        if (key == null)
        {
            throw new InvalidOperationException("Could not get the encryption key");
        }

        // Only the key string goes on, not its version, so readers find the right key by trying
        // versions in turn.
        return await ProtectAndSerialize(data, key.Key, shouldIncludeDotNetType);
    }

    public async Task<string> ProtectAndSerialize<T>(T data, string encryptionKey, bool shouldIncludeDotNetType = true)
        where T : class
    {
        // Which members get encrypted, and how the type flag is used, is decided inside the
        // serializer.
        return await _textSerializer.SerializeAsync(data, encryptionKey, shouldIncludeDotNetType);
    }

    /// <summary>
    /// Tries the latest key first, then each older version in turn. It returns default only once
    /// the provider runs out of keys.
    /// </summary>
    public async Task<T> DeserializeAndUnprotect<T>(string payload) where T : class
    {
        // Example: with keys at versions 3, 2 and 1 and a payload written under version 1, the
        // loop fails on 3 and 2, then returns on the third attempt.
        var key = await _keyProvider.GetLatestKeyAsync();

        while (key != null)
        {
            try
            {
                return await DeserializeAndUnprotect<T>(payload, key.Key);
            }
            catch (SerializationException)
            {
                // A serialization failure with a blank key is rethrown, because older keys will
                // not help. Any other failure moves on to the previous key.
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            // This overload steps back by version alone, while the tenant overloads also pass
            // tenantId and productId.
            key = await _keyProvider.GetPreviousKey(key.Version);
        }

        // For a class T, default is null.
        return default;
    }

    public async Task<T> DeserializeAndUnprotect<T>(string payload, Guid tenantId, int productId) where T : class
    {
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        // With no key for the tenant, the payload is read as plain, unencrypted text.
        if (key == null)
        {
            return await _textSerializer.DeserializeAsync<T>(payload);
        }

        // A do-while is used because key is known to be non-null here, so the first attempt needs
        // no check.
        do
        {
            try
            {
                return await DeserializeAndUnprotect<T>(payload, key.Key);
            }
            catch (SerializationException)
            {
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            // A null from the provider ends the loop and the method returns default.
            key = await _keyProvider.GetPreviousKey(tenantId, productId, key.Version);

        } while (key != null);


        return default;
    }

    public async Task<object> DeserializeAndUnprotect(string payload, Guid tenantId, int productId)
    {
        // Same key walk as the generic overload, but the result is an untyped object from the
        // serializer.
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        if (key == null)
        {
            // As in the generic overload, a missing key means the payload is read without a
            // decryption key.
            return await _textSerializer.DeserializeAsync(payload);
        }

        do
        {
            try
            {
                return await DeserializeAndUnprotect(payload, key.Key);
            }
            catch (SerializationException)
            {
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            key = await _keyProvider.GetPreviousKey(tenantId, productId, key.Version);

        } while (key != null);


        // Reached only after every key version has failed without a rethrow.
        return null;
    }

    public async Task<T> DeserializeAndUnprotect<T>(string payload, string decryptionKey)
        where T : class
    {
        return await _textSerializer.DeserializeAsync<T>(payload, decryptionKey);
    }

    public async Task<object> DeserializeAndUnprotect(string payload, string decryptionKey)
    {
        return await _textSerializer.DeserializeAsync(payload, decryptionKey);
    }

    public async Task<object> DeserializeAndUnprotect(string payload, Type targetType, string decryptionKey)
    {
        return await _textSerializer.DeserializeAsync(payload, targetType, decryptionKey);
    }

    public async Task<object> DeserializeAndUnprotect(string payload, Type targetType, Guid tenantId, int productId)
    {
        // Same walk as above, with the target type supplied at run time instead of through a type
        // parameter.
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        if (key == null)
        {
            // This fallback passes a null key and a false flag to the serializer explicitly.
            return await _textSerializer.DeserializeAsync(payload, targetType, null, false);
        }

        do
        {
            try
            {
                return await DeserializeAndUnprotect(payload, targetType, key.Key);
            }
            catch (SerializationException)
            {
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            key = await _keyProvider.GetPreviousKey(tenantId, productId, key.Version);

        } while (key != null);


        return null;
    }

    /// <summary>
    /// The key here only picks the tenant and product; the overload below looks up the latest key
    /// for them.
    /// </summary>
    public async Task<T> Protect<T>(T data)
        where T : class
    {
        var key = await _keyProvider.GetLatestKeyAsync();
        if (key == null)
        {
            throw new InvalidOperationException("Could not get the encryption key");
        }

        return await Protect(data, key.TenantId, key.ProductId);
    }

    public async Task<T> Protect<T>(T data, Guid tenantId, int productId)
        where T : class
    {
        // The null check comes before the attribute check and key lookup, so null input never
        // reaches the provider.
        if (data is null)
        {
            return null;
        }

        // The attribute is read from the runtime type, so an instance of a marked derived type
        // passed as an unmarked base T is still protected.
        var sensitiveAttribute = Attribute.GetCustomAttribute(data.GetType(),
            typeof(SensitiveAttribute)) as SensitiveAttribute;
        if (sensitiveAttribute == null)
        {
            _logger.LogTrace("Type {Type} is not marked with SensitiveAttribute, so no encryption applied", data.GetType());
            // The same instance is returned and no key is fetched, so unmarked types work even
            // when the tenant has no keys.
            return data;
        }
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        if (key == null)
        {
            throw new InvalidOperationException("Could not get the encryption key");
        }

        return await Protect(data, key.Key);
    }

    public Task<T> Protect<T>(T data, string encryptionKey)
        where T : class
    {
        if (data is null)
        {
            return Task.FromResult<T>(null);
        }

        var sensitiveAttribute = Attribute.GetCustomAttribute(data.GetType(),
            typeof(SensitiveAttribute)) as SensitiveAttribute;

        // Types without the attribute, and blank keys, come back unchanged as the same instance.
        if (string.IsNullOrWhiteSpace(encryptionKey) || sensitiveAttribute == null)
        {
            // This case logs at Warning, while the matching case in Unprotect logs at Trace.
            _logger.LogWarning("Type {Type} is not marked with SensitiveAttribute or Encryption Key is not provided, so no encryption applied", data.GetType());
            return Task.FromResult(data);
        }

        // The contract resolver encrypts the marked members during serialization. Reading the JSON
        // back yields a new, encrypted copy, and the input object is left as it is.
        var encryptedData = JsonConvert.SerializeObject(data, Formatting.None,
            new JsonSerializerSettings()
            {
                ContractResolver = JsonTextSerializer.GetDataProtectorContractResolver(encryptionKey)
            });

        // Deserializing with data.GetType() keeps the runtime type, so the cast to T below holds.
        var protectedOutput = JsonConvert.DeserializeObject(encryptedData, data.GetType());

        return Task.FromResult((T)protectedOutput);
    }

    public async Task<T> Unprotect<T>(T data)
        where T : class
    {
        // Tries keys newest first, as DeserializeAndUnprotect does, but works on an object rather
        // than a string payload.
        var key = await _keyProvider.GetLatestKeyAsync();

        while (key != null)
        {
            try
            {
                return await Unprotect(data, key.Key);
            }
            catch (SerializationException)
            {
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            // Any failure other than a rethrown SerializationException leads here and the next
            // older key is tried.
            key = await _keyProvider.GetPreviousKey(key.Version);

        }

        // If no key version works, the original still-protected object is returned instead of an
        // error.
        return data;
    }

    /// <summary>
    /// Only the key string is used; the caller picks which key version to try.
    /// </summary>
    public Task<T> Unprotect<T>(T data, string decryptionKey) where T : class
    {
        if (data is null)
        {
            return Task.FromResult<T>(null);
        }

        var sensitiveAttribute = Attribute.GetCustomAttribute(data.GetType(),
            typeof(SensitiveAttribute)) as SensitiveAttribute;

        // A blank key or an unmarked type returns the input instance as it is, without decrypting.
        if (string.IsNullOrWhiteSpace(decryptionKey) || sensitiveAttribute == null)
        {
            _logger.LogTrace("Type {Type} is not marked with SensitiveAttribute or Decryption Key is not provided, so no decryption applied", data.GetType());
            return Task.FromResult(data);
        }

        // Mirrors Protect: the contract resolver decrypts the members during serialization, and
        // the result is a new instance.
        var unprotectedData = JsonConvert.SerializeObject(data, Formatting.None,
            new JsonSerializerSettings()
            {
                ContractResolver = JsonTextSerializer.GetDataUnProtectorContractResolver(decryptionKey)
            });

        // The contract resolver has already decrypted the marked members while writing the JSON,
        // so this read gives back plain values in a new instance.
        var unprotectedOutput = JsonConvert.DeserializeObject(unprotectedData, data.GetType());

        return Task.FromResult((T)unprotectedOutput);
    }

    /// <summary>
    /// Same key walk as the parameterless Unprotect, but the keys are scoped to the given tenant
    /// and product.
    /// </summary>
    public async Task<T> Unprotect<T>(T data, Guid tenantId, int productId)
        where T : class
    {
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);

        while (key != null)
        {
            try
            {
                return await Unprotect(data, key.Key);
            }
            catch (SerializationException)
            {
                if (string.IsNullOrWhiteSpace(key.Key))
                {
                    throw;
                }
            }
            catch (Exception)
            {
            }

            key = await _keyProvider.GetPreviousKey(tenantId, productId, key.Version);

        }

        // As in the parameterless overload, running out of keys returns the input unchanged rather
        // than throwing.
        return data;
    }

    /// <summary>
    /// Unlike the provider call it wraps, a missing key becomes an InvalidOperationException, so
    /// callers never get null.
    /// </summary>
    public async Task<SensitiveDataKey> GetLatestKey(Guid tenantId, int productId)
    {
        var key = await _keyProvider.GetLatestKeyAsync(tenantId, productId);
        if (key == null)
        {
            throw new InvalidOperationException("Could not get the encryption key");
        }

        return key;
    }
}
