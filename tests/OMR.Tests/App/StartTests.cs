/*
 * Drives the startup sequence, the main window and the login form through reflection on their
 * private members, then checks the state they leave in static services such as AppServices,
 * UserSession and AppPaths. The first test binds a private static startup routine to a delegate
 * and runs it on a thread-pool task behind the splash form. It records the completed-stage count
 * of every progress report. The second test opens a workspace for a role and walks each navigation
 * button. The third swaps a stub HTTP handler into the remote auth service and calls the login
 * form's private sign-in method.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OMR.ApiClient;
using OMR.App;
using OMR.App.Forms;
using OMR.Common;
using OMR.Core;
using OMR.Core.Entities;
using Xunit;

namespace OMR.Tests.App
{
    public class StartTests
    {
        /// <summary>
        /// Includes both static and instance members, so one constant finds the static
        /// InitializeServices method and the forms' private instance fields.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void Start_up_steps_stop_at_the_licence_refusal_through_the_splash()
        {
            // The two-argument CreateDelegate binds a static method, so InitializeServices must be
            // static, return void and take exactly one IProgress<StartupStatus>, or binding throws
            // before the splash opens.
            var init = (Action<IProgress<StartupStatus>>)Delegate.CreateDelegate(typeof(Action<IProgress<StartupStatus>>),
                typeof(AppServices).Assembly.GetType("OMR.App.Program").GetMethod("InitializeServices", Private));
            var stages = new List<int>();
            // The splash is given a factory over its own progress sink; Task.Run moves the startup
            // work off the UI thread, and the Recorder logs each report before forwarding it to
            // the splash.
            using var splash = new SplashForm(progress => Task.Run(() => init(new Recorder(progress, stages))));

            var context = SynchronizationContext.Current;
            // The context is swapped only for the modal loop and is restored in finally, so later
            // tests on this thread do not inherit it.
            SynchronizationContext.SetSynchronizationContext(new ScreenContext(splash));
            try { Assert.Equal(DialogResult.Cancel, splash.ShowDialog()); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
            Assert.Contains("لم تقبل محركات القراءة التراخيص المدمجة", splash.StartupException.Message);
            // Exactly three reports arrive, in this order, and none of them reports 2 completed
            // stages.
            Assert.Equal(new[] { 0, 1, 3 }, stages);
            // The steps reported before the failure really ran: the logs folder exists and the
            // remote auth service is set.
            Assert.True(Directory.Exists(AppPaths.Logs));
            Assert.NotNull(AppServices.RemoteAuth);
        }

        [Theory]
        [InlineData(UserRole.Admin, 14)]
        [InlineData(UserRole.Reviewer, 3)]
        public void Main_window_shows_the_role_s_views_and_navigates_to_each(UserRole role, int count)
        {
            AppWorkspace.Open(role);
            using var form = new MainForm();
            var nav = (List<(Button Button, string View)>)typeof(MainForm).GetField("_navButtons", Private).GetValue(form);
            var views = (Dictionary<string, UserControl>)typeof(MainForm).GetField("_viewCache", Private).GetValue(form);
            var header = (System.Windows.Forms.Label)typeof(MainForm).GetField("_headerTitle", Private).GetValue(form);

            // Admin gets 14 navigation buttons and Reviewer gets 3.
            Assert.Equal(count, nav.Count);
            foreach (var (_, key) in nav)
            {
                form.Navigate(key);
                Assert.Equal(((OMR.App.Views.BaseView)views[key]).Title, header.Text);
            }
            // Every button's key ended up as one cache entry, so the keys are distinct and each
            // visited view stays cached.
            Assert.Equal(count, views.Count);
            // The shortcut handler is called directly with Ctrl+2, and it lands on the templates
            // view for an admin and the review view for a reviewer.
            typeof(MainForm).GetMethod("OnShortcut", Private).Invoke(form, new object[] { form, new KeyEventArgs(Keys.Control | Keys.D2) });
            Assert.Equal(((OMR.App.Views.BaseView)views[role == UserRole.Admin ? "templates" : "review"]).Title, header.Text);
            form.Navigate("users");
            // For a reviewer, navigating to a key outside the role adds no cache entry, so no such
            // view is built.
            Assert.Equal(role == UserRole.Admin, views.ContainsKey("users"));
        }

        [Theory]
        [InlineData(HttpStatusCode.Unauthorized, "{\"success\":false,\"message\":\"كلمة المرور غير صحيحة.\"}", false)]
        [InlineData(HttpStatusCode.OK, "{\"success\":true,\"schoolID\":\"S-77\",\"displayName\":\"مدرسة النور\",\"role\":\"Reviewer\"}", true)]
        public async Task Login_form_refuses_a_wrong_sign_in_and_opens_the_school_workspace_on_a_right_one(HttpStatusCode status, string body, bool opens)
        {
            AppPaths.EnsureCreated();
            AppServices.EndApiSession();
            // Every request from this service hits the stub handler, and the session store writes
            // into a fresh folder, so no earlier session is reused.
            var auth = new ApiAuthService(new HttpClient(new Reply(status, body)), new ApiOptions(), new DpapiSessionStore(TestWorkspace.NewFolder()));
            typeof(AppServices).GetProperty(nameof(AppServices.RemoteAuth)).SetValue(null, auth);
            using var form = new LoginForm();
            ((Control)typeof(LoginForm).GetField("_school", Private).GetValue(form)).Text = "7001";
            ((Control)typeof(LoginForm).GetField("_password", Private).GetValue(form)).Text = "secret";

            // With no synchronization context, the awaits inside SignInAsync resume on the thread
            // pool and need no message loop.
            SynchronizationContext.SetSynchronizationContext(null);
            await (Task)typeof(LoginForm).GetMethod("SignInAsync", Private).Invoke(form, null);

            var message = (System.Windows.Forms.Label)typeof(LoginForm).GetField("_message", Private).GetValue(form);
            // On a refusal the dialog result stays None, which keeps the form open; only a
            // successful sign-in sets OK.
            Assert.Equal(opens ? DialogResult.OK : DialogResult.None, form.DialogResult);
            Assert.Equal(opens, AppServices.WorkspaceReady);
            if (opens)
            {
                // The username is built from the typed school code, while the role and the school
                // folder come from the response body ("S-77"), not from the input.
                Assert.Equal("api:7001", UserSession.Current.Username);
                Assert.Equal(UserRole.Reviewer, UserSession.Current.Role);
                Assert.EndsWith("S-77", AppPaths.SchoolFolder);
            }
            else
            {
                // The server's message is shown verbatim and no session is created.
                Assert.Equal("كلمة المرور غير صحيحة.", message.Text);
                Assert.Null(UserSession.Current);
            }
        }

        private sealed class Recorder : IProgress<StartupStatus>
        {
            private readonly IProgress<StartupStatus> _inner; private readonly List<int> _stages;
            public Recorder(IProgress<StartupStatus> inner, List<int> stages) { _inner = inner; _stages = stages; }
            /// <summary>
            /// The lock guards the list, because Report runs on the startup task's thread while the
            /// test reads the list after the dialog closes.
            /// </summary>
            public void Report(StartupStatus value) { lock (_stages) _stages.Add(value.CompletedStages); _inner.Report(value); }
        }

        private sealed class Reply : HttpMessageHandler
        {
            private readonly HttpStatusCode _status; private readonly string _body;
            public Reply(HttpStatusCode status, string body) { _status = status; _body = body; }
            /// <summary>
            /// Every request gets the same status and JSON body whatever its URL, so both cases
            /// work without knowing the endpoint paths.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, "application/json") });
        }
    }
}
