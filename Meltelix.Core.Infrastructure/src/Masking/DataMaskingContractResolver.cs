/*
 * Json.NET contract resolver that masks properties carrying a MaskingAttribute while they are
 * serialized. Properties with non-public setters are made writable so that a later deserialize can
 * fill them. For each marked property, a ShouldSerialize hook masks the current value and stores
 * it back into the object being serialized, so serializing changes the source object itself.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class DataMaskingContractResolver : DefaultContractResolver
	{
		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);

			// BEGIN - Write private properties fix
			if (!property.Writable)
			{
				var propertyInfo = member as PropertyInfo;
				if (propertyInfo != null)
				{
					var hasPrivateSetter = propertyInfo.GetSetMethod(true) != null;
					property.Writable = hasPrivateSetter;
				}
			}
			// END

			if (!Attribute.IsDefined(member, typeof(MaskingAttribute)))
				return property;

			var propInfo = member as PropertyInfo;
			if (propInfo != null)
			{
				// The hook runs for each instance when Json.NET decides whether to write the
				// property. Returning true writes the property, and returning false leaves it out
				// of the JSON.
				property.ShouldSerialize = instance =>
				{
					var propValue = property.ValueProvider.GetValue(instance);

					// Value-type properties still at their default, such as 0 or
					// DateTime.MinValue, are written unmasked.
					if (property.PropertyType.IsValueType)
					{
						var defaultValue = Activator.CreateInstance(property.PropertyType);
						if (defaultValue == propValue)
							return true;

						if (defaultValue != null && defaultValue.Equals(propValue))
							return true;
					}

					// If null or empty, don't change
					if (string.IsNullOrWhiteSpace(Convert.ToString(propValue)))
						return true;

					var attribute = property.AttributeProvider.GetAttributes(typeof (MaskingAttribute), true)[0];

					// The target name is read by reflection from the attribute's private
					// _targetProperty field.
					var targetProperty = ReflectionExtensions.GetFieldValue<string>(attribute.GetType(), attribute,
						"_targetProperty");

					var maskingAttribute = attribute as IMaskingAttribute;
					if (maskingAttribute == null) { return true; }

					// When a target is set, the masked text goes into that other property and the
					// marked property is left out of the output.
					if (!string.IsNullOrWhiteSpace(targetProperty))
					{
						SetPropertyValue(targetProperty, instance, maskingAttribute.Mask(propValue));
						return false;
					}

					SetPropertyValue(property.PropertyName, instance, maskingAttribute.Mask(propValue));
					return true;
				};
			}
			return property;
		}

		/// <summary>
		/// Writes through a setter of any visibility. With no setter it writes the auto-property
		/// backing field instead, and if neither exists nothing is changed.
		/// </summary>
		private void SetPropertyValue(string targetProperty, object instance, string stringValue)
		{
			var instanceType = instance.GetType();
			var propertyInfo = instanceType.GetProperty(targetProperty, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			if (propertyInfo == null)
				return;

			if (propertyInfo.GetSetMethod(true) != null)
			{
				instanceType.SetPropertyValueIfExist(instance, targetProperty, stringValue);
				return;
			}

			var backingFieldName = $"<{targetProperty}>k__BackingField";
			var fieldInfo = instanceType.GetField(backingFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			if (fieldInfo != null)
				instanceType.SetFieldValue(instance, backingFieldName, stringValue);
		}
	}
}
