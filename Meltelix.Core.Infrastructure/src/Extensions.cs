/*
 * General conversion helpers. Objects go to and from JSON text and UTF-8 bytes through one shared
 * JsonTextSerializer, and strings are parsed leniently to Guid and long.
 */
using System;
using System.Linq;
using System.Text;
using Meltelix.Core.Infrastructure.Serializers;

namespace Meltelix.Core.Infrastructure
{
    public static class Extensions
    {
        private static readonly ITextSerializer TextSerializer = new JsonTextSerializer();

        public static byte[] ToByteArray<T>(this T source)
        {
            try
            {
                // The check uses the static type T, not the runtime type, and any failure,
                // including one in serialization, returns null.
                if (!typeof(T).IsSerializable) return null;
                if (source == null) return null;

                return Encoding.UTF8.GetBytes(source.ToText());
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static Guid ToGuid(this string valueToConvert)
        {
            // Null or unparseable text yields Guid.Empty.
            Guid.TryParse(valueToConvert, out var guidResult);
            return guidResult;
        }

        public static string ToText(this object objectToConvert, string encryptionKey = null)
        {
            if (objectToConvert == null) return string.Empty;
            return TextSerializer.Serialize(objectToConvert, encryptionKey);
        }

        public static T ToObjectOfT<T>(this byte[] streamToConvert)
        {
            return TextSerializer.Deserialize<T>(Encoding.UTF8.GetString(streamToConvert));
        }

        public static T Deserialize<T>(this byte[] streamToConvert)
        {
            return streamToConvert.ToObjectOfT<T>();
        }

        public static long ToLong(this string text)
        {
            text = text ?? string.Empty;
            // Only digits are kept, so "A-12b3" becomes "123" and returns 123, and any sign is
            // dropped; no digits, or a value above long.MaxValue, returns 0.
            var arrayOfChar = text.Where(char.IsDigit).ToArray();
            long.TryParse(new string(arrayOfChar), out var result);

            return result;
        }
    }
}
