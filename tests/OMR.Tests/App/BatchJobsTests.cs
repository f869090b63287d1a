/*
 * Drives the scan/import, processing, review, results and settings screens through their
 * non-public handlers and fields, reached by reflection, each test starting from a fresh school
 * workspace. A test seeds data with the helpers at the bottom (School, Student, Waiting, Results),
 * shows the screen in a real Form through Open, calls a handler or clicks a button, then checks
 * the database through AppServices and the screen's own controls. Message boxes and file, folder
 * and print dialogs are answered by UI-thread timers (MessageBoxes, Dialogs). Those timers are
 * created before the call, because the call blocks inside the modal loop until its dialog closes.
 * Windows opened by Open are kept in a static list and disposed after each test.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using OMR.App;
using OMR.App.UI;
using OMR.App.Views;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Tests.Acquisition;
using OMR.Tests.Recognition;
using Xunit;

namespace OMR.Tests.App
{
    /// <summary>Jobs 17–24: scan/import, processing, review, results and settings, driven through the screens' own handlers.</summary>
    public class BatchJobsTests : IDisposable
    {
        /// <summary>
        /// Public and Static are included so Call and Get find a member whatever its visibility; a
        /// base class's private members are not returned through a derived type, which is why Call
        /// and Get walk up BaseType until the lookup succeeds.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Answer key for questions 1 to 4; School saves it, and the processing test fills its
        /// generated sheet with the same letters so all four answers score.
        /// </summary>
        private static readonly string[] Key = { "A", "B", "C", "D" };
        /// <summary>
        /// Static because Open is a static helper; Dispose empties it after each test so forms from
        /// one test are not left in Application.OpenForms, where the dialog timers search.
        /// </summary>
        private static readonly List<Form> Windows = new List<Form>();

        /// <summary>
        /// xUnit calls this after each test; disposing the windows also disposes the screens docked
        /// in them.
        /// </summary>
        public void Dispose()
        {
            Windows.ForEach(w => w.Dispose());
            Windows.Clear();
        }

        // scan and import

        [Theory]
        [InlineData("ImportFiles", 3)]   // a PNG and a two-page TIFF
        [InlineData("ImportFolder", 3)]  // the same two images; the PDF and the note are left out
        [InlineData("ImportPdf", 2)]
        public void Images_a_folder_or_a_pdf_come_in_as_a_new_batch_of_pending_sheets(string handler, int count)
        {
            // The exam is needed because the import handlers attach the new batch to an exam.
            var exam = School();
            var dir = TestWorkspace.NewFolder();
            // The PNG is drawn by Image; the TIFF and PDF paths are filled on the next two lines.
            string png = Image(dir, "a.png"), tif = Path.Combine(dir, "scan.tif"), pdf = Path.Combine(dir, "scans.pdf");
            // Reuses ImportServiceTests' non-public static SaveTiff by reflection; per the
            // InlineData note this yields the two-page TIFF, so PNG plus TIFF gives the count 3.
            typeof(ImportServiceTests).GetMethod("SaveTiff", Private).Invoke(null, new object[] { tif, new byte[] { 0, 255 } });
            // A PDF of the same PNG twice, so ImportPdf brings in 2 sheets.
            AppServices.Reports.PdfFromImages(new List<string> { png, png }, pdf);
            // A non-image file in the folder; ImportFolder still expecting 3 shows it and the PDF
            // are skipped.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "-");
            using var boxes = new MessageBoxes();
            // The answer depends on the handler: for ImportFiles the file dialog's name box gets
            // both paths as quoted names, for ImportFolder the folder dialog gets the directory,
            // for ImportPdf the PDF path.
            using var dialogs = new Dialogs(handler == "ImportFiles" ? $"\"{png}\" \"{tif}\"" : handler == "ImportFolder" ? dir : pdf);

            Call(Open<ScanImportView>(), handler);

            // Single also proves the import created exactly one batch.
            var batch = AppServices.Batches.GetAll().Single();
            // SourceFolder equal to AppPaths.BatchDir shows the images were copied into the
            // batch's own folder rather than used in place.
            Assert.Equal((exam.Id, count, AppPaths.BatchDir(batch.Id)), (batch.ExamId, batch.SheetCount, batch.SourceFolder));
            // Each pending sheet's original image lies in that folder, and Repeat's length checks
            // there are exactly count of them.
            Assert.Equal(Enumerable.Repeat(batch.SourceFolder, count), AppServices.Sheets.GetByBatch(batch.Id, SheetStatus.Pending).Select(s => Path.GetDirectoryName(s.ImageOriginal)));
            // Exactly one message box is shown, and it starts with the number of sheets imported.
            Assert.StartsWith($"أُدخلت {count} ورقة", boxes.Texts.Single());
        }

        [Theory]
        [InlineData(true, "لم يُعثر على ماسح ضوئي متصل (WIA)")]
        [InlineData(false, "اختر اختباراً أولاً")]
        public void Scanning_reports_no_WIA_scanner_here_and_nothing_comes_in_without_an_exam(bool withExam, string warning)
        {
            // With an exam the handler gets as far as looking for a scanner and reports that none
            // is found; without one only the workspace is opened and the handler stops at asking
            // for an exam.
            if (withExam) School(); else AppWorkspace.Open();
            using var boxes = new MessageBoxes();

            Call(Open<ScanImportView>(), "ScanFromDevice");

            Assert.StartsWith(warning, boxes.Texts.Single());
            Assert.Empty(AppServices.Batches.GetAll());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Imported_sheets_get_an_enhanced_copy_only_when_the_setting_is_on(bool on)
        {
            School();
            // Stored as "1" or "0"; the import reads this setting when it decides whether to write
            // an enhanced copy.
            AppServices.Settings.Set("PreprocessImages", on ? "1" : "0");
            using var boxes = new MessageBoxes();
            using var dialogs = new Dialogs(Image(TestWorkspace.NewFolder(), "a.png"));

            Call(Open<ScanImportView>(), "ImportFiles");

            var sheet = AppServices.Sheets.GetByBatch(AppServices.Batches.GetAll().Single().Id).Single();
            // ImageProcessed stays null when the setting is off.
            Assert.Equal(on, sheet.ImageProcessed != null);
            // When on, the enhanced copy is a separate file on disk, not the original path.
            if (on) Assert.True(File.Exists(sheet.ImageProcessed) && sheet.ImageProcessed != sheet.ImageOriginal);
        }

        // processing

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Processing_view_recognises_the_selected_batch_with_progress_or_stops_when_cancelled(bool cancel)
        {
            // generate: true gives the template an OutputDir holding the printed AnswerSheet.png;
            // in that case School adds no essay box.
            var exam = School(generate: true);
            var tpl = AppServices.Templates.GetById(exam.TemplateId);
            // Marks Q1..Q4 with A..D, matching the key, so recognition should score 4.0 below.
            var scan = GeneratedSheet.Fill(Path.Combine(tpl.OutputDir, "AnswerSheet.png"), tpl.OutputDir,
                Enumerable.Range(0, 4).ToDictionary(i => "Q" + (i + 1), i => Key[i]));
            var batchId = AppServices.Batches.Insert(new Batch { ExamId = exam.Id, Name = "دفعة", SheetCount = 1 });
            var sheetId = AppServices.Sheets.Insert(new Sheet { BatchId = batchId, ExamId = exam.Id, ImageOriginal = scan });
            using var boxes = new MessageBoxes();
            var view = Open<ProcessingView>();
            // StartProcessing works on the batch of the selected grid row.
            Get<DataGridView>(view, "_grid").Rows[0].Selected = true;
            // The current context is saved here and restored after the run, so later tests are not
            // left with a context bound to this view.
            var context = SynchronizationContext.Current;
            // With ScreenContext, continuations after awaits run on the view's thread through
            // BeginInvoke, and the DoEvents loop below is what runs them.
            SynchronizationContext.SetSynchronizationContext(new ScreenContext(view));

            Call(view, "StartProcessing");
            // The cancel case presses the stop button straight after starting the run.
            if (cancel) Click(view, "إيقاف");
            while (view.IsRunning) Application.DoEvents();
            // Restored only after IsRunning turns false, so every continuation of the run has gone
            // through ScreenContext.
            SynchronizationContext.SetSynchronizationContext(context);

            // A cancelled run leaves the sheet Pending and the grid shows it as cancelled; a
            // finished run leaves it NeedsReview and shows it as complete.
            Assert.Equal(cancel ? (SheetStatus.Pending, "أُلغيت") : (SheetStatus.NeedsReview, "مكتملة"),
                (AppServices.Sheets.GetById(sheetId).Status, Get<DataGridView>(view, "_grid").Rows[0].Cells["Status"].Value));
            Assert.StartsWith(cancel ? "أُلغيت المعالجة" : "اكتملت المعالجة", boxes.Texts.Single());
            // Only the first nine characters of the counters label are compared, the 1-of-1
            // progress part; the rest of the label is ignored.
            if (!cancel) Assert.Equal((4.0, "تم 1 من 1"), (AppServices.Sheets.GetScore(sheetId).RawScore, Get<Label>(view, "_counters").Text.Substring(0, 9)));
        }

        [Fact]
        public void Deleting_the_selected_batch_removes_its_sheets_after_confirmation()
        {
            var exam = School();
            var batchId = AppServices.Batches.Insert(new Batch { ExamId = exam.Id, Name = "دفعة" });
            AppServices.Sheets.Insert(new Sheet { BatchId = batchId, ExamId = exam.Id, ImageOriginal = "a.png" });
            var view = Open<ProcessingView>();
            Get<DataGridView>(view, "_grid").Rows[0].Selected = true;

            // Answering No must leave the batch in place; the same handler is then called again
            // with Yes.
            using (new MessageBoxes(DialogResult.No)) Call(view, "DeleteBatch");
            Assert.Single(AppServices.Batches.GetAll());
            using (new MessageBoxes(DialogResult.Yes)) Call(view, "DeleteBatch");

            // After Yes the batch, its sheets and its grid row are all gone.
            Assert.Equal((0, 0, 0), (AppServices.Batches.GetAll().Count, AppServices.Sheets.GetByBatch(batchId).Count, Get<DataGridView>(view, "_grid").Rows.Count));
        }

        // review

        [Fact]
        public void Review_lists_waiting_sheets_marks_their_issues_walks_between_exceptions_and_zooms_the_image()
        {
            var exam = School();
            // All single answers, so this sheet has no issues.
            Waiting(exam, Student("1001", "سارة"), "A,B,C,D");
            // Q2 blank and Q3 double-marked, so this sheet has issues and the hint counts 2.
            Waiting(exam, null, "A,,CD,D");
            var view = Open<ReviewView>();
            var list = Get<ListBox>(view, "_sheetList");
            var answers = Get<DataGridView>(view, "_answers");

            // HasIssues is read by reflection from the list's item objects, in list order.
            Assert.Equal(new[] { false, true }, list.Items.Cast<object>().Select(i => Get<bool>(i, "HasIssues")));
            // Selecting the second sheet loads its answers into the grid and updates the exception
            // hint.
            list.SelectedIndex = 1;
            Assert.StartsWith("2 إجابة تحتاج انتباهاً", Get<Label>(view, "_exceptionHint").Text);
            // The two formatting events imitate the grid painting row 1 (blank) and row 2 ("CD"),
            // to check that each kind of exception gets its own background colour.
            var blank = new DataGridViewCellFormattingEventArgs(1, 1, "", typeof(string), new DataGridViewCellStyle());
            var multi = new DataGridViewCellFormattingEventArgs(1, 2, "CD", typeof(string), new DataGridViewCellStyle());
            Call(view, "AnswersFormatting", answers, blank);
            Call(view, "AnswersFormatting", answers, multi);
            Assert.Equal((Color.FromArgb(255, 249, 176), Color.FromArgb(190, 235, 195)), (blank.CellStyle.BackColor, multi.CellStyle.BackColor));
            var rows = new List<int>();
            // Walks only the exception rows 1 and 2, wrapping: from no current row +1 gives 1, +1
            // gives 2, +1 wraps to 1, then -1 wraps back to 2.
            foreach (var step in new[] { 1, 1, 1, -1 })
            {
                Call(view, "MoveException", step);
                rows.Add(answers.CurrentCell.RowIndex);
            }
            Assert.Equal(new[] { 1, 2, 1, 2 }, rows);

            // Zoom index 2 gives 450 x 630, which is 1.5 times the 300 x 420 bitmap drawn by
            // Image.
            Get<ToolStripComboBox>(view, "_imageZoom").SelectedIndex = 2;
            Assert.Equal(new Size(450, 630), Get<PictureBox>(view, "_image").Size);
        }

        [Theory]
        [InlineData("١٠٠١", "1001", "سارة")]   // typed in Arabic-Indic digits: the stored code is found without asking
        [InlineData(" 1001 ", "1001", "سارة")]
        [InlineData("2002", "2002", "2002")]    // unknown: registered as a new student once confirmed
        public void Review_binds_the_sheet_to_the_student_of_the_typed_code(string typed, string code, string name)
        {
            var exam = School();
            Student("1001", "سارة");
            // The sheet starts unbound, so binding it comes only from AssignStudent.
            var sheet = Waiting(exam, null, "A,B,C,D");
            // Yes confirms the new-student question that only the unknown code raises.
            using var boxes = new MessageBoxes(DialogResult.Yes);
            var view = Open<ReviewView>();

            Get<Control>(view, "_studentCode").Text = typed;
            Call(view, "AssignStudent");

            var student = AppServices.Students.GetById(AppServices.Sheets.GetById(sheet.Id).StudentId!.Value);
            Assert.Equal((code, name), (student.Code, student.Name));
            // A known code binds without any message; only the unknown code shows one box.
            Assert.Equal(code == "2002" ? 1 : 0, boxes.Texts.Count);
        }

        [Fact]
        public void Approving_a_sheet_scores_its_edited_answers_with_the_essay_score_added()
        {
            var exam = School();
            // Q2 blank and Q3 double, so without edits only Q1 and Q4 would be correct.
            var sheet = Waiting(exam, Student("1001", "سارة"), "A,,CD,D");
            using var boxes = new MessageBoxes();
            var view = Open<ReviewView>();
            var answers = Get<DataGridView>(view, "_answers");

            // A lowercase "b" is stored as "B"; together with Q3 cut to "C", all four answers
            // become correct.
            answers.Rows[1].Cells[1].Value = "b";
            answers.Rows[2].Cells[1].Value = "C";
            // Score traced: 4 correct plus essay 7.5 gives 11.5; the maximum is 4 plus the essay
            // box's top value 10, giving 14.
            Get<NumericUpDown>(view, "_essayScore").Value = 7.5M;
            Call(view, "Approve");

            var score = AppServices.Sheets.GetScore(sheet.Id);
            Assert.Equal((11.5, 14.0, 7.5, 4, "جيد جداً"), (score.RawScore, score.MaxScore, score.EssayScore, score.CorrectCount, score.Grade));
            Assert.Equal(SheetStatus.Reviewed, AppServices.Sheets.GetById(sheet.Id).Status);
            // Only the two edited answers are marked ManuallyEdited.
            Assert.Equal(new[] { "A|False", "B|True", "C|True", "D|False" },
                AppServices.Sheets.GetAnswers(sheet.Id).Select(a => $"{a.MarkedOptions}|{a.ManuallyEdited}"));
            Assert.Contains("الدرجة: 11.5 من 14", boxes.Texts.Single());
        }

        [Theory]
        [InlineData(false, 5, "الورقة غير مربوطة بطالب")]
        [InlineData(true, 12, "تتجاوز الأقصى (10)")]
        public void Approving_waits_for_a_yes_when_no_student_is_bound_or_the_essay_exceeds_its_maximum(bool bound, int essay, string question)
        {
            var exam = School();
            var sheet = Waiting(exam, bound ? Student("1001", "سارة") : null, "A,B,C,D");
            // No refuses the question, so Approve must leave everything unchanged.
            using var boxes = new MessageBoxes(DialogResult.No);
            var view = Open<ReviewView>();

            Get<NumericUpDown>(view, "_essayScore").Value = essay;
            // An edit made before the refusal, checked below as not saved.
            Get<DataGridView>(view, "_answers").Rows[0].Cells[1].Value = "B";
            Call(view, "Approve");

            Assert.Contains(question, boxes.Texts.Single());
            // The sheet is still waiting and no score has been written.
            Assert.Equal((SheetStatus.NeedsReview, null), (AppServices.Sheets.GetById(sheet.Id).Status, AppServices.Sheets.GetScore(sheet.Id)));
            Assert.Equal("A,B,C,D", string.Join(",", AppServices.Sheets.GetAnswers(sheet.Id).Select(a => a.MarkedOptions)));   // the edit is not saved either
        }

        [Fact]
        public void Approving_all_scores_every_waiting_sheet_keeping_the_essay_scores_already_saved()
        {
            var exam = School();
            // essay: 3 saves a score holding only the essay, which ApproveAll must keep: 4 correct
            // plus 3 gives 7.
            var withEssay = Waiting(exam, Student("1001", "سارة"), "A,B,C,D", essay: 3);
            // Flags are set on Q2 and Q3 (blank and double); only Q1 and Q4 are right, so 2 plus
            // essay 0.
            var doubtful = Waiting(exam, null, "A,,CD,D", flagged: true);
            using var boxes = new MessageBoxes(DialogResult.Yes);
            var view = Open<ReviewView>();

            Call(view, "ApproveAll");

            Assert.Equal(new[] { (7.0, 14.0, 3.0), (2.0, 14.0, 0.0) },
                new[] { withEssay, doubtful }.Select(s => AppServices.Sheets.GetScore(s.Id)).Select(s => (s.RawScore, s.MaxScore, s.EssayScore)));
            // Approving clears the flags of every answer on the sheet.
            Assert.All(AppServices.Sheets.GetAnswers(doubtful.Id), a => Assert.False(a.Flagged));
            Assert.Equal("تم اعتماد 2 ورقة.", boxes.Texts.Last());
            // Approved sheets drop out of the review list.
            Assert.Empty(Get<ListBox>(view, "_sheetList").Items);
        }

        // results

        [Fact]
        public void Results_show_the_exam_s_ranked_table_and_statistics_line()
        {
            // Results gives three approved sheets with 4, 3 and 2 correct, and one waiting sheet
            // that must not appear.
            var view = Results();

            var grid = Get<DataGridView>(view, "_grid");
            // Ranked from highest score down; the score column shows raw score over 14 without
            // essay marks, as none were given.
            Assert.Equal(new[] { "1|سارة|4 / 14", "2|ليلى|3 / 14", "3|هند|2 / 14" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}|{r.Cells[2].Value}|{r.Cells[3].Value}"));
            // Statistics traced: mean of 4, 3 and 2 is 3, and 3 / 14 is 21.4%; the median is also
            // 3, so 21.4% again.
            Assert.StartsWith("الأوراق: 3    |    المتوسط: 21.4%    |    الوسيط: 21.4%", Get<Label>(view, "_statsLabel").Text);
        }

        [Theory]
        [InlineData("كشف الدرجات PDF", "كشف-الدرجات-العلوم-")]
        [InlineData("توزيع الدرجات PDF", "توزيع-الدرجات-العلوم-")]
        [InlineData("تحليل الأسئلة PDF", "تحليل-الأسئلة-العلوم-")]
        [InlineData("حالات المراجعة PDF", "حالات-المراجعة-العلوم-")]
        [InlineData("تقرير الطالب المحدد", "تقرير-ليلى-العلوم-")]
        public void Each_pdf_report_is_saved_in_the_school_s_exports(string button, string name)
        {
            var view = Results();
            // Row 1 is selected for the single-student report, so its file name carries that
            // student's name.
            Get<DataGridView>(view, "_grid").Rows[1].Selected = true;

            try { Click(view, button); }
            catch (Win32Exception) { } // Mono finds no viewer to open the saved PDF with

            var pdf = Directory.GetFiles(AppPaths.Exports, name + "*.pdf").Single();
            // A PDF file begins with the "%PDF" header.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        }

        [Theory]
        [InlineData("Excel", "xlsx", "PK")]
        [InlineData("CSV", "csv", "ليلى")]
        [InlineData("JSON", "json", "\"الطالب\": \"ليلى\"")]
        [InlineData("XML", "xml", "<الطالب>ليلى</الطالب>")]
        public void Each_export_writes_the_ranked_results(string button, string ext, string content)
        {
            var view = Results();
            // No refuses the offer to open the exported file.
            using var boxes = new MessageBoxes(DialogResult.No);

            Click(view, button);

            // An .xlsx is a zip package, so it starts with "PK"; the text formats are checked for
            // a student's name.
            Assert.Contains(content, File.ReadAllText(Directory.GetFiles(AppPaths.Exports, "نتائج-العلوم-*." + ext).Single()));
            Assert.EndsWith("فتح الملف؟", boxes.Texts.Single());
        }

        [Fact]
        public void Printing_hands_the_roster_to_the_chosen_printer()
        {
            var view = Results();
            // The empty answer is used only because a print dialog is answered by OK, not with
            // text.
            using var dialogs = new Dialogs("");

            // The exception escaping Click shows the document was sent to the printer chosen in
            // the dialog.
            Assert.Throws<InvalidPrinterException>(() => Click(view, "طباعة الكشف")); // OK given; no printer installed here
        }

        // settings

        [Fact]
        public void Saved_settings_are_stored_and_applied_to_the_engines_with_the_font_previewed()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var view = Open<SettingsView>();

            // Threshold, parallelism and DPI boxes, checked later on the recognition, batch and
            // import engines.
            foreach (var (box, value) in new[] { ("_threshold", 50), ("_parallelism", 2), ("_dpi", 200) }) Get<NumericUpDown>(view, box).Value = value;
            foreach (var (toggle, on) in new[] { ("_dualPass", false), ("_pickDarkest", true), ("_preprocess", true), ("_darkMode", true), ("_autoBackup", false) })
                Get<CheckBox>(view, toggle).Checked = on;
            Get<ModernComboBox>(view, "_fontCombo").Text = "DejaVu Sans";
            // Scale index 4 is stored as "125"; the preview size 17.5 equals 14 x 1.25.
            Get<ModernComboBox>(view, "_fontScaleCombo").SelectedIndex = 4;
            var preview = Get<Label>(view, "_fontPreview");
            // The preview is checked before Save, so the font is previewed as soon as it is
            // chosen.
            Assert.Equal(("معاينة بخط DejaVu Sans", 17.5f), (preview.Text.Substring(0, 22), preview.Font.Size));
            Call(view, "Save");

            // Save pushes the values straight into the running engines; the cast to ImportService
            // is needed to read PdfRenderDpi.
            Assert.Equal((50, false, true, 2, 200), (AppServices.Recognition.FillThreshold, AppServices.Recognition.DualPass,
                AppServices.Recognition.PickDarkestOnMultiMark, AppServices.BatchProcessing.MaxParallelism, ((OMR.Acquisition.ImportService)AppServices.Import).PdfRenderDpi));
            // The toggles and font are stored as setting strings, the booleans as "1" or "0".
            Assert.Equal(new[] { "1", "1", "DejaVu Sans", "125", "0" },
                new[] { "PreprocessImages", "DarkMode", "AppFontFamily", "AppFontScale", "AutoBackupOnExit" }.Select(k => AppServices.Settings.Get(k)));
            Assert.Equal("تم حفظ الإعدادات.", boxes.Texts.Single());
        }

        [Fact]
        public void Backup_now_then_restoring_it_brings_the_saved_database_back()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes(DialogResult.Yes);
            var view = Open<SettingsView>();

            // The backup handler's message box carries the backup file's path, which is trimmed
            // and reused as the restore answer.
            Call(view, "BackupNow");
            var backup = boxes.Texts.Single().Trim();
            // A student added after the backup, so its absence later proves the older database
            // came back.
            Student("1001", "سارة");
            // The dialog answer selects the backup just made.
            using (new Dialogs(backup)) Call(view, "RestoreBackup");
            Application.DoEvents(); // drains the quit Application.Exit posts (it would end the next message box)

            Assert.Equal("تمت الاستعادة بنجاح. يُرجى إعادة تشغيل البرنامج.", boxes.Texts.Last());
            // The restored database predates the student, so the code is no longer found.
            Assert.Null(AppServices.Students.GetByCode("1001"));
        }

        // helpers

        /// <summary>A workspace behind the licence gate; the default template (+ an essay box worth 10); an exam with a 4-question key.</summary>
        private static Exam School(bool generate = false)
        {
            // Every caller gets a fresh workspace with an admin session first.
            AppWorkspace.Open();
            var project = GeneratedSheet.DefaultProject();
            // The essay box's top value, 10, raises the exam maximum from 4 to 14 in the review
            // and results tests.
            if (!generate) project.Elements.Add(new ScoreBubbleElement { Name = "مقالي", ValuesCsv = "0,1,2,5,10" });
            var tpl = new Template { Name = project.Name, ProjectJson = JsonHelper.Serialize(project) };
            tpl.Id = AppServices.Templates.Insert(tpl);
            if (generate)
            {
                // Generation returns a result whose Value is the output folder; the template is
                // then marked generated and saved.
                tpl.OutputDir = AppServices.TemplateGeneration.Generate(project, tpl.Id).Value;
                tpl.IsGenerated = true;
                AppServices.Templates.Update(tpl);
            }
            var exam = new Exam { Title = "العلوم", TemplateId = tpl.Id };
            exam.Id = AppServices.Exams.Insert(exam);
            // Question numbers start at 1, paired with the letters in Key.
            AppServices.Exams.SaveAnswerKey(exam.Id, Key.Select((k, i) => new AnswerKeyEntry { ExamId = exam.Id, QuestionNo = i + 1, CorrectOptions = k }));
            return exam;
        }

        private static Student Student(string code, string name)
        {
            var student = new Student { Code = code, Name = name };
            student.Id = AppServices.Students.Insert(student);
            return student;
        }

        /// <summary>A sheet as BatchProcessor leaves it for review: answers (comma-separated), a score with the essay score if given.</summary>
        private static Sheet Waiting(Exam exam, Student? student, string marks, bool flagged = false, double? essay = null)
        {
            // Reuses the first batch, so all waiting sheets of a test share one batch.
            var batchId = AppServices.Batches.GetAll().FirstOrDefault()?.Id ?? AppServices.Batches.Insert(new Batch { ExamId = exam.Id, Name = "دفعة" });
            // A real image file, because the review screen loads and zooms the sheet image.
            var sheet = new Sheet { BatchId = batchId, ExamId = exam.Id, StudentId = student?.Id, ImageOriginal = Image(TestWorkspace.NewFolder(), "s.png"), Status = SheetStatus.NeedsReview };
            sheet.Id = AppServices.Sheets.Insert(sheet);
            // Flagged only when asked and the mark is not exactly one letter: "" and "CD" are
            // flagged, "A" is not.
            var answers = marks.Split(',').Select((m, i) => new SheetAnswer { QuestionNo = i + 1, MarkedOptions = m, Flagged = flagged && m.Length != 1 }).ToList();
            // The score slot is null when no essay is given; otherwise a score carrying only the
            // essay value is saved with the answers.
            AppServices.Sheets.SaveRecognitionResults(new[] { (sheet, answers, essay == null ? null! : new Score { ExamId = exam.Id, EssayScore = essay.Value }) });
            return sheet;
        }

        /// <summary>Three sheets approved from the review screen (4, 3 and 2 of 4 right; essay max 10) and one still waiting.</summary>
        private static ResultsView Results()
        {
            var exam = School();
            Waiting(exam, Student("1001", "سارة"), "A,B,C,D");
            Waiting(exam, Student("1002", "ليلى"), "A,B,D,D");
            Waiting(exam, Student("1003", "هند"), "A,,CD,D");
            // The review screen is created without a window; ApproveAll runs with Yes to its
            // confirmation, so the three sheets become reviewed.
            using (new MessageBoxes(DialogResult.Yes)) Call(new ReviewView(), "ApproveAll");
            // Added after approval, so this sheet is still waiting and counts in none of the
            // results.
            Waiting(exam, null, "A,B,C,");
            return Open<ResultsView>();
        }

        private static string Image(string dir, string name)
        {
            using var bmp = new Bitmap(300, 420);
            // A white page with one black bar, so the file is a real decodable image.
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 40, 60, 120, 30); }
            bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            return Path.Combine(dir, name);
        }

        /// <summary>The screen shown in a window, as MainForm shows it, then activated.</summary>
        private static T Open<T>() where T : BaseView, new()
        {
            // Docked to fill, as MainForm shows a screen, so size-dependent layout behaves as in
            // the program.
            var view = new T { Dock = DockStyle.Fill };
            var window = new Form { ClientSize = new Size(1280, 800), Controls = { view } };
            Windows.Add(window);
            // Shown so the controls get handles; BeginInvoke and the UI timers need them.
            window.Show();
            // OnActivated loads the screen's data, as MainForm does on navigation.
            view.OnActivated();
            return view;
        }

        private static object Call(object target, string method, params object[] args)
        {
            // Starts at the runtime type and moves up until a class declares the method.
            var type = target.GetType();
            while (type.GetMethod(method, Private) == null) type = type.BaseType;
            // The reflection wrapper is removed and the inner exception rethrown with its stack,
            // so Assert.Throws sees the handler's own exception type.
            try { return type.GetMethod(method, Private).Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        private static T Get<T>(object target, string field)
        {
            // Same walk as Call, for fields.
            var type = target.GetType();
            while (type.GetField(field, Private) == null) type = type.BaseType;
            return (T)type.GetField(field, Private).GetValue(target);
        }

        /// <summary>Clicks the screen's button with this text (its own click handler).</summary>
        private static void Click(Control root, string text) => Call(All(root).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);

        /// <summary>
        /// Depth-first listing of every control under c, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>Posts to the screen's thread (Mono's WinForms context posts to its first control's thread, not always the test's).</summary>
        /// <summary>Answers Mono's common dialogs as MessageBoxes answers boxes: a file dialog by its name box and Open button (its image
        /// thumbnails stopped a tick before: Mono deadlocks closing on them), a folder dialog by its folder, a print dialog by OK.</summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// A WinForms timer ticks on the UI thread, including while ShowDialog's modal loop is
            /// running.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };
            /// <summary>
            /// The first tick that meets a file dialog only stops its thumbnails and records it;
            /// the dialog is answered on a later tick.
            /// </summary>
            private readonly HashSet<Form> _seen = new HashSet<Form>();

            public Dialogs(string answer)
            {
                _timer.Tick += (s, e) =>
                {
                    // Copied to a list, since answering a dialog can close forms while they are
                    // being enumerated.
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Under Mono a common dialog's form holds its dialog object in a private
                        // owner field; forms without it give null and match none of the cases.
                        var dialog = form.GetType().GetField("owner", Private)?.GetValue(form);
                        if (dialog is FileDialog)
                        {
                            // The thumbnail creator's stopped flag is set before the dialog is
                            // closed.
                            var thumbs = Get<object>(Get<object>(dialog, "mwfFileView"), "thumbCreator");
                            thumbs?.GetType().GetField("stopped", Private).SetValue(thumbs, true);
                            if (_seen.Add(form)) continue;
                            // The name box takes the answer, then the Open/Save button handler
                            // accepts it as a click would.
                            Get<ComboBox>(dialog, "fileNameComboBox").Text = answer;
                            Call(dialog, "OnClickOpenSaveButton", null, EventArgs.Empty);
                        }
                        else if (dialog is FolderBrowserDialog)
                        {
                            // The selected folder is written straight into the dialog's field,
                            // then OK closes its form.
                            typeof(FolderBrowserDialog).GetField("selectedPath", Private).SetValue(dialog, answer);
                            form.DialogResult = DialogResult.OK;
                        }
                        else if (dialog is PrintDialog)
                            Call(dialog, "OnClickOkButton", null, EventArgs.Empty);
                    }
                };
                _timer.Start();
            }

            /// <summary>
            /// Stops the timer, so no later dialog is answered by this instance.
            /// </summary>
            public void Dispose() => _timer.Dispose();
        }
    }
}
