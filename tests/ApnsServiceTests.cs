using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using apns;
using ApnsService.Utility;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real service (Program.CreateHostBuilder and Startup) with its settings from environment
    /// variables, pointed at two APNs stand-ins: one for production, one for the sandbox.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The service is configured with this key, and requests carry it in the APIKey header.
        /// </summary>
        public const string ApiKey = "test-api-key";
        public readonly StandIn Production = new StandIn();
        public readonly StandIn Sandbox = new StandIn();
        public readonly WebApplicationFactory<Startup> Factory;
        public readonly HttpClient Client;

        public ServiceFixture()
        {
            // These must be set before CreateClient starts the host. The host reads them as
            // Settings:ApnsApiKey and so on, since a double underscore is the configuration
            // section separator.
            Environment.SetEnvironmentVariable("Settings__ApnsApiKey", ApiKey);
            Environment.SetEnvironmentVariable("Settings__ProductionApnsServer", Production.Url);
            Environment.SetEnvironmentVariable("Settings__SandboxApnsServer", Sandbox.Url);
            Factory = new WebApplicationFactory<Startup>();
            Client = Factory.CreateClient();
        }

        public void Dispose()
        {
            Factory.Dispose();
            Production.Dispose();
            Sandbox.Dispose();
        }
    }

    /// <summary>
    /// One service and one log serve all these tests, so running them in parallel would mix their
    /// log lines.
    /// </summary>
    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("service")]
    public class ApnsServiceTests
    {
        private const string Token = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";
        private readonly ServiceFixture fixture;

        public ApnsServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A PKCS#12 push certificate with the topic as UID, encoded first as Apple's are (the
        /// builder encodes the last added name first), so .NET prints it last.
        /// </summary>
        private static string MakeCert(string topic, string kind = "Apple Push Services")
        {
            using (RSA key = RSA.Create(2048))
            {
                X500DistinguishedNameBuilder name = new X500DistinguishedNameBuilder();
                name.AddCommonName(kind + ": " + topic);
                // The UID attribute, whose OID is the first marker ApnsClient.CreateUsingCert
                // looks for.
                name.Add("0.9.2342.19200300.100.1.1", topic);
                CertificateRequest request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                {
                    // "secret" must match the password that Open and OpenAndSend send with the
                    // certificate.
                    return Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, "secret"));
                }
            }
        }

        private static NotificationRequest Notification(string topic, string payload = "{\"aps\":{\"alert\":\"Hello\"}}", string token = Token)
        {
            return new NotificationRequest { Topic = topic, DeviceToken = token, b64Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) };
        }

        /// <summary>
        /// The body is read whatever the status, so a rejected key shows up as an empty string.
        /// </summary>
        private async Task<string> Send(HttpRequestMessage request, string apiKey)
        {
            request.Headers.Add("APIKey", apiKey);
            HttpResponseMessage response = await fixture.Client.SendAsync(request);
            return await response.Content.ReadAsStringAsync();
        }

        private Task<string> Post(string route, object body, string apiKey = ServiceFixture.ApiKey)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/SendApns/" + route)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            return Send(request, apiKey);
        }

        /// <summary>
        /// Reading the log also empties it, so tests call this first to discard lines left by
        /// earlier tests.
        /// </summary>
        private Task<string> GetLog(string apiKey = ServiceFixture.ApiKey)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, "/log.aspx"), apiKey);
        }

        private Task<string> Open(string topic, string kind = "Apple Push Services")
        {
            return Post("open", new ConnectionRequest { b64cert = MakeCert(topic, kind), password = "secret" });
        }

        [Fact]
        public async Task Root_AnswersHelloWorld()
        {
            Assert.Equal("Hello World!", await fixture.Client.GetStringAsync("/"));
        }

        [Fact]
        public async Task Log_ReturnsOldestLineFirstAndEmpties()
        {
            // Drains older lines. One close with the right key then logs "SendApns: Close +", and
            // one with a wrong key logs "Request not authenticated!!".
            await GetLog();
            await Post("close", new { });
            await Post("close", new { }, "wrong");

            // A wrong key gets nothing and does not empty the log, since the next read still holds
            // both lines.
            Assert.Equal("", await GetLog("wrong"));
            string log = await GetLog();

            Assert.True(log.IndexOf("SendApns: Close +") < log.IndexOf("Request not authenticated!!"), log);
            // The second read with the right key finds the Close line gone.
            Assert.DoesNotContain("SendApns: Close +", await GetLog());
        }

        [Fact]
        public async Task Open_ReturnsTopicOfCertificate()
        {
            Assert.Equal("com.example.open", await Open("com.example.open"));
        }

        [Fact]
        public async Task Send_ReachesApnsAndReturnsSuccess()
        {
            await Open("com.example.send");

            Assert.Equal("Success", await Post("send", Notification("com.example.send")));
            // Priority 10 because LowPriority defaults to false; type alert because the payload
            // has aps.alert.
            fixture.Production.WaitForLine(line => line.Contains("token=" + Token + " topic=com.example.send priority=10 type=alert"));
        }

        [Fact]
        public async Task Send_SetsPriorityAndPushTypeFromNotification()
        {
            await Open("com.example.types");
            // Payload has content-available but no alert, so the push type is background;
            // LowPriority gives priority 5.
            NotificationRequest background = Notification("com.example.types", "{\"aps\":{\"content-available\":1}}");
            background.LowPriority = true;

            Assert.Equal("Success", await Post("send", background));
            Assert.Equal("Success", await Post("send", Notification("com.example.types", "{\"mdm\":\"magic\"}")));
            fixture.Production.WaitForLine(line => line.Contains("topic=com.example.types priority=5 type=background"));
            fixture.Production.WaitForLine(line => line.Contains("topic=com.example.types priority=10 type= payload={\"mdm\":\"magic\"}"));
        }

        [Fact]
        public async Task Send_ForTopicNeverOpened_ReturnsReinitAndRetry()
        {
            // No open was made for this topic, so the service answers ReinitAndRetry.
            Assert.Equal("ReinitAndRetry", await Post("send", Notification("com.example.never")));
        }

        [Fact]
        public async Task Send_RefusedByApns_ReturnsForceReinitAndRetry()
        {
            await Open("com.example.refused");

            Assert.Equal("ForceReinitAndRetry", await Post("send", Notification("com.example.refused", token: "not-a-token")));
            Assert.Contains("Push APNS failed for reason = BadDeviceToken", await GetLog());
        }

        [Fact]
        public async Task OpenAndSend_ReturnsSuccess()
        {
            // Certificate and notification in one body, with no separate open call.
            CertAndNotification body = new CertAndNotification
            {
                b64cert = MakeCert("com.example.openandsend"),
                password = "secret",
                Notification = Notification("com.example.openandsend")
            };

            Assert.Equal("Success", await Post("openandsend", body));
            fixture.Production.WaitForLine(line => line.Contains("topic=com.example.openandsend"));
        }

        [Fact]
        public async Task Close_ReturnsTrue()
        {
            Assert.Equal("true", await Post("close", new { }));
        }

        [Fact]
        public async Task WrongApiKey_ReturnsNothingAndLogs()
        {
            await GetLog();

            Assert.Equal("", await Post("open", new ConnectionRequest { b64cert = MakeCert("com.example.key"), password = "secret" }, "wrong"));
            Assert.Equal("", await Post("send", Notification("com.example.key"), "wrong"));
            Assert.Contains("Request not authenticated!!", await GetLog());
        }

        [Fact]
        public async Task DevelopmentCertificate_SendsToSandbox()
        {
            // That text in the common name makes ApnsClient choose the sandbox server.
            await Open("com.example.dev", "Apple Development IOS Push Services");

            Assert.Equal("Success", await Post("send", Notification("com.example.dev")));
            fixture.Sandbox.WaitForLine(line => line.Contains("topic=com.example.dev"));
            // Printed checks only once, without waiting. This is enough because the sandbox line
            // has already arrived, so the send is finished.
            Assert.False(fixture.Production.Printed("topic=com.example.dev"));
        }

        [Fact]
        public void ErrorBody_ParsesReasonByNameAndMillisecondTimestamp()
        {
            // The timestamp is read as milliseconds: 1500 is 1.5 seconds after the Unix epoch.
            ApnsErrorResponsePayload known = JsonConvert.DeserializeObject<ApnsErrorResponsePayload>("{\"reason\":\"Unregistered\",\"timestamp\":1500}");
            ApnsErrorResponsePayload unknown = JsonConvert.DeserializeObject<ApnsErrorResponsePayload>("{\"reason\":\"SomethingNew\"}");

            Assert.Equal(ApnsResponseReason.Unregistered, known.Reason);
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1500), known.Timestamp);
            Assert.Equal(ApnsResponseReason.Unknown, unknown.Reason);
            Assert.Equal("SomethingNew", unknown.ReasonRaw);
        }
    }
}
