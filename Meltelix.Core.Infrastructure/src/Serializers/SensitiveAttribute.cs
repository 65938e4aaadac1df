/*
 * Marks a class or property for encryption; the optional target name is read by reflection through
 * the field name _targetProperty.
 */
using System;

namespace Meltelix.Core.Infrastructure.Serializers;

[AttributeUsage(
      AttributeTargets.Class | AttributeTargets.Property
      )]
public class SensitiveAttribute : Attribute
{
   private readonly string _targetProperty;
   public SensitiveAttribute(string targetProperty = null)
   {
      _targetProperty = targetProperty;
   }
}
