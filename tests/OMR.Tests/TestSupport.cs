using OMR.Common;
using OMR.Data;
using Xunit;

// AppPaths, UserSession and AppServices are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OMR.Tests
{
    /// <summary>
    /// A school workspace in a temporary folder, opened the way AppServices.OpenWorkspace opens one:
    /// AppPaths.SelectSchool, then DatabaseInitializer on the school's database file.
    /// </summary>
    public static class TestWorkspace
    {
        /// <summary>
        /// A unique root per test run, so runs never share databases or folders.
        /// </summary>
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "omr-tests-" + Guid.NewGuid().ToString("N"));

        static TestWorkspace()
        {
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME.
            Directory.CreateDirectory(DataHome);
            // Set in the static constructor, so it takes effect before any test opens a workspace
            // through this class.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public static ConnectionFactory NewSchool(string? schoolId = null)
        {
            // An 8-character random id gives every call its own database. SelectSchool changes the
            // selected school for the whole process.
            AppPaths.SelectSchool(schoolId ?? "school-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var factory = new ConnectionFactory(AppPaths.DatabaseFile);
            new DatabaseInitializer(factory).Initialize();
            return factory;
        }

        public static string NewFolder()
        {
            // A fresh folder under DataHome, so files from different tests never collide.
            var dir = Path.Combine(DataHome, "tmp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
