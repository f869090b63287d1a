/*
 * Holds the login service settings, read from the "Api" section of a JSON file or taken from
 * defaults, together with the JSON shapes exchanged with the service and the locally persisted
 * session. LoginUri both validates every setting and builds the endpoint address; Load and the
 * auth service constructor call it so bad settings fail early. LoginRequest, LoginResponse and
 * LinkedSchool map properties to wire names through JsonProperty, while ApiSession is what the
 * session store serializes.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace OMR.ApiClient
{
    public sealed class ApiOptions
    {
        public string BaseUrl { get; set; } = "https://obrira.example/";
        public string LoginEndpoint { get; set; } = "api/auth/loginApp";
        public int TimeoutSeconds { get; set; } = 30;
        public int OfflineGraceDays { get; set; } = 14;
        public int RetryCount { get; set; } = 2;
        public Uri LoginUri()
        {
            // The base address must be absolute HTTPS with no user info, query or fragment.
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri baseUri) || baseUri.Scheme != Uri.UriSchemeHttps || baseUri.UserInfo.Length != 0 || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
                throw new InvalidOperationException("عنوان API يجب أن يكون عنوان HTTPS صالحاً.");
            // The endpoint must be relative, and a leading slash is refused because it would
            // replace the base path when the two are combined.
            if (string.IsNullOrWhiteSpace(LoginEndpoint) || LoginEndpoint.StartsWith("/") || Uri.TryCreate(LoginEndpoint, UriKind.Absolute, out _))
                throw new InvalidOperationException("مسار خدمة الدخول يجب أن يكون نسبياً.");
            // Allowed ranges are 5–120 seconds for the timeout, 0–90 grace days and 0–5 retries.
            if (TimeoutSeconds < 5 || TimeoutSeconds > 120 || OfflineGraceDays < 0 || OfflineGraceDays > 90 || RetryCount < 0 || RetryCount > 5) throw new InvalidOperationException("إعدادات الاتصال بخدمة الدخول غير صالحة.");
            return new Uri(new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"), LoginEndpoint);
        }
        public static ApiOptions Load(string path)
        {
            // A missing file gives defaults. A file with no "Api" section gives null and throws
            // below. Keys missing inside the section keep their defaults.
            ApiOptions options = File.Exists(path) ? JObject.Parse(File.ReadAllText(path))["Api"]?.ToObject<ApiOptions>() : new ApiOptions();
            if (options == null) throw new InvalidOperationException("قسم إعدادات API غير موجود.");
            options.LoginUri(); return options;
        }
    }
    public sealed class LoginRequest { [Newtonsoft.Json.JsonProperty("userName")] public string UserName { get; set; } [Newtonsoft.Json.JsonProperty("password")] public string Password { get; set; } [Newtonsoft.Json.JsonProperty("deviceId")] public string DeviceId { get; set; } [Newtonsoft.Json.JsonProperty("appVersion")] public string AppVersion { get; set; } }
    public sealed class LoginResponse
    {
        public bool Success { get; set; } public string Message { get; set; } [Newtonsoft.Json.JsonProperty("schoolID")] public string SchoolId { get; set; }
        public string SchoolName { get; set; } public string DisplayName { get; set; } public string Role { get; set; } public string AccessToken { get; set; } public string RefreshToken { get; set; }
        /// <summary>
        /// LinkedSchools defaults to an empty list, but an explicit JSON null overrides that, which
        /// is why SignInAsync applies ?? again.
        /// </summary>
        public DateTime? ExpiresAtUtc { get; set; } public DateTime? SubscriptionEndsUtc { get; set; } public System.Collections.Generic.List<LinkedSchool> LinkedSchools { get; set; } = new System.Collections.Generic.List<LinkedSchool>();
    }
    public sealed class LinkedSchool { [Newtonsoft.Json.JsonProperty("schoolID")] public string SchoolId { get; set; } public string SchoolName { get; set; } public DateTime? ExpiresAtUtc { get; set; } }
    public sealed class ApiSession
    {
        public string UserName { get; set; } public string SchoolId { get; set; } public string SchoolName { get; set; } public string DisplayName { get; set; } public string Role { get; set; } public string DeviceId { get; set; }
        public string AccessToken { get; set; } public string RefreshToken { get; set; } public DateTime? TokenExpiresAtUtc { get; set; } public DateTime? SubscriptionEndsUtc { get; set; }
        public DateTime LastVerifiedUtc { get; set; } public string OfflinePasswordVerifier { get; set; } [Newtonsoft.Json.JsonIgnore] public bool IsOffline { get; set; }
        public System.Collections.Generic.List<LinkedSchool> LinkedSchools { get; set; } = new System.Collections.Generic.List<LinkedSchool>();
    }
}
