/*
 * Abstract base for publishing services: the primary constructor takes an HTTP request factory and
 * two token providers and exposes them as protected read-only fields for derived classes.
 */
using Pelridex.Shared.Infrastructure.HttpClientHelpers;
using Pelridex.Shared.Infrastructure.Models;

namespace Pelridex.Shared.Infrastructure.PublishingServices;

public abstract class PublishingService(
    IHttpRequestFactory httpRequest,
    ITransTokenProvider transTokenProvider,
    IAccessTokenProvider accessTokenProvider)
{
    protected readonly IHttpRequestFactory HttpRequest = httpRequest;
    protected readonly ITransTokenProvider TransTokenProvider = transTokenProvider;
    protected readonly IAccessTokenProvider AccessTokenProvider = accessTokenProvider;
}
