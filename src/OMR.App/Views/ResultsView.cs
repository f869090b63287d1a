/*
 * Shows the scores of the exam picked in the combo box as a ranked grid with a statistics line,
 * and turns the loaded scores into PDF reports, a printout or table exports. OnActivated refills
 * the combo, and selecting an exam runs ReloadScores, which sets _exam and _scores. Every report,
 * export and print action reads those two fields, so it works on whichever exam was loaded last.
 * Most actions call EnsureData first and stop with a warning when nothing is loaded. Saved files
 * go to the exports folder, named from a prefix, the sanitized exam title and the current time.
 */
using OMR.App.UI;
using OMR.Common;
using OMR.Core.Entities;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OMR.App.Views
{
    public class ResultsView : BaseView
    {
        private readonly ModernComboBox _examCombo;
        private readonly DataGridView _grid;
        private readonly Label _statsLabel;
        /// <summary>
        /// Null until an exam is loaded, and null again when the selection is empty or the lookup
        /// finds no exam.
        /// </summary>
        private Exam _exam;
        /// <summary>
        /// Starts empty rather than null, so EnsureData's Count check works before any exam has
        /// been loaded.
        /// </summary>
        private System.Collections.Generic.List<Score> _scores = new System.Collections.Generic.List<Score>();

        public override string Title => "النتائج والتقارير";

        public ResultsView()
        {
            // WrapContents is left at its default, so the many buttons can wrap into further rows
            // within the 96-pixel height.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 96,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 6, 0, 0)
            };

            bar.Controls.Add(UiKit.Muted("الاختبار:"));

            _examCombo = UiKit.Combo();
            _examCombo.Width = 280;
            // Outside OnActivated's empty-list branch, this event is the only path that loads
            // scores into the view.
            _examCombo.SelectedIndexChanged += delegate { ReloadScores(); };
            bar.Controls.Add(_examCombo);

            bar.Controls.Add(UiKit.Button("كشف الدرجات PDF", Theme.Primary,
                delegate
                {
                    // The report is passed as a builder delegate rather than a built document, so
                    // it is only built after SaveReport's EnsureData check has passed and _exam is
                    // known to be set.
                    SaveReport(delegate { return AppServices.Reports.BuildRosterReport(_exam, _scores); },
                        "كشف-الدرجات");
                }));
            bar.Controls.Add(UiKit.Button("توزيع الدرجات PDF", Theme.Primary,
                delegate
                {
                    SaveReport(
                        delegate { return AppServices.Reports.BuildDistributionReport(_exam, _scores); },
                        "توزيع-الدرجات");
                }));
            bar.Controls.Add(UiKit.Button("تحليل الأسئلة PDF", Theme.Primary,
                delegate { SaveItemAnalysis(); }));
            bar.Controls.Add(UiKit.Button("حالات المراجعة PDF", Theme.Primary,
                delegate { SaveReviewCases(); }));
            bar.Controls.Add(UiKit.Button("تقرير الطالب المحدد", Theme.Accent, delegate { SaveStudentReport(); }));
            bar.Controls.Add(UiKit.Button("طباعة الكشف", Theme.Success,
                delegate
                {
                    // Uses the same roster builder as the PDF button, but the result is rendered
                    // to page images and printed instead of saved.
                    Print(delegate { return AppServices.Reports.BuildRosterReport(_exam, _scores); });
                }));
            // The kind string is both the file extension and the switch key in Export. Any value
            // other than csv, xlsx or json falls through to XML.
            bar.Controls.Add(UiKit.GhostButton("Excel", delegate { Export("xlsx"); }));
            bar.Controls.Add(UiKit.GhostButton("CSV", delegate { Export("csv"); }));
            bar.Controls.Add(UiKit.GhostButton("JSON", delegate { Export("json"); }));
            bar.Controls.Add(UiKit.GhostButton("XML", delegate { Export("xml"); }));

            _statsLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.FontBase
            };

            // The column order must match the value order passed to Rows.Add in ReloadScores.
            // Changing one without the other shifts values into the wrong columns.
            _grid = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(_grid);
            _grid.Columns.Add("Rank", "الترتيب");
            _grid.Columns.Add("Code", "الكود");
            _grid.Columns.Add("Name", "الطالب");
            _grid.Columns.Add("Score", "الدرجة");
            _grid.Columns.Add("Essay", "مقالي");
            _grid.Columns.Add("Pct", "النسبة");
            _grid.Columns.Add("Grade", "التقدير");
            _grid.Columns.Add("CWBM", "صح/خطأ/فراغ/مزدوج");
            _grid.Columns["Name"]!.FillWeight = 180;
            _grid.Columns["Essay"]!.FillWeight = 50;

            Controls.Add(_grid);
            Controls.Add(_statsLabel);
            Controls.Add(bar);
            // WinForms docks in reverse z-order. Bringing the Fill grid to the front makes it lay
            // out last, so it takes only the space left below the top-docked bar and label.
            _grid.BringToFront();
        }

        public override void OnActivated()
        {
            // Remembers the previously selected exam id so a refresh keeps the selection. If that
            // exam is gone, index 0 is selected instead.
            var prevId = (_examCombo.SelectedItem as FieldDialog.ComboItem)?.Value as int?;
            _examCombo.Items.Clear();
            foreach (var e in AppServices.Exams.GetAll())
                _examCombo.Items.Add(new FieldDialog.ComboItem(e.Id, $"{e.Title} — {e.ExamDate:yyyy/MM/dd}"));
            if (_examCombo.Items.Count > 0)
            {
                var sel = 0;
                for (var i = 0; i < _examCombo.Items.Count; i++)
                    if (Equals(((FieldDialog.ComboItem)_examCombo.Items[i]).Value, prevId)) sel = i;
                // Clearing the items reset the selection, so setting the index here raises
                // SelectedIndexChanged, which reloads the scores.
                _examCombo.SelectedIndex = sel;
            }
            else
            {
                // With no exams there is no selection change and no event, so the reload is called
                // directly to clear the grid and show the empty message.
                ReloadScores();
            }
        }

        private void ReloadScores()
        {
            _grid.Rows.Clear();
            _scores.Clear();
            var examId = (_examCombo.SelectedItem as FieldDialog.ComboItem)?.Value as int?;
            _exam = examId.HasValue ? AppServices.Exams.GetById(examId.Value) : null;
            if (_exam == null)
            {
                _statsLabel.Text = "لا توجد اختبارات بعد.";
                return;
            }

            _scores = AppServices.Sheets.GetScoresByExam(_exam.Id);
            var rank = 0;
            // Ranks follow position in descending percentage order, so ties still get distinct
            // ranks. Two scores of 80% become ranks 1 and 2, in their original list order, because
            // OrderByDescending is stable.
            foreach (var s in _scores.OrderByDescending(x => x.Percentage))
            {
                rank++;
                // An essay score of zero or less is shown as a dash. The raw score is shown
                // against the maximum, for example 17.5 / 20.
                var idx = _grid.Rows.Add(rank, s.StudentCode ?? "—", s.StudentName ?? "غير معروف",
                    $"{s.RawScore:0.##} / {s.MaxScore:0.##}",
                    s.EssayScore > 0 ? s.EssayScore.ToString("0.##") : "—",
                    $"{s.Percentage:0.#}%", s.Grade, $"{s.CorrectCount} / {s.WrongCount} / {s.BlankCount} / {s.MultiCount}");
                // The Score is kept in the row's Tag so SaveStudentReport can recover it from the
                // selected row even after the grid is re-sorted.
                _grid.Rows[idx].Tag = s;
            }

            var stats = AppServices.Statistics.Compute(_scores, 50);
            _statsLabel.Text = _scores.Count == 0
                ? "لا توجد نتائج لهذا الاختبار بعد."
                : $"الأوراق: {stats.Count}    |    المتوسط: {stats.Mean:0.#}%    |    الوسيط: {stats.Median:0.#}%    |    " +
                  $"الانحراف: {stats.StdDev:0.#}    |    النجاح: {stats.PassRate:0.#}%    |    الأعلى: {stats.Max:0.#}%    |    الأدنى: {stats.Min:0.#}%";
        }

        // ==================== Export ====================
        private bool EnsureData()
        {
            // This guard is shared by the exports, the PDF reports and printing. Review cases only
            // need an exam and use their own check.
            if (_exam == null || _scores.Count == 0)
            {
                UiKit.Warn("لا توجد نتائج للتصدير أو التقرير.", "تنبيه");
                return false;
            }

            return true;
        }

        private DataTable BuildTable()
        {
            var table = new DataTable("Results");
            // Columns added by name alone are string-typed DataColumns, so the numeric values in
            // the rows are stored as their text form.
            foreach (var h in new[]
                     {
                         "الترتيب", "الكود", "الطالب", "الدرجة", "الدرجة القصوى", "درجة المقالي والإضافية", "النسبة",
                         "التقدير", "صحيح", "خطأ", "فراغ", "مزدوج"
                     })
                table.Columns.Add(h);
            var rank = 0;
            // Uses the same ordering as the grid, so exported ranks match the ranks on screen.
            // Unlike the grid, it writes raw values with separate max-score and count columns.
            foreach (var s in _scores.OrderByDescending(x => x.Percentage))
            {
                rank++;
                table.Rows.Add(rank, s.StudentCode, s.StudentName, s.RawScore, s.MaxScore, s.EssayScore,
                    s.Percentage, s.Grade, s.CorrectCount, s.WrongCount, s.BlankCount, s.MultiCount);
            }

            return table;
        }

        private void Export(string kind)
        {
            if (!EnsureData()) return;
            // The timestamp has minute resolution, so two exports of the same kind in the same
            // minute get the same file name.
            var file = $"نتائج-{Safe(_exam.Title)}-{DateTime.Now:yyyyMMdd-HHmm}.{kind}";
            var path = Path.Combine(OMR.Common.AppPaths.Exports, file);
            Result<string> r;
            var table = BuildTable();
            switch (kind)
            {
                case "csv":
                    r = AppServices.Export.ToCsv(table, path);
                    break;
                case "xlsx":
                    r = AppServices.Export.ToExcel(table, path, _exam.Title);
                    break;
                case "json":
                    r = AppServices.Export.ToJson(table, path);
                    break;
                default:
                    r = AppServices.Export.ToXml(table, path, "Rows");
                    break;
            }

            if (r.Success)
            {
                AppServices.Audit.Log("تصدير نتائج", "Exam", _exam.Id, file);
                // On success, r.Value holds the written file's path, which is opened only if the
                // user confirms.
                if (UiKit.Confirm(r.Message + "\nفتح الملف؟", "تأكيد"))
                    Process.Start(r.Value);
            }
            else
            {
                UiKit.Error(r.Message, "خطأ");
            }
        }

        /// <summary>
        /// Shared by the roster, distribution, item-analysis and student reports. Unlike Export, it
        /// opens the saved PDF straight away without asking.
        /// </summary>
        private void SaveReport(Func<Reporting.ReportDocument> builder, string baseName)
        {
            if (!EnsureData()) return;
            var path = Path.Combine(OMR.Common.AppPaths.Exports,
                $"{baseName}-{Safe(_exam.Title)}-{DateTime.Now:yyyyMMdd-HHmm}.pdf");
            var r = AppServices.Reports.SavePdf(builder(), path);
            if (r.Success)
            {
                AppServices.Audit.Log("إنشاء تقرير", "Exam", _exam.Id, Path.GetFileName(path));
                Process.Start(r.Value);
            }
            else
            {
                UiKit.Error(r.Message, "خطأ");
            }
        }

        private void SaveItemAnalysis()
        {
            if (!EnsureData()) return;
            var answers = new System.Collections.Generic.List<(double percentage,
                System.Collections.Generic.List<SheetAnswer> answers)>();
            // Reads sheets batch by batch rather than using _scores. Only sheets that are
            // Recognized or Reviewed and have a stored score are kept, each as its percentage
            // paired with its answers.
            foreach (var batch in AppServices.Batches.GetAll(_exam.Id))
            foreach (var sheet in AppServices.Sheets.GetByBatch(batch.Id))
            {
                if (sheet.Status != SheetStatus.Recognized && sheet.Status != SheetStatus.Reviewed) continue;
                var score = AppServices.Sheets.GetScore(sheet.Id);
                if (score != null) answers.Add((score.Percentage, AppServices.Sheets.GetAnswers(sheet.Id)));
            }

            // This can still be reached after EnsureData passes, because it filters sheets by
            // status rather than by the loaded score list.
            if (answers.Count == 0)
            {
                UiKit.Warn("لا توجد أوراق مصحّحة.", "تنبيه");
                return;
            }

            var analysis = AppServices.Statistics.AnalyzeQuestions(answers);
            SaveReport(delegate { return AppServices.Reports.BuildItemAnalysisReport(_exam, analysis); },
                "تحليل-الأسئلة");
        }

        private void SaveReviewCases()
        {
            // Review cases can exist for an exam with no scores yet, so only a selected exam is
            // required here, not EnsureData.
            if (_exam == null)
            {
                UiKit.Warn("اختر اختباراً.", "تنبيه");
                return;
            }

            var cases = AppServices.Sheets.GetNeedingReview(_exam.Id);
            if (cases.Count == 0)
            {
                UiKit.Info("لا توجد حالات بانتظار المراجعة — ممتاز!", "معلومة");
                return;
            }

            var path = Path.Combine(OMR.Common.AppPaths.Exports,
                $"حالات-المراجعة-{Safe(_exam.Title)}-{DateTime.Now:yyyyMMdd-HHmm}.pdf");
            var r = AppServices.Reports.SavePdf(AppServices.Reports.BuildReviewCasesReport(_exam, cases), path);
            if (r.Success)
                Process.Start(r.Value);
            else
                UiKit.Error(r.Message, "خطأ");
        }

        private void SaveStudentReport()
        {
            if (!EnsureData()) return;
            // Takes the Score stored in the first selected row's Tag. If no row is selected, it is
            // null.
            var score = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as Score : null;
            if (score == null)
            {
                UiKit.Warn("حدد طالباً من الجدول.", "تنبيه");
                return;
            }

            var sheet = AppServices.Sheets.GetById(score.SheetId)!;
            var answers = AppServices.Sheets.GetAnswers(score.SheetId);
            var key = AppServices.Exams.GetAnswerKey(_exam.Id);
            SaveReport(delegate { return AppServices.Reports.BuildStudentReport(_exam, sheet, score, answers, key); },
                "تقرير-" + Safe(sheet.StudentName ?? sheet.Id.ToString()));
        }

        private void Print(Func<Reporting.ReportDocument> builder)
        {
            if (!EnsureData()) return;
            // All pages are rendered to images up front. If there are none, nothing is printed and
            // no dialog is shown.
            var pages = AppServices.Reports.RenderPages(builder());
            if (pages.Count == 0) return;
            var index = 0;
            var doc = new PrintDocument();
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // The captured index moves forward once per printed page, and HasMorePages turns false
            // after the last one. Zero margins and drawing to PageBounds make each image fill the
            // whole sheet.
            doc.PrintPage += (s, e) =>
            {
                e.Graphics!.DrawImage(pages[index], e.PageBounds);
                index++;
                e.HasMorePages = index < pages.Count;
            };
            doc.EndPrint += delegate
            {
                // The page images are disposed once either way: here after printing ends, or in
                // the else branch when the dialog is cancelled.
                foreach (var b in pages) b.Dispose();
            };
            using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
            {
                doc.Print();
                AppServices.Audit.Log("طباعة تقرير", "Exam", _exam.Id, null);
            }
            else
            {
                foreach (var b in pages) b.Dispose();
            }
        }

        private static string Safe(string name)
        {
            // Each invalid file-name character is replaced by a hyphen, keeping the length, so
            // "A/B" becomes "A-B".
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars()
                .Contains(c)
                ? '-'
                : c));
        }
    }
}
