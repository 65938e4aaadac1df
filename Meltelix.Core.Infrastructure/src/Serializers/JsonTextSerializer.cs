/*
 * Converts objects to and from JSON with Newtonsoft.Json, optionally writing .NET type names into
 * the payload and optionally encrypting or decrypting properties marked with SensitiveAttribute.
 * Serializing with a key goes through a cached SensitiveDataProtectionContractResolver, whose
 * callbacks encrypt marked values while the object is written. Deserializing reads the payload
 * with settings that fill non-public setters and, when type names are on, bind them through
 * DataTypeSerializationBinder. Unprotect then round-trips the result through a cached
 * SensitiveDataUnProtectionContractResolver. Async members run the same code under Task.Run, and
 * Json.NET reader and serialization errors surface as SerializationException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Security;

namespace Meltelix.Core.Infrastructure.Serializers;

public class JsonTextSerializer : ITextSerializer
{
   public static  PrivateSetterResolver PrivateSetterResolver = new PrivateSetterResolver();
   private static readonly DataTypeSerializationBinder DataTypeSerializationBinder = new DataTypeSerializationBinder();

   /// <summary>
   /// One resolver is kept per key, created on first use and held for the life of the process, so
   /// Json.NET's per-resolver contract cache is reused across calls with the same key.
   /// </summary>
   private static readonly ConcurrentDictionary<string, SensitiveDataProtectionContractResolver> SensitiveDataProtectionContractResolvers = new ConcurrentDictionary<string, SensitiveDataProtectionContractResolver>();
   private static readonly ConcurrentDictionary<string, SensitiveDataUnProtectionContractResolver> SensitiveDataUnProtectionContractResolvers = new ConcurrentDictionary<string, SensitiveDataUnProtectionContractResolver>();

   public static SensitiveDataProtectionContractResolver GetDataProtectorContractResolver(string protectionKey)
   {
      return SensitiveDataProtectionContractResolvers.GetOrAdd(protectionKey, key => new SensitiveDataProtectionContractResolver(key));
   }

   public static SensitiveDataUnProtectionContractResolver GetDataUnProtectorContractResolver(string protectionKey)
   {
      return SensitiveDataUnProtectionContractResolvers.GetOrAdd(protectionKey, key => new SensitiveDataUnProtectionContractResolver(key));
   }

   public string Serialize(object objectToSerialize, bool shouldIncludeDotNetType = true)
   {
      var settings = new JsonSerializerSettings();
      // A null object gives a null string, not the JSON text null.
      if (objectToSerialize == null) return null;

      using var stringWriter = new StringWriter();
      using var jsonWriter = new JsonTextWriter(stringWriter);

      // With type names on, every object and collection carries a $type entry with a short
      // assembly name, which Deserialize uses to rebuild the runtime types.
      if (shouldIncludeDotNetType)
      {
         settings.TypeNameHandling = TypeNameHandling.All;
         settings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
      }

      var jsonSerializer = JsonSerializer.Create(settings);
      jsonSerializer.Serialize(jsonWriter, objectToSerialize);
      stringWriter.Flush();
      return stringWriter.ToString();
   }

   public string Serialize<T>(T data, string encryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      if (string.IsNullOrWhiteSpace(encryptionKey))
      {
         return Serialize(data, shouldConsiderDotNetType);
      }

      // The protection resolver encrypts marked properties by writing the ciphertext back into
      // data itself, so the caller's object holds encrypted values afterwards.
      var contractResolver = GetDataProtectorContractResolver(encryptionKey);

      var settings = new JsonSerializerSettings
      {
         ContractResolver = contractResolver
      };

      if (shouldConsiderDotNetType)
      {
         settings.TypeNameHandling = TypeNameHandling.All;
         settings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
      }

      return JsonConvert.SerializeObject(data, settings);
   }

   /// <summary>
   /// Follows the same steps as Serialize&lt;T&gt;, run on a thread-pool thread.
   /// </summary>
   public async Task<string> SerializeAsync<T>(T data, string encryptionKey = null,
             bool shouldConsiderDotNetType = true)
   {
      if (string.IsNullOrWhiteSpace(encryptionKey))
      {
         return await Task.Run(() => Serialize(data, shouldConsiderDotNetType));
      }

      return await Task.Run(() =>
      {
         var contractResolver = GetDataProtectorContractResolver(encryptionKey);

         var settings = new JsonSerializerSettings
         {
            ContractResolver = contractResolver
         };

         if (shouldConsiderDotNetType)
         {
            settings.TypeNameHandling = TypeNameHandling.All;
            settings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
         }

         return JsonConvert.SerializeObject(data, settings);
      });
   }

   /// <summary>
   /// Reads the payload without a target type, so the result is whatever $type names. When type
   /// names are off, the result is Json.NET's own token objects.
   /// </summary>
   public object Deserialize(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      object obj = null;
      try
      {
         using (var reader = new JsonTextReader(new StringReader(payload)))
         {
            obj = JsonSerializer.Create(GetSerializerSettings(shouldConsiderDotNetType)).Deserialize(reader);
         }
      }
      catch (Exception ex) when (ex is JsonReaderException ||
                                 ex is JsonSerializationException)
      {
         // Only Json.NET read and serialization errors are wrapped. A null payload makes
         // StringReader throw ArgumentNullException, which passes through unwrapped.
         throw new SerializationException(ex.Message, ex);
      }

      // Decryption runs after the try block, but Unprotect wraps its own Json.NET errors the same
      // way.
      return Unprotect(decryptionKey, obj);
   }

   public async Task<object> DeserializeAsync(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      object obj = null;
      try
      {
         using (var reader = new JsonTextReader(new StringReader(payload)))
         {
            obj = JsonSerializer.Create(GetSerializerSettings(shouldConsiderDotNetType)).Deserialize(reader);
         }
      }
      catch (Exception ex) when (ex is JsonReaderException ||
                                 ex is JsonSerializationException)
      {
         throw new SerializationException(ex.Message, ex);
      }

      return await UnprotectAsync(decryptionKey, obj);
   }

   public T Deserialize<T>(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      T obj;
      try
      {
         // The typed overload already wraps Json.NET errors. A result that is not a T throws
         // InvalidCastException, which is not wrapped.
         obj = (T)Deserialize(payload, typeof(T), decryptionKey, shouldConsiderDotNetType);
      }
      catch (Exception ex) when (ex is JsonReaderException ||
                                 ex is JsonSerializationException)
      {
         throw new SerializationException(ex.Message, ex);
      }

      return obj;
   }

   public async Task<T> DeserializeAsync<T>(string payload, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      return await Task.Run(() => Deserialize<T>(payload, decryptionKey, shouldConsiderDotNetType));
   }

   public async Task<object> DeserializeAsync(string payload, Type targetType, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      return await Task.Run(() => Deserialize(payload, targetType, decryptionKey, shouldConsiderDotNetType));
   }

   public object Deserialize(string payload, Type targetType, string decryptionKey = null, bool shouldConsiderDotNetType = true)
   {
      try
      {
         var settings = GetSerializerSettings(shouldConsiderDotNetType);
         // GetSerializerSettings returns fresh settings on each call, so adding
         // DynamicTypeConverter here does not affect other calls. The converter is added only when
         // type names are off.
         if (!shouldConsiderDotNetType)
         {
            settings.Converters.Add(new DynamicTypeConverter());
         }

         var obj = JsonConvert.DeserializeObject(payload, targetType, settings);


         return Unprotect(decryptionKey, obj);
      }
      catch (Exception ex) when (ex is JsonReaderException ||
                                 ex is JsonSerializationException)
      {
         throw new SerializationException(ex.Message, ex);
      }
   }


   /// <summary>
   /// Decrypts only when a key is given and the root object's runtime type carries
   /// SensitiveAttribute. Under an unmarked root, the whole object is returned as read.
   /// </summary>
   private object Unprotect(string decryptionKey, object data)
   {
      if (data == null)
      {
         return null;
      }

      var scAttribute = (SensitiveAttribute)
      Attribute.GetCustomAttribute(data.GetType(), typeof(SensitiveAttribute));
      if (string.IsNullOrWhiteSpace(decryptionKey) || scAttribute == null)
      {
         return data;
      }

      //we do this extra deserialization for sensitive data attribute !!!=>
      try
      {
         var contractResolver = GetDataUnProtectorContractResolver(decryptionKey);

         //serialize with default, then deserialize with jsonpropertyname
         var settings = new JsonSerializerSettings
         {
            ContractResolver = contractResolver,
            TypeNameHandling = TypeNameHandling.All,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
         };
         // The unprotection resolver decrypts during this serialization, writing plain values into
         // data before they are written. Deserializing that JSON then yields a new object, so both
         // data and the returned object hold decrypted values.
         var newPayload = JsonConvert.SerializeObject(data, Formatting.None, settings);
         var unprotectedObj = JsonConvert.DeserializeObject(newPayload, settings);
         return unprotectedObj;
      }
      catch (Exception ex) when (ex is JsonReaderException ||
                                 ex is JsonSerializationException)
      {
         throw new SerializationException(ex.Message, ex);
      }
   }

   private async Task<object> UnprotectAsync(string decryptionKey,object data)
   {
      return await Task.Run(() => Unprotect(decryptionKey, data));
   }




   /// <summary>
   /// Builds fresh settings on every call. PrivateSetterResolver lets Json.NET fill properties
   /// whose setter is not public. The binder is attached only when type names are read, since only
   /// then are names bound.
   /// </summary>
   private JsonSerializerSettings GetSerializerSettings(bool shouldConsiderDotNetType)
   {
      var settings = new JsonSerializerSettings
      {
         ContractResolver = PrivateSetterResolver,
         TypeNameHandling = TypeNameHandling.None
      };
      if (shouldConsiderDotNetType)
      {
         settings.TypeNameHandling = TypeNameHandling.All;
         settings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
         settings.SerializationBinder = DataTypeSerializationBinder;
      }
      return settings;
   }

}

/// <summary>
/// Makes a property writable when its setter exists but is not public, so deserialization can fill
/// it. A get-only property with no setter at all stays read-only.
/// </summary>
public class PrivateSetterResolver : DefaultContractResolver
{
   protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
   {
      var prop = base.CreateProperty(member, memberSerialization);

      if (!prop.Writable) // check for private property having newtonsoft's DefaultContractResolver
      {
         if (member is PropertyInfo property)
         {
            var hasPrivateSetter = property.GetSetMethod(true) != null;
            prop.Writable = hasPrivateSetter;
         }
      }

      return prop;
   }
}

/// <summary>
/// Binds only the type names that data carries: any type outside the .NET runtime's own assemblies,
/// and from those only value types, strings, plain objects and collections. Generic arguments and
/// array elements are checked the same way, and any other type name fails the deserialization.
/// </summary>
public class DataTypeSerializationBinder : DefaultSerializationBinder
{
   /// <summary>
   /// Base resolution runs first, then the resolved type must pass IsDataType. A rejected name
   /// throws JsonSerializationException, which the serializer's Deserialize methods turn into
   /// SerializationException.
   /// </summary>
   public override Type BindToType(string assemblyName, string typeName)
   {
      var type = base.BindToType(assemblyName, typeName);
      if (!IsDataType(type))
      {
         throw new JsonSerializationException($"Type {type.FullName} is not allowed in a payload");
      }

      return type;
   }

   /// <summary>
   /// Examples with an application type MyItem: List&lt;MyItem&gt; passes, since MyItem is outside
   /// the runtime and List sits in System.Collections.Generic. int? passes because
   /// Nullable&lt;int&gt; and int are value types. MyItem[] is checked as MyItem.
   /// System.IO.FileInfo fails as a runtime class of none of the allowed kinds.
   /// </summary>
   private static bool IsDataType(Type type)
   {
      if (type.HasElementType) return IsDataType(type.GetElementType());
      if (type.IsGenericType && !type.GetGenericArguments().All(IsDataType)) return false;

      // Assembly names are matched by prefix, so any assembly whose name starts with System or
      // Microsoft counts as runtime code.
      var assemblyName = type.Assembly.GetName().Name ?? string.Empty;
      var isRuntimeType = assemblyName == "mscorlib" || assemblyName == "netstandard" ||
                          assemblyName.StartsWith("System") || assemblyName.StartsWith("Microsoft");
      return !isRuntimeType || type.IsValueType || type == typeof(string) || type == typeof(object) ||
             type.Namespace?.StartsWith("System.Collections") == true;
   }
}
