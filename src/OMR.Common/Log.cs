/*
 * Static front over Serilog. Until Initialize runs the logger is Logger.None, so calls are
 * silently dropped; Shutdown disposes the file logger, flushing pending events, and goes back to
 * dropping. The helper methods below write Information events with named properties.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace OMR.Common.Logging
{
    /// <summary>سجل التطبيق فوق Serilog: ملفات يومية في مجلد السجلات. قبل التهيئة لا يُكتب شيء.</summary>
    public static class Log
    {
        private static ILogger _logger = Logger.None;

        public static void Initialize(string folder, LogEventLevel level)
        {
            Directory.CreateDirectory(folder);
            // Daily rolling inserts the date between "omr-" and ".log" and keeps the latest 30
            // files; shared lets several processes write to the same file.
            _logger = new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .WriteTo.File(Path.Combine(folder, "omr-.log"), rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30, shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        public static void Info(string message, params object[] args) => _logger.Information(message, args);
        public static void Warn(string message, params object[] args) => _logger.Warning(message, args);
        public static void Debug(string message, params object[] args) => _logger.Debug(message, args);
        public static void Error(Exception ex, string message, params object[] args) => _logger.Error(ex, message, args);

        /// <summary>
        /// Confidence is formatted with two decimals, and a null details becomes an empty string.
        /// </summary>
        public static void Recognition(string file, string status, double confidence, string? details = null) =>
            _logger.Information("تمييز {File}: {Status} (ثقة {Confidence:F2}) {Details}", file, status, confidence, details ?? "");

        public static void UserAction(string user, string action, string? details = null) =>
            _logger.Information("المستخدم {User}: {Action} {Details}", user, action, details ?? "");

        /// <summary>
        /// The cast truncates, so 12.9 ms is logged as 12.
        /// </summary>
        public static void Perf(string name, TimeSpan elapsed, string? details = null) =>
            _logger.Information("أداء {Name}: {Elapsed} مللي ثانية {Details}", name, (long)elapsed.TotalMilliseconds, details ?? "");

        public static void Db(string action, string? details = null) =>
            _logger.Information("قاعدة البيانات: {Action} {Details}", action, details ?? "");

        public static void Shutdown()
        {
            (_logger as IDisposable)?.Dispose();
            _logger = Logger.None;
        }
    }
}
