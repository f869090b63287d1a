/*
 * Lists every batch with its sheet counters and runs grading for the selected batch
 * asynchronously. Live progress is shown in a bar and a counters label. The _running flag and the
 * button states keep a run from being started twice, or a batch deleted, while grading is in
 * progress. A CancellationTokenSource exists only for the length of a run, and the stop button
 * cancels it. Every run ends in a finally block that restores the controls and reloads the grid.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using OMR.App.UI;
using OMR.Common.Logging;

namespace OMR.App.Views
{
    /// <summary>
    /// شاشة المعالجة: بدء التصحيح لدفعة + شريط تقدّم + إلغاء، مع تحميل الدفعات أولاً.
    /// </summary>
    public class ProcessingView : BaseView
    {
        private readonly DataGridView _grid;
        private readonly Button _startButton;
        private readonly Button _cancelButton;
        private readonly ProgressBar _progress;
        private readonly Label _counters;
        /// <summary>
        /// This is non-null only during a run. The stop button uses `?.`, so clicking it outside a
        /// run does nothing.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _running;

        public override string Title => "المعالجة والتصحيح";
        /// <summary>
        /// Exposes _running so code outside the view can tell whether grading is in progress.
        /// </summary>
        public bool IsRunning => _running;

        public ProcessingView()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 8, 0, 8) };
            _startButton = UiKit.Button("بدء التصحيح", Theme.Success, (s, e) => StartProcessing());
            _cancelButton = UiKit.Button("إيقاف", Theme.Danger, (s, e) => _cts?.Cancel());
            // The stop button stays disabled until StartProcessing begins a run.
            _cancelButton.Enabled = false;
            bar.Controls.Add(_startButton);
            bar.Controls.Add(_cancelButton);
            bar.Controls.Add(UiKit.GhostButton("حذف الدفعة المحددة", (s, e) => DeleteBatch()));

            var progressCard = UiKit.Card();
            progressCard.Dock = DockStyle.Top;
            progressCard.Height = 96;

            _progress = new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Continuous };
            _counters = new Label
            {
                Dock = DockStyle.Fill,
                Font = Theme.FontSubtitle,
                ForeColor = Theme.Text,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "اختر دفعة من الجدول ثم اضغط «بدء التصحيح»",
            };
            progressCard.Controls.Add(_counters);
            // WinForms docks later-added controls first, so the progress bar sits above the
            // counters label. In the same way the toolbar sits above the progress card.
            progressCard.Controls.Add(_progress);

            _grid = new ModernGrid
            {
                Dock = DockStyle.Fill,
            };
            Theme.Style(_grid);
            _grid.Columns.Add("Id", "#");
            _grid.Columns.Add("Name", "الدفعة");
            _grid.Columns.Add("Exam", "الاختبار");
            _grid.Columns.Add("Count", "الأوراق");
            _grid.Columns.Add("Recognized", "مصحّح");
            _grid.Columns.Add("Review", "مراجعة");
            _grid.Columns.Add("Errors", "أخطاء");
            _grid.Columns.Add("Status", "الحالة");
            _grid.Columns["Id"].FillWeight = 25;

            Controls.Add(_grid);
            Controls.Add(progressCard);
            Controls.Add(bar);
            // Bringing the Fill-docked grid to the front makes it dock last, so it takes only the
            // space left under the top-docked bar and card.
            _grid.BringToFront();
        }

        public override void OnActivated() => ReloadBatches();

        private void ReloadBatches()
        {
            // The selected id is saved before the rows are cleared. The loop then reselects the
            // row with the same batch id after the rebuild.
            int? selected = SelectedBatchId;
            _grid.Rows.Clear();
            foreach (var b in AppServices.Batches.GetAll())
            {
                // Each batch needs its own counter query, so the cost of a reload grows with the
                // number of batches.
                var (total, recognized, needsReview, errors) = AppServices.Sheets.GetCounters(b.Id);
                int row = _grid.Rows.Add(b.Id, b.Name, b.ExamTitle, total, recognized, needsReview, errors,
                    ScanImportView.StatusName(b.Status));
                if (b.Id == selected) _grid.Rows[row].Selected = true;
            }
        }

        private int? SelectedBatchId
            => _grid.SelectedRows.Count > 0 ? (int?)_grid.SelectedRows[0].Cells[0].Value : null;

        private void DeleteBatch()
        {
            if (_running) { UiKit.Warn("لا يمكن الحذف أثناء المعالجة."); return; }
            int? id = SelectedBatchId;
            if (id == null) { UiKit.Warn("حدد دفعة أولاً."); return; }
            if (!UiKit.Confirm("حذف الدفعة وكل أوراقها ونتائجها؟")) return;
            AppServices.Batches.Delete(id.Value);
            AppServices.Audit.Log("حذف دفعة", nameof(Core.Entities.Batch), id.Value, null);
            ReloadBatches();
        }

        /// <summary>
        /// This is async void because it is called from a button click. Every exception is caught
        /// inside, so none escapes to the caller.
        /// </summary>
        private async void StartProcessing()
        {
            // This re-checks _running even though the start button is disabled during a run, so a
            // second concurrent run cannot begin.
            if (_running) return;
            int? id = SelectedBatchId;
            if (id == null) { UiKit.Warn("حدد دفعة من الجدول أولاً."); return; }

            _running = true;
            _startButton.Enabled = false;
            _cancelButton.Enabled = true;
            _cts = new CancellationTokenSource();
            _progress.Value = 0;

            // The progress callback is created on the UI thread, so updates are posted back to it.
            // Maximum is at least 1 and Value is capped at Maximum, so a Total of 0 gives Maximum
            // 1 and Value 0.
            var progress = new Progress<Core.Interfaces.BatchProgress>(p =>
            {
                _progress.Maximum = Math.Max(1, p.Total);
                _progress.Value = Math.Min(p.Done, _progress.Maximum);
                _counters.Text =
                    $"تم {p.Done} من {p.Total}    |    سليمة: {p.Recognized}    |    " +
                    $"بملاحظات: {p.NeedsReview}    |    أخطاء: {p.Errors}" +
                    (string.IsNullOrEmpty(p.CurrentImage) ? "" : $"    |    {p.CurrentImage}");
            });

            try
            {
                AppServices.Audit.Log("بدء معالجة دفعة", nameof(Core.Entities.Batch), id.Value, null);
                var result = await AppServices.BatchProcessing.ProcessBatchAsync(id.Value, progress, _cts.Token);
                // A failed result carries a message, which is shown as a warning instead of the
                // summary.
                if (result.Success)
                {
                    var stats = result.Value!;
                    UiKit.Info("اكتملت المعالجة وتحوّلت كل الأوراق لشاشة المراجعة للاعتماد.\n" +
                               $"سليمة: {stats.Recognized} — بملاحظات (مميَّزة بلون): {stats.NeedsReview} — أخطاء: {stats.Errors}");
                }
                else
                {
                    UiKit.Warn(result.Message);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged with the batch id and shown to the user. The
                // finally block still resets the UI state afterwards.
                Log.Error(ex, "فشل معالجة الدفعة {Batch}", id.Value);
                UiKit.Error("فشل المعالجة: " + ex.Message);
            }
            finally
            {
                // This runs on every outcome. It clears the flag, swaps the button states back,
                // disposes the token source and reloads the grid so the new counters appear.
                _running = false;
                _startButton.Enabled = true;
                _cancelButton.Enabled = false;
                _cts.Dispose();
                _cts = null;
                ReloadBatches();
            }
        }
    }
}
