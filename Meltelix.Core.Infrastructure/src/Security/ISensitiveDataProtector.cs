/*
 * Declares asynchronous protect and unprotect operations, alone or combined with serialization,
 * plus latest-key lookup for a tenant and product. Each operation comes in overloads that either
 * pass no key, pass an explicit key string, or pass a tenantId and productId.
 */
using System;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Serializers;

namespace Meltelix.Core.Infrastructure.Security;

public interface ISensitiveDataProtector
{
    /// <summary>
    /// shouldIncludeDotNetType defaults to true on every ProtectAndSerialize overload.
    /// </summary>
    Task<string> ProtectAndSerialize<T>(T data, bool shouldIncludeDotNetType = true) where T : class;
    Task<string> ProtectAndSerialize<T>(T data, Guid tenantId, int productId, bool shouldIncludeDotNetType = true) where T : class;
    Task<string> ProtectAndSerialize<T>(T data, string encryptionKey, bool shouldIncludeDotNetType = true) where T : class;
    Task<T> DeserializeAndUnprotect<T>(string payload) where T : class;
    Task<T> DeserializeAndUnprotect<T>(string payload, string decryptionKey) where T : class;
    Task<T> DeserializeAndUnprotect<T>(string payload, Guid tenantId, int productId) where T : class;
    /// <summary>
    /// The untyped overloads return object, and two of them also take a target Type.
    /// </summary>
    Task<object> DeserializeAndUnprotect(string payload, string decryptionKey);
    Task<object> DeserializeAndUnprotect(string payload, Guid tenantId, int productId);
    Task<object> DeserializeAndUnprotect(string payload, Type targetType, string decryptionKey);
    Task<object> DeserializeAndUnprotect(string payload, Type targetType, Guid tenantId, int productId);
    /// <summary>
    /// Protect and Unprotect return T rather than a string, and T is limited to reference types.
    /// </summary>
    Task<T> Protect<T>(T data) where T : class;
    Task<T> Protect<T>(T data, Guid tenantId, int productId) where T : class;
    Task<T> Protect<T>(T data, string encryptionKey) where T : class;
    Task<T> Unprotect<T>(T data) where T : class;
    Task<T> Unprotect<T>(T data, string decryptionKey) where T : class;
    Task<T> Unprotect<T>(T data, Guid tenantId, int productId) where T : class;
    Task<SensitiveDataKey> GetLatestKey(Guid tenantId, int productId);
}
