/*
 * A WinForms screen where the user picks an exam and brings answer-sheet images into a new batch
 * from image files, a folder, a PDF or a connected scanner. Each import path first checks that an
 * exam is selected and shows its dialog. It then creates a batch record and gets that batch's
 * working directory, and passes the input to the import or scanner service, which writes into that
 * directory. RegisterSheets then stores every returned file as a pending sheet and refreshes the
 * batch grid. The PDF and scanner paths run on a background task while a progress dialog waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OMR.App.UI;
using OMR.Common;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.App.Views
{
    /// <summary>شاشة المسح والاستيراد — مراحل السحب، القص، المعالجة والتصحيح.</summary>
    public class ScanImportView : BaseView
    {
        /// <summary>
        /// Items are FieldDialog.ComboItem values whose Value is the exam id; the list is rebuilt
        /// on every activation.
        /// </summary>
        private readonly ModernComboBox _examCombo;
        /// <summary>
        /// Cleared and refilled from all batches by ReloadBatches, so it never keeps stale rows.
        /// </summary>
        private readonly DataGridView _batchGrid;
        private readonly Label _hint;

        public override string Title => "المسح والاستيراد";

        public ScanImportView()
        {
            var top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 96, FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 8, 0, 0)
            };
            top.Controls.Add(UiKit.Muted("الاختبار:"));
            _examCombo = UiKit.Combo(); _examCombo.Width = 300;
            top.Controls.Add(_examCombo);
            top.Controls.Add(UiKit.Button("مسح ضوئي (ADF)", Theme.Primary, (s, e) => ScanFromDevice()));
            top.Controls.Add(UiKit.Button("استيراد صور...", Theme.Accent, (s, e) => ImportFiles()));
            top.Controls.Add(UiKit.Button("استيراد مجلد...", Theme.Accent, (s, e) => ImportFolder()));
            top.Controls.Add(UiKit.Button("استيراد PDF...", Theme.Accent, (s, e) => ImportPdf()));

            _hint = UiKit.Muted("اختر اختباراً ثم أدخل الأوراق — تُنشأ دفعة جديدة تلقائياً وتظهر في شاشة «المعالجة والتصحيح».");
            _hint.Dock = DockStyle.Top; _hint.Height = 26;

            _batchGrid = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(_batchGrid);
            _batchGrid.Columns.Add("Id", "#");
            _batchGrid.Columns.Add("Name", "الدفعة");
            _batchGrid.Columns.Add("Exam", "الاختبار");
            _batchGrid.Columns.Add("Count", "عدد الأوراق");
            _batchGrid.Columns.Add("Status", "الحالة");
            _batchGrid.Columns.Add("Created", "أُنشئت");
            _batchGrid.Columns["Id"].FillWeight = 25f;

            // Docked controls are laid out from the last added, so top is placed first, the hint
            // goes under it, and the grid fills what is left.
            Controls.Add(_batchGrid);
            Controls.Add(_hint);
            Controls.Add(top);
        }

        /// <summary>
        /// If the refilled list has items but no selection, the first exam is selected, so
        /// EnsureExam passes whenever any exam exists.
        /// </summary>
        public override void OnActivated()
        {
            var exams = AppServices.Exams.GetAll();
            _examCombo.Items.Clear();
            foreach (var x in exams) _examCombo.Items.Add(new FieldDialog.ComboItem(x.Id, $"{x.Title} — {x.ExamDate:yyyy/MM/dd}"));
            if (_examCombo.Items.Count > 0 && _examCombo.SelectedIndex < 0) _examCombo.SelectedIndex = 0;
            ReloadBatches();
        }

        private void ReloadBatches()
        {
            _batchGrid.Rows.Clear();
            foreach (var b in AppServices.Batches.GetAll())
                _batchGrid.Rows.Add(b.Id, b.Name, b.ExamTitle, b.SheetCount, StatusName(b.Status), b.CreatedAt.ToString("yyyy/MM/dd HH:mm"));
        }

        /// <summary>
        /// Any status without its own arm, including a new batch, falls to the default label.
        /// </summary>
        internal static string StatusName(BatchStatus s) => s switch
        {
            BatchStatus.Processing => "قيد المعالجة",
            BatchStatus.Completed => "مكتملة",
            BatchStatus.CompletedWithErrors => "مكتملة بأخطاء",
            BatchStatus.Cancelled => "أُلغيت",
            _ => "جديدة"
        };

        /// <summary>
        /// Yields null when nothing is selected or the selected value is not an int.
        /// </summary>
        private int? SelectedExamId() => (_examCombo.SelectedItem as FieldDialog.ComboItem)?.Value as int?;

        /// <summary>ينشئ دفعة جديدة للاختبار المحدد ويعيدها.</summary>
        private Batch CreateBatch(int examId, string sourceDescription)
        {
            // The batch needs its database id before its directory can be named. It is therefore
            // inserted with the source description, then SourceFolder is replaced by
            // AppPaths.BatchDir(id) and saved again. A folder import first stores the chosen path,
            // then the batch directory.
            var batch = new Batch { ExamId = examId, Name = $"دفعة {DateTime.Now:yyyy/MM/dd HH:mm}", SourceFolder = sourceDescription };
            batch.Id = AppServices.Batches.Insert(batch);
            // المجلد التشغيلي لهذه الدفعة داخل مجلد المشروع
            batch.SourceFolder = AppPaths.BatchDir(batch.Id);
            AppServices.Batches.Update(batch);
            return batch;
        }

        private void RegisterSheets(Batch batch, List<string> files)
        {
            // Preprocessing is on only when the stored setting is exactly "1"; a missing setting
            // reads as "0".
            bool enhance = AppServices.Settings.Get("PreprocessImages", "0") == "1";
            foreach (var f in files)
            {
                // The enhanced copy is written beside the file with its extension changed, so
                // page1.jpg gives page1.processed.png. If preprocessing fails or is off,
                // ImageProcessed stays null and the sheet is still inserted.
                var processed = enhance ? AppServices.Preprocessor.Process(f, Path.ChangeExtension(f, ".processed.png"), new PreprocessOptions()) : null;
                AppServices.Sheets.Insert(new Sheet { BatchId = batch.Id, ExamId = batch.ExamId, ImageOriginal = f, ImageProcessed = processed?.Success == true ? processed.Value : null, Status = SheetStatus.Pending });
            }
            // The count is added rather than assigned, so it grows with each call on the same
            // batch.
            batch.SheetCount += files.Count;
            AppServices.Batches.Update(batch);
            AppServices.Audit.Log("إدخال أوراق", "Batch", batch.Id, $"{files.Count} ورقة");
            ReloadBatches();
            UiKit.Info($"أُدخلت {files.Count} ورقة في «{batch.Name}».\nانتقل لشاشة «المعالجة والتصحيح» لبدء التصحيح.");
        }

        /// <summary>
        /// On failure examId is 0 and the caller must stop; every import method returns at once.
        /// </summary>
        private bool EnsureExam(out int examId)
        {
            var id = SelectedExamId();
            if (id == null) { UiKit.Warn("اختر اختباراً أولاً (أنشئه من شاشة الاختبارات إن لم يوجد)."); examId = 0; return false; }
            examId = id.Value;
            return true;
        }

        private void ImportFiles()
        {
            if (!EnsureExam(out var examId)) return;
            using var dlg = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Multiselect = true };
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

            var batch = CreateBatch(examId, "ملفات");
            // The sheets point to the paths the service returns, not to the files the user picked.
            var result = AppServices.Import.ImportImages(dlg.FileNames, batch.SourceFolder);
            if (result.Success) RegisterSheets(batch, result.Value!);
            else UiKit.Error(result.Message!);
        }

        private void ImportFolder()
        {
            if (!EnsureExam(out var examId)) return;
            using var dlg = new FolderBrowserDialog { Description = "اختر مجلد صور الأوراق الممسوحة" };
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            // Only the top level of the folder is searched, and extensions are lowered so .JPG and
            // .jpg both match.
            var files = Directory.GetFiles(dlg.SelectedPath).Where(f =>
                new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" }.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
            // This check runs before CreateBatch, so an empty folder adds no batch.
            if (files.Length == 0) { UiKit.Warn("لا توجد صور مدعومة في المجلد المحدد."); return; }

            var batch = CreateBatch(examId, dlg.SelectedPath);
            var result = AppServices.Import.ImportImages(files, batch.SourceFolder);
            if (result.Success) RegisterSheets(batch, result.Value!);
            else UiKit.Error(result.Message!);
        }

        private void ImportPdf()
        {
            if (!EnsureExam(out var examId)) return;
            using var dlg = new OpenFileDialog { Filter = "ملفات PDF|*.pdf" };
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

            var batch = CreateBatch(examId, dlg.FileName);
            var wait = new ProgressDialog("تحويل صفحات PDF إلى صور...", 1000);
            // The conversion runs off the UI thread, and RunWith keeps the progress dialog up
            // while it runs.
            var task = Task.Run(() => AppServices.Import.ImportPdf(dlg.FileName, batch.SourceFolder, new Progress<int>(wait.Report), CancellationToken.None));
            wait.RunWith(task, FindForm());
            // The task is awaited by RunWith, so Result returns the finished value; an exception
            // inside the task would surface here wrapped in an AggregateException.
            var result = task.Result;
            if (result.Success) RegisterSheets(batch, result.Value!);
            else UiKit.Error(result.Message!);
        }

        private void ScanFromDevice()
        {
            if (!EnsureExam(out var examId)) return;
            var devices = AppServices.Scanner.GetDevices();
            // No dialog opens and no batch is created when the scanner service reports zero
            // devices.
            if (devices.Count == 0) { UiKit.Warn("لم يُعثر على ماسح ضوئي متصل (WIA).\nتأكد من توصيل الجهاز وتثبيت تعريفه."); return; }

            // Each combo value is typed for the casts below: device ids as strings, colour modes
            // as int, DPI as int. The DPI default is 600 when the ScanDpi setting is 600 or more
            // and 300 otherwise, so 1200 gives 600 and 400 gives 300.
            using var d = new FieldDialog("المسح الضوئي", 460)
                .AddCombo("device", "الماسح", devices.Select(x => ((object)x.Id, x.Name)))
                .AddCombo("color", "الألوان", new[] { ((object)(int)ScanColorMode.Grayscale, "تدرج رمادي (موصى به)"), ((object)(int)ScanColorMode.BlackWhite, "أسود وأبيض"), ((object)(int)ScanColorMode.Color, "ألوان") }, (int)ScanColorMode.Grayscale)
                .AddCombo("dpi", "الدقة", new[] { ((object)300, "300 DPI (موصى به)"), ((object)600, "600 DPI") }, AppServices.GetInt("ScanDpi", 300) >= 600 ? 600 : 300)
                .AddCheck("adf", "وحدة التغذية التلقائية (كل الأوراق)", true);
            if (d.ShowDialog(FindForm()) != DialogResult.OK) return;

            var batch = CreateBatch(examId, "ماسح ضوئي");
            // The single feeder checkbox sets both UseAdf and ScanAllPages, so turning it off
            // scans one page from the flatbed path.
            var options = new ScanOptions
            {
                Dpi = (int)d.GetComboValue("dpi")!,
                ColorMode = (ScanColorMode)(int)d.GetComboValue("color")!,
                UseAdf = d.GetCheck("adf"),
                ScanAllPages = d.GetCheck("adf")
            };
            using var wait = new ProgressDialog("جارٍ المسح الضوئي...", 500);
            // The device id is read back from the dialog inside the task and must be the string id
            // given to AddCombo above.
            var task = Task.Run(() => AppServices.Scanner.Scan((string)d.GetComboValue("device")!, options, batch.SourceFolder, new Progress<int>(wait.Report), CancellationToken.None));
            wait.RunWith(task, FindForm());
            var result = task.Result;
            // As with the other paths, a failed scan shows the service message and leaves the
            // batch with no sheets.
            if (result.Success) RegisterSheets(batch, result.Value!);
            else UiKit.Error(result.Message!);
        }
    }
}
