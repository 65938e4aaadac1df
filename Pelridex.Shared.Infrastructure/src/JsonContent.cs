/*
 * HTTP string content holding a value serialized to JSON and encoded as UTF-8, with a
 * lookup-supplied media type unless one is passed.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

internal class JsonContent : StringContent
{
    public JsonContent(object value)
        : base(JsonConvert.SerializeObject(value), Encoding.UTF8, StringLookup.agz(25136))
    {
    }

    public JsonContent(object value, string mediaType)
        : base(JsonConvert.SerializeObject(value), Encoding.UTF8, mediaType)
    {
    }
}
