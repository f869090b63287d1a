/*
 * Hashes passwords with PBKDF2-SHA256, a fresh 16-byte random salt and a 32-byte output, stored as
 * iterations.salt.hash with base64 parts. Verify takes the count from the stored string, so hashes
 * made with another count still verify.
 */
using System;
using System.Security.Cryptography;

namespace OMR.Common.Security
{
    /// <summary>تجزئة كلمات المرور بـ PBKDF2 مع ملح عشوائي: «التكرارات.الملح.التجزئة».</summary>
    public static class PasswordHasher
    {
        private const int Iterations = 20_000;
        private const int SaltSize = 16;
        private const int HashSize = 32;

        public static string Hash(string password)
        {
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Derive(password, salt, Iterations))}";
        }

        public static bool Verify(string password, string? hash)
        {
            if (password == null || string.IsNullOrEmpty(hash)) return false;
            var parts = hash.Split('.');
            // Any string not in that three-part shape returns false; bad base64 is caught below.
            if (parts.Length != 3 || !int.TryParse(parts[0], out int iterations) || iterations <= 0) return false;
            try
            {
                var salt = Convert.FromBase64String(parts[1]);
                var expected = Convert.FromBase64String(parts[2]);
                var actual = Derive(password, salt, iterations);
                // Starts non-zero on a length mismatch and ORs in every byte difference, so the
                // loop runs to the end instead of stopping at the first differing byte.
                int diff = expected.Length ^ actual.Length;
                for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) diff |= expected[i] ^ actual[i];
                return diff == 0;
            }
            catch (FormatException) { return false; }
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            return kdf.GetBytes(HashSize);
        }
    }
}
