using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using OMR.Common.Logging;
using ZXing;
using OMR.Core;
using OMR.Core.Designer;

namespace OMR.Recognition;

/// <summary>
/// قراءة الباركود من الورقة باستخدام ZXing.NET.
/// يقرأ منطقة الباركود المحددة في القالب أولاً، وإن فشل يقرأ الورقة كاملة.
/// النتيجة عادة: الرقم الجامعي للطالب.
/// </summary>
public static partial class BarcodeReaderService
{
    /// <summary>
    /// يقرأ الباركود من الورقة. يُرجع القيمة النصية أو null.
    /// يحاول في مناطق الباركود المحددة في القالب أولاً (مع هامش)، ثم يقرأ الصورة كاملة.
    /// </summary>
    public static string? ReadFromSheet(string imagePath, TemplateProject project)
    {
        var barcodeElements = project.Elements
            .OfType<BarcodeElement>()
            .Where(b => b.Visible)
            .ToList();

        // With no visible barcode element, the whole-page fallback is not attempted either.
        if (barcodeElements.Count == 0) return null;

        try
        {
            using var bitmap = new Bitmap(imagePath);

            // ـــ المحاولة 1: قراءة كل منطقة باركود في القالب (بهامش 50%) ـــ
            foreach (var b in barcodeElements)
            {
                // The margin is half the element's size on each side, so the crop is twice its
                // width and height. Example: page 210 mm, image 2480 px, X=150, Width=40 gives
                // margin 20, rx = 130/210*2480 = 1535 and rw = 80/210*2480 = 944.
                var margin = b.Width * 0.5;
                var vmargin = b.Height * 0.5;
                int rx = (int)((b.X - margin) / project.PageWidthMm * bitmap.Width);
                int ry = (int)((b.Y - vmargin) / project.PageHeightMm * bitmap.Height);
                int rw = (int)((b.Width + 2 * margin) / project.PageWidthMm * bitmap.Width);
                int rh = (int)((b.Height + 2 * vmargin) / project.PageHeightMm * bitmap.Height);

                // Clamping keeps the rectangle inside the bitmap so Clone does not throw. A region
                // starting past the edge ends with rw or rh of zero or less.
                rx = Math.Max(0, rx);
                ry = Math.Max(0, ry);
                rw = Math.Min(rw, bitmap.Width - rx);
                rh = Math.Min(rh, bitmap.Height - ry);

                // This also skips regions emptied or reduced to slivers by clamping.
                if (rw < 10 || rh < 10) continue;

                using var cropped = bitmap.Clone(new Rectangle(rx, ry, rw, rh), bitmap.PixelFormat);
                var result = Decode(cropped);
                if (result != null) return result;
            }

            // ـــ المحاولة 2: قراءة الورقة كاملة ـــ
            return Decode(bitmap);
        }
        catch (Exception ex)
        {
            // Any failure, including an unreadable image file, yields null instead of propagating.
            Log.Warn("تعذّرت قراءة الباركود من {Image}: {Error}", imagePath, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// يحول Bitmap إلى LuminanceSource مع مراعاة عرض الصف (stride).
    /// </summary>
    private static LuminanceSource? CreateLuminanceSource(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Requesting 24bpp makes GDI+ return 3 bytes per pixel in B,G,R order, whatever the source
        // format. This matches BGR24 below.
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Stride is negative for bottom-up bitmaps; its magnitude is the padded row length.
            int stride = Math.Abs(data.Stride);
            byte[] pixels = new byte[stride * bitmap.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            // إذا كان الـ stride أكبر من العرض الفعلي (padding) نزيل الـ padding
            int actualRowBytes = bitmap.Width * 3;
            // Rows are padded to a multiple of 4 bytes, but RGBLuminanceSource expects tightly
            // packed rows. Example: width 101 gives 303 data bytes in a 304-byte stride.
            if (stride != actualRowBytes)
            {
                byte[] packed = new byte[actualRowBytes * bitmap.Height];
                for (int y = 0; y < bitmap.Height; y++)
                    Buffer.BlockCopy(pixels, y * stride, packed, y * actualRowBytes, actualRowBytes);
                pixels = packed;
            }

            return new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height,
                RGBLuminanceSource.BitmapFormat.BGR24);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
