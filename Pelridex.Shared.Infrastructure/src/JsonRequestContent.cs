/*
 * JSON and UTF-8 string content whose media type always comes from StringLookup.agz.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

internal class JsonRequestContent : StringContent
{
    public JsonRequestContent(object value)
        : base(JsonConvert.SerializeObject(value), Encoding.UTF8, StringLookup.agz(25167))
    {
    }
}
