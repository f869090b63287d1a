/*
 * Signs a user in against a remote login endpoint, retrying transient network failures and falling
 * back to a locally saved session when the endpoint stays unreachable. SignInAsync posts a JSON
 * login request, checks the reply, builds an ApiSession, and then either saves it through the
 * injected ISessionStore (when remember is set) or clears the store. Offline reads that same store
 * back and checks user, device, password verifier, grace window and subscription end. Server
 * rejections clear a saved session for that user, so it can no longer be used offline. Current
 * holds the last successful session; a new sign-in and SignOut both reset it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Common.Security;

namespace OMR.ApiClient
{
    public sealed class ApiAuthService
    {
        /// <summary>
        /// _utcNow is the only clock used for expiry and grace checks, so a fixed time can be
        /// injected; without one, DateTime.UtcNow is used.
        /// </summary>
        private readonly HttpClient _http; private readonly ApiOptions _options; private readonly ISessionStore _store; private readonly Func<DateTime> _utcNow;
        public ApiSession Current { get; private set; }
        /// <summary>
        /// Calling options.LoginUri() here validates the options at construction, so a bad URL,
        /// endpoint or out-of-range setting throws InvalidOperationException now rather than at the
        /// first sign-in.
        /// </summary>
        public ApiAuthService(HttpClient http, ApiOptions options, ISessionStore store, Func<DateTime> utcNow = null)
        { _http = http ?? throw new ArgumentNullException(nameof(http)); _options = options ?? throw new ArgumentNullException(nameof(options)); _store = store ?? throw new ArgumentNullException(nameof(store)); _utcNow = utcNow ?? (() => DateTime.UtcNow); options.LoginUri(); }
        public ApiSession LoadSaved() => _store.Load();
        /// <summary>
        /// Without forgetDevice the saved session stays in the store, so a later offline sign-in
        /// can still use it.
        /// </summary>
        public void SignOut(bool forgetDevice = false) { Current = null; if (forgetDevice) _store.Clear(); }
        public async Task<Result<ApiSession>> SignInAsync(string userName, string password, string deviceId, string appVersion, bool remember, CancellationToken cancellation = default)
        {
            // Clearing Current first means a failed attempt leaves no signed-in session behind.
            Current = null;
            // These input checks fail before any network call; only userName is trimmed, and a
            // whitespace-only password passes because it is tested with IsNullOrEmpty.
            if (string.IsNullOrWhiteSpace(userName)) return Result.Fail<ApiSession>("فضلاً اكتب الرقم الإحصائي للمدرسة.");
            if (string.IsNullOrEmpty(password)) return Result.Fail<ApiSession>("فضلاً اكتب كلمة المرور.");
            if (string.IsNullOrWhiteSpace(deviceId)) return Result.Fail<ApiSession>("تعذرت قراءة هوية الجهاز.");
            string user = userName.Trim();
            try
            {
                // The loop has no exit test: each pass either returns or, after a transient
                // failure, waits and tries again. With RetryCount 2 there are up to three
                // attempts, with waits of 500 ms and then 1000 ms between them.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // The request message is rebuilt on every attempt because an
                        // HttpRequestMessage cannot be sent twice.
                        var request = new LoginRequest { UserName = user, Password = password, DeviceId = deviceId, AppVersion = appVersion };
                        using (var message = new HttpRequestMessage(HttpMethod.Post, _options.LoginUri()))
                        {
                            message.Headers.Accept.ParseAdd("application/json");
                            message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                            using (var response = await _http.SendAsync(message, cancellation).ConfigureAwait(false))
                            {
                                // The body is read even on failure so that a server-supplied
                                // message can be shown instead of a generic one.
                                string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Only 401 and 403 clear the saved session; other failures
                                    // such as 429 or 500 leave it usable for offline sign-in.
                                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) ClearMatching(user);
                                    return Result.Fail<ApiSession>(ReadMessage(body) ?? StatusMessage(response.StatusCode));
                                }
                                LoginResponse reply;
                                try { reply = JsonConvert.DeserializeObject<LoginResponse>(body, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc }); }
                                catch (JsonException) { return Result.Fail<ApiSession>("استجابة خدمة الدخول غير صالحة. حاول لاحقاً."); }
                                // A body of "null" or an empty body deserializes to null rather
                                // than throwing.
                                if (reply == null) return Result.Fail<ApiSession>("استجابة خدمة الدخول فارغة.");
                                if (!reply.Success) { ClearMatching(user); return Result.Fail<ApiSession>(SafeMessage(reply.Message) ?? "بيانات الدخول غير صحيحة أو الاشتراك غير فعال."); }
                                if (string.IsNullOrWhiteSpace(reply.SchoolId)) return Result.Fail<ApiSession>("لم يرجع الخادم معرّف المدرسة المطلوب لفتح البيانات.");
                                // An end time equal to now already counts as expired.
                                if (reply.SubscriptionEndsUtc.HasValue && reply.SubscriptionEndsUtc.Value <= _utcNow()) { ClearMatching(user); return Result.Fail<ApiSession>("انتهت مدة الاشتراك. راجع حسابك على موقع راصد نور."); }
                                // DisplayName falls back to the school name and then to the user
                                // name. The password is kept only as a hash, and only when
                                // remember is set.
                                var session = new ApiSession
                                {
                                    UserName = user,
                                    SchoolId = reply.SchoolId.Trim(),
                                    SchoolName = reply.SchoolName,
                                    DisplayName = reply.DisplayName ?? reply.SchoolName ?? user,
                                    Role = reply.Role,
                                    DeviceId = deviceId,
                                    LastVerifiedUtc = _utcNow(),
                                    SubscriptionEndsUtc = reply.SubscriptionEndsUtc,
                                    AccessToken = reply.AccessToken,
                                    RefreshToken = reply.RefreshToken,
                                    TokenExpiresAtUtc = reply.ExpiresAtUtc,
                                    LinkedSchools = reply.LinkedSchools ?? new System.Collections.Generic.List<LinkedSchool>(),
                                    OfflinePasswordVerifier = remember ? PasswordHasher.Hash(password) : null
                                };
                                // Listed I/O and crypto failures on save are logged and swallowed,
                                // so the online sign-in still succeeds and only the next offline
                                // sign-in is lost. When remember is off, any earlier saved session
                                // is cleared.
                                if (remember)
                                {
                                    try { _store.Save(session); }
                                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException) { Log.Warn("تعذر حفظ الجلسة ({Type})؛ يتطلب الدخول القادم اتصالاً بالإنترنت.", ex.GetType().Name); }
                                }
                                else _store.Clear();
                                Current = session;
                                return Result.Ok(session);
                            }
                        }
                    }
                    catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !cancellation.IsCancellationRequested)
                    {
                        // Only HttpRequestException and TaskCanceledException not caused by the
                        // caller's token reach here, which includes an HttpClient timeout. If the
                        // token is cancelled during the delay, the outer
                        // OperationCanceledException handler runs instead. Once the retries are
                        // used up, sign-in falls back to Offline.
                        if (attempt < _options.RetryCount) await Task.Delay(500 * (attempt + 1), cancellation).ConfigureAwait(false);
                        else { Log.Warn("تعذر الاتصال بخدمة الدخول ({Type}).", ex.GetType().Name); return Offline(user, password, deviceId); }
                    }
                }
            }
            catch (OperationCanceledException) { return Result.Fail<ApiSession>("أُلغيت عملية تسجيل الدخول."); }
        }
        private Result<ApiSession> Offline(string user, string password, string device)
        {
            // An OfflineGraceDays value of 0 turns offline sign-in off completely.
            if (_options.OfflineGraceDays <= 0) return Result.Fail<ApiSession>("تعذر الاتصال بالخادم. تحقق من اتصال الإنترنت.");
            ApiSession saved = _store.Load();
            // The user name is compared case-insensitively, but the device id must match exactly.
            if (saved == null || !string.Equals(user, saved.UserName, StringComparison.OrdinalIgnoreCase) || saved.DeviceId != device || string.IsNullOrWhiteSpace(saved.SchoolId))
                return Result.Fail<ApiSession>("تعذر الاتصال بالخادم، ولا توجد جلسة موثقة لهذا الحساب على هذا الجهاز.");
            if (!PasswordHasher.Verify(password, saved.OfflinePasswordVerifier))
                return Result.Fail<ApiSession>("تعذر التحقق من بيانات الدخول دون اتصال. يلزم الاتصال بالإنترنت.");
            // A negative elapsed time means the clock is now earlier than the last verification,
            // and it is rejected. Example: with 14 grace days, a verification 10 days ago passes
            // and one 15 days ago fails.
            TimeSpan elapsed = _utcNow() - saved.LastVerifiedUtc;
            if (elapsed < TimeSpan.Zero || elapsed > TimeSpan.FromDays(_options.OfflineGraceDays) || (saved.SubscriptionEndsUtc.HasValue && saved.SubscriptionEndsUtc.Value <= _utcNow()))
                return Result.Fail<ApiSession>("انتهت مهلة العمل دون اتصال أو مدة الاشتراك. يلزم الاتصال بالإنترنت.");
            // LastVerifiedUtc is not refreshed, so the grace window keeps counting from the last
            // online sign-in; IsOffline is not persisted.
            saved.IsOffline = true; Current = saved; return Result.Ok(saved, "");
        }
        /// <summary>
        /// The store is deleted only when it holds the same user, compared case-insensitively, so
        /// another account's saved session survives.
        /// </summary>
        private void ClearMatching(string user) { ApiSession saved = _store.Load(); if (saved != null && string.Equals(saved.UserName, user, StringComparison.OrdinalIgnoreCase)) _store.Clear(); }
        /// <summary>
        /// Error bodies are parsed as LoginResponse only to pick up Message; a body that is not
        /// JSON yields null, so the caller uses StatusMessage instead.
        /// </summary>
        private static string ReadMessage(string body) { try { return SafeMessage(JsonConvert.DeserializeObject<LoginResponse>(body)?.Message); } catch (JsonException) { return null; } }
        /// <summary>
        /// Whitespace-only text becomes null so that callers can fall back; longer text is cut to
        /// 500 characters.
        /// </summary>
        private static string SafeMessage(string message) => string.IsNullOrWhiteSpace(message) ? null : message.Substring(0, Math.Min(500, message.Length));
        private static string StatusMessage(HttpStatusCode status)
        {
            switch ((int)status)
            {
                case 401: return "بيانات الدخول غير صحيحة.";
                case 403: return "الاشتراك غير فعال أو الحساب موقوف.";
                case 404: return "خدمة الدخول غير موجودة. راجع إعدادات API.";
                case 429: return "محاولات كثيرة. انتظر قليلاً وأعد المحاولة.";
                // Unlisted codes below 500 produce a message that includes the number, for example
                // HTTP 400. Codes of 500 and above share one message saying the server is
                // temporarily unavailable.
                default: return (int)status < 500 ? "تعذر تسجيل الدخول (HTTP " + ((int)status) + ")." : "الخادم غير متاح مؤقتاً. حاول لاحقاً.";
            }
        }
    }
}
