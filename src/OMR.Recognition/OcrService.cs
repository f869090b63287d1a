/*
 * Reads Arabic text from a millimetre rectangle of a sheet image using Aspose.OCR. RecognizeText
 * first opens the image only to learn its pixel size, converts the rectangle to pixels and clamps
 * it inside the image. It then recognizes just that area and returns the first result's trimmed
 * text. Errors become a failed Result. All of this runs under one lock, so the single lazily
 * created engine serves one caller at a time.
 */
using Aspose.OCR;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Interfaces;

namespace OMR.Recognition
{
    /// <summary>
    /// قراءة الخط العربي من صورة الورقة (خانة الاسم) عبر Aspose.OCR
    /// </summary>
    public class OcrService : IOcrService
    {
        /// <summary>
        /// Guards both the lazy engine creation and every recognition call.
        /// </summary>
        private readonly object _sync = new object();
        private AsposeOcr _ocr;

        private AsposeOcr Engine
        {
            // The engine is created on first use; since this only runs inside the lock, just one
            // instance is made.
            get { return _ocr ?? (_ocr = new AsposeOcr()); }
        }

        public Result<string> RecognizeText(string imagePath, double xMm, double yMm, double wMm, double hMm,
            double pageWidthMm, double pageHeightMm)
        {
            try
            {
                lock (_sync)
                {
                    // تحويل مللم إلى بكسل بحسب أبعاد الصورة الفعلية
                    Aspose.Drawing.Rectangle area;
                    using (var img = Aspose.Drawing.Image.FromFile(imagePath))
                    {
                        int x = (int)(xMm / pageWidthMm * img.Width);
                        int y = (int)(yMm / pageHeightMm * img.Height);
                        int w = (int)(wMm / pageWidthMm * img.Width);
                        int h = (int)(hMm / pageHeightMm * img.Height);
                        // Clamping keeps the rectangle in the image. Example: x = 2361 px with w =
                        // 354 px on a 2480 px wide image trims w to 119. Width and height never
                        // drop below 1.
                        x = System.Math.Max(0, System.Math.Min(x, img.Width - 2));
                        y = System.Math.Max(0, System.Math.Min(y, img.Height - 2));
                        w = System.Math.Max(1, System.Math.Min(w, img.Width - x));
                        h = System.Math.Max(1, System.Math.Min(h, img.Height - y));
                        area = new Aspose.Drawing.Rectangle(x, y, w, h);
                    }

                    var input = new OcrInput(InputType.SingleImage);
                    input.Add(imagePath);

                    var settings = new RecognitionSettings
                    {
                        Language = Language.Arabic,
                        RecognitionAreas = new System.Collections.Generic.List<Aspose.Drawing.Rectangle> { area },
                        LinesFiltration = true
                    };

                    var results = Engine.Recognize(input, settings);
                    // No results, or a null text, yields an empty string that is still returned as
                    // success.
                    string text = results != null && results.Count > 0
                        ? (results[0].RecognitionText ?? string.Empty).Trim()
                        : string.Empty;
                    return Result.Ok(text);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "فشل OCR للصورة {Image}", imagePath);
                return Result.Fail<string>("فشل قراءة النص: " + ex.Message, ex);
            }
        }
    }
}
