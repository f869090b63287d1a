/*
 * Checks the backup and authentication services against a fresh school database. The backup test
 * saves a student, takes a snapshot, saves another student and restores, then checks that a
 * missing file and a non-database file are refused without touching the restored data. The auth
 * test takes one admin account through login, password change, password reset and deactivation,
 * then counts the audit rows those steps left.
 */
using OMR.Common;
using OMR.Common.Security;
using OMR.Core.Entities;
using OMR.Data;
using OMR.Data.Repositories;
using OMR.Data.Services;
using Xunit;

namespace OMR.Tests.Data
{
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own empty
        /// school database.
        /// </summary>
        private readonly ConnectionFactory _db = TestWorkspace.NewSchool();

        [Fact]
        public void Backup_then_restore_brings_back_the_saved_data()
        {
            var students = new StudentRepository(_db);
            students.Insert(new Student { Code = "1", Name = "قبل النسخ" });
            var backup = new BackupService(_db, AppPaths.Backups);

            var made = backup.CreateBackup();
            Assert.True(made.Success, made.Message);
            // The list of available backups must hold only the backup just made.
            Assert.Equal(new[] { made.Value }, backup.GetAvailableBackups());

            students.Insert(new Student { Code = "2", Name = "بعد النسخ" });
            // Student 2 was added after the snapshot, so a correct restore must drop it.
            var restored = backup.RestoreBackup(made.Value);
            Assert.True(restored.Success, restored.Message);
            Assert.Equal(new[] { "1" }, students.GetAll().Select(s => s.Code));
            // Restoring keeps a copy of the database it replaced in the same folder, named with
            // the before-restore pattern. One restore succeeded, so there is exactly one copy.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_db.DatabaseFile), "*.before-restore-*"));

            Assert.False(backup.RestoreBackup(Path.Combine(TestWorkspace.NewFolder(), "none.db")).Success);
            var junk = Path.Combine(TestWorkspace.NewFolder(), "junk.db");
            File.WriteAllText(junk, "ليس قاعدة بيانات");
            Assert.False(backup.RestoreBackup(junk).Success);
            // Neither refused restore may change the data: only student 1 is still there.
            Assert.Equal(new[] { "1" }, students.GetAll().Select(s => s.Code));
        }

        [Fact]
        public void Auth_login_change_and_reset_rules()
        {
            var users = new UserRepository(_db);
            var audit = new AuditRepository(_db);
            var auth = new AuthService(users, audit);
            int id = users.Insert(new User { Username = "admin", FullName = "م", PasswordHash = PasswordHasher.Hash("1234"), Role = UserRole.Admin });

            Assert.False(auth.Login(" ", "1234").Success);
            Assert.False(auth.Login("admin", "wrong").Success);
            Assert.False(auth.Login("nobody", "1234").Success);
            // Spaces around the username and upper case still find the account, while the blank
            // name above was refused.
            var ok = auth.Login(" ADMIN ", "1234");
            Assert.True(ok.Success, ok.Message);
            Assert.Equal(id, ok.Value.Id);

            Assert.False(auth.ChangePassword(id, "wrong", "abcd").Success);
            // Both a wrong current password and a new password that is too short must be refused
            // before the valid change.
            Assert.False(auth.ChangePassword(id, "1234", "abc").Success);   // shorter than 4
            Assert.True(auth.ChangePassword(id, "1234", "abcd").Success);
            // After the change, the old password no longer logs in.
            Assert.False(auth.Login("admin", "1234").Success);
            Assert.True(auth.Login("admin", "abcd").Success);

            Assert.False(auth.ResetPassword(id, "").Success);
            // An empty new password and an unknown user id are both refused before the valid
            // reset.
            Assert.False(auth.ResetPassword(999, "zzzz").Success);
            Assert.True(auth.ResetPassword(id, "zzzz").Success);
            users.SetActive(id, false);
            // After SetActive(false) the correct password is still refused, and the message names
            // the blocked state.
            var stopped = auth.Login("admin", "zzzz");
            Assert.False(stopped.Success);
            Assert.Contains("موقوف", stopped.Message);
            // The failed logins and the refused change and reset calls are expected to add no
            // audit rows.
            Assert.Equal(4, audit.GetRecent().Count);   // 2 logins, change, reset
        }
    }
}
