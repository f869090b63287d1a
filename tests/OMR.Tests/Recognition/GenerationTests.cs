/*
 * Checks template generation and reading back what it produced. The app's default project is
 * generated into a per-id folder and checked for page proportions and bubble placement. Personal
 * sheets are checked for one barcode per student, with a progress report per sheet. A filled model
 * sheet is read through a recognition session. GeneratedSheet supplies the default project by
 * reflection, loads the saved .omr pattern, and fills pattern bubbles to make synthetic scans for
 * these and the batch tests.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Aspose.OMR.Model;
using Newtonsoft.Json;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Recognition;
using Xunit;

namespace OMR.Tests.Recognition
{
    public class GenerationTests
    {
        [Theory]
        [InlineData(PaperSize.A4, PageOrientation.Portrait)]
        [InlineData(PaperSize.Letter, PageOrientation.Landscape)]
        public void Default_template_is_generated_into_its_own_folder_as_sheet_and_pattern(PaperSize paper, PageOrientation orientation)
        {
            var project = GeneratedSheet.DefaultProject();
            project.PaperSize = paper;
            project.Orientation = orientation;
            var templates = TestWorkspace.NewFolder();

            var result = new TemplateGenerationService(templates).Generate(project, 7);

            Assert.True(result.Success, result.Message);
            // Each template id gets its own folder under the templates root; id 7 gives
            // template-7.
            Assert.Equal(Path.Combine(templates, "template-7"), result.Value);
            using (var png = new Bitmap(Path.Combine(result.Value, "AnswerSheet.png")))
                Assert.Equal(project.PageWidthMm / project.PageHeightMm, png.Width / (double)png.Height, 2);
            var pattern = GeneratedSheet.Pattern(result.Value);
            Assert.Equal(Enumerable.Range(1, 50).Select(n => "Q" + n), pattern.Elements.Select(e => e.Name));
            // Every question has exactly four bubbles, valued A, B, C, D in that order.
            Assert.All(pattern.Elements, e => Assert.Equal("ABCD", string.Concat(e.Bubbles.Select(b => b.Value))));
            // each block's bubbles lie inside the block the designer placed (Q1-25 right, Q26-50 left), at the bubble size
            foreach (var (name, block) in new[] { ("Q1", project.Elements[4]), ("Q50", project.Elements[5]) })
                Assert.All(pattern.Elements.Single(e => e.Name == name).Bubbles, b =>
                {
                    Assert.InRange(b.X, block.X, block.X + block.Width);
                    Assert.InRange(b.Y, block.Y, block.Y + block.Height);
                    Assert.Equal(4, b.Size);
                });
        }

        [Theory]
        [InlineData(BarcodeKind.QrCode)]
        [InlineData(BarcodeKind.Code128)]
        public void Student_sheets_carry_each_students_code_in_the_barcode_with_progress_per_sheet(BarcodeKind kind)
        {
            var project = GeneratedSheet.DefaultProject();
            project.Elements.OfType<BarcodeElement>().Single().Kind = kind;
            var students = new[] { new Student { Code = "20231234", Name = "أحمد علي" }, new Student { Code = "S-77", Name = "سارة" } };
            var steps = new Steps();

            var result = new TemplateGenerationService(TestWorkspace.NewFolder()).GenerateForStudents(project, 3, students, steps);

            Assert.True(result.Success, result.Message);
            // One progress report per generated sheet, carrying the running count 1 and then 2.
            Assert.Equal(new[] { 1, 2 }, steps.Seen);
            Assert.Equal(students.Select(s => s.Code),
                result.Value.Select(png => BatchProcessor.ExtractStudentCode(BarcodeReaderService.ReadFromSheet(png, project))));
        }

        [Fact]
        public void Answer_key_is_read_from_a_filled_model_sheet_through_a_recognition_session()
        {
            var project = GeneratedSheet.DefaultProject();
            var folder = new TemplateGenerationService(TestWorkspace.NewFolder()).Generate(project, 1).Value;
            var key = Enumerable.Range(1, 50).ToDictionary(q => q, q => "ABCD"[q % 4].ToString());
            key[7] = "BD";   // multiple answers
            key.Remove(9);   // left blank
            // a scan at another resolution than the generated sheet
            var scan = GeneratedSheet.Fill(Path.Combine(folder, "AnswerSheet.png"), folder,
                key.ToDictionary(k => "Q" + k.Key, k => k.Value), 0.75);

            // The session is built from the single .omr pattern in the generated folder, together
            // with the project.
            using var session = new RecognitionService(new OcrService()).CreateSession(Directory.GetFiles(folder, "*.omr").Single(), project);
            var sheet = session.Recognize(scan);

            Assert.True(sheet.Success, sheet.ErrorMessage);
            Assert.Equal(Enumerable.Range(1, 50), sheet.Answers.Select(a => a.QuestionNo));
            // Q7 must read back as BD and the removed Q9 as an empty string.
            Assert.All(sheet.Answers, a => Assert.Equal(key.TryGetValue(a.QuestionNo, out var k) ? k : "", a.MarkedOptions));
        }

        private sealed class Steps : IProgress<int>
        {
            public readonly List<int> Seen = new();
            public void Report(int value) => Seen.Add(value);
        }
    }

    /// <summary>
    /// Test helpers that get the app's default project, load a generated pattern, and fill its
    /// bubbles to make scans.
    /// </summary>
    internal static class GeneratedSheet
    {
        /// <summary>The project TemplatesView gives a new template.</summary>
        public static TemplateProject DefaultProject() => (TemplateProject)typeof(OMR.App.Views.TemplatesView)
            .GetMethod("DefaultProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { "اختبار" });

        /// <summary>
        /// Pattern coordinates are in millimetres; Fill scales them to pixels.
        /// </summary>
        public static TemplatePattern Pattern(string folder) =>
            JsonConvert.DeserializeObject<TemplatePattern>(File.ReadAllText(Path.Combine(folder, "AnswerSheet.omr")));

        /// <summary>Darkens the bubbles of the marked values (element name → values) and saves the sheet, rescaled, as a scan.</summary>
        public static string Fill(string sheetPng, string folder, IDictionary<string, string> marks, double scale = 1)
        {
            var path = Path.Combine(TestWorkspace.NewFolder(), "scan.png");
            using var sheet = new Bitmap(sheetPng);
            var pattern = Pattern(folder);
            // k is pixels per millimetre; for example, an 840-pixel-wide sheet on a 210 mm page
            // gives 4.
            float k = (float)(sheet.Width / pattern.PageWidthMm);
            using (var g = Graphics.FromImage(sheet))
                foreach (var e in pattern.Elements.Where(e => marks.ContainsKey(e.Name)))
                    foreach (var b in e.Bubbles.Where(b => marks[e.Name].Contains(b.Value)))
                        g.FillEllipse(Brushes.Black, (float)(b.X - b.Size * 0.4) * k, (float)(b.Y - b.Size * 0.4) * k, (float)b.Size * 0.8f * k, (float)b.Size * 0.8f * k);
            // The scale factor imitates a scan at another resolution; 0.75 shrinks both sides to
            // three quarters.
            using var scan = new Bitmap(sheet, (int)(sheet.Width * scale), (int)(sheet.Height * scale));
            scan.Save(path, ImageFormat.Png);
            return path;
        }
    }
}
