/*
 * Draws known content onto a synthetic scan and checks that the recognition services read it back.
 * SyntheticScan.Save takes a drawing callback, and SyntheticScan.Px turns sheet coordinates into
 * the pixel rectangle the drawing uses. The OCR and barcode readers are then given the same
 * coordinates, so the region they read covers what was drawn. The licence test runs
 * AsposeLicenseManager.Apply twice and expects every licensed flag to stay false both times.
 */
using System.Drawing;
using OMR.Core.Designer;
using OMR.Recognition;
using Xunit;
using ZXing;

namespace OMR.Tests.Recognition
{
    public class OcrAndLicenceTests
    {
        [Fact]
        public void OcrService_reads_the_Arabic_name_written_in_its_boxed_field()
        {
            var scan = SyntheticScan.Save(g =>
            {
                // The rectangle is the field region that RecognizeText reads below, so the two
                // sets of numbers must stay equal.
                var box = SyntheticScan.Px(60, 30, 90, 16);
                g.DrawRectangle(new Pen(Color.Black, 3), box);
                using var font = new Font("DejaVu Sans", 40, GraphicsUnit.Pixel);
                // The right-to-left flag makes the Arabic string render in reading order. Centring
                // it vertically keeps the text clear of the 3-pixel border.
                g.DrawString("محمد أحمد", font, Brushes.Black, box,
                    new StringFormat(StringFormatFlags.DirectionRightToLeft) { LineAlignment = StringAlignment.Center });
            });

            var text = new OcrService().RecognizeText(scan, 60, 30, 90, 16, 210, 297);

            // Passing text.Message makes the failure reason appear when Success is false.
            Assert.True(text.Success, text.Message);
            Assert.Equal("محمد أحمد", text.Value);
        }

        [Theory]
        [InlineData(BarcodeKind.QrCode, BarcodeFormat.QR_CODE)]
        [InlineData(BarcodeKind.Code128, BarcodeFormat.CODE_128)]
        public void Barcode_written_by_ZXing_is_read_back_from_its_place_on_the_sheet(BarcodeKind kind, BarcodeFormat format)
        {
            // A QR code is square, so its height equals its 40 width. Code128 is linear and is
            // given a short 15-unit height.
            var element = new BarcodeElement { Kind = kind, X = 150, Y = 15, Width = 40, Height = kind == BarcodeKind.QrCode ? 40 : 15 };
            var project = new TemplateProject { Elements = { element } };
            var scan = SyntheticScan.Save(g =>
            {
                var box = SyntheticScan.Px(element.X, element.Y, element.Width, element.Height);
                // Sizing the writer to the pixel box means DrawImage does not rescale the bars.
                // Margin 2 leaves a small quiet zone around the code.
                var writer = new BarcodeWriter { Format = format, Options = { Width = box.Width, Height = box.Height, Margin = 2 } };
                using var code = writer.Write("1447:20231234");
                g.DrawImage(code, box);
            });

            // ReadFromSheet is given only the project, so it finds where to look through the
            // element placed in project.Elements.
            Assert.Equal("1447:20231234", BarcodeReaderService.ReadFromSheet(scan, project));
        }

        [Fact]
        public void Licence_check_refuses_without_an_embedded_licence_and_refuses_a_licence_file()
        {
            var folder = TestWorkspace.NewFolder();
            File.WriteAllText(Path.Combine(folder, "Aspose.Total.lic"), "<License><Data/></License>");

            // The first pass supplies no folders. The second supplies the folder holding the
            // licence file, and it must be refused just the same.
            foreach (var folders in new[] { new string[0], new[] { folder } })
            {
                AsposeLicenseManager.Apply(folders);
                Assert.False(AsposeLicenseManager.OmrLicensed);
                Assert.False(AsposeLicenseManager.OcrLicensed);
                Assert.False(AsposeLicenseManager.PdfLicensed);
            }
        }
    }
}
