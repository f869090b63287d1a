/*
 * Copies or renders scanned answer sheets into a batch folder and returns the paths of the new
 * files. ImportImages copies supported images and splits multi-page TIFFs into one PNG per frame.
 * ImportPdf renders each PDF page to PNG at PdfRenderDpi, with progress reporting and
 * cancellation. Both create the folder first and name their outputs through UniquePath, so files
 * already in the folder are not overwritten. Errors are logged and returned as failed results
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Interfaces;

namespace OMR.Acquisition
{
    /// <summary>
    /// استيراد مسودات الإجابة من صور و/أو PDF إلى دفعة عمل.
    /// </summary>
    public class ImportService : IImportService
    {
        /// <summary>دقة تحويل PDF إلى صورة بالنقطة/بوصة.</summary>
        public int PdfRenderDpi { get; set; } = 300;

        /// <summary>
        /// Compared against the lower-cased extension, so ".JPG" is accepted too.
        /// </summary>
        private static readonly string[] SupportedImages = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

        /// <inheritdoc />
        public Result<List<string>> ImportImages(IEnumerable<string> files, string batchFolder)
        {
            try
            {
                Directory.CreateDirectory(batchFolder);
                var imported = new List<string>();
                foreach (var file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (!SupportedImages.Contains(ext)) { Log.Warn("تخطي ملف غير مدعوم: {File}", file); continue; }
                    // Files that do not exist are skipped silently, unlike unsupported ones, which
                    // are logged.
                    if (!File.Exists(file)) continue;

                    // A TIFF may hold several pages, so it is converted to one PNG per frame
                    // instead of being copied.
                    if (ext == ".tif" || ext == ".tiff")
                        imported.AddRange(SplitTiff(file, batchFolder));
                    else
                    {
                        string dest = UniquePath(batchFolder, Path.GetFileNameWithoutExtension(file), ext);
                        File.Copy(file, dest);
                        imported.Add(dest);
                    }
                }
                Log.Info("تم استيراد {Count} صورة إلى {Folder}", imported.Count, batchFolder);
                // An empty result, whether from no input files or from none being supported, is
                // returned as a failure, so callers need not check the count.
                return imported.Count > 0
                    ? Result.Ok(imported, $"تم استيراد {imported.Count} ورقة.")
                    : Result.Fail<List<string>>("لم يُعثر على أي صورة مدعومة في الملفات المحددة.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل استيراد الصور");
                return Result.Fail<List<string>>("فشل استيراد الصور: " + ex.Message, ex);
            }
        }

        /// <inheritdoc />
        public Result<List<string>> ImportPdf(string pdfPath, string batchFolder, IProgress<int> pageProgress = null, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(pdfPath))
                    return Result.Fail<List<string>>("ملف PDF غير موجود.");
                Directory.CreateDirectory(batchFolder);

                var imported = new List<string>();
                string baseName = Path.GetFileNameWithoutExtension(pdfPath);
                using (var document = new Document(pdfPath))
                {
                    var device = new PngDevice(new Resolution(PdfRenderDpi));
                    int pageNo = 0;
                    foreach (Page page in document.Pages)
                    {
                        // Checked before each page; pages already rendered stay in the folder when
                        // the import is cancelled.
                        cancellationToken.ThrowIfCancellationRequested();
                        pageNo++;
                        // Pages are named like exam_p001.png, zero-padded to three digits so that
                        // the names sort in page order up to page 999.
                        string dest = UniquePath(batchFolder, $"{baseName}_p{pageNo:D3}", ".png");
                        using (var fs = File.Create(dest))
                            device.Process(page, fs);
                        imported.Add(dest);
                        // Reports the 1-based count of pages finished so far.
                        pageProgress?.Report(pageNo);
                    }
                }
                Log.Info("تم تحويل {Count} صفحة من {Pdf} إلى {Folder}", imported.Count, pdfPath, batchFolder);
                return Result.Ok(imported, $"تم استيراد {imported.Count} صفحة من ملف PDF.");
            }
            catch (OperationCanceledException)
            {
                return Result.Fail<List<string>>("أُلغي الاستيراد.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل استيراد PDF: {Pdf}", pdfPath);
                return Result.Fail<List<string>>("فشل استيراد ملف PDF: " + ex.Message, ex);
            }
        }

        private static List<string> SplitTiff(string tiffPath, string targetFolder)
        {
            var files = new List<string>();
            string baseName = Path.GetFileNameWithoutExtension(tiffPath);
            using (var image = System.Drawing.Image.FromFile(tiffPath))
            {
                // Only the first frame dimension is used, and each of its frames becomes one
                // output page.
                var dimension = new FrameDimension(image.FrameDimensionsList[0]);
                int frames = image.GetFrameCount(dimension);
                for (int i = 0; i < frames; i++)
                {
                    image.SelectActiveFrame(dimension, i);
                    string dest = UniquePath(targetFolder, $"{baseName}_p{i + 1:D3}", ".png");
                    image.Save(dest, System.Drawing.Imaging.ImageFormat.Png);
                    files.Add(dest);
                }
            }
            return files;
        }

        private static string UniquePath(string folder, string baseName, string ext)
        {
            // Each character that is invalid in a file name becomes '_'.
            string safe = string.Concat(baseName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string path = Path.Combine(folder, safe + ext);
            int n = 1;
            // On a name clash a counter is appended: if scan.png exists, the next tries are
            // scan_1.png, scan_2.png and so on.
            while (File.Exists(path))
                path = Path.Combine(folder, $"{safe}_{n++}{ext}");
            return path;
        }
    }
}
