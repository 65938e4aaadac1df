using System.Net.Http;
using System.Net.Http.Headers;

namespace Pelridex.Shared.Infrastructure.HttpClientHelpers;

/// <summary>
/// A multipart form whose field apiParamName carries the file.
/// </summary>
public class MultipartFileContent : MultipartFormDataContent
{
    public MultipartFileContent(string filePath, string apiParamName)
    {
        var file = new ByteArrayContent(File.ReadAllBytes(filePath));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        Add(file, apiParamName, Path.GetFileName(filePath));
    }
}
