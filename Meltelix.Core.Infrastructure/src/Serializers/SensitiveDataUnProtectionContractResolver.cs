/*
 * Decrypts properties marked with SensitiveAttribute while an object is serialized, writing plain
 * values back into the instance from ShouldSerialize callbacks. It has two modes. With an explicit
 * key, each value is decrypted repeatedly until that stops working. With a key provider for a
 * tenant and product, the latest key is fetched once at construction, and DecryptValue tries older
 * keys in turn. JsonTextSerializer.Unprotect uses the key mode and follows the serialization with
 * a deserialization to get the decrypted object.
 */
using Meltelix.Core.Infrastructure.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Meltelix.Core.Infrastructure.Serializers;

public class SensitiveDataUnProtectionContractResolver : DefaultContractResolver
{
   /// <summary>
   /// Only one mode's fields are set: either the key alone, or the provider, tenant, product and
   /// latest key.
   /// </summary>
   private readonly string _decryptionKey;
   private readonly ISensitiveDataKeyProvider _sensitiveDataKeyProvider;
   private readonly Guid _tenantId;
   private readonly int _productId;
   private readonly SensitiveDataKey _latestKey;

   /// <summary>
   /// Use this constructor when you have explicits decryption key
   /// </summary>
   /// <param name="decryptionKey"></param>
   public SensitiveDataUnProtectionContractResolver(string decryptionKey)
   {
      _decryptionKey = decryptionKey;
   }
   
   /// <summary>
   /// Use this constructor for key rotation
   /// </summary>
   /// <param name="sensitiveDataKeyProvider"></param>
   /// <param name="tenantId"></param>
   /// <param name="productId"></param>
   public SensitiveDataUnProtectionContractResolver(ISensitiveDataKeyProvider sensitiveDataKeyProvider, Guid tenantId, int productId)
   {
      _sensitiveDataKeyProvider = sensitiveDataKeyProvider;
      _tenantId = tenantId;
      _productId = productId;
      // Blocks on the provider during construction. If no explicit key is set and this latest key
      // is null, neither decryption branch runs, so values are left as read.
      _latestKey = AsyncHelper.RunSync(() => sensitiveDataKeyProvider.GetLatestKeyAsync(tenantId, productId, null));
   }


   protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
   {
      var jsonProperty = base.CreateProperty(member, memberSerialization);
      var propInfo = member as PropertyInfo;

      if (!jsonProperty.Writable) // check for private property having newtonsoft's DefaultContractResolver
      {
         if (member is PropertyInfo property)
         {
            var hasPrivateSetter = property.GetSetMethod(true) != null;
            jsonProperty.Writable = hasPrivateSetter;
         }
      }

      if (
          !Attribute.IsDefined(member, typeof(SensitiveAttribute))) return jsonProperty;


      if (propInfo != null)
      {
         // Always returns true, so the property is written with whatever value it ends up holding.
         jsonProperty.ShouldSerialize = instance =>
         {
            var attribute = jsonProperty.AttributeProvider.GetAttributes(typeof(SensitiveAttribute), true)[0];
            var attributeType = attribute.GetType();
            var targetProperty = attributeType.GetFieldValue<string>(attribute, "_targetProperty");
            string encryptedValue = null;

            // With a target name, the ciphertext is read from that property and this property is
            // cleared first. If the target is blank, this property stays null.
            if (!string.IsNullOrWhiteSpace(targetProperty))
            {
               encryptedValue = instance.GetType().GetPropertyValueIfExist<string>(instance, targetProperty);
               SetPropertyValue(propInfo.Name, instance, null);
            }
            else
            {
               encryptedValue = Convert.ToString(jsonProperty.ValueProvider.GetValue(instance));
            }

            if (string.IsNullOrWhiteSpace(encryptedValue)) return true;

#pragma warning disable CA1031 // Do not catch general exception types
            // The first decryption is not guarded, so its exception leaves the callback. Later
            // rounds stop at the first exception and keep the last result. If a round returns null
            // instead, the loop ends and null is stored.
            if (!string.IsNullOrWhiteSpace(_decryptionKey)) //legacy decryption
            {
               var decryptedValue = encryptedValue.SimpleDecryptWithPassword(_decryptionKey, 0, true);
               //try to decipher legacy multi encrypted strings
               while (decryptedValue != null)
               {
                  try
                  {
                     decryptedValue = decryptedValue.SimpleDecryptWithPassword(_decryptionKey, 0, true);
                  }
                  catch (Exception)
                  {
                     break;
                  }
               }
               SetPropertyValue(propInfo.Name, instance, decryptedValue);
            }
            else if (_latestKey != null)
            {
               var decryptedValue = DecryptValue(encryptedValue);
               SetPropertyValue(propInfo.Name, instance, decryptedValue);
            }
#pragma warning restore CA1031 // Do not catch general exception types
            return true;

         };
      }



      return jsonProperty;
   }


