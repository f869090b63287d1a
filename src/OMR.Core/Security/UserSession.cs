using OMR.Core.Entities;

namespace OMR.Core
{
    /// <summary>
    /// جلسة المستخدم الحالي. في الإصدار البسيط: مستخدم واحد لكل تشغيل
    /// للبرنامج.
    /// </summary>
    public static class UserSession
    {
        /// <summary>
        /// A static holder, so there is one user for the whole process; Start replaces any current
        /// user without checking.
        /// </summary>
        public static User? Current { get; private set; }
        public static bool IsLoggedIn => Current is not null;
        public static bool IsAdmin => Current?.Role == UserRole.Admin;
        /// <summary>
        /// True for any logged-in role except Reviewer.
        /// </summary>
        public static bool CanOperate => Current is not null && Current.Role != UserRole.Reviewer;
        public static string Username => Current?.Username ?? "غير معروف";

        public static void Start(User user) => Current = user;
        public static void End() => Current = null;
    }
}
