/*
 * Deserializes JSON objects into a concrete type chosen at runtime from a type name stored in the
 * object's first property. ReadJson loads the whole object. Create gets the short class name
 * through GetClassNameFromMessageStream, resolves it to a type and instantiates it. The serializer
 * then populates that instance from the same loaded JSON. When no suitable type can be found or
 * built, the result is null rather than an exception.
 */
using Meltelix.Core.Infrastructure.Exceptions;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Linq;

namespace Meltelix.Core.Infrastructure.Serializers;

public class DynamicTypeConverter : JsonConverter
{
    private readonly ILogger _logger;

    public DynamicTypeConverter()
    {
        _logger = ApplicationLoggerFactory.CreateLogger(typeof(DynamicTypeConverter).Name);
    }

    protected object Create(Type objectType, JObject jObject)
    {
        // Assumes the object's first property holds a value such as "A.B.OrderCreated,
        // SomeAssembly"; only the last dotted segment, "OrderCreated", is used for the lookup.
        var className = GetClassNameFromMessageStream(jObject.First.First.ToString());
        // The first lookup passes the requested type's assembly name; the second, unrestricted
        // lookup runs when that finds nothing or finds a type not assignable to objectType.
        var implementationType = Utility.FindTypeByName(className, new[] { objectType.Assembly.GetName().Name });
        if (implementationType == null || !objectType.IsAssignableFrom(implementationType))
        {
            implementationType = Utility.FindTypeByName(className);
        }
        if (implementationType == null)
        {
            return null;
        }
        // Instantiation needs all four conditions: assignable to objectType, not a simple type, a
        // public parameterless constructor, and not abstract; Populate in ReadJson fills the
        // values afterwards.
        if (objectType.IsAssignableFrom(implementationType) && !implementationType.IsSimpleType() && implementationType.GetConstructor(Type.EmptyTypes) != null && implementationType.IsAbstract == false)
        {
            return Activator.CreateInstance(implementationType);
        }
        _logger.LogCritical($"Could not create instance of {className}, when deserializing message came from azure");
        return null;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        if (serializer == null) throw new ArgumentNullException(nameof(serializer));

        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var jo = JObject.Load(reader);

        // Create returns null for unknown or unbuildable types, and that null is passed straight
        // back without populating anything.
        var target = Create(objectType, jo);
        if (target == null)
        {
            return null;
        }

        // A fresh reader over the loaded JObject is needed because the original reader has already
        // consumed the object.
        serializer.Populate(jo.CreateReader(), target);
        return target;
    }

    public override bool CanConvert(Type objectType)
    {
        // Limits the converter to non-generic, non-collection class types that can be built with a
        // parameterless constructor.
        var isClass = !objectType.IsSimpleType() &&
                      objectType.GetConstructor(Type.EmptyTypes) != null &&
                      !objectType.IsGenericType &&
                      !objectType.IsArray &&
                      !objectType.IsEnum &&
                      !objectType.HasInterface<IEnumerable>();

        return isClass;
    }

    protected string GetClassNameFromMessageStream(string messageType)
    {
        ThrowException.IfNullOrWhiteSpace(messageType);

        // Only the text before the first ", " counts, then its last "." segment: "A.B.C, Asm"
        // gives "C", and "A.B.C" with no comma also gives "C".
        var messageTypes = messageType.Split(", ");
        if (messageTypes != null && messageTypes.Any())
        {
            var fullNameSpace = messageTypes.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(fullNameSpace))
            {
                var nameSpaceComponents = fullNameSpace.Split(".");
                if (nameSpaceComponents != null)
                {
                    return nameSpaceComponents.Last();
                }
            }
        }

        // Reached when the part before the first ", " is blank, for example for input such as ",
        // X".
        throw new TypeNotFoundException("Message Type cound not be identified from message stream");
    }
}
