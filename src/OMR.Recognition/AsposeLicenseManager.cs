/*
 * Applies the licenses for the Aspose OMR, OCR and Pdf libraries, guarded by one lock. Apply calls
 * ApplyProduct only for products whose flag is still false, so a product that failed is retried on
 * a later call. ApplyProduct tries an embedded resource named after the product first, then
 * license files in the given folders.
 */
using System;
using System.IO;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core;

namespace OMR.Recognition;

/// <summary>
/// ترخيص مكتبات Aspose لمرة واحدة في العملية.
/// ترتيب البحث: 1) ترخيص مدمج في المجمّع ← 2) ملفات ترخيص في المجلدات المعطاة.
/// </summary>
public static class AsposeLicenseManager
{
    private static readonly object Gate = new();

    public static bool OmrLicensed { get; private set; }
    public static bool OcrLicensed { get; private set; }
    public static bool PdfLicensed { get; private set; }

    public static void Apply(params string[] searchFolders)
    {
        lock (Gate)
        {
            if (!OmrLicensed)
            {
                OmrLicensed = ApplyProduct("OMR", s => new Aspose.OMR.License().SetLicense(s), searchFolders);
            }
            if (!OcrLicensed)
            {
                OcrLicensed = ApplyProduct("OCR", s => new Aspose.OCR.License().SetLicense(s), searchFolders);
            }
            if (!PdfLicensed)
            {
                PdfLicensed = ApplyProduct("Pdf", s => new Aspose.Pdf.License().SetLicense(s), searchFolders);
            }
        }
    }

    /// <summary>
    /// Returns true only when the apply delegate ran on a stream without throwing. Any exception
    /// from opening or applying a license is logged and becomes false.
    /// </summary>
    private static bool ApplyProduct(string product, Action<Stream> apply, string[] folders)
    {
        try
        {
            // 1) ترخيص مدمج في المجمّع.
            using (var manifest = typeof(AsposeLicenseManager).Assembly
                .GetManifestResourceStream("OMR.Recognition.Resources.Licenses.Aspose." + product + ".lic"))
            {
                if (manifest != null)
                {
                    apply(manifest);
                    Log.Info("تم تطبيق ترخيص Aspose.{Product} المدمج.", product);
                    return true;
                }
            }

            // 2) ملف ترخيص في أحد المجلدات المعطاة.
            foreach (var folder in folders ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                // The first existing file wins. For "OCR" in folder X the order is
                // X\Aspose.Total.NET.lic, X\Aspose.Total.lic, X\Aspose.Total.Product.Family.lic,
                // X\Aspose.OCR.lic, then X\Aspose.OCR.NET.lic. Later folders are reached only when
                // none of these exist.
                foreach (var name in new[]
                {
                    "Aspose.Total.NET.lic", "Aspose.Total.lic", "Aspose.Total.Product.Family.lic",
                    "Aspose." + product + ".lic", "Aspose." + product + ".NET.lic",
                })
                {
                    var path = Path.Combine(folder, name);
                    if (!File.Exists(path)) continue;
                    using (var stream = File.OpenRead(path))
                    {
                        apply(stream);
                    }
                    // The return comes after the using block, so the file is closed first. If
                    // apply throws, the catch ends the whole search rather than trying the next
                    // candidate.
                    return true;
                }
            }

            Log.Warn("ترخيص Aspose.{Product} المدمج غير موجود.", product);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "لم تقبل مكتبة Aspose.{Product} ملف الترخيص.", product);
            return false;
        }
    }
}
