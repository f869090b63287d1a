using System.Drawing;
using System.Drawing.Imaging;
using OMR.Acquisition;
using OMR.Core.Interfaces;
using OMR.Reporting;
using Xunit;

namespace OMR.Tests.Acquisition
{
    public class ImportServiceTests
    {
        private static Bitmap Sheet(int w, int h, Color ink)
        {
            // The background is white and one ink bar is drawn from (w/4, h/4), w/2 wide and h/8
            // tall.
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                using (var b = new SolidBrush(ink)) g.FillRectangle(b, w / 4, h / 4, w / 2, h / 8);
            }
            return bmp;
        }

        /// <summary>An uncompressed 8-bit grey TIFF with one page per shade (libgdiplus cannot write multi-page TIFF).</summary>
        private static void SaveTiff(string path, params byte[] shades)
        {
            const int w = 60, h = 80;
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                // This is a little-endian TIFF header. Its first-IFD offset at bytes 4–7 starts as
                // zero and is patched once the first page is written.
                bw.Write(new byte[] { 0x49, 0x49, 42, 0, 0, 0, 0, 0 });
                // This is the file position of the "next IFD" offset that the coming page must
                // fill in: first the header's field, then each IFD's trailing field.
                long next = 4;
                foreach (byte shade in shades)
                {
                    long data = bw.BaseStream.Position;
                    // The pixel data comes before its IFD, one byte per pixel, so each page is 60
                    // × 80 = 4800 bytes.
                    bw.Write(Enumerable.Repeat(shade, w * h).ToArray());
                    long ifd = bw.BaseStream.Position;
                    bw.Seek((int)next, SeekOrigin.Begin);
                    bw.Write((uint)ifd);
                    bw.Seek(0, SeekOrigin.End);
                    // These are standard baseline TIFF tags: size, 8 bits, no compression,
                    // black-is-zero grey, one strip at offset data holding w*h bytes.
                    var tags = new (ushort Tag, uint Value)[] { (256, w), (257, h), (258, 8), (259, 1), (262, 1), (273, (uint)data), (277, 1), (278, h), (279, w * h) };
                    bw.Write((ushort)tags.Length);
                    // Each entry takes 12 bytes. The strip offset and byte count are LONG (type
                    // 4), the rest SHORT (type 3), and a little-endian SHORT sits in the low half
                    // of the 4-byte value.
                    foreach (var (tag, value) in tags) { bw.Write(tag); bw.Write((ushort)(tag == 273 || tag == 279 ? 4 : 3)); bw.Write(1u); bw.Write(value); }
                    next = bw.BaseStream.Position;
                    // A zero "next IFD" ends the chain unless a later page patches it.
                    bw.Write(0u);
                }
            }
        }

        [Fact]
        public void ImportImages_CopiesImagesSplitsTiffPagesAndSkipsUnsupportedFiles()
        {
            string src = TestWorkspace.NewFolder(), batch = Path.Combine(TestWorkspace.NewFolder(), "batch");
            using (var bmp = Sheet(100, 140, Color.Black))
            {
                bmp.Save(Path.Combine(src, "a.png"), ImageFormat.Png);
                bmp.Save(Path.Combine(src, "b.JPG"), ImageFormat.Jpeg);
            }
            SaveTiff(Path.Combine(src, "scan.tif"), 0, 128, 255);
            File.WriteAllText(Path.Combine(src, "notes.txt"), "x");

            var result = new ImportService().ImportImages(Directory.GetFiles(src), batch);

            Assert.True(result.Success, result.Message);
            // The 5 images are a.png, b.JPG (an upper-case extension is still accepted) and three
            // TIFF pages; notes.txt is skipped.
            Assert.Equal(5, result.Value.Count);
            Assert.All(result.Value, f => Assert.True(File.Exists(f) && Path.GetDirectoryName(f) == batch));
            Assert.Equal(new[] { "scan_p001.png", "scan_p002.png", "scan_p003.png" },
                result.Value.Select(Path.GetFileName).Where(n => n.StartsWith("scan")).OrderBy(n => n));
            // The third page was shade 255, so its centre pixel must read pure white.
            using (var third = new Bitmap(Path.Combine(batch, "scan_p003.png")))
                Assert.Equal(255, third.GetPixel(30, 40).R);
        }

        [Fact]
        public void ImportImages_SameNameTwiceGetsUniqueFile_EmptyOrUnsupportedSelectionRefused()
        {
            string src = TestWorkspace.NewFolder(), batch = TestWorkspace.NewFolder();
            using (var bmp = Sheet(50, 50, Color.Black)) bmp.Save(Path.Combine(src, "s.png"), ImageFormat.Png);
            var service = new ImportService();

            service.ImportImages(new[] { Path.Combine(src, "s.png") }, batch);
            var again = service.ImportImages(new[] { Path.Combine(src, "s.png") }, batch);
            // A second import of the same name into the same batch must not overwrite the first
            // file, so it gets a _1 suffix.
            Assert.Equal("s_1.png", Path.GetFileName(again.Value.Single()));

            Assert.False(service.ImportImages(new string[0], batch).Success);
            // Both entries fail, one for its extension and one because it does not exist, so
            // nothing is imported.
            var unsupported = service.ImportImages(new[] { Path.Combine(src, "x.gif"), Path.Combine(src, "missing.png") }, batch);
            Assert.False(unsupported.Success);
            Assert.Contains("لم يُعثر", unsupported.Message);
        }

        [Fact]
        public void ImportPdf_RendersEachPageToPngAtTheSetResolution()
        {
            string dir = TestWorkspace.NewFolder(), pdf = Path.Combine(dir, "scans.pdf"), batch = Path.Combine(dir, "batch");
            var images = new[] { Color.Black, Color.Blue }.Select((c, i) =>
            {
                string p = Path.Combine(dir, $"page{i}.png");
                using (var bmp = Sheet(400, 566, c)) bmp.Save(p, ImageFormat.Png);
                return p;
            }).ToList();
            Assert.True(new ReportService().PdfFromImages(images, pdf).Success);
            var pages = new List<int>();

            // SyncProgress reports inline, so every page number is already in the list when
            // ImportPdf returns.
            var result = new ImportService { PdfRenderDpi = 72 }.ImportPdf(pdf, batch, new SyncProgress(pages.Add));

            Assert.True(result.Success, result.Message);
            Assert.Equal(new[] { "scans_p001.png", "scans_p002.png" }, result.Value.Select(Path.GetFileName));
            Assert.Equal(new[] { 1, 2 }, pages);
            using (var page = new Bitmap(result.Value[1]))
            {
                Assert.InRange(page.Width, 594, 597); // A4 at 72 dpi
                // Height*5/16 lands in the middle of the bar that Sheet draws between h/4 and
                // 3h/8.
                var ink = page.GetPixel(page.Width / 2, page.Height * 5 / 16);
                Assert.True(ink.B > 200 && ink.R < 60, ink.ToString()); // the second page is the blue one
            }
        }

        [Fact]
        public void ImportPdf_MissingOrBrokenFileRefused()
        {
            string dir = TestWorkspace.NewFolder(), broken = Path.Combine(dir, "broken.pdf");
            File.WriteAllText(broken, "not a pdf");
            var service = new ImportService();

            var missing = service.ImportPdf(Path.Combine(dir, "none.pdf"), dir);
            Assert.False(missing.Success);
            Assert.Equal("ملف PDF غير موجود.", missing.Message);
            Assert.False(service.ImportPdf(broken, Path.Combine(dir, "b")).Success);
        }

        [Fact]
        public void Preprocessor_StraightensRotatedSheet()
        {
            string dir = TestWorkspace.NewFolder(), input = Path.Combine(dir, "in.png"), output = Path.Combine(dir, "out.png");
            using (var bmp = new Bitmap(800, 1000, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.TranslateTransform(400, 500);
                    // The page is turned 2.5° about its centre. Over the 500 px between the two
                    // sampled columns that is about 500·tan 2.5° ≈ 22 px of drift, hence the > 20
                    // check.
                    g.RotateTransform(2.5f);
                    g.TranslateTransform(-400, -500);
                    // a page of text and answer bubbles, with one thin rule to measure the tilt by
                    using var font = new Font(FontFamily.GenericSansSerif, 11);
                    // Rows within 80 px of y=500 are skipped, so the 450–549 band that LineTilt
                    // scans holds only the rule, even after rotation.
                    foreach (int y in Enumerable.Range(0, 41).Select(r => 60 + r * 22).Where(y => Math.Abs(y - 500) > 80))
                    {
                        g.DrawString("السؤال " + y / 22 + " اختر الإجابة الصحيحة", font, Brushes.Black, 440, y - 9);
                        for (int o = 0; o < 4; o++) g.DrawEllipse(Pens.Black, 80 + o * 60, y - 8, 16, 16);
                    }
                    g.FillRectangle(Brushes.Black, 60, 495, 680, 2);
                }
                bmp.Save(input, ImageFormat.Png);
            }
            Assert.True(LineTilt(input) > 20);

            var result = new ImagePreprocessor().Process(input, output, new PreprocessOptions());

            Assert.True(result.Success, result.Message);
            // A tilt of at most 4 px over 500 px means under about 0.5° is left.
            Assert.InRange(LineTilt(output), 0, 4);
        }

        [Fact]
        public void WiaScanner_NoWiaHere_NoDevicesAndScanRefused()
        {
            var scanner = new WiaScannerService();
            Assert.Empty(scanner.GetDevices());
            Assert.False(scanner.Scan("any", new ScanOptions(), TestWorkspace.NewFolder()).Success);
        }

        /// <summary>Vertical distance between the middle line's top edge at x=150 and at x=650.</summary>
        private static int LineTilt(string path)
        {
            using (var bmp = new Bitmap(path))
            {
                // This finds the first dark pixel (R < 128) in rows 450–549. First throws if the
                // column has no ink there.
                int Top(int x) => Enumerable.Range(450, 100).First(y => bmp.GetPixel(x, y).R < 128);
                return Math.Abs(Top(150) - Top(650));
            }
        }

        /// <summary>
        /// Progress&lt;T&gt; would post reports to the captured context, where they could arrive
        /// after the assertions; this class calls straight through instead.
        /// </summary>
        private class SyncProgress : IProgress<int>
        {
            private readonly Action<int> _report;
            public SyncProgress(Action<int> report) => _report = report;
            public void Report(int value) => _report(value);
        }
    }
}
