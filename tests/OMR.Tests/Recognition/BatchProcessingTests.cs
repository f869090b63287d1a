/*
 * Runs whole batches through BatchProcessor on a generated default template. The School helper
 * builds the repositories, template, exam and key, and the tests then draw filled scans from the
 * generated sheet and queue them as pending sheets. One test checks, per sheet, the matching or
 * barcode registration of the student, the marked answers, the scores and the final statuses. The
 * others check that a pre-cancelled token and a template or key that is not ready stop the batch
 * while the sheets stay pending.
 */
using System.Threading;
using OMR.Common;
using OMR.Core.Entities;
using OMR.Data.Repositories;
using OMR.Recognition;
using Xunit;

namespace OMR.Tests.Recognition
{
    public class BatchProcessingTests
    {
        /// <summary>
        /// Fifty keyed questions, Q1 to Q50, each keyed to the option at index q mod 4: Q1 is B, Q2
        /// C, Q3 D, Q4 A, and so on.
        /// </summary>
        private static readonly Dictionary<string, string> Key =
            Enumerable.Range(1, 50).ToDictionary(q => "Q" + q, q => "ABCD"[q % 4].ToString());

        /// <summary>A school with a generated default template, an exam on it with its key, and the batch processor joined as AppServices.Initialize joins it.</summary>
        private sealed class School
        {
            public readonly StudentRepository Students;
            public readonly TemplateRepository Templates;
            public readonly ExamRepository Exams;
            public readonly BatchRepository Batches;
            public readonly SheetRepository Sheets;
            public readonly BatchProcessor Processor;
            public readonly TemplateGenerationService Generation;
            public readonly OMR.Core.Designer.TemplateProject Project = GeneratedSheet.DefaultProject();
            public readonly Template Template;
            public readonly Exam Exam;

            /// <summary>
            /// The template is inserted first to get the id that names its generated output folder.
            /// The folder path and the generated flag are then written back with Update. generate
            /// false leaves the template ungenerated and withKey false leaves the exam without a
            /// key; these are the two refusal cases below.
            /// </summary>
            public School(bool generate = true, bool withKey = true)
            {
                var db = TestWorkspace.NewSchool();
                Students = new StudentRepository(db);
                Templates = new TemplateRepository(db);
                Exams = new ExamRepository(db);
                Batches = new BatchRepository(db);
                Sheets = new SheetRepository(db);
                // MaxParallelism is left unset here, so these tests look sheets up by image path
                // instead of relying on processing order.
                Processor = new BatchProcessor(Batches, Sheets, Exams, Templates, Students, new RecognitionService(new OcrService()));
                Generation = new TemplateGenerationService(AppPaths.Templates);
                // the designer's «قيمة منطقية (غياب)» beside the name field
                Project.Elements.Add(new OMR.Core.Designer.BooleanElement { Name = "غياب", X = 152, Y = 32, Width = 8, Height = 8 });

                Template = new Template { Name = Project.Name, ProjectJson = JsonHelper.Serialize(Project) };
                Template.Id = Templates.Insert(Template);
                if (generate)
                {
                    // as TemplateDesignerForm.Generate records a generated template
                    Template.OutputDir = Generation.Generate(Project, Template.Id).Value;
                    Template.IsGenerated = true;
                    Templates.Update(Template);
                }
                Exam = new Exam { Title = "اختبار الرياضيات", TemplateId = Template.Id };
                Exam.Id = Exams.Insert(Exam);
                if (withKey)
                    Exams.SaveAnswerKey(Exam.Id, Key.Select(k => new AnswerKeyEntry { ExamId = Exam.Id, QuestionNo = int.Parse(k.Key.Substring(1)), CorrectOptions = k.Value }));
            }

            public int Batch(params string[] images)
            {
                // Each image becomes one pending sheet of the new batch, and SheetCount is set to
                // the number of images.
                var id = Batches.Insert(new Batch { ExamId = Exam.Id, Name = "دفعة", SheetCount = images.Length });
                foreach (var image in images)
                    Sheets.Insert(new Sheet { BatchId = id, ExamId = Exam.Id, ImageOriginal = image, Status = SheetStatus.Pending });
                return id;
            }

            /// <summary>
            /// Marks map element names to the option letters to darken; the result is a new scan
            /// file drawn from the given sheet image.
            /// </summary>
            public string Scan(string sheetPng, IDictionary<string, string> marks) =>
                GeneratedSheet.Fill(sheetPng, Template.OutputDir!, marks);
        }

