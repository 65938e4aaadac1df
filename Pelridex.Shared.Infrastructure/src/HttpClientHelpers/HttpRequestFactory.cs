#nullable enable

using System.Net.Http.Formatting;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure;
using Pelridex.Shared.Infrastructure.Models;

namespace Pelridex.Shared.Infrastructure.HttpClientHelpers;

/// <summary>
/// Implements <see cref="IHttpRequestFactory"/> to manage HttpClient calls
/// </summary>
public class HttpRequestFactory : IHttpRequestFactory
{
    /// <summary>
    /// Convenience overload that sends the GET with no token by passing string.Empty as the bearer
    /// token to the two-argument overload.
    /// </summary>
    public async Task<HttpResponseMessage> GetAsync(string requestUri)
    {
        return await GetAsync(requestUri, string.Empty);
    }

    public async Task<HttpResponseMessage> GetAsync(string requestUri, string? bearerToken)
    {
        // A fresh RequestBuilder is used for every call, so no method, URI, content or token
        // carries over between requests; CancellationToken.None means callers cannot cancel a
        // request in progress.
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Get)
            .WithRequestUri(requestUri)
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    public async Task<HttpResponseMessage> PostAsync(string requestUri, object value)
    {
        return await PostAsync(requestUri, value, string.Empty);
    }

    /// <summary>
    /// The value is wrapped in JsonContent before it is attached; the PUT overload does the same,
    /// while PATCH uses JsonRequestContent instead.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string requestUri, object value, string? bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Post)
            .WithRequestUri(requestUri)
            .WithContent(new JsonContent(value))
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }
    
    /// <summary>
    /// Unlike the other methods, this one has no token-less overload and takes a non-nullable
    /// bearer token; the body is built by GZipContent from the value.
    /// </summary>
    public async Task<HttpResponseMessage> PostGZipAsync(string requestUri, object value, string bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Post)
            .WithRequestUri(requestUri)
            .WithContent(new GZipContent(value))
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    public async Task<HttpResponseMessage> PutAsync(string requestUri, object value)
    {
        return await PutAsync(requestUri, value, string.Empty);
    }

    public async Task<HttpResponseMessage> PutAsync(string requestUri, object value, string? bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Put)
            .WithRequestUri(requestUri)
            .WithContent(new JsonContent(value))
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    public async Task<HttpResponseMessage> PatchAsync(string requestUri, object value)
    {
        return await PatchAsync(requestUri, value, string.Empty);
    }

    /// <summary>
    /// This is the only verb here whose body goes through JsonRequestContent rather than
    /// JsonContent, so changing one content type does not affect PATCH.
    /// </summary>
    public async Task<HttpResponseMessage> PatchAsync(string requestUri, object value, string? bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Patch)
            .WithRequestUri(requestUri)
            .WithContent(new JsonRequestContent(value))
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    public async Task<HttpResponseMessage> DeleteAsync(string requestUri)
    {
        return await DeleteAsync(requestUri, string.Empty);
    }

    public async Task<HttpResponseMessage> DeleteAsync(string requestUri, string? bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Delete)
            .WithRequestUri(requestUri)
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    public async Task<HttpResponseMessage> PostFileAsync(string requestUri, string? filePath, string? apiParamName)
    {
        return await PostFileAsync(requestUri, filePath, apiParamName, string.Empty);
    }

    /// <summary>
    /// Both filePath and apiParamName are nullable here but are passed to MultipartFileContent with
    /// the null-forgiving operator, so any null check is left to that type.
    /// </summary>
    public async Task<HttpResponseMessage> PostFileAsync(string requestUri, string? filePath, string? apiParamName, string? bearerToken)
    {
        return await new RequestBuilder()
            .WithRequest(HttpMethod.Post)
            .WithRequestUri(requestUri)
            .WithContent(new MultipartFileContent(filePath!, apiParamName!))
            .WithBearerToken(bearerToken)
            .SendAsync(CancellationToken.None);
    }

    /// <summary>
    /// Joins a base URI and a relative path with exactly one slash between them, whatever slashes
    /// either side already has.
    /// </summary>
    public string GetUri(string baseUri, string path)
    {
        // Trimming then re-adding the trailing slash makes the base act as a directory; without
        // it, Uri resolution would drop the base's last segment. For a base ending in "/api//" and
        // path "/items", the base becomes ".../api/" and the path "items", giving ".../api/items".
        // The base must be absolute, or the Uri constructor throws.
        return new Uri(new Uri(baseUri.TrimEnd('/') + "/"), path.TrimStart('/')).ToString();
    }
}
