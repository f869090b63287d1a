/*
 * Edits an exam's answer key and its scoring policy in a dialog. The constructor reads the exam's
 * template project to find the bubble blocks, the number of questions, the first question number
 * and the option labels. It then builds a policy panel on the right, a quick-entry bar, an
 * editable grid and a bottom bar, and calls LoadData to fill them from the stored key and policy
 * JSON. Grid rows come from the stored key, from recognising a model sheet, or from quick text,
 * and each of these writes through SetAnswer. Save reads the grid back by column index (question,
 * single option, multiple options, weight, special deduction, cancelled), then stores the key, the
 * serialized policy and the exam's total marks.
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
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Recognition;
using OMR.Core.Scoring;

namespace OMR.App.Forms
{
    /// <summary>مفتاح الإجابة + سياسة التصحيح (إدخال يدوي أو من ورقة نموذج للمعلم).</summary>
    public class AnswerKeyForm : RJDialogForm
    {
        private readonly Exam _exam;
        private readonly List<string> _optionLabels;
        /// <summary>
        /// Blocks are sorted by StartNumber; LoadData uses them to narrow each row's option list to
        /// the block that owns that question.
        /// </summary>
        private readonly List<BubbleBlockElement> _blocks;
        private readonly Template _template;
        private readonly TemplateProject _project;
        /// <summary>
        /// Essay marks are added to the exam total in Save, on top of the objective weights.
        /// </summary>
        private readonly double _essayMax;
        private readonly int _questionCount;
        /// <summary>
        /// Rows are numbered from the lowest block start, or from 1 when the project has no blocks.
        /// </summary>
        private readonly int _firstQuestion;
        private readonly DataGridView _grid;
        private readonly NumericUpDown _correctMark, _negativeValue, _reviewThreshold;
        private readonly CheckBox _negativeEnabled;
        private readonly ModernComboBox _multiMark, _cancelled;

        public AnswerKeyForm(Exam exam)
        {
            _exam = exam;
            _template = AppServices.Templates.GetById(exam.TemplateId);
            // The project can end up null when the template is not found; later code allows for
            // this with ?. and with the early return in ReadFromModelSheet.
            _project = JsonHelper.Deserialize<TemplateProject>(_template?.ProjectJson);
            _blocks = _project?.Elements.OfType<BubbleBlockElement>().OrderBy(b => b.StartNumber).ToList()
                      ?? new List<BubbleBlockElement>();
            _essayMax = _project?.EssayMaxScore ?? 0;
            _questionCount = _blocks.Sum(b => b.QuestionCount);
            _firstQuestion = _blocks.Count > 0 ? _blocks.Min(b => b.StartNumber) : 1;
            // The union of all blocks' labels, in the order first seen, becomes the column-wide
            // dropdown list; each row is narrowed again in LoadData.
            _optionLabels = _blocks.SelectMany(b => b.OptionLabels).Distinct().ToList();
            if (_optionLabels.Count == 0) _optionLabels = new List<string> { "A", "B", "C", "D" };

            Theme.Apply(this);
            Text = "مفتاح الإجابة — " + exam.Title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 640);
            MinimumSize = new Size(760, 500);

            // ---- جانب السياسة
            var policyCard = UiKit.Card();
            policyCard.Dock = DockStyle.Right;
            policyCard.Width = 300;
            var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            p.Controls.Add(new Label { Text = "سياسة التصحيح", Font = Theme.FontSubtitle, ForeColor = Theme.Primary,
                AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
            // Correct mark ranges from 0.25 to 100, defaults to 1 and shows two decimals.
            _correctMark = Num(0.25M, 100, 1, 2);
            p.Controls.Add(LabeledRow("درجة الإجابة الصحيحة:", _correctMark));
            _negativeEnabled = new CheckBox { Text = "تفعيل الخصم للإجابة الخاطئة", AutoSize = true, ForeColor = Theme.Text };
            p.Controls.Add(_negativeEnabled);
            _negativeValue = Num(0, 10, 0.25M, 2);
            p.Controls.Add(LabeledRow("قيمة الخصم:", _negativeValue));
            _multiMark = UiKit.Combo();
            // Item order must match the MultiMarkPolicy values, because LoadData and Save convert
            // between this index and the enum by a plain cast.
            _multiMark.Items.AddRange(new object[] { "يُحتسب خطأ", "يُلغى السؤال", "يُحال للمراجعة", "الأشد تظليلاً (وإن تعذّر → مراجعة)" });
            _multiMark.SelectedIndex = 0;
            p.Controls.Add(LabeledRow("التحديد المزدوج:", _multiMark));
            _cancelled = UiKit.Combo();
            // Item order must match the CancelledQuestionPolicy values, for the same index-to-enum
            // cast.
            _cancelled.Items.AddRange(new object[] { "يُستثنى من الإجمالي", "صحيح للجميع" });
            _cancelled.SelectedIndex = 0;
            p.Controls.Add(LabeledRow("السؤال الملغى:", _cancelled));
            // The threshold is shown as a whole percent from 0 to 100 (default 60) and stored as a
            // fraction, so 60 becomes 0.6.
            _reviewThreshold = Num(0, 100, 60, 0);
            p.Controls.Add(LabeledRow("عتبة المراجعة (ثقة ٪ أقل من):", _reviewThreshold));
            p.Controls.Add(new Label
            {
                Text = "جدول التقديرات يُعدَّل من ملف السياسة\n(الافتراضي: ممتاز ≥90، جيد جداً ≥80...)",
                AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.FontSmall,
                Margin = new Padding(0, 12, 0, 0)
            });
            // The essay note appears only when the template defines an essay maximum above zero.
            if (_essayMax > 0)
            {
                p.Controls.Add(new Label
                {
                    Text = $"الأسئلة المقالية: حتى {_essayMax:0.##} درجة\n" +
                           "تُقرأ تلقائياً من فقاعات «درجات المعلم»\nوتُضاف إلى مجموع الطالب.",
                    AutoSize = true, ForeColor = Theme.Accent, Font = Theme.FontSmall,
                    Margin = new Padding(0, 10, 0, 0)
                });
            }
            policyCard.Controls.Add(p);

            // ---- الشريط العلوي
            var topBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(6) };
            var quickBox = UiKit.TextBox("إدخال سريع: سلسلة إجابات مثل ABCDA... أو 1=A 2=C");
            quickBox.Width = 380;
            topBar.Controls.Add(UiKit.Button("قراءة من ورقة نموذج المعلم...", Theme.Warning, (s, e) => ReadFromModelSheet()));
            // The lambda reads quickBox at click time, so it applies whatever text is in the box
            // then.
            topBar.Controls.Add(UiKit.Button("تطبيق", Theme.Accent, (s, e) => ApplyQuick(quickBox.Text)));
            topBar.Controls.Add(quickBox);
            topBar.Controls.Add(UiKit.GhostButton("تعبئة الوزن للكل", (s, e) => FillWeights()));

            _grid = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(_grid);
            _grid.ReadOnly = false;
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "السؤال", ReadOnly = true, FillWeight = 40 });
            var correctCol = new DataGridViewComboBoxColumn { HeaderText = "الإجابة الصحيحة", FillWeight = 70, FlatStyle = FlatStyle.Flat };
            // A combo cell's value must be one of its items, so a blank item is listed to let rows
            // hold no single answer.
            correctCol.Items.Add("");
            foreach (var l in _optionLabels) correctCol.Items.Add(l);
            _grid.Columns.Add(correctCol);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "إجابات متعددة (اختياري)", FillWeight = 60 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "الوزن", FillWeight = 40 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "خصم خاص", FillWeight = 40 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "ملغى", FillWeight = 35 });

            // ---- أسفل
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8) };
            bottom.Controls.Add(UiKit.Button("حفظ المفتاح والسياسة", Theme.Success, (s, e) => Save()));
            bottom.Controls.Add(UiKit.GhostButton("إغلاق", (s, e) => Close()));

            // Bottom, right and top controls are docked before the fill grid takes the space that
            // is left.
            Controls.Add(_grid);
            Controls.Add(topBar);
            Controls.Add(policyCard);
            Controls.Add(bottom);
            // BringToFront moves the fill-docked grid to the front of the z-order, so it is laid
            // out last and does not sit under the bars or the policy card.
            _grid.BringToFront();
            LoadData();
        }

        private static NumericUpDown Num(decimal min, decimal max, decimal val, int dec) => new NumericUpDown
        {
            Minimum = min, Maximum = max, Value = val, DecimalPlaces = dec, Width = 90, Font = Theme.FontBase
        };

        /// <summary>
        /// Builds a fixed 260×38 row: the control is docked left and a 160-wide label is docked
        /// right.
        /// </summary>
        private static Control LabeledRow(string text, Control control)
        {
            var row = new Panel { Height = 38, Width = 260, Margin = new Padding(0, 4, 0, 0) };
            control.Dock = DockStyle.Left;
            row.Controls.Add(control);
            row.Controls.Add(new Label
            {
                Text = text, Dock = DockStyle.Right, Width = 160, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = Theme.Text, Font = Theme.FontSmall
            });
            return row;
        }

        private void LoadData()
        {
            // ToDictionary needs unique question numbers; two stored entries with the same
            // QuestionNo would throw here.
            var key = AppServices.Exams.GetAnswerKey(_exam.Id).ToDictionary(k => k.QuestionNo);
            var policy = JsonHelper.Deserialize<ScoringPolicy>(_exam.ScoringPolicyJson) ?? new ScoringPolicy();
            // NumericUpDown throws when Value is outside its Minimum and Maximum, so stored policy
            // values must fit the ranges set in the constructor.
            _correctMark.Value = (decimal)policy.CorrectMark;
            _negativeEnabled.Checked = policy.EnableNegativeMarking;
            _negativeValue.Value = (decimal)policy.DefaultNegativeMark;
            _multiMark.SelectedIndex = (int)policy.MultiMark;
            _cancelled.SelectedIndex = (int)policy.Cancelled;
            // The stored fraction becomes a percent, for example 0.6 shows as 60.
            _reviewThreshold.Value = (decimal)(policy.ReviewConfidenceThreshold * 100);

            _grid.Rows.Clear();
            // Row count is the larger of the template's question count and the highest stored
            // question number; with 30 template questions and a key up to 35, rows cover 35
            // questions starting at the first question.
            int total = Math.Max(_questionCount, key.Count > 0 ? key.Keys.Max() : 0);
            // With no blocks and no stored key, 20 empty rows are offered.
            if (total == 0) total = 20;
            for (int q = _firstQuestion; q < _firstQuestion + total; q++)
            {
                key.TryGetValue(q, out var entry);
                var opts = entry?.CorrectOptions ?? "";
                // A one-letter answer known to the labels goes to the dropdown and a longer one
                // goes to the multiple column. For example "B" is single and "AC" is multiple,
                // while a single letter not in the labels appears in neither column.
                var single = opts.Length == 1 && _optionLabels.Contains(opts) ? opts : "";
                var multi = opts.Length > 1 ? opts : "";
                // Missing entries take the current correct mark as their weight; "0.##" shows 2.0
                // as "2" and 1.25 as "1.25".
                int rowIndex = _grid.Rows.Add(q, single, multi,
                    (entry?.Weight ?? (double)_correctMark.Value).ToString("0.##"),
                    (entry?.NegativeMark ?? 0).ToString("0.##"),
                    entry?.IsCancelled ?? false);
                // تضييق خيارات الخلية حسب بلوك السؤال
                var block = _blocks.FirstOrDefault(b => q >= b.StartNumber && q < b.StartNumber + b.QuestionCount);
                if (block != null && _grid.Rows[rowIndex].Cells[1] is DataGridViewComboBoxCell correctCell)
                {
                    correctCell.Items.Clear();
                    correctCell.Items.Add("");
                    foreach (var l in block.OptionLabels) correctCell.Items.Add(l);
                    // The row's current value is added back if its block does not offer it, so the
                    // combo cell still holds a valid item.
                    if (!correctCell.Items.Contains(single)) correctCell.Items.Add(single);
                }
            }
        }

        /// <summary>قراءة الإجابات من صورة ورقة نموذج المعلم (مظلَّلة).</summary>
        private void ReadFromModelSheet()
        {
            if (_project == null) { UiKit.Warn("تعذّر قراءة قالب الاختبار.", "تنبيه"); return; }
            string omrPattern = null;
            // External templates need no pattern file; other templates must already have a
            // generated .omr file in their output folder, and the first one found is used.
            if (!_project.IsExternal)
            {
                omrPattern = _template?.OutputDir != null && Directory.Exists(_template.OutputDir)
                    ? Directory.GetFiles(_template.OutputDir, "*.omr").FirstOrDefault() : null;
                if (omrPattern == null)
                {
                    UiKit.Warn("ولّد القالب أولاً من المصمّم (نمط التمييز مطلوب).", "تنبيه");
                    return;
                }
            }
            using (var open = new OpenFileDialog
            {
                Title = "اختر صورة ورقة النموذج المظلَّلة بالإجابات الصحيحة",
                Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
            })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                var dlg = new ProgressDialog("جارٍ تمييز ورقة النموذج...", 1);
                var task = Task.Run(() =>
                {
                    // The session is disposed as soon as the single image has been recognised.
                    using (var session = AppServices.Recognition.CreateSession(omrPattern, _project))
                        return session.Recognize(open.FileName);
                });
                dlg.RunWith(task, this);
                // RunWith gets the task to track; Result then waits for it if needed, and rethrows
                // any failure wrapped in an AggregateException.
                var res = task.Result;
                if (!res.Success)
                {
                    UiKit.Error("فشل تمييز ورقة النموذج: " + res.ErrorMessage, "خطأ");
                    return;
                }
                // تعبئة صفوف الشبكة
                int filled = 0, blank = 0, unsure = 0;
                foreach (var ans in res.Answers.OrderBy(a => a.QuestionNo))
                {
                    // Unshaded questions are counted but their rows are left as they were, not
                    // cleared.
                    if (string.IsNullOrEmpty(ans.MarkedOptions)) { blank++; continue; }
                    SetAnswer(ans.QuestionNo, ans.MarkedOptions);
                    filled++;
                    // Answers under 0.70 confidence are still written to the grid and are only
                    // counted for the warning.
                    if (ans.Confidence < 0.70) unsure++;
                }
                AppServices.Audit.Log("قراءة مفتاح من ورقة نموذج", "Exam", _exam.Id,
                    $"{filled} إجابة من {Path.GetFileName(open.FileName)}");
                string msg = $"تمت تعبئة {filled} إجابة من ورقة النموذج.";
                if (blank > 0) msg += $"\nأسئلة بلا تظليل (تُركت فارغة = مستثناة من التصحيح): {blank}";
                if (unsure > 0) msg += $"\nإجابات بثقة منخفضة تحتاج مراجعتك: {unsure}";
                msg += "\n\nراجع الجدول ثم اضغط «حفظ المفتاح والسياسة».";
                UiKit.Info(msg, "معلومة");
            }
        }

        /// <summary>إدخال سريع: سلسلة متتالية من الحروف، أو نمط "رقم=إجابة".</summary>
        private void ApplyQuick(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;
            // The input is upper-cased here, so lower-case letters match the labels.
            input = input.Trim().ToUpperInvariant().NormalizeDigits();
            // Any '=' switches to pair mode, split on spaces, commas or semicolons; "1=A 2=C" sets
            // Q1 to A and Q2 to C, and pairs that are not number=value are skipped.
            if (input.Contains("="))
            {
                foreach (var part in input.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[0], out int q))
                        SetAnswer(q, kv[1].Trim());
                }
                return;
            }
            // Otherwise only letters count and are placed by position: "AB CD" gives A, B, C, D to
            // the first four questions, limited to the number of rows.
            var letters = input.Where(char.IsLetter).ToArray();
            for (int i = 0; i < letters.Length && i < _grid.Rows.Count; i++)
                SetAnswer(_firstQuestion + i, letters[i].ToString());
        }

        /// <summary>
        /// Finds the row whose first cell holds the question number; numbers with no row are
        /// ignored.
        /// </summary>
        private void SetAnswer(int questionNo, string answer)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // The cast works because LoadData stores question numbers as int in the first
                // column.
                if ((int)row.Cells[0].Value != questionNo) continue;
                // A single letter offered by that row's dropdown goes there and clears the
                // multiple column. Anything else, such as "AC" or a letter not in that block, goes
                // to the multiple column and clears the dropdown.
                if (answer.Length == 1 && ((DataGridViewComboBoxCell)row.Cells[1]).Items.Contains(answer))
                {
                    row.Cells[1].Value = answer;
                    row.Cells[2].Value = "";
                }
                else
                {
                    row.Cells[1].Value = "";
                    row.Cells[2].Value = answer;
                }
                return;
            }
        }

        /// <summary>
        /// Overwrites every row's weight, including any custom ones, with the current correct mark.
        /// </summary>
        private void FillWeights()
        {
            foreach (DataGridViewRow row in _grid.Rows)
                row.Cells[3].Value = ((double)_correctMark.Value).ToString("0.##");
        }

        private void Save()
        {
            var entries = new List<AnswerKeyEntry>();
            var missing = new List<string>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                int q = (int)row.Cells[0].Value;
                string single = (row.Cells[1].Value ?? "").ToString().Trim();
                string multi = (row.Cells[2].Value ?? "").ToString().Trim().ToUpperInvariant();
                // When both columns are filled, the multiple answer is the one kept.
                string opts = multi.Length > 0 ? multi : single;
                // An unchecked or never-set checkbox cell counts as not cancelled.
                bool cancelled = row.Cells[5].Value is bool c && c;
                // سؤال فارغ = لا يوجد في هذا القسم → يُستثنى من الوزن والدرجة القصوى
                if (string.IsNullOrEmpty(opts) && !cancelled)
                {
                    missing.Add(q.ToString());
                    continue;
                }
                // Text that does not parse leaves w at 0, which the next step turns into the
                // correct mark; "abc" becomes the default weight.
                double.TryParse((row.Cells[3].Value ?? "1").ToString(), out double w);
                // Unparsable deduction text becomes 0.
                double.TryParse((row.Cells[4].Value ?? "0").ToString(), out double neg);
                entries.Add(new AnswerKeyEntry
                {
                    QuestionNo = q, CorrectOptions = opts, Weight = w <= 0 ? (double)_correctMark.Value : w,
                    NegativeMark = neg, IsCancelled = cancelled
                });
            }
            if (entries.Count == 0) { UiKit.Warn("لم تُدخل أي إجابة صحيحة.", "تنبيه"); return; }
            // The user can cancel here, before anything is written.
            if (missing.Count > 0 &&
                !UiKit.Confirm("الأسئلة التالية بلا إجابة (ستُستثنى من المفتاح):\n" + string.Join("، ", missing) + "\nمتابعة الحفظ؟", "تأكيد"))
                return;

            var policy = new ScoringPolicy
            {
                CorrectMark = (double)_correctMark.Value,
                EnableNegativeMarking = _negativeEnabled.Checked,
                DefaultNegativeMark = (double)_negativeValue.Value,
                MultiMark = (MultiMarkPolicy)_multiMark.SelectedIndex,
                Cancelled = (CancelledQuestionPolicy)_cancelled.SelectedIndex,
                ReviewConfidenceThreshold = (double)_reviewThreshold.Value / 100.0
            };
            // The key is saved before the exam row is updated with the new policy and total.
            AppServices.Exams.SaveAnswerKey(_exam.Id, entries);
            _exam.ScoringPolicyJson = JsonHelper.Serialize(policy);
            // Total counts only non-cancelled weights plus the essay maximum; 20 questions of
            // weight 1 with two cancelled and a 10-mark essay give 28.
            _exam.TotalMarks = entries.Where(x => !x.IsCancelled).Sum(x => x.Weight) + _essayMax;
            AppServices.Exams.Update(_exam);
            AppServices.Audit.Log("حفظ مفتاح إجابة", "Exam", _exam.Id, $"{entries.Count} سؤال");
            UiKit.Info($"تم حفظ مفتاح الإجابة ({entries.Count} سؤال موضوعي" +
                       (_essayMax > 0 ? $" + {_essayMax:0.##} درجة مقالية" : "") +
                       $"، الدرجة الكلية {_exam.TotalMarks:0.##}).", "معلومة");
            Close();
        }
    }
}
