/*
 * Persists the session and a per-device identifier as files encrypted with Windows DPAPI in
 * CurrentUser scope, so only the same Windows user can decrypt them. Writes go through
 * AtomicWrite, which writes a temp file and then replaces or moves it into place. DeviceIdentity
 * creates a random 32-byte id on first use and reuses it on later calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using OMR.Common.Logging;

namespace OMR.ApiClient
{
    public interface ISessionStore { ApiSession Load(); void Save(ApiSession session); void Clear(); }

    public sealed class DpapiSessionStore : ISessionStore
    {
        private readonly string _path;
        /// <summary>
        /// The entropy must match between Save and Load; any change makes existing files
        /// undecryptable, and Load then reports no session.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObriRa.OMR.ApiSession.v1");
        public DpapiSessionStore(string folder) { _path = Path.Combine(folder, "session.dat"); }
        public ApiSession Load()
        {
            // Load returns null for a missing file or for any of the caught failures, which forces
            // an online sign-in; the decrypted bytes are zeroed in the finally block.
            if (!File.Exists(_path)) return null; byte[] raw = null;
            try { raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser); return JsonConvert.DeserializeObject<ApiSession>(Encoding.UTF8.GetString(raw)); }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException || ex is UnauthorizedAccessException) { Log.Warn("تعذرت قراءة الجلسة المحفوظة ({Type})؛ يلزم الدخول عبر الإنترنت.", ex.GetType().Name); return null; }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }
        public void Save(ApiSession session)
        {
            byte[] raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session));
            try { AtomicWrite(_path, ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
        public void Clear() { if (File.Exists(_path)) File.Delete(_path); }
        internal static void AtomicWrite(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits beside the target, so Replace or Move stays on the same volume,
            // and the finally block removes it if the swap fails.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace requires an existing destination, so Move is used for the first write.
            try { File.WriteAllBytes(tmp, bytes); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
    public static class DeviceIdentity
    {
        public static string Get(string folder)
        {
            string path = Path.Combine(folder, "device.dat");
            byte[] entropy = Encoding.UTF8.GetBytes("ObriRa.OMR.Device.v1");
            if (File.Exists(path))
            {
                // A decrypted value is accepted only if it is exactly 32 bytes, and it is returned
                // as 64 hex characters. Any other length falls through and a new id is created.
                try { byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser); if (raw.Length == 32) return BitConverter.ToString(raw).Replace("-", ""); }
                catch (CryptographicException) { Log.Warn("تعذرت استعادة هوية الجهاز؛ ستنشأ هوية جديدة ويلزم دخول متصل."); }
            }
            // A new id no longer matches the saved session's DeviceId, so offline sign-in fails
            // until the next online sign-in.
            byte[] created = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(created);
            DpapiSessionStore.AtomicWrite(path, ProtectedData.Protect(created, entropy, DataProtectionScope.CurrentUser));
            return BitConverter.ToString(created).Replace("-", "");
        }
    }
}
