using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using OMR.ApiClient;
using Xunit;

namespace OMR.Tests.ApiClient
{
    public class ApiAuthServiceTests
    {
        private sealed class FakeServer : HttpMessageHandler
        {
            /// <summary>
            /// Reply must be set before any request is sent. Every request is expected to carry a
            /// JSON body, because it is parsed unconditionally.
            /// </summary>
            public Func<HttpRequestMessage, HttpResponseMessage> Reply;
            public int Calls;
            public JObject LastBody;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls++;
                LastBody = JObject.Parse(await request.Content.ReadAsStringAsync());
                return Reply(request);
            }
        }

        private readonly FakeServer _server = new FakeServer();
        private readonly string _folder = TestWorkspace.NewFolder();
        private readonly DpapiSessionStore _store;
        /// <summary>
        /// This is the clock handed to ApiAuthService. Tests move it forward to age the saved
        /// session.
        /// </summary>
        private DateTime _now = new DateTime(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        private readonly ApiAuthService _auth;

        public ApiAuthServiceTests()
        {
            _store = new DpapiSessionStore(_folder);
            // RetryCount = 1 allows two attempts per sign-in; the offline test relies on that
            // count.
            _auth = new ApiAuthService(new HttpClient(_server), new ApiOptions { RetryCount = 1 }, _store, () => _now);
        }

        private static HttpResponseMessage Json(HttpStatusCode status, string json)
            => new HttpResponseMessage(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

        private static string Accepted(DateTime subscriptionEnds) =>
            "{\"success\":true,\"schoolID\":\" 771234 \",\"schoolName\":\"مدرسة النور\",\"role\":\"Admin\",\"accessToken\":\"tok\"," +
            "\"subscriptionEndsUtc\":\"" + subscriptionEnds.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";

        private Task<OMR.Common.Result<ApiSession>> SignIn(string password = "pass1", string device = "DEV1", bool remember = true)
            => _auth.SignInAsync(" 771234 ", password, device, "1.0", remember);

        private async Task SignedInOnline()
        {
            _server.Reply = r => Json(HttpStatusCode.OK, Accepted(_now.AddDays(60)));
            Assert.True((await SignIn()).Success);
        }

        [Fact]
        public async Task Accepted_sign_in_opens_a_session_and_remembers_the_device()
        {
            await SignedInOnline();

            var s = _auth.Current;
            Assert.Equal(("771234", "771234", "مدرسة النور", "Admin", false), (s.UserName, s.SchoolId, s.DisplayName, s.Role, s.IsOffline));
            Assert.Equal(("771234", "pass1", "DEV1"), ((string)_server.LastBody["userName"], (string)_server.LastBody["password"], (string)_server.LastBody["deviceId"]));
            var saved = _auth.LoadSaved();
            Assert.Equal(("771234", "DEV1", _now, "tok"), (saved.SchoolId, saved.DeviceId, saved.LastVerifiedUtc, saved.AccessToken));
            // The session file must not hold the access token as readable text.
            Assert.DoesNotContain("tok", File.ReadAllText(Path.Combine(_folder, "session.dat")));

            // Signing in again without remember deletes the session saved earlier.
            Assert.True((await SignIn(remember: false)).Success);
            Assert.Null(_auth.LoadSaved());
        }

        [Theory]
        [InlineData(HttpStatusCode.Unauthorized, "{\"message\":\"كلمة المرور خاطئة\"}", "كلمة المرور خاطئة")]
        [InlineData(HttpStatusCode.Forbidden, "", "الاشتراك غير فعال")]
        [InlineData(HttpStatusCode.OK, "{\"success\":false}", "بيانات الدخول غير صحيحة")]
        [InlineData(HttpStatusCode.OK, "ended", "انتهت مدة الاشتراك")]
        public async Task Refused_or_ended_sign_in_fails_and_forgets_the_saved_session(HttpStatusCode status, string body, string message)
        {
            // Signing in online first leaves a saved session, so each refusal can be checked for
            // forgetting it.
            await SignedInOnline();
            // "ended" is a marker for an accepted reply whose subscription ended a minute before
            // _now.
            _server.Reply = r => Json(status, body == "ended" ? Accepted(_now.AddMinutes(-1)) : body);

            var result = await SignIn();
            Assert.False(result.Success);
            Assert.Contains(message, result.Message);
            Assert.Null(_auth.Current);
            Assert.Null(_auth.LoadSaved());
        }

        [Theory]
        [InlineData(13, "pass1", "DEV1", true)]
        [InlineData(15, "pass1", "DEV1", false)]   // past the 14 grace days
        [InlineData(1, "wrong", "DEV1", false)]
        [InlineData(1, "pass1", "DEV2", false)]
        public async Task Unreachable_server_falls_back_to_the_saved_session_within_the_grace_days(int days, string password, string device, bool accepted)
        {
            await SignedInOnline();
            // Resetting the counter means only the offline attempt is counted.
            _server.Calls = 0;
            // The throw from the handler comes out of HttpClient as a failed request, which is
            // what triggers the offline fallback.
            _server.Reply = r => throw new HttpRequestException("no route");
            _now = _now.AddDays(days);

            var result = await SignIn(password, device);
            Assert.Equal(2, _server.Calls);   // one retry, then offline
            Assert.Equal(accepted, result.Success);
            // An offline sign-in accepts only the password and device of the saved session, even
            // on day 1.
            if (accepted) Assert.True(result.Value.IsOffline && ReferenceEquals(result.Value, _auth.Current));
        }
    }
}
