/*
 * Declares text serialization of objects, and deserialization back to object, a runtime Type or T.
 * Each member takes an optional key string and a flag about .NET types.
 */
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Serializers;

public interface ITextSerializer
{
    /// <summary>
    /// Only this overload lacks a key parameter, and it names its flag shouldIncludeDotNetType.
    /// </summary>
    string Serialize(object objectToSerialize, bool shouldIncludeDotNetType = true);
    string Serialize<T>(T data, string encryptionKey = null, bool shouldConsiderDotNetType = true);
    Task<string> SerializeAsync<T>(T data, string encryptionKey = null, bool shouldConsiderDotNetType = true);
    /// <summary>
    /// Each deserialize variant has a synchronous and a Task-returning form; the key defaults to
    /// null and the flag to true.
    /// </summary>
    object Deserialize(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true);
    Task<object> DeserializeAsync(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true);
    object Deserialize(string payload, System.Type targetType, string decryptionKey = null, bool shouldConsiderDotNetType = true);
    Task<object> DeserializeAsync(string payload, System.Type targetType, string decryptionKey = null, bool shouldConsiderDotNetType = true);
    T Deserialize<T>(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true);
    Task<T> DeserializeAsync<T>(string jsonData, string decryptionKey = null, bool shouldConsiderDotNetType = true);
}
