// Stand-in for Aspose.OCR (not served by any registry here): text recognition of image areas, handed on to Debian's tesseract.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Aspose.OCR
{
    public enum Language { Arabic }

    public enum InputType { SingleImage }

    public class OcrInput
    {
        internal readonly List<string> Paths = new List<string>();

        public OcrInput(InputType type) { }

        public void Add(string path) => Paths.Add(path);
    }

    public class RecognitionSettings
    {
        public Language Language { get; set; }
        public List<Aspose.Drawing.Rectangle> RecognitionAreas { get; set; }
        /// <summary>Removes ruled lines and box borders from each area before reading it.</summary>
        public bool LinesFiltration { get; set; }
    }

    public class RecognitionResult
    {
        public string RecognitionText { get; set; }
    }

    public class AsposeOcr
    {
        private const int Pad = 16;

        /// <summary>One result per input image: the text of its areas (the whole image when none), each area read as one line.</summary>
        public List<RecognitionResult> Recognize(OcrInput input, RecognitionSettings settings)
        {
            var results = new List<RecognitionResult>();
            foreach (var path in input.Paths)
            {
                using (var image = new Bitmap(path))
                {
                    var areas = settings.RecognitionAreas != null && settings.RecognitionAreas.Count > 0
                        ? settings.RecognitionAreas
                        : new List<Aspose.Drawing.Rectangle> { new Aspose.Drawing.Rectangle(0, 0, image.Width, image.Height) };
                    var text = new List<string>();
                    foreach (var area in areas) text.Add(ReadArea(image, area, settings));
                    results.Add(new RecognitionResult { RecognitionText = string.Join("\n", text) });
                }
            }
            return results;
        }

        private static string ReadArea(Bitmap image, Aspose.Drawing.Rectangle area, RecognitionSettings settings)
        {
            var file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var crop = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb))
                using (var padded = new Bitmap(area.Width + 2 * Pad, area.Height + 2 * Pad, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(crop))
                        g.DrawImage(image, new Rectangle(0, 0, area.Width, area.Height),
                            new Rectangle(area.X, area.Y, area.Width, area.Height), GraphicsUnit.Pixel);
                    if (settings.LinesFiltration) FilterLines(crop);
                    // tesseract reads text that touches the edge poorly: give it a white margin
                    using (var g = Graphics.FromImage(padded))
                    {
                        g.Clear(Color.White);
                        g.DrawImageUnscaled(crop, Pad, Pad);
                    }
                    padded.Save(file, ImageFormat.Png);
                }

                var language = settings.Language == Language.Arabic ? "ara" : "eng";
                var start = new ProcessStartInfo("tesseract", $"\"{file}\" stdout -l {language} --psm 7")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                // one thread per tesseract: the batch already reads sheets in parallel, and OpenMP spinning stalls a busy machine
                start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
                using (var process = Process.Start(start))
                {
                    var stdout = process.StandardOutput.ReadToEndAsync();
                    var stderr = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + stderr.Trim());
                    return stdout.Result.Trim();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Whitens every row and column that is dark across at least 80% of the area (ruled lines, borders).</summary>
        private static void FilterLines(Bitmap bmp)
        {
            bool Dark(int x, int y) => bmp.GetPixel(x, y).GetBrightness() < 0.5f;
            var rows = Enumerable.Range(0, bmp.Height).Where(y => Enumerable.Range(0, bmp.Width).Count(x => Dark(x, y)) >= bmp.Width * 0.8).ToList();
            var cols = Enumerable.Range(0, bmp.Width).Where(x => Enumerable.Range(0, bmp.Height).Count(y => Dark(x, y)) >= bmp.Height * 0.8).ToList();
            foreach (var y in rows) for (int x = 0; x < bmp.Width; x++) bmp.SetPixel(x, y, Color.White);
            foreach (var x in cols) for (int y = 0; y < bmp.Height; y++) bmp.SetPixel(x, y, Color.White);
        }
    }
}
