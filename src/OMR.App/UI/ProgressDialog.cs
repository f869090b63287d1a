/*
 * Modal progress window for a fixed number of steps. Report moves the bar and the "done of total"
 * label. RunWith shows the dialog until a given task finishes, then closes it through a
 * continuation sent to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OMR.App.UI
{
    /// <summary>حوار تقدّم لعمليات طويلة. يغلق تلقائياً لحظة اكتمال المهمة.</summary>
    public class ProgressDialog : RJDialogForm
    {
        private readonly ProgressBar _bar;
        private readonly Label _status;
        private readonly int _total;

        public ProgressDialog(string title, int total)
        {
            // The total is at least 1, so the bar's maximum stays valid even for an empty job.
            _total = Math.Max(1, total);
            Theme.Apply(this);
            Text = title;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            // With no control box the user cannot close the dialog; closing comes from RunWith's
            // continuation.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 110);
            BackColor = Theme.Surface;

            _status = new Label
            {
                Text = "جارٍ التنفيذ...",
                ForeColor = Theme.Text,
                Bounds = new Rectangle(20, 16, 380, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _bar = new ProgressBar
            {
                Bounds = new Rectangle(20, 50, 380, 26),
                Minimum = 0,
                Maximum = _total,
                Style = ProgressBarStyle.Continuous
            };

            Controls.Add(_status);
            Controls.Add(_bar);
        }

        /// <summary>يحدّث التقدّم. لا يفعل شيئاً بعد الإغلاق.</summary>
        public void Report(int done)
        {
            if (IsDisposed) return;
            // Counts above the total are capped at the bar's maximum, while the label still shows
            // the raw count.
            _bar.Value = Math.Min(done, _bar.Maximum);
            _status.Text = $"تم {done} من {_total}";
        }

        /// <summary>يُغلق النافذة تلقائياً عند اكتمال المهمة، ثم يعرضها حتى يحدث ذلك.</summary>
        public void RunWith(Task task, IWin32Window owner)
        {
            _ = Handle; // يلزم BeginInvoke أدناه حتى لو اكتملت المهمة قبل أن ينشئه ShowDialog
            // The continuation runs whether the task succeeds, fails or is cancelled, so the
            // dialog closes in every case. It does not run on the UI thread, hence BeginInvoke.
            task.ContinueWith(_ =>
            {
                // Swallows the InvalidOperationException that BeginInvoke throws if the window
                // handle is gone by then.
                try { BeginInvoke((Action)(Close)); } catch (InvalidOperationException) { }
            });
            // An already-finished task skips the dialog entirely; the queued Close then targets a
            // window that was never shown.
            if (!task.IsCompleted)
                ShowDialog(owner);
        }
    }
}
