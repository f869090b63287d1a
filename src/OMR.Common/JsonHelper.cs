/*
 * Shared Newtonsoft settings used for every JSON read and write made through this helper.
 */
using Newtonsoft.Json;

namespace OMR.Common
{
    /// <summary>JSON للمشاريع والسياسات: يحفظ نوع كل عنصر في القوائم المجرّدة (عناصر القالب).</summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Auto writes a $type only where the runtime type differs from the declared one, letting
        /// abstract element lists round-trip; Replace makes loading replace collections a
        /// constructor already filled instead of appending to them.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented, Settings);

        /// <summary>
        /// Blank input returns default without calling Newtonsoft.
        /// </summary>
        public static T Deserialize<T>(string? json) =>
            string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
