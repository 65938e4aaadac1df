/*
 * Downloads the resource at a URL into an in-memory stream positioned at its start, or returns
 * null when the URL is null.
 */
using System.IO;
using System.Net;

namespace Meltelix.Core.Infrastructure
{
    public static class UrlExtension
    {
        public static MemoryStream ToMemoryStream(this string url)
        {
            if (url != null)
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                using var response = (HttpWebResponse)request.GetResponse();
                using var stream = response.GetResponseStream();
                var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                // Rewinds after copying, so callers read the whole body from the start; the caller
                // owns the returned stream.
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream;
            }
            return null;
        }
    }
}
