/*
 * String helpers for blank handling and digit normalization, plus a date display format.
 */
using System;
using System.Text;

namespace OMR.Common.Extensions
{
    public static class StringExtensions
    {
        public static string? TrimToNull(this string? s)
        {
            if (s == null) return null;
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }

        public static bool IsBlank(this string? s) => string.IsNullOrWhiteSpace(s);

        /// <summary>يحوّل الأرقام العربية المشرقية والفارسية إلى 0-9.</summary>
        public static string? NormalizeDigits(this string? s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // Each range maps by offset, so U+0663 becomes '3' and U+06F5 becomes '5'; any
                // other character is copied as it is.
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// In custom formats '/' and ':' are replaced by the current culture's date and time
        /// separators, so the output can differ between locales.
        /// </summary>
        public static string ToDisplay(this DateTime d) => d.ToString("yyyy/MM/dd HH:mm");
    }
}
