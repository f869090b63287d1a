/*
 * Service contracts above the repositories, most reporting outcomes through Result or Result<T>.
 * Long-running work such as batch processing, PDF import and scanning takes an IProgress and a
 * CancellationToken. Recognition is two-step: CreateSession binds a pattern path and a
 * TemplateProject, then Recognize is called per image and the session is disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Recognition;

namespace OMR.Core.Interfaces
{
    public interface IAuditService
    {
        void Log(string action, string entityType = null, long? entityId = null, string details = null);
    }

    public interface IAuthService
    {
        Result<User> Login(string username, string password);
        Result ChangePassword(int userId, string currentPassword, string newPassword);
        Result ResetPassword(int userId, string newPassword);
    }

    public interface IBackupService
    {
        Result<string> CreateBackup(string targetFolder = null);
        Result RestoreBackup(string backupFile);
        List<string> GetAvailableBackups();
    }

    public interface IBatchProcessor
    {
        /// <summary>
        /// Progress is reported with BatchProgress values, and the same type is returned in the
        /// final Result.
        /// </summary>
        Task<Result<BatchProgress>> ProcessBatchAsync(int batchId, IProgress<BatchProgress> progress, CancellationToken cancellationToken);
    }

    public interface IImagePreprocessor
    {
        Result<string> Process(string imagePath, string outputPath, PreprocessOptions options);
    }

    public interface IImportService
    {
        Result<List<string>> ImportImages(IEnumerable<string> files, string batchFolder);
        Result<List<string>> ImportPdf(string pdfPath, string batchFolder, IProgress<int> pageProgress = null, CancellationToken cancellationToken = default);
    }

    public interface IOcrService
    {
        /// <summary>
        /// The region and the page are both given in millimetres, so callers pass template
        /// coordinates rather than image pixels.
        /// </summary>
        Result<string> RecognizeText(string imagePath, double xMm, double yMm, double wMm, double hMm, double pageWidthMm, double pageHeightMm);
    }

    public interface IRecognitionService
    {
        /// <summary>
        /// Returns a disposable session, so callers should dispose it once all images in a run are
        /// recognised.
        /// </summary>
        IRecognitionSession CreateSession(string omrPatternPath, TemplateProject project);
    }

    public interface IRecognitionSession : IDisposable
    {
        RecognizedSheetData Recognize(string imagePath);
    }

    public interface IScannerService
    {
        List<ScannerDevice> GetDevices();
        Result<List<string>> Scan(string deviceId, ScanOptions options, string outputFolder, IProgress<int> pageProgress = null, CancellationToken cancellationToken = default);
    }

    public interface ITemplateGenerationService
    {
        /// <summary>
        /// Takes both the designer project and a stored template id and returns a string result.
        /// </summary>
        Result<string> Generate(TemplateProject project, int templateId);
    }
}
