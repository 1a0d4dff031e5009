/*
 * Wraps a string as HTTP request content with a JSON media type, so callers can send serialized
 * payloads without setting the content type themselves.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ApnsService.Utility;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace apns
{
    public class JsonContent : StringContent
    {
        const string JsonMediaType = "application/json";

        /// <summary>
        /// The public constructor always encodes as UTF-8.
        /// </summary>
        public JsonContent(string content) : base(content, Encoding.UTF8, JsonMediaType)
        {
        }

        private JsonContent(string content, Encoding encoding) : base(content, encoding, JsonMediaType)
        {
        }

        private JsonContent(string content, Encoding encoding , string mediaType) : base(content, encoding, JsonMediaType)
        {
        }
    }
}
