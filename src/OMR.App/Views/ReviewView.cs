/*
 * Lists the sheets waiting for manual review, shows the selected sheet's image, details and
 * recognized answers, and lets the reviewer correct answers, bind a student, enter an essay score
 * and approve one sheet or all pending sheets at once. OnActivated rebuilds the list and selects
 * the first entry, and that selection runs LoadSheet through the list's SelectedIndexChanged
 * handler. LoadSheet sets _current and _essayMax, which AssignStudent and Approve then read. Each
 * grid row carries its SheetAnswer in Tag; IsException, AnswersFormatting and Approve all depend
 * on it. Both approval paths rescore with ScoringEngine, add the essay score, save a Score, mark
 * the sheet Reviewed and call OnActivated again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OMR.App.UI;
using OMR.Common;
using OMR.Common.Extensions;
using OMR.Core;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Scoring;

namespace OMR.App.Views
{
    public class ReviewView : BaseView
    {
        private readonly ListBox _sheetList;
        private readonly PictureBox _image;
        private readonly DataGridView _answers;
        private readonly Label _info;
        private readonly ModernTextBox _studentCode;
        private readonly NumericUpDown _essayScore;
        private readonly Label _essayLabel;
        /// <summary>
        /// The sheet now on screen, or null when nothing is selected; AssignStudent and Approve do
        /// nothing while it is null.
        /// </summary>
        private Sheet _current;
        /// <summary>
        /// Essay maximum read from the exam template's project, or 0 when there is no exam,
        /// template or project; 0 turns off the over-limit check in Approve and adds nothing to the
        /// total maximum.
        /// </summary>
        private double _essayMax;
        private Panel _imageHost;
        private ToolStripComboBox _imageZoom;
        private Label _exceptionHint;
        public override string Title => "المراجعة اليدوية";

        /// <summary>
        /// One list entry: the sheet plus a flag that DrawSheetItem uses to highlight sheets whose
        /// id came back from GetIssueSheetIds.
        /// </summary>
        private sealed class SheetItem
        {
            public Sheet Sheet;
            public bool HasIssues;
            public override string ToString()
            {
                // Falls back from student code to barcode to a "no code" text, and from student
                // name to the original image's file name; for example sheet 7 with only barcode B1
                // and image scan.png shows "#7 — B1 — scan.png".
                return $"#{Sheet.Id} — {Sheet.StudentCode ?? Sheet.Barcode ?? "بلا كود"} — "
                       + (Sheet.StudentName ?? Path.GetFileName(Sheet.ImageOriginal));
            }
        }

        public ReviewView()
        {
            var left = new Panel { Dock = DockStyle.Right, Width = 260, Padding = new Padding(4) };
            var lblList = UiKit.Muted("أوراق بانتظار المراجعة:");
            lblList.Dock = DockStyle.Top;
            var approveAll = UiKit.Button("اعتماد جميع الأوراق دفعة واحدة", Theme.Warning,
                (s, e) => ApproveAll());
            approveAll.Dock = DockStyle.Top;
            approveAll.Height = 38;
            _sheetList = new ListBox
            {
                Dock = DockStyle.Fill, Font = Theme.FontBase, BackColor = Theme.Surface,
                ForeColor = Theme.Text, RightToLeft = RightToLeft.Yes,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Math.Max(28, Theme.FontBase.Height + 10)
            };
            _sheetList.DrawItem += DrawSheetItem;
            // Any selection change reloads the right-hand details; with no selected item the null
            // sheet is still stored into _current by LoadSheet.
            _sheetList.SelectedIndexChanged += (s, e) =>
                LoadSheet((_sheetList.SelectedItem as SheetItem)?.Sheet);
            left.Controls.Add(_sheetList);   // الباقي Fill فيحتل الوسط
            // Docking runs from the last added control to the first, so the label takes the top
            // edge, the bulk button sits under it, and the list fills the rest.
            left.Controls.Add(approveAll);
            left.Controls.Add(lblList);

            var right = new Panel { Dock = DockStyle.Left, Width = 330, Padding = new Padding(4) };
            _info = new Label
            {
                Dock = DockStyle.Top, Height = 56, ForeColor = Theme.Text,
                Font = Theme.FontSmall, TextAlign = ContentAlignment.MiddleLeft
            };
            var bindPanel = new Panel { Dock = DockStyle.Top, Height = 40 };
            _studentCode = UiKit.TextBox("كود الطالب...");
            _studentCode.Dock = DockStyle.Fill;
            var btnBind = UiKit.Button("ربط", Theme.Accent, (s, e) => AssignStudent());
            btnBind.Dock = DockStyle.Left;
            btnBind.Width = 70;
            bindPanel.Controls.Add(_studentCode);
            bindPanel.Controls.Add(btnBind);

            var essayPanel = new Panel { Dock = DockStyle.Top, Height = 40 };
            // Setting Value outside Minimum or Maximum throws, which is why LoadSheet clamps the
            // saved essay score into 0 to 1000 before assigning it.
            _essayScore = new NumericUpDown
            {
                Minimum = 0, Maximum = 1000, DecimalPlaces = 2, Increment = 0.25M,
                Width = 100, Font = Theme.FontBase, Dock = DockStyle.Left
            };
            _essayLabel = new Label
            {
                Text = "درجة المقالي:", ForeColor = Theme.Text, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            essayPanel.Controls.Add(_essayScore);
            essayPanel.Controls.Add(_essayLabel);

            _answers = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(_answers);
            // The grid is editable, but columns 0, 2 and 3 are read-only, so only column 1, the
            // answer text, can change; IsException, AnswersFormatting and Approve all read column
            // 1 by index.
            _answers.ReadOnly = false;
            _answers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "س", ReadOnly = true, FillWeight = 25 });
            _answers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "الإجابة", FillWeight = 40 });
            _answers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "الثقة", ReadOnly = true, FillWeight = 30 });
            _answers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "الحالة", ReadOnly = true, FillWeight = 40 });
            _answers.CellFormatting += AnswersFormatting;
            // Each committed edit recounts the rows needing attention, so the hint follows the
            // reviewer's corrections.
            _answers.CellValueChanged += (_, __) => UpdateExceptionSummary();

            var navBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight
            };
            navBar.Controls.Add(UiKit.GhostButton(
                "الملاحظة التالية", (_, __) => MoveException(1)));
            navBar.Controls.Add(UiKit.GhostButton(
                "السابقة", (_, __) => MoveException(-1)));
            // This starting text is replaced by UpdateExceptionSummary on each load and by
            // MoveException when it finds nothing.
            _exceptionHint = new Label
            {
                Dock = DockStyle.Top, Height = Math.Max(42, Theme.FontSmall.Height * 2 + 8),
                Font = Theme.FontSmall, ForeColor = Theme.TextMuted,
                Text = "أصفر: فارغة • أخضر: متعددة"
            };

            var finalBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight
            };
            finalBar.Controls.Add(UiKit.Button("اعتماد الورقة", Theme.Success, (s, e) => Approve()));
            finalBar.Controls.Add(UiKit.GhostButton("فتح الصورة", (s, e) =>
            {
                // The original image is opened with the system's default handler, and only when
                // the file exists.
                if (_current != null && File.Exists(_current.ImageOriginal))
                    System.Diagnostics.Process.Start(_current.ImageOriginal);
            }));
            right.Controls.Add(_answers);
            right.Controls.Add(_exceptionHint);
            right.Controls.Add(navBar);
            right.Controls.Add(essayPanel);
            right.Controls.Add(bindPanel);
            right.Controls.Add(_info);
            right.Controls.Add(finalBar);
            // Moves the grid to the front of the z-order so it is docked last and fills the space
            // the edge-docked bars leave; the info label ends up topmost and finalBar at the
            // bottom.
            _answers.BringToFront();

            _imageHost = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Color.FromArgb(50, 50, 55)
            };
            _image = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill };
            // معاينة الصورة دائماً LTR مهما كان اتجاه الواجهة؛ وإلا التصفيف
            // النسبي يضع الأداة في موضع خاطئ عند التمرير الأفقي
            _imageHost.RightToLeft = RightToLeft.No;
            _imageHost.Controls.Add(_image);

            var imageBar = new ToolStrip
            {
                Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden,
                RightToLeft = RightToLeft.Yes, Font = Theme.FontBase,
                BackColor = Theme.Surface, ForeColor = Theme.Text
            };
            _imageZoom = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 100
            };
            // ApplyImageZoom maps these by index (0 fit, 1 is 1.0, 2 is 1.5, 3 is 2.0), so their
            // order must not change.
            _imageZoom.Items.AddRange(new object[] { "ملاءمة", "100%", "150%", "200%" });
            _imageZoom.SelectedIndex = 0;
            _imageZoom.SelectedIndexChanged += (_, __) => ApplyImageZoom();
            imageBar.Items.Add(new ToolStripLabel("عرض الورقة"));
            imageBar.Items.Add(_imageZoom);
            var imageArea = new Panel { Dock = DockStyle.Fill };
            imageArea.Controls.Add(_imageHost);
            imageArea.Controls.Add(imageBar);

            // Same docking rule at the top level: the list panel takes the right edge, the answers
            // panel the left, and the image area fills the middle.
            Controls.Add(imageArea);
            Controls.Add(right);
            Controls.Add(left);
        }

        /// <summary>
        /// Owner-draws each list entry: the selected entry in the primary color with white text,
        /// entries with issues in amber shades picked by Theme.Dark and in bold, others in the
        /// surface color; text is right-aligned for right-to-left reading and cut with an ellipsis.
        /// </summary>
        private void DrawSheetItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 comes when the list has no items to draw.
            if (e.Index < 0) return;
            var item = (SheetItem)_sheetList.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color back = selected ? Theme.Primary
                : item.HasIssues ? (Theme.Dark ? Color.FromArgb(85, 60, 15) : Color.FromArgb(255, 236, 179))
                : Theme.Surface;
            Color fore = selected ? Color.White
                : item.HasIssues ? (Theme.Dark ? Color.FromArgb(255, 200, 120) : Color.FromArgb(160, 60, 0))
                : Theme.Text;
            using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, item.ToString(),
                item.HasIssues ? Theme.FontBold : Theme.FontBase, e.Bounds, fore,
                TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter
                | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Rebuilds the pending list from the store on each activation and after every approval.
        /// </summary>
        public override void OnActivated()
        {
            // The issue ids go into a HashSet so each sheet's HasIssues check is a single lookup.
            var issues = new HashSet<int>(AppServices.Sheets.GetIssueSheetIds());
            _sheetList.BeginUpdate();
            _sheetList.Items.Clear();
            foreach (var s in AppServices.Sheets.GetNeedingReview())
                _sheetList.Items.Add(new SheetItem { Sheet = s, HasIssues = issues.Contains(s.Id) });
            _sheetList.EndUpdate();
            // Clear leaves SelectedIndex at -1, so setting it to 0 fires SelectedIndexChanged and
            // loads the first sheet; the empty branch resets the view itself.
            if (_sheetList.Items.Count > 0) _sheetList.SelectedIndex = 0;
            else
            {
                _current = null;
                // The old bitmap is disposed before its reference is dropped so its GDI+ resources
                // are released.
                _image.Image?.Dispose();
                _image.Image = null;
                _answers.Rows.Clear();
                _info.Text = "لا توجد أوراق بانتظار المراجعة";
            }
        }

        /// <summary>
        /// Loads everything for one sheet in order: saved essay score, essay maximum, info text,
        /// code box, image, answer rows, then zoom and summary.
        /// </summary>
        private void LoadSheet(Sheet sheet)
        {
            _current = sheet;
            if (sheet == null) return;
            var saved = AppServices.Sheets.GetScore(sheet.Id);
            // Clamps into the NumericUpDown range, so a saved 1200 shows as 1000, and a sheet with
            // no saved score shows 0.
            _essayScore.Value = (decimal)Math.Max(0, Math.Min(1000, saved?.EssayScore ?? 0));
            var exam = AppServices.Exams.GetById(sheet.ExamId);
            var tpl = exam == null ? null : AppServices.Templates.GetById(exam.TemplateId);
            var proj = JsonHelper.Deserialize<TemplateProject>(tpl?.ProjectJson);
            _essayMax = proj?.EssayMaxScore ?? 0;
            _essayLabel.Text = _essayMax > 0
                ? $"درجة المقالي (حتى {_essayMax:0.##}):"
                : "درجة المقالي:";
            _info.Text = $"الورقة #{sheet.Id}    |    الباركود: {sheet.Barcode ?? "—"}\n"
                         + $"الطالب: {sheet.StudentName ?? "غير معروف"}    |    OCR: {sheet.OcrName ?? "—"}"
                         + $"    |    الثقة: {sheet.ConfidenceAvg:P0}";
            // The code box is prefilled with the student code, or the barcode when there is none,
            // ready for the bind button.
            _studentCode.Text = sheet.StudentCode ?? sheet.Barcode ?? string.Empty;
            _image.Image?.Dispose();
            _image.Image = null;
            // Prefers the processed image when its file exists and otherwise falls back to the
            // original path.
            var path = File.Exists(sheet.ImageProcessed ?? "") ? sheet.ImageProcessed : sheet.ImageOriginal;
            if (File.Exists(path))
            {
                // Reads the bytes into memory and copies the decoded image into a new Bitmap, so
                // neither the file nor the stream has to stay open for as long as the picture is
                // shown.
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms)) _image.Image = new Bitmap(img);
            }
            _answers.Rows.Clear();
            foreach (var a in AppServices.Sheets.GetAnswers(sheet.Id))
            {
                // Status column shows the review text when flagged, else the edited text when
                // manually edited, else nothing; Tag keeps the SheetAnswer that later handlers
                // read.
                int idx = _answers.Rows.Add(a.QuestionNo, a.MarkedOptions,
                    $"{a.Confidence:P0}",
                    a.Flagged ? "مراجعة" : (a.ManuallyEdited ? "معدَّلة" : ""));
                _answers.Rows[idx].Tag = a;
            }
            // Zoom is applied again because the new image can have a different size.
            ApplyImageZoom();
            UpdateExceptionSummary();
        }

        /// <summary>
        /// A row needs attention when its trimmed answer is not exactly one character (blank or
        /// multiple marks) or its stored answer is flagged; "AB" counts, a flagged "C" counts, an
        /// unflagged "C" does not.
        /// </summary>
        private static bool IsException(DataGridViewRow row)
        {
            var value = (row.Cells[1].Value ?? "").ToString().Trim();
            return value.Length != 1 || (row.Tag as SheetAnswer)?.Flagged == true;
        }

        private void MoveException(int direction)
        {
            // Commits any edit in progress so IsException sees the typed value rather than the old
            // one.
            _answers.EndEdit();
            int count = _answers.Rows.Count;
            if (count == 0) return;
            // With no current cell, the start is -1 going forward and 0 going back, so the first
            // candidate is the first row or the last row.
            int start = _answers.CurrentCell?.RowIndex ?? (direction > 0 ? -1 : 0);
            // Up to count steps visit every row once, ending on the starting row, so a lone
            // exception at the current row is still found.
            for (int step = 1; step <= count; step++)
            {
                // Adding count*2 keeps the value non-negative before the modulo; with 5 rows,
                // start 0 and direction -1, step 1 gives (0-1+10)%5 = 4, the last row.
                int candidate = (start + direction * step + count * 2) % count;
                if (!IsException(_answers.Rows[candidate])) continue;
                _answers.CurrentCell = _answers.Rows[candidate].Cells[1];
                _answers.FirstDisplayedScrollingRowIndex = candidate;
                _answers.Focus();
                return;
            }
            _exceptionHint.Text = "لا توجد ملاحظات ظاهرة في إجابات هذه الورقة.";
        }

        private void UpdateExceptionSummary()
        {
            // The grid's CellValueChanged handler is attached before this label is created, so an
            // early call returns here.
            if (_exceptionHint == null) return;
            int exceptions = _answers.Rows.Cast<DataGridViewRow>().Count(IsException);
            _exceptionHint.Text = $"{exceptions} إجابة تحتاج انتباهاً\nأصفر: فارغة • أخضر: متعددة";
        }

        /// <summary>
        /// Fit mode docks the picture to fill the host; fixed zooms size it to the image times the
        /// factor and let the host scroll.
        /// </summary>
        private void ApplyImageZoom()
        {
            // Scroll is reset first so the resized picture starts at the top-left corner.
            _imageHost.AutoScrollPosition = Point.Empty;
            if (_image.Image == null || _imageZoom.SelectedIndex <= 0)
            {
                _image.Dock = DockStyle.Fill;
                _image.SizeMode = PictureBoxSizeMode.Zoom;
                _imageHost.AutoScrollMinSize = Size.Empty;
                return;
            }
            double factor = _imageZoom.SelectedIndex == 1 ? 1.0
                : _imageZoom.SelectedIndex == 2 ? 1.5 : 2.0;
            _image.Dock = DockStyle.None;
            _image.Location = Point.Empty;
            // For example a 1200×1700 image at 150% becomes 1800×2550, and that size becomes the
            // host's minimum scroll size.
            _image.Size = new Size((int)(_image.Image.Width * factor),
                (int)(_image.Image.Height * factor));
            _image.SizeMode = PictureBoxSizeMode.Zoom;
            _imageHost.AutoScrollMinSize = _image.Size;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The image is detached from the PictureBox before it is disposed, so the control
                // does not keep a disposed image.
                var img = _image.Image;
                _image.Image = null;
                img?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Colors column 1 by its current content, yellow shades when blank and green when it holds
        /// more than one character; other cells of flagged rows get an amber tint.
        /// </summary>
        private void AnswersFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells come with row index -1.
            if (e.RowIndex < 0) return;
            var ans = _answers.Rows[e.RowIndex].Tag as SheetAnswer;
            if (ans == null) return;
            if (e.ColumnIndex == 1)
            {
                var value = (_answers.Rows[e.RowIndex].Cells[1].Value ?? "").ToString().Trim();
                // فارغة: أصفر؛ متعددة: أخضر
                if (value.Length == 0)
                    e.CellStyle.BackColor = Theme.Dark ? Color.FromArgb(90, 80, 20) : Color.FromArgb(255, 249, 176);
                else if (value.Length > 1)
                    e.CellStyle.BackColor = Theme.Dark ? Color.FromArgb(30, 80, 40) : Color.FromArgb(190, 235, 195);
            }
            else if (ans.Flagged)
                e.CellStyle.BackColor = Theme.Dark ? Color.FromArgb(80, 60, 20) : Color.FromArgb(255, 243, 205);
        }

        /// <summary>
        /// Binds the current sheet to a student found by the entered code, first creating one after
        /// confirmation when no student has that code.
        /// </summary>
        private void AssignStudent()
        {
            if (_current == null) return;
            // The code is passed through NormalizeDigits and trimmed before any lookup.
            var code = _studentCode.Text.NormalizeDigits().Trim();
            if (code.Length == 0) { UiKit.Warn("أدخل كود الطالب.", "تنبيه"); return; }
            var student = AppServices.Students.GetByCode(code);
            if (student == null)
            {
                if (!UiKit.Confirm($"لا يوجد طالب بالكود «{code}».\nهل تريد تسجيله طالباً جديداً بهذا الكود؟", "تأكيد"))
                    return;
                // A student created here gets the code as its name too, and the creation is
                // written to the audit log.
                student = new Student { Code = code, Name = code };
                student.Id = AppServices.Students.Insert(student);
                AppServices.Audit.Log("تسجيل طالب من باركود", "Student", student.Id, code);
            }
            _current.StudentId = student.Id;
            AppServices.Sheets.Update(_current);
            AppServices.Audit.Log("ربط طالب بورقة", "Sheet", _current.Id, student.Name);
            // The info text is replaced with a binding confirmation until the next LoadSheet.
            _info.Text = $"الورقة #{_current.Id} — رُبطت بالطالب: {student.Name}";
        }

        /// <summary>
        /// Approves every pending sheet without individual review, scoring each one with its stored
        /// answers as they are.
        /// </summary>
        private void ApproveAll()
        {
            // Reads the pending sheets again from the store instead of using the list's entries.
            var pending = AppServices.Sheets.GetNeedingReview();
            if (pending.Count == 0)
            {
                UiKit.Info("لا توجد أوراق بانتظار المراجعة.", "معلومة");
                return;
            }
            if (!UiKit.Confirm($"سيتم اعتماد {pending.Count} ورقة دفعة واحدة بنتيجة التمييز الحالية دون مراجعة فردية.\n"
                               + "الأوراق غير المربوطة بطالب ستُعتمد بلا طالب. متابعة؟", "تأكيد"))
                return;
            var wait = new ProgressDialog("جارٍ اعتماد الأوراق...", pending.Count);
            var engine = new ScoringEngine();
            // Caches answer key, policy and essay maximum per exam id, so each exam and template
            // is loaded once however many sheets it has.
            var examCache = new Dictionary<int, (List<AnswerKeyEntry> key, ScoringPolicy policy, double essayMax)>();
            // The loop runs on a worker thread while the progress dialog shows; it reports the
            // count of finished sheets after each one.
            var task = Task.Run(() =>
            {
                int done = 0;
                var p = new Progress<int>(wait.Report);
                foreach (var sheet in pending)
                {
                    if (!examCache.TryGetValue(sheet.ExamId, out var ctx))
                    {
                        var exam = AppServices.Exams.GetById(sheet.ExamId);
                        var tpl = exam == null ? null : AppServices.Templates.GetById(exam.TemplateId);
                        var proj = JsonHelper.Deserialize<TemplateProject>(tpl?.ProjectJson);
                        ctx = (AppServices.Exams.GetAnswerKey(sheet.ExamId),
                               JsonHelper.Deserialize<ScoringPolicy>(exam?.ScoringPolicyJson) ?? new ScoringPolicy(),
                               proj?.EssayMaxScore ?? 0);
                        examCache[sheet.ExamId] = ctx;
                    }
                    var answers = AppServices.Sheets.GetAnswers(sheet.Id);
                    var recognized = answers.Select(a => new RecognizedAnswer
                        { QuestionNo = a.QuestionNo, MarkedOptions = a.MarkedOptions, Confidence = 1 }).ToList();
                    var result = engine.Score(recognized, ctx.key, ctx.policy);
                    foreach (var a in answers)
                    {
                        var qs = result.Questions.FirstOrDefault(x => x.QuestionNo == a.QuestionNo);
                        if (qs != null) a.IsCorrect = qs.IsCorrect;
                        a.Flagged = false;
                        a.Confidence = 1;
                        AppServices.Sheets.UpdateAnswer(a);
                    }
                    // الدرجة المقالية المسجلة مسبقاً تُحفظ مع الدرجة
                    // الموضوعية دفعة واحدة، لا أن تُصفَّر
                    double bulkEssay = AppServices.Sheets.GetScore(sheet.Id)?.EssayScore ?? 0;
                    double bulkTotal = result.RawScore + bulkEssay;
                    double bulkMax = result.MaxScore + ctx.essayMax;
                    // For example raw 18 of 20 plus essay 7 of 10 gives 25/30, so 83.33; a zero
                    // maximum gives 0 instead of dividing.
                    double bulkPct = bulkMax > 0 ? Math.Round(bulkTotal / bulkMax * 100, 2) : 0;
                    AppServices.Sheets.SaveScore(new Score
                    {
                        SheetId = sheet.Id, ExamId = sheet.ExamId,
                        RawScore = bulkTotal, MaxScore = bulkMax, EssayScore = bulkEssay,
                        Percentage = bulkPct,
                        Grade = ScoringEngine.ResolveGrade(bulkPct, ctx.policy.GradeBoundaries),
                        CorrectCount = result.CorrectCount, WrongCount = result.WrongCount,
                        BlankCount = result.BlankCount, MultiCount = result.MultiCount,
                        FinalizedBy = UserSession.Username + " (اعتماد جماعي)",
                        FinalizedAt = DateTime.Now
                    });
                    sheet.Status = SheetStatus.Reviewed;
                    AppServices.Sheets.Update(sheet);
                    ((IProgress<int>)p).Report(++done);
                }
                return done;
            });
            // task.Result blocks until the task has finished if it has not already, so the audit
            // entry and message use the final count.
            wait.RunWith(task, FindForm());
            AppServices.Audit.Log("اعتماد جماعي للأوراق", "Sheet", null, $"{task.Result} ورقة");
            UiKit.Info($"تم اعتماد {task.Result} ورقة.", "معلومة");
            OnActivated();
        }

        /// <summary>
        /// Approves the shown sheet with the reviewer's corrections, after optional confirmations
        /// for a missing student and an essay score above the maximum.
        /// </summary>
        private void Approve()
        {
            if (_current == null) return;
            if (_current.StudentId == null
                && !UiKit.Confirm("الورقة غير مربوطة بطالب. اعتمادها بلا طالب؟", "تأكيد")) return;
            double essay = (double)_essayScore.Value;
            if (_essayMax > 0 && essay > _essayMax
                && !UiKit.Confirm($"درجة المقالي المدخلة ({essay:0.##}) تتجاوز الأقصى ({_essayMax:0.##}). متابعة؟", "تأكيد"))
                return;
            // Commits a pending cell edit so the loop reads the typed value.
            _answers.EndEdit();
            var recognized = new List<RecognizedAnswer>();
            var editedAll = new List<SheetAnswer>();
            foreach (DataGridViewRow row in _answers.Rows)
            {
                var a = (SheetAnswer)row.Tag;
                // Answers are trimmed and upper-cased; ManuallyEdited is set only when the text
                // differs from the stored MarkedOptions, and every row is cleared of its flag and
                // set to confidence 1.
                var newVal = (row.Cells[1].Value ?? "").ToString().Trim().ToUpperInvariant();
                if (newVal != (a.MarkedOptions ?? ""))
                {
                    a.MarkedOptions = newVal;
                    a.ManuallyEdited = true;
                }
                a.Flagged = false;
                a.Confidence = 1;
                editedAll.Add(a);
                recognized.Add(new RecognizedAnswer
                    { QuestionNo = a.QuestionNo, MarkedOptions = a.MarkedOptions, Confidence = 1 });
            }
            var exam = AppServices.Exams.GetById(_current.ExamId);
            var key = AppServices.Exams.GetAnswerKey(exam.Id);
            var policy = JsonHelper.Deserialize<ScoringPolicy>(exam.ScoringPolicyJson) ?? new ScoringPolicy();
            var engine = new ScoringEngine();
            // All answers are rescored together, so the counts and IsCorrect values reflect both
            // edited and untouched rows.
            var result = engine.Score(recognized, key, policy);
            foreach (var a in editedAll)
            {
                var qs = result.Questions.FirstOrDefault(x => x.QuestionNo == a.QuestionNo);
                if (qs != null) a.IsCorrect = qs.IsCorrect;
                AppServices.Sheets.UpdateAnswer(a);
            }

            double total = result.RawScore + essay;
            double max = result.MaxScore + _essayMax;
            // For example raw 30 of 40 plus essay 8 with an essay maximum of 10 gives 38/50, so
            // 76; a zero maximum gives 0.
            double pct = max > 0 ? Math.Round(total / max * 100, 2) : 0;
            var score = new Score
            {
                SheetId = _current.Id,
                ExamId = _current.ExamId,
                RawScore = total,
                MaxScore = max,
                EssayScore = essay,
                Percentage = pct,
                Grade = ScoringEngine.ResolveGrade(pct, policy.GradeBoundaries),
                CorrectCount = result.CorrectCount,
                WrongCount = result.WrongCount,
                BlankCount = result.BlankCount,
                MultiCount = result.MultiCount,
                FinalizedBy = UserSession.Username,
                FinalizedAt = DateTime.Now
            };
            AppServices.Sheets.SaveScore(score);
            _current.Status = SheetStatus.Reviewed;
            AppServices.Sheets.Update(_current);
            AppServices.Audit.Log("اعتماد ورقة بعد المراجعة", "Sheet", _current.Id,
                $"الدرجة {total:0.##}/{max:0.##} (مقالي {essay:0.##})");
            UiKit.Info($"اعتُمدت الورقة.\n"
                       + $"الدرجة: {total:0.##} من {max:0.##} ({pct:0.#}%) — {score.Grade}"
                       + (essay > 0 ? $"\nمنها مقالي: {essay:0.##}" : ""), "معلومة");
            // Reloads the pending list and selects its first entry, so the view moves on after
            // approval.
            OnActivated();
        }
    }
}
