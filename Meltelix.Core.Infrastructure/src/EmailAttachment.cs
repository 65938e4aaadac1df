/*
 * Holds an email attachment's content stream, content type and optional file name, built from an
 * existing MemoryStream or from a URL.
 */
using System.IO;

namespace Meltelix.Core.Infrastructure
{
    public class EmailAttachment
    {
        public EmailAttachment(MemoryStream memoryStream, string contentType, string fileName = null)
        {
            MemoryStream = memoryStream;
            ContentType = contentType;
            FileName = fileName;
        }

        public EmailAttachment(string url, string contentType, string fileName = null)
        {
            Url = url;
            ContentType = contentType;
            FileName = fileName;
            // The stream is built from the URL inside the constructor, so a failure in
            // ToMemoryStream surfaces from the constructor.
            MemoryStream = url.ToMemoryStream();
        }

        public string Url { get; set; }
        public MemoryStream MemoryStream { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
    }
}
