/*
 * Builds the program's folder paths under local application data: logs and authentication are
 * shared, while database, templates, exports, backups and batches live under Schools/<school>.
 * Every path is recomputed on access, and the school-based ones throw InvalidOperationException
 * until SelectSchool has run.
 */
using System;
using System.IO;

namespace OMR.Common
{
    /// <summary>مجلدات البرنامج: السجل والمصادقة مشتركة، والبيانات لكل مدرسة في مجلدها.</summary>
    public static class AppPaths
    {
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RasedNoor");
        public static string Logs => Path.Combine(Root, "Logs");
        public static string AuthenticationFolder => Path.Combine(Root, "Auth");

        private static string? _school;

        /// <summary>مجلد المدرسة المختارة بعد تسجيل الدخول.</summary>
        public static string SchoolFolder => Path.Combine(Root, "Schools", _school ?? throw new InvalidOperationException("لم تُختر مدرسة بعد."));

        public static string DatabaseFile => Path.Combine(SchoolFolder, "omr.db");
        public static string Templates => Path.Combine(SchoolFolder, "Templates");
        public static string Exports => Path.Combine(SchoolFolder, "Exports");
        public static string Backups => Path.Combine(SchoolFolder, "Backups");
        public static string BatchDir(int batchId) => Path.Combine(SchoolFolder, "Batches", batchId.ToString());

        public static void EnsureCreated()
        {
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(AuthenticationFolder);
        }

        public static void SelectSchool(string schoolId)
        {
            // Invalid file-name characters are cut out, so " a/b " becomes "ab"; results that are
            // empty, "." or ".." are rejected because they would place the folder at Schools
            // itself or its parent.
            var safe = string.Concat((schoolId ?? "").Trim().Split(Path.GetInvalidFileNameChars()));
            if (safe.Length == 0 || safe == "." || safe == "..") throw new ArgumentException("معرّف المدرسة غير صالح.", nameof(schoolId));
            _school = safe;
            Directory.CreateDirectory(Templates);
            Directory.CreateDirectory(Exports);
            Directory.CreateDirectory(Backups);
        }
    }
}
