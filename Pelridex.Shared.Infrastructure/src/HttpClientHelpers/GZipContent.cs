/*
 * Serializes a value to JSON with Newtonsoft, then gzips its UTF-8 bytes into a byte-array request
 * body.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Pelridex.Shared.Infrastructure.HttpClientHelpers;

/// <summary>
/// The value as UTF-8 JSON, gzip-compressed (Content-Encoding: gzip).
/// </summary>
public class GZipContent : ByteArrayContent
{
    public GZipContent(object value) : base(Compress(JsonConvert.SerializeObject(value)))
    {
        Headers.ContentEncoding.Add("gzip");
    }

    private static byte[] Compress(string json)
    {
        using var output = new MemoryStream();
        // The inner using closes the gzip stream before ToArray, so its final block and trailer
        // are already in output.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(Encoding.UTF8.GetBytes(json));
        }
        return output.ToArray();
    }
}
