/*
 * Builds one HTTP/2 client per push certificate and posts notifications to APNs through it.
 * CreateUsingCert reads the topic from the certificate subject and attaches the certificate as a
 * client certificate. It also picks the sandbox or production base URL from the subject. Send
 * appends the device token to that base URL, decodes the base64 payload, and sets the APNs headers
 * from the notification and payload. It then maps the response to an ApnsResponse. Every Send on
 * an instance shares the one HttpClient until Close disposes it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ApnsService.Utility;
using Newtonsoft.Json;

namespace apns
{
    /// <summary>
    /// Sends notifications to APNs over one HttpClient that presents the push certificate.
    /// </summary>
    public class ApnsClient
    {
        private readonly HttpClient http;
        /// <summary>
        /// Prefix that Send concatenates with the device token, so it must end with the path up to
        /// the token, as the test URLs ending in /3/device/ do.
        /// </summary>
        private readonly string server;

        private ApnsClient(HttpClient http, string server)
        {
            this.http = http;
            this.server = server;
        }

        /// <summary>
        /// Reads the topic from the subject with the markers OpenApnsClient uses, in its order,
        /// so the topic is the same cache key. Development certificates go to the sandbox server.
        /// </summary>
        public static ApnsClient CreateUsingCert(X509Certificate2 cert, out string topic)
        {
            // Markers are tried in order, and the first that splits the subject into exactly two
            // non-empty pieces wins. Example: a subject ending
            // "OID.0.9.2342.19200300.100.1.1=com.example.send" splits into the text before the
            // marker and "com.example.send", which becomes the topic.
            foreach (string marker in new[] { "0.9.2342.19200300.100.1.1=", "userId=", "uid=" })
            {
                string[] splitted = cert.Subject.Split(new[] { marker }, StringSplitOptions.RemoveEmptyEntries);
                // Two pieces means the marker occurs once with text after it. A marker at the very
                // end leaves one piece after RemoveEmptyEntries and is skipped.
                if (splitted.Length == 2)
                {
                    topic = splitted[1];
                    HttpClientHandler handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
                    handler.ClientCertificates.Add(cert);
                    // Plain substring test on the subject; any other subject goes to production.
                    string server = cert.Subject.Contains("Apple Development IOS Push Services") ? Settings.SandboxApnsServer : Settings.ProductionApnsServer;
                    Logger.Log("ApnsClient: topic " + topic + " on " + server);
                    return new ApnsClient(new HttpClient(handler), server);
                }
            }
            throw new InvalidOperationException("Provided certificate does not appear to be a valid APNs certificate.");
        }

        public async Task<ApnsResponse> Send(NotificationRequest notification)
        {
            // FromBase64String throws FormatException on bad base64 before any request is built.
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(notification.b64Payload));
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, server + notification.DeviceToken)
            {
                Version = HttpVersion.Version20,
                Content = new JsonContent(payload)
            };
            request.Headers.Add("apns-topic", notification.Topic);
            request.Headers.Add("apns-priority", notification.LowPriority ? "5" : "10");
            if (notification.Expiration.HasValue)
            {
                // The DateTimeOffset constructor reads a Local or Unspecified DateTime as local
                // time and a Utc one with offset zero, so Kind changes the epoch seconds sent.
                request.Headers.Add("apns-expiration", new DateTimeOffset(notification.Expiration.Value).ToUnixTimeSeconds().ToString());
            }

            PayloadStructure structure = JsonConvert.DeserializeObject<PayloadStructure>(payload);
            ApplePushType pushType = ApplePushType.Unknown;
            // A topic ending ".voip" is always voip. Otherwise, a payload without mdm is alert
            // when aps has an "alert" key, else background. A payload with mdm stays Unknown, so
            // no push-type header is sent, e.g. {"mdm":"magic"}.
            if (notification.Topic.EndsWith(".voip"))
            {
                pushType = ApplePushType.Voip;
            }
            else if (structure.mdm == null)
            {
                pushType = structure.aps != null && structure.aps.ContainsKey("alert") ? ApplePushType.Alert : ApplePushType.Background;
            }
            if (pushType != ApplePushType.Unknown)
            {
                // Enum name lowercased, e.g. Background becomes "background".
                request.Headers.Add("apns-push-type", pushType.ToString().ToLowerInvariant());
            }

            using (HttpResponseMessage response = await http.SendAsync(request))
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return ApnsResponse.Successful();
                }
                // A reason name the enum lacks parses as Unknown, with the text kept in ReasonRaw.
                ApnsErrorResponsePayload error = JsonConvert.DeserializeObject<ApnsErrorResponsePayload>(await response.Content.ReadAsStringAsync());
                return ApnsResponse.Error(error.Reason, error.ReasonRaw);
            }
        }

        /// <summary>
        /// After this, Send on the same instance fails because the HttpClient is disposed.
        /// </summary>
        public void Close()
        {
            http.Dispose();
        }
    }
}
