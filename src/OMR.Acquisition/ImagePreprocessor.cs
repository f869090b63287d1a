/*
 * Cleans a scanned page before analysis and writes it out as a grayscale PNG. Process converts the
 * bitmap to gray and copies it into a byte matrix indexed [row, column]. It then applies the
 * optional steps in a fixed order: median denoise, contrast stretch, sharpening, then skew
 * detection. Each pixel step returns a new matrix and leaves its input untouched. Detected skew is
 * corrected by rotating the rebuilt bitmap by the opposite angle, and the using blocks dispose the
 * bitmaps whether or not the steps succeed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Interfaces;

namespace OMR.Acquisition
{
    /// <summary>
    /// تحسين الصور قبل التحليل: تدرج الرمادي، تمهيد الضوضاء، رفع التباين، التدوير التعديلي.
    /// يعمل على مصفوفة بكسلات 8-bit مباشرة للسرعة.
    /// </summary>
    public class ImagePreprocessor : IImagePreprocessor
    {
        /// <summary>يحسّن الصورة ويحفظها كـ PNG بتدرج رمادي.</summary>
        public Result<string> Process(string imagePath, string outputPath, PreprocessOptions options)
        {
            try
            {
                using (var src = new Bitmap(imagePath))
                using (var gray = ToGrayscale(src))
                {
                    byte[,] m = ToMatrix(gray);

                    // Denoising runs before sharpening so that isolated noise pixels are removed
                    // instead of being amplified by the sharpen kernel.
                    if (options.Denoise) m = MedianFilter(m);
                    if (options.AutoContrast) m = StretchContrast(m);
                    if (options.Sharpen) m = Sharpen(m);

                    double skew = 0;
                    if (options.Deskew)
                    {
                        // Skew is measured on the processed matrix, after the contrast and
                        // sharpening steps, not on the raw scan.
                        skew = DetectSkewAngle(m);
                        if (Math.Abs(skew) < 0.1) skew = 0; // تجاهل الميلان الطفيف
                    }

                    using (var result = FromMatrix(m))
                    using (var final = skew != 0 ? Rotate(result, -skew) : (Bitmap)result.Clone())
                    {
                        final.Save(outputPath, ImageFormat.Png);
                    }

                    if (skew != 0)
                        Log.Debug("تصحيح ميلان {Angle:F2} درجة: {Image}", skew, Path.GetFileName(imagePath));
                }
                return Result.Ok(outputPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تحسين الصورة {Image}", imagePath);
                return Result.Fail<string>("فشل تحسين الصورة: " + ex.Message, ex);
            }
        }

        // ---------------------------------------------------------------- مصفوفة البكسلات

        private static Bitmap ToGrayscale(Bitmap source)
        {
            // The output is always 24-bit RGB whatever the source format, which ToMatrix relies on
            // when it reads three bytes per pixel.
            var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // Rows are the input R, G and B channels and columns are the outputs. Every output
                // channel gets 0.299R + 0.587G + 0.114B, the standard luma weights, so the three
                // channels end up equal. Pure red (255,0,0), for example, becomes about 76 in each
                // channel.
                var matrix = new ColorMatrix(new[]
                {
                    new[] {0.299f, 0.299f, 0.299f, 0f, 0f},
                    new[] {0.587f, 0.587f, 0.587f, 0f, 0f},
                    new[] {0.114f, 0.114f, 0.114f, 0f, 0f},
                    new[] {0f, 0f, 0f, 1f, 0f},
                    new[] {0f, 0f, 0f, 0f, 1f}
                });
                using (var attrs = new ImageAttributes())
                {
                    attrs.SetColorMatrix(matrix);
                    g.DrawImage(source,
                        new Rectangle(0, 0, source.Width, source.Height),
                        0, 0, source.Width, source.Height,
                        GraphicsUnit.Pixel, attrs);
                }
            }
            return bmp;
        }

        /// <summary>ينسخ قيم البكسل الرمادية إلى مصفوفة byte (row, col).</summary>
        private static byte[,] ToMatrix(Bitmap gray)
        {
            var rect = new Rectangle(0, 0, gray.Width, gray.Height);
            // LockBits is paired with UnlockBits in finally; otherwise the bitmap would stay
            // locked after an exception.
            BitmapData bd = gray.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = bd.Stride;
                // Stride can exceed width*3 because rows are padded; the copy includes the
                // padding, and indexing by y*stride skips over it.
                var raw = new byte[stride * gray.Height];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, raw, 0, raw.Length);
                var m = new byte[gray.Height, gray.Width];
                for (int y = 0; y < gray.Height; y++)
                    for (int x = 0; x < gray.Width; x++)
                        m[y, x] = raw[y * stride + x * 3]; // القناة الأولى (B=G=R)
                return m;
            }
            finally
            {
                gray.UnlockBits(bd);
            }
        }

        /// <summary>
        /// Inverse of ToMatrix: writes each matrix value into all three channels of a new 24-bit
        /// bitmap, leaving the row padding bytes at zero.
        /// </summary>
        private static Bitmap FromMatrix(byte[,] m)
        {
            int h = m.GetLength(0), w = m.GetLength(1);
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var rect = new Rectangle(0, 0, w, h);
            BitmapData bd = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = bd.Stride;
                var raw = new byte[stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        byte v = m[y, x];
                        int i = y * stride + x * 3;
                        raw[i] = v; raw[i + 1] = v; raw[i + 2] = v;
                    }
                System.Runtime.InteropServices.Marshal.Copy(raw, 0, bd.Scan0, raw.Length);
            }
            finally
            {
                bmp.UnlockBits(bd);
            }
            return bmp;
        }

        // ---------------------------------------------------------------- عمليات البكسل

        /// <summary>مط التباين: يبني هيستوغرام ويقصّ 1% من كل طرف.</summary>
        private static byte[,] StretchContrast(byte[,] m)
        {
            int h = m.GetLength(0), w = m.GetLength(1);
            var hist = new int[256];
            foreach (byte v in m) hist[v]++;

            long total = (long)w * h;
            // clip is how many pixels may fall below lo or above hi; for a 1000×1000 image that is
            // 10,000 at each end.
            long clip = total / 100; // 1%

            int lo = 0, hi = 255;
            long acc = 0;
            // lo is the first level at which the running count passes clip; the next loop finds hi
            // the same way from the top.
            for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc > clip) { lo = i; break; } }
            acc = 0;
            for (int i = 255; i >= 0; i--) { acc += hist[i]; if (acc > clip) { hi = i; break; } }

            // A uniform or near-uniform image yields hi <= lo; the input is then returned as is,
            // which also avoids dividing by zero.
            if (hi <= lo) return m;
            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
                lut[i] = (byte)Math.Max(0, Math.Min(255, (i - lo) * 255 / (hi - lo)));

            var res = new byte[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    res[y, x] = lut[m[y, x]];
            return res;
        }

        /// <summary>مرشح وسيط 3×3 لإزالة الضوضاء (نمط الملح والفلفل).</summary>
        private static byte[,] MedianFilter(byte[,] m)
        {
            int h = m.GetLength(0), w = m.GetLength(1);
            // Starting from a copy leaves the one-pixel border unchanged, since the 3×3 window
            // only fits inside it.
            var res = (byte[,])m.Clone();
            var window = new byte[9];
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    int k = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            window[k++] = m[y + dy, x + dx];
                    Array.Sort(window);
                    // After the nine values are sorted, the fifth is the median, so a single
                    // bright or dark outlier in the window is discarded.
                    res[y, x] = window[4];
                }
            }
            return res;
        }

        /// <summary>نواة شحذ بسيطة [0 -1 0; -1 5 -1; 0 -1 0].</summary>
        private static byte[,] Sharpen(byte[,] m)
        {
            int h = m.GetLength(0), w = m.GetLength(1);
            var res = (byte[,])m.Clone();
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    // The kernel weights sum to 1, so flat areas stay unchanged. A centre of 100
                    // with four neighbours of 120 gives 500 - 480 = 20, deepening contrast at
                    // edges.
                    int v = 5 * m[y, x] - m[y - 1, x] - m[y + 1, x] - m[y, x - 1] - m[y, x + 1];
                    res[y, x] = (byte)Math.Max(0, Math.Min(255, v));
                }
            return res;
        }

        // ---------------------------------------------------------------- تدوير الميلان

        /// <summary>
        /// يقدّر زاوية الميلان (درجات) بطريقة إسقاط الصفوف الداكنة:
        /// يجرّب زوايا ضمن ±5 درجة ويختار الزاوية التي تعظّم تباين الإسقاط.
        /// </summary>
        internal static double DetectSkewAngle(byte[,] m)
        {
            int h = m.GetLength(0), w = m.GetLength(1);
            // تصغير الصورة لتسريع الحساب (نحو 800 عمود)
            int step = Math.Max(1, w / 800);
            int sh = h / step, sw = w / step;
            // Indexed [x, y], the reverse of the pixel matrix, and ProjectionVariance uses the
            // same order; pixels below 128 count as dark.
            bool[,] dark = new bool[sw, sh]; // true = داكن
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                    dark[x, y] = m[y * step, x * step] < 128;

            double best = 0;
            double bestScore = double.MinValue;
            // Tries 41 angles from -5 to 5 degrees in steps of 0.25. The strict comparison keeps
            // the earlier angle on a tie, so the result is always one of these steps.
            for (double deg = -5; deg <= 5.0; deg += 0.25)
            {
                double score = ProjectionVariance(dark, sw, sh, deg * Math.PI / 180.0);
                if (score > bestScore) { bestScore = score; best = deg; }
            }
            return best;
        }

        /// <summary>تباين إسقاط الصفوف بعد تدوير الإحداثيات بمقدار radians.</summary>
        private static double ProjectionVariance(bool[,] img, int w, int h, double radians)
        {
            // One bin per projected row, with room for offsets. Adding w and halving shifts
            // rotated rows into non-negative indexes, and anything still outside the array is
            // dropped.
            var bins = new int[h + w];
            double s = Math.Sin(radians), c = Math.Cos(radians);
            // عند الزاوية الصحيحة تتراصّ النقاط الداكنة في خطوط أفقية
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2)
                {
                    if (!img[x, y]) continue;
                    int ny = ((int)(y * c - x * s) + w) / 2;
                    if (ny >= 0 && ny < bins.Length) bins[ny]++;
                }
            double mean = 0;
            foreach (int v in bins) mean += v;
            mean /= bins.Length;
            double variance = 0;
            // The sum of squared deviations is not divided by the bin count; every angle uses the
            // same number of bins, so the ranking of angles is unaffected. Sharp peaks, where text
            // lines fall into few bins, raise the score.
            foreach (int v in bins) variance += (v - mean) * (v - mean);
            return variance;
        }

        /// <summary>يدوّر صورة بدرجة معينة حول مركزها بتعبئة بيضاء.</summary>
        private static Bitmap Rotate(Bitmap source, double degrees)
        {
            // The destination is the same size as the source, so corners rotated out of the frame
            // are cut off and uncovered areas stay white from Clear.
            var dest = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dest))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // Translating to the centre, rotating, then translating back turns the image about
                // its centre rather than its top-left corner.
                g.TranslateTransform(source.Width / 2f, source.Height / 2f);
                g.RotateTransform((float)degrees);
                g.TranslateTransform(-source.Width / 2f, -source.Height / 2f);
                g.DrawImage(source, 0, 0);
            }
            return dest;
        }
    }
}
