/*
 * Collects the method, address, body and bearer token through chained calls that each return the
 * same builder. SendAsync then builds a fresh HttpRequestMessage and sends it on one static
 * HttpClient shared by every builder. The defaults are GET and an empty address.
 */
#nullable enable

using System.Net.Http;
using System.Net.Http.Headers;

namespace Pelridex.Shared.Infrastructure.HttpClientHelpers;

/// <summary>
/// Builds one request and sends it through a client shared by the process.
/// </summary>
public class RequestBuilder
{
    /// <summary>
    /// One static client lets all requests reuse its connections instead of opening new ones for
    /// each builder.
    /// </summary>
    private static readonly HttpClient Client = new();

    private HttpMethod _method = HttpMethod.Get;
    private string _requestUri = string.Empty;
    private HttpContent? _content;
    private string? _bearerToken;

    public RequestBuilder WithRequest(HttpMethod method)
    {
        _method = method;
        return this;
    }

    public RequestBuilder WithRequestUri(string requestUri)
    {
        _requestUri = requestUri;
        return this;
    }

    public RequestBuilder WithContent(HttpContent content)
    {
        _content = content;
        return this;
    }

    /// <summary>
    /// A blank token sends no Authorization header.
    /// </summary>
    public RequestBuilder WithBearerToken(string? bearerToken)
    {
        _bearerToken = bearerToken;
        return this;
    }

    public async Task<HttpResponseMessage> SendAsync(CancellationToken cancellationToken)
    {
        // Disposing the request also disposes the content given by WithContent, so that content
        // cannot be sent a second time.
        using var request = new HttpRequestMessage(_method, _requestUri) { Content = _content };
        if (!string.IsNullOrWhiteSpace(_bearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
        return await Client.SendAsync(request, cancellationToken);
    }
}
