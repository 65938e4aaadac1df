/*
 * Encrypts properties marked with SensitiveAttribute while an object is serialized, using the key
 * the resolver was built with. It does this in ShouldSerialize callbacks that write the ciphertext
 * back into the instance through reflection, either into the same property or into the property
 * named by the attribute. Like PrivateSetterResolver, it also makes non-public setters writable.
 */
using Meltelix.Core.Infrastructure.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Meltelix.Core.Infrastructure.Serializers;

public class SensitiveDataProtectionContractResolver : DefaultContractResolver
{
   private readonly string _key;
   public SensitiveDataProtectionContractResolver(string key)
   {
      _key = key;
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
         // Runs for each marked property on every serialization and changes the instance.
         // Serializing the same object again therefore encrypts the already encrypted text a
         // second time.
         jsonProperty.ShouldSerialize = instance =>
         {
            var value = jsonProperty.ValueProvider.GetValue(instance);
            // Two cases are written unchanged and unencrypted: a value type still at its default,
            // such as 0 for an int, and a blank string. Any other value is turned into text with
            // Convert.ToString before encryption.
            if (jsonProperty.PropertyType.IsValueType)
            {
               var defaultValue = Activator.CreateInstance(jsonProperty.PropertyType);
               if (defaultValue == value)
               {
                  return true;
               }
               else
               {
                  if (defaultValue != null && defaultValue.Equals(value))
                  {
                     return true;
                  }
               }
            }

            var stringValue = Convert.ToString(value);

            if (string.IsNullOrWhiteSpace(stringValue)) return true;

            // Index 0 exists because IsDefined passed above. The target name is read from the
            // attribute's private field, so renaming _targetProperty breaks this lookup.
            var attribute = jsonProperty.AttributeProvider.GetAttributes(typeof(SensitiveAttribute), true)[0];
            var attributeType = attribute.GetType();
            var targetProperty = attributeType.GetFieldValue<string>(attribute, "_targetProperty");
               if (!string.IsNullOrWhiteSpace(targetProperty))
            {
               // With a target name, the ciphertext goes into that property and this one is left
               // out of the JSON. Without a target name, this property is overwritten with the
               // ciphertext and written.
               SetPropertyValue(targetProperty, instance, stringValue.SimpleEncryptWithPassword(_key));
               return false;
            }
            else
            {
               SetPropertyValue(propInfo.Name, instance, stringValue.SimpleEncryptWithPassword(_key));
               return true;
            }
         };
      }
      return jsonProperty;
   }

   /// <summary>
   /// Looks up the property, including non-public ones, and does nothing when it is missing. A
   /// property with no setter is written through the backing field C# creates for a get-only
   /// auto-property, and is skipped if there is none.
   /// </summary>
   void SetPropertyValue(string targetProperty,object instance, string stringValue)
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
         instanceType.SetPropertyValueIfExist(instance, targetProperty, stringValue);
      }
      else
      {
         var backingFieldName = $"<{targetProperty}>k__BackingField";

         var fieldInfo = instanceType.GetField(backingFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
         if (fieldInfo != null)
         {
            instanceType.SetFieldValue(instance, backingFieldName, stringValue);
         }
      }

   }


}