   /// <summary>
   /// Uses the same lookup as the protection resolver: a missing property is ignored, and a
   /// property with no setter is written through its auto-property backing field.
   /// </summary>
   void SetPropertyValue(string targetProperty, object instance, object decryptedValue)
   {
      Type instanceType = instance.GetType();
      var propInfo = instanceType.GetProperty(targetProperty, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      //when property does not exist
      if (propInfo == null)
      {
         return;
      }
      //when it has public or private setter
      if (propInfo.GetSetMethod(true) != null)
      {
         instanceType.SetPropertyValueIfExist(instance, targetProperty, decryptedValue);
      }
      else
      {
         var backingFieldName = $"<{targetProperty}>k__BackingField";

         var fieldInfo = instanceType.GetField(backingFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
         if (fieldInfo != null)
         {
            instanceType.SetFieldValue(instance, backingFieldName, decryptedValue);
         }
      }

   }

   /// <summary>
   /// Tries the latest key, then each older key from the provider, until one decrypts. Example with
   /// keys of versions 3, 2 and 1 and a value encrypted under 2: decrypting with key 3 throws, and
   /// GetPreviousKey with version 3 returns key 2. That decryption succeeds, and further rounds
   /// remove any repeated encryption.
   /// </summary>
   private string DecryptValue(string encryptedValue)
   {
      if (string.IsNullOrWhiteSpace(encryptedValue))
      {
         return encryptedValue;
      }

      if (_latestKey == null)
      {
         return encryptedValue;
      };


      var key = _latestKey.Key;
      var keyVersion = _latestKey.Version;
      var decryptedValue = encryptedValue;

      //when key exits to decrypt
      while (!string.IsNullOrWhiteSpace(key))
      {
#pragma warning disable CA1031 // Do not catch general exception types
         try
         {
            decryptedValue = decryptedValue.SimpleDecryptWithPassword(key, 0, true);
            // A null from the first decryption returns the input unchanged.
            if (decryptedValue == null)
            {
               //we use most up to date encryption
               decryptedValue = encryptedValue;
               return decryptedValue;
            }
            // Repeated rounds stop at the first exception and keep the last result. A null result
            // ends the loop, and null is returned.
            while (decryptedValue != null)
            {
               string s;
               try
               {
                  s = decryptedValue.SimpleDecryptWithPassword(key, 0, true);
               }
               catch (Exception)
               {
                  break;
               }

               decryptedValue = s;
            }

            return decryptedValue;
         }
         catch (Exception) { }
#pragma warning restore CA1031 // Do not catch general exception types

         // Only the first decryption can fail into this path, so decryptedValue still equals
         // encryptedValue. The provider is called synchronously once for each key that fails.
         var prevKey = AsyncHelper.RunSync(() => _sensitiveDataKeyProvider.GetPreviousKey(_tenantId, _productId, keyVersion, null));

         // When no older key exists, the input is returned unchanged.
         if (prevKey == null)
         {
            //we use most up to date encryption
            return decryptedValue;
         }

         key = prevKey.Key;
         keyVersion = prevKey.Version;
      }

      // Reached only when a key in the chain is blank; the input is then returned unchanged.
      return decryptedValue;
   }


}
