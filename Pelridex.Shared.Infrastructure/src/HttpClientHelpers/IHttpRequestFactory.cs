/*
 * Declares an asynchronous HTTP client surface with one method per verb (DELETE, GET, PATCH, POST,
 * PUT), each returning the raw HttpResponseMessage. Most come in pairs, where the second overload
 * adds a bearer token string. POST also has a gzip variant and a file-upload variant that takes a
 * file path, and GetUri joins a base address and a path.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Pelridex.Shared.Infrastructure.HttpClientHelpers
{
    public interface IHttpRequestFactory
    {
        Task<HttpResponseMessage> DeleteAsync(string requestUri);
        Task<HttpResponseMessage> DeleteAsync(string requestUri, string bearerToken);
        Task<HttpResponseMessage> GetAsync(string requestUri);
        Task<HttpResponseMessage> GetAsync(string requestUri, string bearerToken);
        Task<HttpResponseMessage> PatchAsync(string requestUri, object value);
        Task<HttpResponseMessage> PatchAsync(string requestUri, object value, string bearerToken);
        Task<HttpResponseMessage> PostAsync(string requestUri, object value);
        Task<HttpResponseMessage> PostAsync(string requestUri, object value, string bearerToken);
        /// <summary>
        /// Unlike the other POST methods, the gzip variant exists only in a form that takes a
        /// token.
        /// </summary>
        Task<HttpResponseMessage> PostGZipAsync(string requestUri, object value, string bearerToken);
        /// <summary>
        /// Takes a file path rather than an object, plus an apiParamName string.
        /// </summary>
        Task<HttpResponseMessage> PostFileAsync(string requestUri, string filePath, string apiParamName);
        Task<HttpResponseMessage> PostFileAsync(string requestUri, string filePath, string apiParamName, string bearerToken);
        Task<HttpResponseMessage> PutAsync(string requestUri, object value);
        Task<HttpResponseMessage> PutAsync(string requestUri, object value, string bearerToken);
        /// <summary>
        /// The address of path under baseUri.
        /// </summary>
        string GetUri(string baseUri, string path);
    }
}
