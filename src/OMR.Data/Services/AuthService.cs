/*
 * Handles sign-in, password changes and administrator resets against the user repository, hashing
 * with PasswordHasher. Each successful login, change or reset also writes an audit row. Expected
 * failures come back as failed Results with a message rather than as exceptions.
 */
using OMR.Common;
using OMR.Common.Logging;
using OMR.Common.Security;
using OMR.Core;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Services
{
    public class AuthService : IAuthService
    {
        private readonly IUserRepository _users;
        private readonly IAuditRepository _audit;

        public AuthService(IUserRepository users, IAuditRepository audit)
        {
            _users = users;
            _audit = audit;
        }

        public Result<User> Login(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                return Result.Fail<User>("يُرجى إدخال اسم المستخدم وكلمة المرور.");

            // Only the username is trimmed; the password is checked exactly as typed, so a
            // whitespace-only password passes the first check.
            var user = _users.GetByUsername(username.Trim());
            // An unknown user and a wrong password give the same message and the same log entry.
            if (user == null || !PasswordHasher.Verify(password, user.PasswordHash))
            {
                Log.Warn("محاولة دخول فاشلة لاسم المستخدم: {Username}", username);
                return Result.Fail<User>("اسم المستخدم أو كلمة المرور غير صحيحة.");
            }
            // The disabled-account message is reached only after the password has matched.
            if (!user.IsActive)
                return Result.Fail<User>("هذا الحساب موقوف. راجع مدير النظام.");

            _audit.Add(new AuditEntry
            {
                UserId = user.Id,
                Username = user.Username,
                Action = "تسجيل دخول",
                EntityType = "User",
                EntityId = user.Id
            });
            Log.UserAction(user.Username, "تسجيل دخول ناجح");
            return Result.Ok(user);
        }

        public Result ChangePassword(int userId, string currentPassword, string newPassword)
        {
            var user = _users.GetById(userId);
            if (user == null) return Result.Fail("المستخدم غير موجود.");
            // Changing one's own password requires the current one; ResetPassword below skips that
            // check.
            if (!PasswordHasher.Verify(currentPassword, user.PasswordHash))
                return Result.Fail("كلمة المرور الحالية غير صحيحة.");

            var valid = ValidatePassword(newPassword);
            if (!valid.Success) return valid;

            user.PasswordHash = PasswordHasher.Hash(newPassword);
            // Update writes the whole user object back, so its other fields keep the values just
            // read.
            _users.Update(user);
            _audit.Add(new AuditEntry
            {
                UserId = user.Id,
                Username = user.Username,
                Action = "تغيير كلمة المرور",
                EntityType = "User",
                EntityId = user.Id
            });
            return Result.Ok("تم تغيير كلمة المرور بنجاح.");
        }

        public Result ResetPassword(int userId, string newPassword)
        {
            var user = _users.GetById(userId);
            if (user == null) return Result.Fail("المستخدم غير موجود.");

            var valid = ValidatePassword(newPassword);
            if (!valid.Success) return valid;

            user.PasswordHash = PasswordHasher.Hash(newPassword);
            _users.Update(user);
            // Here the audit row names the signed-in session user as the actor, with the affected
            // account's Id as EntityId and its username in Details.
            _audit.Add(new AuditEntry
            {
                UserId = UserSession.Current?.Id,
                Username = UserSession.Username,
                Action = "إعادة تعيين كلمة المرور (بواسطة المشرف)",
                EntityType = "User",
                EntityId = userId,
                Details = user.Username
            });
            return Result.Ok("تمت إعادة تعيين كلمة المرور.");
        }

        private static Result ValidatePassword(string password)
        {
            // Only length is checked: four or more characters, so "abcd" passes while "abc" or
            // null fails.
            if (string.IsNullOrEmpty(password) || password.Length < 4)
                return Result.Fail("كلمة المرور يجب ألا تقل عن 4 أحرف.");
            return Result.Ok();
        }
    }
}
