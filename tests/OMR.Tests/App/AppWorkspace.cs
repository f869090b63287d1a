using System.Threading;
using System.Windows.Forms;
using OMR.App;
using OMR.App.UI;
using OMR.Core;
using OMR.Core.Entities;

namespace OMR.Tests.App
{
    /// <summary>
    /// Behind the licence gate: a school workspace opened the way AppServices.OpenWorkspace opens one after a sign-in
    /// (school folder and database, AppServices.Initialize, the local user's session), with the start-up theme.
    /// </summary>
    public static class AppWorkspace
    {
        public static User Open(UserRole role = UserRole.Admin)
        {
            // Each call starts a fresh school, so data never carries over between tests.
            TestWorkspace.NewSchool();
            AppServices.Initialize();
            Theme.Initialize(false, "Sakkal Majalla", "auto");
            // The password hash is a placeholder; the session is started directly, not through a
            // sign-in.
            var user = new User { Username = "api:" + role, FullName = "مستخدم " + role, Role = role, PasswordHash = "-", IsActive = true };
            user.Id = AppServices.Users.Insert(user);
            UserSession.Start(user);
            return user;
        }
    }

    /// <summary>
    /// Posts awaited work to a screen's own thread, as the program's UI thread does. Mono's WinForms context posts to
    /// the thread of the process's first control, which in a test run is another test's thread-pool thread.
    /// </summary>
    public sealed class ScreenContext : SynchronizationContext
    {
        private readonly Control _screen;
        public ScreenContext(Control screen) => _screen = screen;
        /// <summary>
        /// BeginInvoke needs the screen's handle, so the screen must already be shown. Send is not
        /// overridden, so it still runs inline.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _screen.BeginInvoke(d, new[] { state });
    }
}
