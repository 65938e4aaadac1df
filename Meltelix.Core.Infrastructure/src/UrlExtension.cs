using System.IO;
using System.Net;

namespace Meltelix.Core.Infrastructure
{
    public static class UrlExtension
    {
        /// <summary>
        /// Downloads the whole response body into memory. A null address returns null instead of
        /// throwing.
        /// </summary>
        public static MemoryStream ToMemoryStream(this string astrUrl)
        {
            if (astrUrl != null)
            {
                var lobjHttpWebReq = (HttpWebRequest)HttpWebRequest.Create(astrUrl);
                using var lobjHttpWebRes = (HttpWebResponse)lobjHttpWebReq.GetResponse();
                using var lobjStream = lobjHttpWebRes.GetResponseStream();
                var lobjMemoryStream = new MemoryStream();
                lobjStream.CopyTo(lobjMemoryStream);
                // CopyTo leaves the position at the end, so rewind to let callers read from the
                // first byte.
                lobjMemoryStream.Seek(0, SeekOrigin.Begin);
                return lobjMemoryStream;
            }
            return null;
        }
    }
}