        [Fact]
        public async Task Filled_sheets_are_recognised_matched_or_registered_by_barcode_scored_and_left_for_review()
        {
            var school = new School();
            var known = new Student { Code = "S1001", Name = "أحمد علي" };
            known.Id = school.Students.Insert(known);
            // Personal sheets are made for the stored student and for one not yet stored, so the
            // batch covers both matching and registering by barcode.
            var personal = school.Generation.GenerateForStudents(school.Project, school.Template.Id,
                new[] { known, new Student { Code = "S2002", Name = "سارة" } }, null).Value;

            var wrongTen = new Dictionary<string, string>(Key);
            // (q + 1) mod 4 never equals q mod 4, so Q1 to Q10 are all wrong. Dropping Q50 leaves
            // it blank, which gives 39 right, 10 wrong and 1 blank.
            for (int q = 1; q <= 10; q++) wrongTen["Q" + q] = "ABCD"[(q + 1) % 4].ToString();
            wrongTen.Remove("Q50");
            // Q1 marked AB against key B counts as a multi-mark and loses its point, giving 49.
            var multi = new Dictionary<string, string>(Key) { ["Q1"] = "AB" };
            var full = school.Scan(personal[0], Key);
            var newcomer = school.Scan(personal[1], wrongTen);
            // The blank generated sheet carries no student barcode, so this sheet is expected to
            // stay without a student.
            var anonymous = school.Scan(Path.Combine(school.Template.OutputDir!, "AnswerSheet.png"), multi);
            // Only the absence mark is filled. This sheet is expected to end as Recognized with
            // the absent grade and still be linked to the known student.
            var absent = school.Scan(personal[0], new Dictionary<string, string> { ["غياب"] = "1" });
            var batchId = school.Batch(full, newcomer, anonymous, absent);

            var result = await school.Processor.ProcessBatchAsync(batchId, null, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal((4, 2, 2, 0), (result.Value.Done, result.Value.Recognized, result.Value.NeedsReview, result.Value.Errors));
            Assert.Equal(BatchStatus.Completed, school.Batches.GetById(batchId).Status);
            var sheets = school.Sheets.GetByBatch(batchId).ToDictionary(s => s.ImageOriginal!);
            Assert.All(new[] { full, newcomer, anonymous }, s => Assert.Equal(SheetStatus.NeedsReview, sheets[s].Status));
            // The absent sheet is the only one that skips review; the three answered sheets all
            // wait in NeedsReview.
            Assert.Equal((SheetStatus.Recognized, "غائب", known.Id), (sheets[absent].Status, school.Sheets.GetScore(sheets[absent].Id).Grade, sheets[absent].StudentId));

            var first = sheets[full];
            Assert.Equal(known.Id, first.StudentId);
            Assert.Contains("أحمد", first.OcrName);
            Assert.All(school.Sheets.GetAnswers(first.Id), a => Assert.True(a.IsCorrect));
            var score = school.Sheets.GetScore(first.Id);
            // 50 right out of 50 gives 100 percent and the top grade.
            Assert.Equal((50.0, 50.0, 100.0, "ممتاز"), (score.RawScore, score.MaxScore, score.Percentage, score.Grade));

            // The barcode code S2002 had no student before processing, so the processor must have
            // added it.
            var registered = school.Students.GetByCode("S2002");
            Assert.Equal(registered.Id, sheets[newcomer].StudentId);
            score = school.Sheets.GetScore(sheets[newcomer].Id);
            Assert.Equal((39.0, 10, 1), (score.RawScore, score.WrongCount, score.BlankCount));

            Assert.Null(sheets[anonymous].StudentId);
            Assert.Equal("AB", school.Sheets.GetAnswers(sheets[anonymous].Id).Single(a => a.QuestionNo == 1).MarkedOptions);
            Assert.Equal((49.0, 1), (school.Sheets.GetScore(sheets[anonymous].Id).RawScore, school.Sheets.GetScore(sheets[anonymous].Id).MultiCount));
        }

        [Fact]
        public async Task Cancelled_batch_keeps_its_sheets_pending_and_is_marked_cancelled()
        {
            var school = new School();
            var batchId = school.Batch(school.Scan(Path.Combine(school.Template.OutputDir!, "AnswerSheet.png"), Key));

            // A token that is already cancelled stops the batch before any sheet is read.
            var result = await school.Processor.ProcessBatchAsync(batchId, null, new CancellationToken(true));

            Assert.False(result.Success);
            Assert.Equal(BatchStatus.Cancelled, school.Batches.GetById(batchId).Status);
            Assert.Equal(SheetStatus.Pending, school.Sheets.GetByBatch(batchId).Single().Status);
        }

        [Theory]
        [InlineData(false, true, "لم يُولَّد")]
        [InlineData(true, false, "مفتاح إجابة")]
        public async Task Batch_is_refused_when_the_template_was_never_generated_or_the_key_is_empty(bool generate, bool withKey, string reason)
        {
            var school = new School(generate, withKey);
            // No file exists at this path; the batch must be refused before the sheet is opened,
            // so the sheet stays pending.
            var batchId = school.Batch(Path.Combine(TestWorkspace.NewFolder(), "scan.png"));

            var result = await school.Processor.ProcessBatchAsync(batchId, null, CancellationToken.None);

            Assert.False(result.Success);
            Assert.Contains(reason, result.Message);
            Assert.Equal(SheetStatus.Pending, school.Sheets.GetByBatch(batchId).Single().Status);
        }
    }
}
