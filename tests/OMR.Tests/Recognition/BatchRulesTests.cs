/*
 * Checks the rules of BatchProcessor on an external grid template with a four-question key: which
 * status each sheet ends in, how cancelling part-way through leaves the sheets, and which gaps
 * refuse a batch outright. NewBatch stores a template, an exam, an optional key and pending sheets
 * in the shared test database and returns a one-at-a-time processor. The scans come from
 * GridRecognitionTests, so their marks and scores follow the regions defined there.
 */
using System.Threading;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Interfaces;
using OMR.Data;
using OMR.Data.Repositories;
using OMR.Recognition;
using Xunit;

namespace OMR.Tests.Recognition
{
    public class BatchRulesTests
    {
        private readonly ConnectionFactory _db = TestWorkspace.NewSchool();
        /// <summary>
        /// All four repositories share the one database, so rows written by NewBatch are what the
        /// processor reads and the assertions check.
        /// </summary>
        private readonly BatchRepository _batches;
        private readonly SheetRepository _sheets;
        private readonly ExamRepository _exams;
        private readonly TemplateRepository _templates;

        public BatchRulesTests()
        {
            _batches = new BatchRepository(_db);
            _sheets = new SheetRepository(_db);
            _exams = new ExamRepository(_db);
            _templates = new TemplateRepository(_db);
        }

        /// <summary>
        /// Turns a lambda into an IProgress so a test can act on each progress report; here it is
        /// used to cancel.
        /// </summary>
        private sealed class OnReport(Action<BatchProgress> report) : IProgress<BatchProgress>
        {
            public void Report(BatchProgress value) => report(value);
        }

        /// <summary>A template, its exam (key A,B,C,C when asked) and a batch of pending sheets, with the processor AppServices builds.</summary>
        private (BatchProcessor processor, int batchId) NewBatch(Template template, bool withKey, params string[] images)
        {
            template.Name = "قالب";
            int examId = _exams.Insert(new Exam { Title = "اختبار", TemplateId = _templates.Insert(template) });
            if (withKey)
                _exams.SaveAnswerKey(examId, "ABCC".Select((c, i) => new AnswerKeyEntry { QuestionNo = i + 1, CorrectOptions = c.ToString() }));
            int batchId = _batches.Insert(new Batch { ExamId = examId, Name = "دفعة" });
            foreach (var image in images)
                _sheets.Insert(new Sheet { BatchId = batchId, ExamId = examId, ImageOriginal = image, Status = SheetStatus.Pending });
            var processor = new BatchProcessor(_batches, _sheets, _exams, _templates, new StudentRepository(_db),
                new RecognitionService(new OcrService())) { MaxParallelism = 1 };
            return (processor, batchId);
        }

        /// <summary>
        /// An external template already marked generated. The grid engine reads it from its
        /// regions, with no pattern file.
        /// </summary>
        private static Template External() => new Template { ProjectJson = JsonHelper.Serialize(GridRecognitionTests.External()), IsGenerated = true };

        /// <summary>
        /// Option 0 is A, so this scan marks Q1 A, Q3 B and D, and Q4 C, leaves Q2 blank, and gives
        /// an essay score of 4.
        /// </summary>
        private static string Answered(bool absent) =>
            GridRecognitionTests.Scan(new Dictionary<int, int[]> { [1] = new[] { 0 }, [3] = new[] { 1, 3 }, [4] = new[] { 2 } }, 4, absent);

        [Fact]
        public void Scored_sheets_await_review_an_absent_one_is_final_and_an_unreadable_one_ends_the_batch_with_errors()
        {
            var broken = Path.Combine(TestWorkspace.NewFolder(), "broken.png");
            File.WriteAllText(broken, "not an image");
            var (processor, batchId) = NewBatch(External(), true, Answered(false), Answered(true), broken);

            // The async call is waited on with .Result so the fact can stay synchronous.
            var result = processor.ProcessBatchAsync(batchId, null, CancellationToken.None).Result;

            Assert.True(result.Success, result.Message);
            var sheets = _sheets.GetByBatch(batchId);
            Assert.Equal(new[] { SheetStatus.NeedsReview, SheetStatus.Recognized, SheetStatus.Error }, sheets.Select(s => s.Status).ToArray());
            // The maximum of 9 is four one-point questions plus an essay maximum of 5. Two right
            // answers plus an essay score of 4 give 6.
            var scored = _sheets.GetScore(sheets[0].Id);
            Assert.Equal((6.0, 9.0), (scored.RawScore, scored.MaxScore)); // Q1 and Q4 right, Q2 blank, Q3 two marks; essay 4 of 5
            Assert.Equal("غائب", _sheets.GetScore(sheets[1].Id).Grade);
            // An unreadable image makes only its own sheet an Error. The call still succeeds, and
            // the batch is marked as completed with errors.
            Assert.Equal(BatchStatus.CompletedWithErrors, _batches.GetById(batchId).Status);
        }

        [Fact]
        public void Cancelling_keeps_what_was_scored_leaves_the_rest_pending_and_marks_the_batch_cancelled()
        {
            var (processor, batchId) = NewBatch(External(), true, Answered(false), Answered(false), Answered(false));
            using var cts = new CancellationTokenSource();

            // Cancelling on the first report is expected to let the first sheet be scored, while
            // the other two are never started.
            var result = processor.ProcessBatchAsync(batchId, new OnReport(_ => cts.Cancel()), cts.Token).Result;

            Assert.False(result.Success);
            Assert.Contains("أُلغيت المعالجة", result.Message);
            Assert.Equal(new[] { SheetStatus.NeedsReview, SheetStatus.Pending, SheetStatus.Pending },
                _sheets.GetByBatch(batchId).Select(s => s.Status).ToArray());
            Assert.Equal(BatchStatus.Cancelled, _batches.GetById(batchId).Status);
        }

        [Theory]
        [InlineData("never generated", "لم يُولَّد بعد")]
        [InlineData("generated without a pattern", "ملف نمط التمييز (.omr) غير موجود")]
        [InlineData("empty key", "لا يوجد مفتاح إجابة")]
        public void A_batch_is_refused_before_any_sheet_is_read(string gap, string message)
        {
            // The empty-key case uses a working external template. The other two use an empty
            // non-external project in an empty folder, marked generated or not, so no .omr pattern
            // can be found there.
            var template = gap == "empty key" ? External()
                : new Template { ProjectJson = JsonHelper.Serialize(new TemplateProject()), IsGenerated = gap != "never generated", OutputDir = TestWorkspace.NewFolder() };
            var (processor, batchId) = NewBatch(template, gap != "empty key", Answered(false));

            var result = processor.ProcessBatchAsync(batchId, null, CancellationToken.None).Result;

            Assert.False(result.Success);
            Assert.Contains(message, result.Message);
            Assert.Equal(SheetStatus.Pending, _sheets.GetByBatch(batchId).Single().Status);
            // The batch is refused before its status changes, so it stays New.
            Assert.Equal(BatchStatus.New, _batches.GetById(batchId).Status);
        }
    }
}
