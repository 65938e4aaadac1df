/*
 * Base for read-only converters: a subclass picks the concrete instance for T from the loaded JSON
 * in Create, and ReadJson then lets the serializer fill that instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Meltelix.Core.Infrastructure.Serializers;

public abstract class JsonModelConverter<T> : JsonConverter
{
    protected abstract T Create(Type objectType, JObject jObject);

    /// <summary>
    /// With CanWrite false, Newtonsoft serializes these types normally and does not call WriteJson.
    /// </summary>
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType)
    {
        // Matches T and any type assignable to it, such as subclasses or implementers.
        return typeof(T).IsAssignableFrom(objectType);
    }
#nullable enable

    public override object? ReadJson(JsonReader? reader, Type objectType, object? existingValue, JsonSerializer? serializer)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        if (serializer == null) throw new ArgumentNullException(nameof(serializer));

        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var jo = JObject.Load(reader);
        var target = Create(objectType, jo);
        // A new reader over the loaded JObject is used because the original reader has already
        // consumed the object.
        serializer.Populate(jo.CreateReader(), target);
        return target;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
