/*
 * Builds every kind of report from fixed fixtures, renders each one to page bitmaps with
 * RenderPages, and saves it with SavePdf. Each PDF is reopened with PdfSharp to check its page
 * count and size. Build creates one sheet, its answers and an answer key, then dispatches on a
 * kind string to the matching ReportService builder, falling back to a certificate. The other
 * tests cover a roster that spills onto further pages, and the failure messages when the output
 * folder is missing or no input images exist.
 */
using System.Drawing;
using OMR.Core.Entities;
using OMR.Reporting;
using PdfSharp.Pdf.IO;
using Xunit;

namespace OMR.Tests.Reporting
{
    public class ReportServiceTests
    {
        private static readonly Exam Exam = new Exam { Title = "اختبار الرياضيات", SubjectName = "رياضيات", ClassName = "1/أ", ExamDate = new DateTime(2025, 3, 1) };

        /// <summary>
        /// RawScore cycles through i % 20, and Percentage is 5 per mark. For example, i = 12 gives
        /// 12 marks, 60 and a pass, while i = 20 gives 0 and a fail.
        /// </summary>
        private static List<Score> Scores(int n) => Enumerable.Range(1, n).Select(i => new Score
        {
            StudentCode = "S" + i, StudentName = "طالب " + i, RawScore = i % 20, MaxScore = 20,
            Percentage = i % 20 * 5, Grade = i % 20 >= 10 ? "ناجح" : "راسب", EssayScore = i % 3
        }).ToList();

        private static ReportDocument Build(ReportService reports, string kind)
        {
            var sheet = new Sheet { Id = 7, StudentId = 3, StudentName = "منى علي", Barcode = "1001", ConfidenceAvg = 0.8 };
            // Every fourth question is left blank, and the odd-numbered questions are marked
            // correct.
            var answers = Enumerable.Range(1, 10).Select(q => new SheetAnswer { QuestionNo = q, MarkedOptions = q % 4 == 0 ? "" : "A", IsCorrect = q % 2 == 1 }).ToList();
            // All keys are A, and question 10 is cancelled, so the student report has to show a
            // cancelled row.
            var key = Enumerable.Range(1, 10).Select(q => new AnswerKeyEntry { QuestionNo = q, CorrectOptions = "A", IsCancelled = q == 10 }).ToList();
            var score = Scores(1)[0];
            switch (kind)
            {
                case "student": return reports.BuildStudentReport(Exam, sheet, score, answers, key);
                case "roster": return reports.BuildRosterReport(Exam, Scores(12));
                // Item analysis is fed a single sheet scored at 50%.
                case "items": return reports.BuildItemAnalysisReport(Exam, new StatisticsService().AnalyzeQuestions(new[] { (50.0, answers) }));
                case "distribution": return reports.BuildDistributionReport(Exam, Scores(30));
                // Even with no scores, the distribution report must still produce one page.
                case "distribution-empty": return reports.BuildDistributionReport(Exam, new List<Score>());
                // The second sheet has only an Id, so the review report must cope with empty
                // fields.
                case "review": return reports.BuildReviewCasesReport(Exam, new[] { sheet, new Sheet { Id = 8 } });
                case "batch": return reports.BuildBatchSummaryReport(new Batch { Name = "دفعة 1" }, Exam, (10, 7, 2, 1), Scores(7));
                default: return reports.BuildCertificate(Exam, sheet, score);
            }
        }

        [Theory]
        [InlineData("student")]
        [InlineData("roster")]
        [InlineData("items")]
        [InlineData("distribution")]
        [InlineData("distribution-empty")]
        [InlineData("review")]
        [InlineData("batch")]
        [InlineData("certificate")]
        public void EachReport_RendersOneA4PageAndSavesAsPdf(string kind)
        {
            var reports = new ReportService();
            string path = Path.Combine(TestWorkspace.NewFolder(), kind + ".pdf");

            var pages = reports.RenderPages(Build(reports, kind));
            Assert.Single(pages);
            // 1240 × 1754 pixels is A4 at 150 dpi: 8.27 in × 150 ≈ 1240 and 11.69 in × 150 ≈ 1754.
            Assert.Equal((1240, 1754), (pages[0].Width, pages[0].Height));
            var r = reports.SavePdf(Build(reports, kind), path);

            Assert.True(r.Success, r.Message);
            using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(1, pdf.PageCount);
                // 595 points is the width of A4 at 72 points per inch.
                Assert.Equal(595, (int)pdf.Pages[0].Width.Point);
            }
        }

        [Fact]
        public void LongRoster_RunsOntoMorePagesWithHeaderRepeated()
        {
            var reports = new ReportService();
            string path = Path.Combine(TestWorkspace.NewFolder(), "roster.pdf");
            var doc = reports.BuildRosterReport(Exam, Scores(100));

            var pages = reports.RenderPages(doc);

            // 100 rows split as 40, then 49, then the remaining 11.
            Assert.Equal(3, pages.Count); // 40 rows under the title and summary, 49 on each next page
            // The pixel is sampled near the top of the second page, where the repeated header row
            // should be filled with its background colour.
            Assert.Equal(Color.FromArgb(205, 220, 238).ToArgb(), pages[1].GetPixel(1160, 75).ToArgb()); // header row at the top
            Assert.True(reports.SavePdf(doc, path).Success);
            using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                Assert.Equal(3, pdf.PageCount);
        }

        [Fact]
        public void SavePdfAndPdfFromImages_RefuseWhatTheyCannotWrite()
        {
            var reports = new ReportService();
            string dir = TestWorkspace.NewFolder();

            // The missing subfolder makes the save fail, and the result carries a message instead
            // of throwing.
            var unwritable = reports.SavePdf(Build(reports, "certificate"), Path.Combine(dir, "missing", "r.pdf"));
            Assert.False(unwritable.Success);
            Assert.StartsWith("فشل إنشاء التقرير", unwritable.Message);
            // The only image path does not exist, so nothing is collected.
            var none = reports.PdfFromImages(new[] { Path.Combine(dir, "none.png") }, Path.Combine(dir, "out.pdf"));
            Assert.Equal("لا توجد صور صالحة للتجميع.", none.Message);
            // No output file may be left behind when there are no images.
            Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
        }
    }
}
