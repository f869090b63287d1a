/*
 * Copies the live database to timestamped files and restores one of them over the live file.
 * CreateBackup uses SQLite's online backup, so it can run while the database is open.
 * RestoreBackup verifies the chosen file, keeps a copy of the current one and then overwrites it,
 * which needs a restart to take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Dapper;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Interfaces;

namespace OMR.Data.Services
{
    public class BackupService : IBackupService
    {
        private readonly IConnectionFactory _factory;
        private readonly string _backupsFolder;

        public BackupService(IConnectionFactory factory, string backupsFolder)
        {
            _factory = factory;
            _backupsFolder = backupsFolder;
        }

        public Result<string> CreateBackup(string targetFolder = null)
        {
            try
            {
                var folder = targetFolder ?? _backupsFolder;
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, $"omr-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");

                // The cast holds because the factory returns a SQLiteConnection; the target file
                // is created when it is opened.
                using (var source = (SQLiteConnection)_factory.Open())
                using (var target = new SQLiteConnection($"Data Source={file};Version=3;"))
                {
                    target.Open();
                    // A page count of -1 copies all pages in one step, and 100 is the retry wait
                    // in milliseconds while the source is busy.
                    source.BackupDatabase(target, "main", "main", -1, null, 100);
                }

                Log.Info("تم إنشاء نسخة احتياطية: {Path}", file);
                return Result.Ok<string>(file, "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل إنشاء النسخة الاحتياطية");
                return Result.Fail<string>("فشل إنشاء النسخة الاحتياطية: " + ex.Message, ex);
            }
        }

        public Result RestoreBackup(string backupFile)
        {
            try
            {
                if (!File.Exists(backupFile))
                    return Result.Fail("ملف النسخة الاحتياطية غير موجود.");

                using (var test = new SQLiteConnection($"Data Source={backupFile};Version=3;Read Only=True;"))
                {
                    test.Open();
                    // integrity_check returns the single row "ok" for a healthy file; any other
                    // text lists problems.
                    var ok = test.ExecuteScalar<string>("PRAGMA integrity_check;");
                    if (!string.Equals(ok, "ok", StringComparison.OrdinalIgnoreCase))
                        return Result.Fail("ملف النسخة الاحتياطية تالف ولا يمكن استعادته.");
                }

                var safety = _factory.DatabaseFile + $".before-restore-{DateTime.Now:yyyyMMdd-HHmmss}";
                // Closes pooled connections so the database file is not held open while it is
                // copied and replaced.
                SQLiteConnection.ClearAllPools();
                // With overwrite false, a name clash throws, which the catch below turns into a
                // failure before the live file is touched.
                File.Copy(_factory.DatabaseFile, safety, overwrite: false);

                // The current database's side files are removed so SQLite does not combine them
                // with the restored file.
                foreach (var ext in new[] { "-wal", "-shm" })
                {
                    var wal = _factory.DatabaseFile + ext;
                    if (File.Exists(wal)) File.Delete(wal);
                }
                File.Copy(backupFile, _factory.DatabaseFile, overwrite: true);

                Log.Info("تمت استعادة النسخة الاحتياطية من: {Path} (نسخة الأمان: {Safety})", backupFile, safety);
                return Result.Ok("تمت الاستعادة بنجاح. يُرجى إعادة تشغيل البرنامج.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل استعادة النسخة الاحتياطية");
                return Result.Fail("فشل الاستعادة: " + ex.Message, ex);
            }
        }

        public List<string> GetAvailableBackups()
        {
            if (!Directory.Exists(_backupsFolder)) return new List<string>();
            // File names embed yyyyMMdd-HHmmss, so descending string order is newest first;
            // backups written to a custom targetFolder are not listed.
            return Directory.GetFiles(_backupsFolder, "omr-backup-*.db")
                            .OrderByDescending(f => f)
                            .ToList();
        }
    }
}
