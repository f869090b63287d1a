/*
 * Sets up the desktop app: a static service container, then the startup sequence of culture,
 * splash, login loop, main window and shutdown. The splash runs the startup steps on a thread-pool
 * task, and an exception there stops startup. Each login must open a workspace for the signed-in
 * API session. That rebuilds every repository and service against the selected school's database
 * and maps the remote user onto a local user record. Logging out ends the API session and returns
 * to the login form. Closing the main window without logging out runs the optional backup and
 * shuts the log down.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using OMR.ApiClient;
using OMR.App.Forms;
using OMR.App.Modern;
using OMR.App.UI;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core;
using OMR.Core.Interfaces;
using OMR.Data;
using OMR.Data.Repositories;
using OMR.Data.Services;
using OMR.Acquisition;
using OMR.Recognition;
using OMR.Reporting;
using Serilog.Events;

namespace OMR.App
{
    /// <summary>
    /// حاوية الخدمات العامة للتطبيق. جميع الخدمات تُهيأ مرة واحدة عند الإقلاع.
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// Created once by InitializeAuthentication and never replaced, so OpenWorkspace can
        /// compare its Current session by reference.
        /// </summary>
        public static ApiAuthService RemoteAuth { get; private set; }
        /// <summary>
        /// True only between a completed OpenWorkspace and EndApiSession. The exit backup in Main
        /// depends on it.
        /// </summary>
        public static bool WorkspaceReady { get; private set; }
        public static void InitializeAuthentication()
        {
            // Repeat calls are no-ops, so the first HttpClient and session store stay in use for
            // the whole process.
            if (RemoteAuth != null) return;
            ApiOptions options = ApiOptions.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "api-settings.json"));
            // Redirects are not followed, and buffered responses are capped at 1 MiB. A larger
            // response body makes the request fail instead of being read in full.
            _apiHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds),
                MaxResponseContentBufferSize = 1024 * 1024
            };
            RemoteAuth = new ApiAuthService(_apiHttp, options, new DpapiSessionStore(AppPaths.AuthenticationFolder));
        }

        private static HttpClient _apiHttp;

        public static void OpenWorkspace(ApiSession session)
        {
            // Reference equality means only the exact object held by RemoteAuth.Current is
            // accepted. An equal-looking copy or an older session object throws.
            if (session == null || !ReferenceEquals(RemoteAuth?.Current, session))
                throw new InvalidOperationException("يلزم تسجيل الدخول عبر API أولاً.");
            // Cleared first so that, if any step below throws, the workspace stays marked as not
            // ready and no exit backup runs.
            WorkspaceReady = false;
            // The school must be selected before the database is created and before Initialize,
            // because both read AppPaths.DatabaseFile.
            AppPaths.SelectSchool(session.SchoolId);
            new DatabaseInitializer(new ConnectionFactory(AppPaths.DatabaseFile)).Initialize();
            // Rebuilds all repositories and services against the newly selected school's database
            // and reapplies its stored settings.
            Initialize();

            // Remote users get a prefixed local username, for example "api:operator1", so they
            // cannot collide with purely local accounts.
            string localUsername = "api:" + session.UserName;
            var localUser = Users.GetByUsername(localUsername);
            // A local account that was deactivated blocks sign-in even when the API session is
            // valid.
            if (localUser != null && !localUser.IsActive)
                throw new InvalidOperationException("تم إيقاف هذا الحساب محلياً. راجع مدير النظام.");
            var localRole = MapApiRole(session.Role);
            if (localUser == null)
            {
                // A first sign-in creates the local user from the session's display name and
                // mapped role.
                localUser = new OMR.Core.Entities.User
                {
                    Username = localUsername,
                    FullName = session.DisplayName,
                    Role = localRole,
                    // التصديق يتم بالجلسة المشفرة لا بكلمة مرور محلية يمكن للآخرين تخمينها.
                    PasswordHash = Common.Security.PasswordHasher.Hash(Guid.NewGuid().ToString("N")),
                    IsActive = true
                };
                // Insert returns the new row id. UserSession.Start needs an entity that carries
                // that id.
                localUser.Id = Users.Insert(localUser);
            }
            else
            {
                // On later sign-ins the display name and role from the API overwrite whatever is
                // stored locally.
                localUser.FullName = session.DisplayName;
                localUser.Role = localRole;
                Users.Update(localUser);
            }
            UserSession.Start(localUser);
            WorkspaceReady = true;
            Audit.Log(session.IsOffline ? "دخول API من جلسة موثقة دون اتصال" : "تسجيل دخول عبر API");
        }

        /// <summary>
        /// Matching is case-insensitive for names. "Admin", "School", "0", and a null or blank role
        /// all become Admin. "Operator" and "1" become Operator. Anything else, such as "2" or
        /// "Teacher", falls through to Reviewer.
        /// </summary>
        private static OMR.Core.Entities.UserRole MapApiRole(string role)
        {
            if (string.IsNullOrWhiteSpace(role) || role.Equals("Admin", StringComparison.OrdinalIgnoreCase) || role == "0" || role.Equals("School", StringComparison.OrdinalIgnoreCase))
                return OMR.Core.Entities.UserRole.Admin;
            if (role.Equals("Operator", StringComparison.OrdinalIgnoreCase) || role == "1")
                return OMR.Core.Entities.UserRole.Operator;
            return OMR.Core.Entities.UserRole.Reviewer;
        }

        public static void EndApiSession()
        {
            // The device is kept (forgetDevice false), and only the current session is signed out.
            RemoteAuth?.SignOut(forgetDevice:false);
            UserSession.End();
            WorkspaceReady = false;
        }
        // البيانات والخدمات المحلية تعمل في كل الوضعيات، بما فيها جلسة عرض بدون اتصال.
        public static IConnectionFactory Connections { get; private set; }
        public static IUserRepository Users { get; private set; }
        public static IStudentRepository Students { get; private set; }
        public static ITeacherRepository Teachers { get; private set; }
        public static ISubjectRepository Subjects { get; private set; }
        public static IClassRepository Classes { get; private set; }
        public static ITemplateRepository Templates { get; private set; }
        public static IExamRepository Exams { get; private set; }
        public static IBatchRepository Batches { get; private set; }
        public static ISheetRepository Sheets { get; private set; }
        public static IAuditRepository AuditLog { get; private set; }
        public static ISettingsRepository Settings { get; private set; }
        public static IAuthService Auth { get; private set; }
        public static IAuditService Audit { get; private set; }
        public static IBackupService Backup { get; private set; }

        public static TemplateGenerationService TemplateGeneration { get; private set; }
        public static RecognitionService Recognition { get; private set; }
        public static IOcrService Ocr { get; private set; }
        public static BatchProcessor BatchProcessing { get; private set; }
        public static IImportService Import { get; private set; }
        public static IScannerService Scanner { get; private set; }
        public static IImagePreprocessor Preprocessor { get; private set; }
        public static ReportService Reports { get; private set; }
        public static ExportService Export { get; private set; }
        public static StatisticsService Statistics { get; private set; }
        public static ExcelStudentImporter ExcelImport { get; private set; }

        /// <summary>
        /// Rebuilds every repository and service from scratch on each call. The repositories all
        /// share one connection factory bound to the current database file, and the settings are
        /// applied last because they are read through the new Settings repository.
        /// </summary>
        public static void Initialize()
        {
            Connections = new ConnectionFactory(AppPaths.DatabaseFile);
            Users = new UserRepository(Connections);
            Students = new StudentRepository(Connections);
            Teachers = new TeacherRepository(Connections);
            Subjects = new SubjectRepository(Connections);
            Classes = new ClassRepository(Connections);
            Templates = new TemplateRepository(Connections);
            Exams = new ExamRepository(Connections);
            Batches = new BatchRepository(Connections);
            Sheets = new SheetRepository(Connections);
            AuditLog = new AuditRepository(Connections);
            Settings = new SettingsRepository(Connections);

            Auth = new AuthService(Users, AuditLog);
            Audit = new AuditService(AuditLog);
            Backup = new BackupService(Connections, AppPaths.Backups);

            Ocr = new OcrService();
            TemplateGeneration = new TemplateGenerationService(AppPaths.Templates);
            Recognition = new RecognitionService(Ocr);
            // BatchProcessor receives the same Recognition instance that ApplyStoredSettings
            // configures afterwards.
            BatchProcessing = new BatchProcessor(Batches, Sheets, Exams, Templates, Students, Recognition);

            Import = new ImportService();
            Scanner = new WiaScannerService();
            Preprocessor = new ImagePreprocessor();

            Reports = new ReportService();
            Export = new ExportService();
            Statistics = new StatisticsService();

            ExcelImport = new ExcelStudentImporter();

            ApplyStoredSettings();
        }

        /// <summary>تطبيق إعدادات المستخدم المحفوظة على محركات القراءة والاستيراد.</summary>
        public static void ApplyStoredSettings()
        {
            // An unset or non-numeric value gives 35, and parsed values are bounded: a stored
            // "120" becomes 95 and "2" becomes 5.
            Recognition.FillThreshold = GetInt("RecognitionFillThreshold", 35).Clamp(5, 95);
            // A missing key counts as enabled, because the default is "1". Any stored value other
            // than "1" disables it.
            Recognition.DualPass = Settings.Get("DualPassRecognition", "1") == "1";
            Recognition.PickDarkestOnMultiMark = Settings.Get("PickDarkestOnMultiMark", "0") == "1";
            // Passed through without bounds. The default is 0.
            BatchProcessing.MaxParallelism = GetInt("Parallelism", 0);
            // The DPI can only be set on the concrete ImportService, and is bounded to 100–600
            // (default 300).
            if (Import is ImportService importService)
                importService.PdfRenderDpi = GetInt("ScanDpi", 300).Clamp(100, 600);
        }

        public static int GetInt(string key, int fallback)
        {
            // The one-argument Get is used, so a missing key falls to the int.TryParse failure
            // path and returns the fallback.
            string v = Settings.Get(key);
            if (int.TryParse(v, out int n)) return n;
            return fallback;
        }

        /// <summary>
        /// Inclusive bounds, for example Clamp(700, 100, 600) gives 600.
        /// </summary>
        private static int Clamp(this int v, int min, int max) => v < min ? min : (v > max ? max : v);
    }

    internal static class Program
    {
        /// <summary>
        /// The WinForms UI thread requires a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // إجبار واجهات WinForms على استخدام الشهر الميلادي (لا هجري) لظهور التواريخ صحيحة
            var greg = CultureInfo.GetCultureInfo("ar-SA").Clone() as CultureInfo;
            // If the culture offers no Gregorian calendar, the date format is taken from ar-EG
            // before the calendar is forced below.
            if (!greg.OptionalCalendars.OfType<GregorianCalendar>().Any()) greg.DateTimeFormat = (DateTimeFormatInfo)CultureInfo.GetCultureInfo("ar-EG").DateTimeFormat.Clone(); // Mono's ar-SA knows only Umm al-Qura
            greg.DateTimeFormat.Calendar = new GregorianCalendar();
            // Turns off culture-based digit substitution so numbers are shown without native digit
            // shaping.
            greg.NumberFormat.DigitSubstitution = DigitShapes.None;
            // The defaults cover threads created later, such as the Task.Run startup work. The
            // current UI thread is set explicitly on the next lines.
            CultureInfo.DefaultThreadCurrentCulture = greg;
            CultureInfo.DefaultThreadCurrentUICulture = greg;
            System.Threading.Thread.CurrentThread.CurrentCulture = greg;
            System.Threading.Thread.CurrentThread.CurrentUICulture = greg;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Routes exceptions thrown on the UI thread to ThreadException instead of letting them
            // end the message loop. The AppDomain handler below covers other threads.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => HandleFatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                HandleFatal(e.ExceptionObject as Exception);

            // The splash receives a factory that starts InitializeServices on the thread pool with
            // a progress callback.
            using (var splash = new SplashForm(progress => Task.Run(() => InitializeServices(progress))))
            {
                // Anything other than OK aborts startup. A recorded startup exception is logged
                // and shown; otherwise the app exits quietly.
                if (splash.ShowDialog() != DialogResult.OK)
                {
                    if (splash.StartupException != null)
                    {
                        Log.Error(splash.StartupException, "فشل إقلاع النظام");
                        OMR.App.UI.UiKit.Error("تعذر تشغيل النظام: " + splash.StartupException.Message, "خطأ");
                    }
                    Log.Shutdown();
                    return;
                }
            }

            // Each pass is one sign-in: cancelling the login form or closing the main window
            // without logging out leaves the loop.
            while (true)
            {
                using (var login = new LoginForm())
                {
                    if (login.ShowDialog() != DialogResult.OK) break; // أغلق المستخدم
                }
                // مظهر المدرسة المحفوظ (الوضع الداكن والخط وحجمه) قبل بناء النافذة الرئيسية.
                Theme.Initialize(AppServices.Settings.Get("DarkMode", "0") == "1", AppServices.Settings.Get("AppFontFamily", AppTypography.DefaultFamily), AppServices.Settings.Get("AppFontScale", "auto"));
                using (var mainForm = new MainForm())
                {
                    Application.Run(mainForm);
                    // When the user logged out, the API session and workspace flag are cleared,
                    // and the loop shows the login form again.
                    if (!mainForm.LogoutRequested) break;
                    AppServices.EndApiSession();
                }
            }

            // نسخة احتياطية تلقائية عند الخروج إن كانت مساحة العمل جاهزة والإعداد مفعلاً.
            try
            {
                // Runs only when a workspace is still open and the setting is not turned off
                // (default "1"). A backup failure is logged but does not block the exit.
                if (AppServices.WorkspaceReady && AppServices.Settings.Get("AutoBackupOnExit", "1") == "1")
                    AppServices.Backup.CreateBackup();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل النسخ الاحتياطي التلقائي عند الإغلاق");
            }
            Log.Info("تم إغلاق النظام.");
            Log.Shutdown();
        }

        /// <summary>
        /// Runs off the UI thread. An exception thrown here ends the startup task and is shown by
        /// Main through the splash's StartupException.
        /// </summary>
        private static void InitializeServices(IProgress<StartupStatus> progress)
        {
            progress.Report(new StartupStatus("تهيئة مجلدات البرنامج والسجل…", 0));
            // The folders must exist before the logger writes into the logs folder.
            AppPaths.EnsureCreated();
            Log.Initialize(AppPaths.Logs, LogEventLevel.Information);

            progress.Report(new StartupStatus("تجهيز الاتصال بخدمة منصة الأفق…", 1));
            AppServices.InitializeAuthentication();

            // التراخيص مدمجة في الملفات التنفيذية ولا تقرأ من ملفات قابلة للحذف.
            progress.Report(new StartupStatus("تحميل محركات القراءة والتراخيص المدمجة…", 3));
            AsposeLicenseManager.Apply();
            // All three engines must report a license. If any one fails, startup stops.
            if (!AsposeLicenseManager.OmrLicensed || !AsposeLicenseManager.OcrLicensed || !AsposeLicenseManager.PdfLicensed)
                throw new InvalidOperationException("لم تقبل محركات القراءة التراخيص المدمجة. راجع سجل التطبيق.");

            progress.Report(new StartupStatus("تجهيز شاشة الدخول…", 4));
            // The login screen uses the default light theme, because no school's settings are
            // loaded yet.
            Theme.Initialize(false, AppTypography.DefaultFamily, "auto");

            progress.Report(new StartupStatus("اكتمل التحميل", 5));
        }

        private static void HandleFatal(Exception ex)
        {
            // Null arrives when the unhandled object is not an Exception, and nothing is logged or
            // shown then.
            if (ex == null) return;
            Log.Error(ex, "استثناء غير مُعالج");
            // Full details go to the log, and only the message is shown, right-aligned in
            // right-to-left reading order.
            RJMessageBox.Show(
                "حدث خطأ غير متوقع:\n" + ex.Message + "\n\nتم تسجيل التفاصيل في ملف السجل.",
                "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }
}
