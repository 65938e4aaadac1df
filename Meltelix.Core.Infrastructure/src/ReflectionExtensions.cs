/*
 * Reflection helpers extended onto Type, object and string: they classify simple types, test
 * whether a type implements an interface (open generic definitions included), convert values
 * through TypeDescriptor converters, create instances, invoke methods by name, and read or write
 * fields and properties by name. Every member lookup is restricted to instance members.
 * SetPropertyValue checks that the property exists and then hands over to SetPropertyValueIfExist,
 * which holds the single null-handling and conversion path for writes. Name lookups throw
 * InvalidOperationException when nothing matches, except the IfExist variants, which return a
 * default or do nothing.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace Meltelix.Core.Infrastructure;

public static class ReflectionExtensions
{
    /// <summary>
    /// Classifies by the runtime type, so a boxed int gives true; null throws because there is no
    /// type to inspect.
    /// </summary>
    public static bool IsSimpleType(this object value)
    {
        if (value == null) throw new ArgumentNullException("value");

        return IsSimpleType(value.GetType());
    }

    /// <summary>
    /// Any struct counts, including user-defined structs, enums and Nullable&lt;T&gt;, because
    /// IsValueType is tested first. Among reference types, the listed array and a TypeCode other
    /// than Object admit string and DBNull, while other classes, arrays and interfaces give false.
    /// </summary>
    public static bool IsSimpleType(this Type objectType)
    {
        return objectType.IsValueType
               || objectType.IsPrimitive
               || new[]
               {
                   typeof(string),
                   typeof(decimal),
                   typeof(DateTime),
                   typeof(DateTimeOffset),
                   typeof(TimeSpan),
                   typeof(Guid)
               }.Contains(objectType)
               || Type.GetTypeCode(objectType) != TypeCode.Object;
    }

    public static bool HasInterface<T>(this Type type)
    {
        return HasInterface(type, typeof(T));
    }

    /// <summary>
    /// A closed interface such as IList&lt;int&gt; is tested with IsAssignableFrom, which is also
    /// true when type is that interface itself. An open definition such as IList&lt;&gt; cannot be
    /// tested that way, so it goes to GetGenericInterface: for List&lt;int&gt;,
    /// ImplementedInterfaces holds IList&lt;int&gt;, whose definition is IList&lt;&gt;, so the
    /// result is true.
    /// </summary>
    public static bool HasInterface(this Type type, Type interfaceType)
    {
        if (type == null) throw new ArgumentNullException("type");
        if (interfaceType == null) throw new ArgumentNullException("interfaceType");
        var typeInfo = interfaceType.GetTypeInfo();
        if (!typeInfo.IsInterface)
        {
            throw new ArgumentException("The interface type must be an interface: " + interfaceType.Name);
        }

        if (typeInfo.IsGenericTypeDefinition)
        {
            var genType = GetGenericInterface(type, interfaceType);
            return genType != null;
        }

        return typeInfo.IsAssignableFrom(type.GetTypeInfo());
    }

    /// <summary>
    /// Returns the constructed form of interfaceType that type is or implements, or null. Passing
    /// the open definition itself as type gives null, so HasInterface is false for it.
    /// </summary>
    private static Type GetGenericInterface(Type type, Type interfaceType)
    {
        if (!interfaceType.GetTypeInfo().IsGenericTypeDefinition)
        {
            throw new ArgumentException("The interface must be a generic interface definition: " + interfaceType.Name,
                "interfaceType");
        }

        if (type == interfaceType) return null;
        if (type.GetTypeInfo().IsGenericType && type.GetGenericTypeDefinition() == interfaceType)
        {
            return type;
        }

        var genType = type.GetTypeInfo().ImplementedInterfaces.ToArray().Where(t => t.GetTypeInfo().IsGenericType)
            .FirstOrDefault(t => t.GetGenericTypeDefinition() == interfaceType);
        return genType;
    }


    /// <summary>
    /// CanConvertFrom only says whether T's converter accepts strings at all; text it cannot parse,
    /// such as "abc" for int, makes ConvertFrom throw instead of returning false. When no string
    /// conversion exists, value comes from T's parameterless constructor, which is zero for numeric
    /// types.
    /// </summary>
    public static bool TryCast<T>(this string stringToConvert, out T value)
    {
        var typeConverter = TypeDescriptor.GetConverter(typeof(T));

        if (typeConverter.CanConvertFrom(typeof(string)))
        {
            value = (T) typeConverter.ConvertFrom(stringToConvert);
            return true;
        }

        value = Activator.CreateInstance<T>();
        return false;
    }

    public static bool TryCast<T, TResult>(this T valueToConvert, out TResult value)
    {
        var typeConverter = TypeDescriptor.GetConverter(typeof(TResult));

        if (typeConverter.CanConvertFrom(typeof(T)))
        {
            value = (TResult) typeConverter.ConvertFrom(valueToConvert);
            return true;
        }

        value = Activator.CreateInstance<TResult>();
        return false;
    }

    /// <summary>
    /// genericClassType must be a generic type definition such as typeof(List&lt;&gt;) whose
    /// parameter count matches genericArgs, or MakeGenericType throws. A null or empty args array
    /// selects the parameterless constructor; otherwise a public constructor matching args is
    /// bound.
    /// </summary>
    public static object CreateGenericInstance(this Type genericClassType, Type[] genericArgs,
        params object[] args)
    {
        if (!genericClassType.IsClass) throw new ArgumentException("Type must be a class");

        if (!genericClassType.IsGenericType) throw new ArgumentException("Type must be generic");

        var genericType = genericClassType.MakeGenericType(genericArgs);

        if (args != null && args.Length > 0) return Activator.CreateInstance(genericType, args);

        return Activator.CreateInstance(genericType);
    }

    /// <summary>
    /// nonPublic applies only on the parameterless path; when args is non-empty, Activator binds a
    /// public constructor matching the arguments.
    /// </summary>
    public static object CreateInstance(this Type classType, bool nonPublic = false, params object[] args)
    {
        if (!classType.IsClass) throw new ArgumentException("Type must be a class");

        if (args != null && args.Length > 0) return Activator.CreateInstance(classType, args);

        return Activator.CreateInstance(classType, nonPublic);
    }

    /// <summary>
    /// The method is looked up by name alone, so an overloaded name raises AmbiguousMatchException.
    /// Its return value is discarded, and exceptions it throws arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    public static void CallMethod(this Type classType, object instance, string methodName, params object[] methodArgs)
    {
        if (!classType.IsClass) throw new ArgumentException("Type must be a class");
        var methodInfo = classType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
        if (methodInfo == null)
        {
            throw new InvalidOperationException($"Method {methodName} not found in Type {classType}");
        }

        methodInfo.Invoke(instance, methodArgs);
    }

    /// <summary>
    /// Only non-public instance methods match, so a public method of that name is not found, nor is
    /// a private one declared on a base class.
    /// </summary>
    public static void CallPrivateMethod(this Type classType, object instance, string methodName,
        params object[] methodArgs)
    {
        if (!classType.IsClass) throw new ArgumentException("Type must be a class");

        var methodInfo = classType.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
        if (methodInfo == null)
        {
            throw new InvalidOperationException($"Method {methodName} not found in Type {classType}");
        }

        methodInfo.Invoke(instance, methodArgs);
    }

    /// <summary>
    /// The invoked method's return value is cast to Task and returned without being awaited; a
    /// method returning any other type throws InvalidCastException, and a void method yields null.
    /// </summary>
    public static Task CallMethodAsync(this Type classType, object instance, string methodName,
        params object[] methodArgs)
    {
        if (!classType.IsClass) throw new ArgumentException("Type must be a class");

        var methodInfo = classType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
        if (methodInfo == null)
        {
            throw new InvalidOperationException($"Method {methodName} not found in Type {classType}");
        }

        return (Task) methodInfo.Invoke(instance, methodArgs);
    }

    /// <summary>
    /// Public and non-public instance fields match. A stored value of another type, or a null cast
    /// to a non-nullable value type, fails the cast to T.
    /// </summary>
    public static T GetFieldValue<T>(this Type type, object src, string fieldName)
    {
        var fieldInfo = type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (fieldInfo == null)
        {
            throw new InvalidOperationException($"Field {fieldName} not found in Type {type}");
        }

        return (T) fieldInfo.GetValue(src);
    }

    public static T GetPropertyValue<T>(this Type type, object src, string propertyName)
    {
        var propInfo = type.GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo == null)
        {
            throw new InvalidOperationException($"Property {propertyName} not found in Type {type}");
        }

        return (T) propInfo.GetValue(src);
    }

    /// <summary>
    /// Only a missing property yields default(T); a property that exists but holds a value of
    /// another type still fails the cast.
    /// </summary>
    public static T GetPropertyValueIfExist<T>(this Type type, object src, string propertyName)
    {
        var propInfo = type.GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo == null)
        {
            return default(T);
        }

        return (T) propInfo.GetValue(src);
    }

    public static object GetPropertyValueIfExist(this Type type, object src, string propertyName)
    {
        var propInfo = type.GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo == null)
        {
            return null;
        }

        return propInfo.GetValue(src);
    }

    public static void SetFieldValue(this Type type, object target, string fieldName, object fieldValue)
    {
        var fieldInfo = type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (fieldInfo == null)
        {
            throw new InvalidOperationException($"Field {fieldName} not found in Type {type}");
        }

        fieldInfo.SetValue(target, fieldValue);
    }

    /// <summary>
    /// SetPropertyValueIfExist returns silently when the property is missing, so the lookup is
    /// repeated here to turn that case into an exception before delegating.
    /// </summary>
    public static void SetPropertyValue(this Type type, object target, string propertyName, object propertyValue)
    {
        var propInfo = type.GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo == null)
        {
            throw new InvalidOperationException($"Property {propertyName} not found in Type {type}");
        }

        SetPropertyValueIfExist(type, target, propertyName, propertyValue);
    }

    public static void SetPropertyValueIfExist(this Type type, object target, string propertyName,
        object propertyValue)
    {
        // A blank name, or no matching instance property below, makes the call a no-op rather than
        // an error.
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return;
        }

        var propInfo = type.GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        if (propInfo == null)
        {
            return;
        }

        var pType = propInfo.PropertyType;

        // Null clears reference, interface and Nullable<T> properties; for plain value types it
        // leaves the old value.
        if (propertyValue == null)
        {
            if (pType == typeof(string) || !pType.IsValueType)
            {
                propInfo.SetValue(target, null);
                return;
            }

            if (Nullable.GetUnderlyingType(pType) != null) propInfo.SetValue(target, null);

            return;
        }

        // A value the property already accepts is set as it is. Guid and enums need their own
        // parse step because Convert.ChangeType produces neither; nullable targets convert to the
        // underlying type.
        var underlyingType = Nullable.GetUnderlyingType(pType) ?? pType;
        // Example: the string "3" on an int? property is not an int?, nor a string, Guid or enum
        // target, so Convert.ChangeType("3", int) gives 3, which SetValue stores in the int?. An
        // int 2 on an enum property goes through Enum.ToObject. Unparsable text throws from Guid,
        // Enum.Parse or ChangeType.
        propInfo.SetValue(target,
            pType.IsInstanceOfType(propertyValue)
                ? propertyValue
                : pType == typeof(string)
                    ? propertyValue.ToString()
                    : underlyingType == typeof(Guid)
                        ? new Guid(propertyValue.ToString())
                        : underlyingType.IsEnum
                            ? propertyValue is string enumText
                                ? Enum.Parse(underlyingType, enumText)
                                : Enum.ToObject(underlyingType, propertyValue)
                            : Convert.ChangeType(propertyValue, underlyingType));
    }
}
