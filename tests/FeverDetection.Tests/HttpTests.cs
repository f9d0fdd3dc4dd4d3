/*
 * Tests DigitalBarriersEncoderHttp, DeskCameraApplicationHttp and HttpWithLogging without a
 * network, on HttpClients built over the Device handler. The encoder login takes two steps. A
 * /config/login without a password gets a nonce, and one sending sha1(sha1(password) + nonce) with
 * that nonce gets a session. The session goes as the AUTH cookie to /config/get_settings, which
 * returns the API key used on /config/system_event. The tests see results through log entries,
 * collected in a BlockingCollection and searched with WaitForLogged. Each test starts from default
 * settings with the device addresses set.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HttpLogging_;
using Xunit;

namespace FeverDetection.Tests
{
    /// <summary>
    /// The HTTP classes on an HttpClient whose handler plays the encoder and the desk camera
    /// application; each request is recorded as "path header body".
    /// </summary>
    public class HttpTests
    {
        private class Device : HttpMessageHandler
        {
            /// <summary>
            /// The password the handler checks against; the first RejectedLoginSendsNoAlarm case
            /// changes it so the hash sent no longer matches.
            /// </summary>
            public string Password = "password";
            /// <summary>
            /// Forty 5s; the API key handed out is "key-" plus its first four characters, key-5555,
            /// and the second rejection case shortens it to 39.
            /// </summary>
            public string Session = new string('5', 40);
            /// <summary>
            /// When set, a login carrying a password is answered with this status instead of being
            /// checked.
            /// </summary>
            public HttpStatusCode? PasswordLoginStatus;
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            /// <summary>
            /// Only the last nonce handed out is kept, so a second nonce request before the
            /// password login would make the first one fail.
            /// </summary>
            private string mNonce;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri.AbsolutePath;
                // A request without content is recorded with body null.
                JsonElement body = JsonDocument.Parse(request.Content == null ? "null" : await request.Content.ReadAsStringAsync()).RootElement;
                // When APIKey is present only it is recorded; otherwise every header is joined as
                // name=value, giving Cookie=AUTH=... for get_settings, or an empty middle and two
                // spaces for the desk camera.
                string header = request.Headers.Contains("APIKey") ? "APIKey=" + request.Headers.GetValues("APIKey").First() : string.Join(";", request.Headers.Select(h => h.Key + "=" + h.Value.First()));
                Requests.Enqueue(path + " " + header + " " + body.GetRawText());
                if (path == "/config/login")
                {
                    if (!body.TryGetProperty("password", out JsonElement hash))
                    {
                        mNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                        return Answer(new { digest = "sha1", nonce = mNonce });
                    }
                    if (PasswordLoginStatus != null)
                    {
                        return new HttpResponseMessage(PasswordLoginStatus.Value);
                    }
                    // Both the hash and the echoed nonce must match; a mismatch in either gives
                    // 401.
                    bool hashMatches = hash.GetString() == Sha1Hex(Sha1Hex(Password) + mNonce) && body.GetProperty("nonce").GetString() == mNonce;
                    return hashMatches ? Answer(new { session = Session }) : new HttpResponseMessage(HttpStatusCode.Unauthorized);
                }
                if (path == "/config/get_settings")
                {
                    // Answers whether or not a cookie came; the cookie itself is checked from the
                    // recorded requests.
                    return Answer(new { enable_web_api_key = true, web_api_key = "key-" + Session.Substring(0, 4) });
                }
                return new HttpResponseMessage(HttpStatusCode.OK);
            }

            private static HttpResponseMessage Answer(object data)
            {
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(data) };
            }

            private static string Sha1Hex(string text)
            {
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
        }

        private readonly BlockingCollection<string> mLogged = new BlockingCollection<string>();
        private readonly Device mDevice = new Device();

        public HttpTests()
        {
            ApplicationSettings.Data = new ApplicationSettings.SettingsData();
            ApplicationSettings.Data.DigitalBarriersEncoderIpAddress = "127.0.0.1:8091";
            ApplicationSettings.Data.DeskCameraIpAddress = "127.0.0.1:8090";
        }

        private DigitalBarriersEncoderHttp NewEncoder()
        {
            DigitalBarriersEncoderHttp encoder = new DigitalBarriersEncoderHttp(new HttpClient(mDevice));
            encoder.AssignLoggingEventHandler((sender, e) => mLogged.Add(e.Entry));
            return encoder;
        }

        /// <summary>
        /// Returns the first logged entry that holds one of the texts, or null after ten seconds.
        /// </summary>
        private string WaitForLogged(params string[] texts)
        {
            // Entries holding none of the texts are taken and dropped, so later calls search only
            // what came after the last match.
            while (mLogged.TryTake(out string entry, 10000))
            {
                if (texts.Any(text => entry.Contains(text)))
                {
                    return entry;
                }
            }
            return null;
        }

        [Fact]
        public void AlarmReachesSystemEventWithKeyAfterLogin()
        {
            NewEncoder().SendAlarmMessage();

            // Also waiting for "failed" makes a failure return at once with its entry, which
            // Assert.Contains then shows.
            Assert.Contains("encoder successful", WaitForLogged("encoder successful", "failed"));
            Assert.Contains(mDevice.Requests, request => request.StartsWith("/config/get_settings Cookie=AUTH=" + mDevice.Session));
            // The alarm carries key-5555 from get_settings and a JSON body whose type is
            // external_trigger.
            Assert.Contains(mDevice.Requests, request => request.StartsWith("/config/system_event APIKey=key-5555 {\"type\":\"external_trigger\""));
        }

        [Theory]
        [InlineData("another password", 40, "HTTP response status code: Unauthorized")]
        [InlineData("password", 39, "Invalid session token")]
        public void RejectedLoginSendsNoAlarm(string devicePassword, int sessionLength, string logged)
        {
            mDevice.Password = devicePassword;
            // A 39-character session is logged as an invalid session token, while the 40
            // characters of the other tests pass.
            mDevice.Session = new string('5', sessionLength);

            NewEncoder().SendAlarmMessage();

            Assert.Contains(logged, WaitForLogged(logged, "encoder successful"));
            // Found after the first entry, because WaitForLogged drops what it passes over.
            Assert.Contains("login failed.", WaitForLogged("login failed.", "encoder successful"));
            Assert.DoesNotContain(mDevice.Requests, request => request.StartsWith("/config/system_event"));
        }

        [Fact]
        public void LoginAnswered464WithStoredKeyStillSendsAlarm()
        {
            DigitalBarriersEncoderHttp encoder = NewEncoder();
            encoder.SendAlarmMessage();
            Assert.Contains("encoder successful", WaitForLogged("encoder successful", "failed"));

            // Only logins carrying a password get 464; the nonce request is still answered
            // normally.
            mDevice.PasswordLoginStatus = (HttpStatusCode)464;
            encoder.SendAlarmMessage();

            // After the 464 the encoder goes on with the key from the first call, so the second
            // alarm still goes out with key-5555.
            Assert.Contains("Previous login may not have expired", WaitForLogged("Previous login may not have expired", "failed"));
            Assert.Contains("encoder successful", WaitForLogged("encoder successful", "failed"));
            Assert.Equal(2, mDevice.Requests.Count(request => request.StartsWith("/config/system_event APIKey=key-5555")));
        }

        [Fact]
        public void RequestWithNoBodyIsSent()
        {
            HttpClient httpClient = new HttpClient(mDevice);

            (bool sent, _) = new HttpWithLogging(httpClient).SendDataAsync(httpClient, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8090/")).Result;

            // A GET with no Content is still sent and reported as sent, with exactly one request
            // reaching the handler.
            Assert.True(sent);
            Assert.Single(mDevice.Requests);
        }

        [Fact]
        public void DeskCameraGetsStateTrueThenFalse()
        {
            DeskCameraApplicationHttp deskCamera = new DeskCameraApplicationHttp(new HttpClient(mDevice));
            deskCamera.AssignLoggingEventHandler((sender, e) => mLogged.Add(e.Entry));

            deskCamera.SendDeskCameraTriggerMovementEvents();

            // The false-state request is sent last, so waiting for its entry means both have been
            // sent.
            Assert.Contains("[False] send successful", WaitForLogged("[False] send", "Exception"));
            // Order matters: state true, then false, both with the default DISPLAY1_Token, type 0
            // and no headers.
            Assert.Equal(new[] {
                "/onvif/event_service/api/TriggerEvent  {\"type\":0,\"token\":\"DISPLAY1_Token\",\"state\":true}",
                "/onvif/event_service/api/TriggerEvent  {\"type\":0,\"token\":\"DISPLAY1_Token\",\"state\":false}" }, mDevice.Requests);
        }
    }
}
