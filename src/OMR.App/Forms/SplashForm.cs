/*
 * Shows a fixed-size branded splash while a startup delegate runs, passing it a progress sink
 * whose StartupStatus reports update a status label and a five-step bar. The work starts in
 * OnShown, the window stays up for at least five seconds, and then it closes with DialogResult OK,
 * or with Cancel and StartupException set if the delegate throws. Until then, user attempts to
 * close the window are refused.
 */
using OMR.App.Modern.RJControls;
using OMR.App.Modern.RJForms;
using OMR.App.UI;
using System.Diagnostics;

namespace OMR.App.Forms;

/// <summary>Operation status reported by application startup.</summary>
public sealed class StartupStatus
{
    public string Message { get; }
    /// <summary>
    /// Read by the splash as a position on its 0 to 5 bar; values outside that range are clamped
    /// rather than rejected.
    /// </summary>
    public int CompletedStages { get; }

    public StartupStatus(string message, int completedStages)
    {
        Message = message;
        CompletedStages = completedStages;
    }
}

/// <summary>Fixed progress splash displayed while startup work runs.</summary>
public sealed class SplashForm : RJBaseForm
{
    private const int MinimumDisplayMilliseconds = 5_000;
    private readonly Func<IProgress<StartupStatus>, Task> _initialize;
    private readonly Label _status;
    private readonly RJProgressBar _progress;
    private readonly PictureBox _banner;
    private bool _finished;

    public Exception? StartupException { get; private set; }

    public SplashForm(Func<IProgress<StartupStatus>, Task> initialize)
    {
        // A null delegate fails at construction instead of when the form is shown.
        _initialize = initialize ?? throw new ArgumentNullException(nameof(initialize));
        Theme.Apply(this);
        PrimaryForm = false;
        Resizable = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Text = "راصد نور — التصحيح الآلي";
        Icon = BrandAssets.CreateIcon();
        ClientSize = new Size(820, 410);
        BorderSize = 1;
        BorderColor = Theme.Primary;

        _banner = new PictureBox
        {
            Image = BrandAssets.Load("brand-banner.jpg"),
            Dock = DockStyle.Top,
            Height = 265,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White
        };

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Surface,
            Padding = new Padding(26, 12, 26, 12),
            RightToLeft = RightToLeft.Yes
        };
        // The rows split the height 40/40/20 between tagline, status text and progress bar.
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        content.Controls.Add(new Label
        {
            Text = "قراءة أوراق الإجابة والتصحيح والتقارير",
            Font = Theme.FontSubtitle,
            ForeColor = Theme.Text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        _status = new Label
        {
            Text = "بدء تشغيل راصد نور…",
            Font = Theme.FontBase,
            ForeColor = Theme.TextMuted,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        content.Controls.Add(_status, 0, 1);

        _progress = new RJProgressBar
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = 5,
            Value = 0,
            ChannelColor = Theme.Border,
            SliderColor = Theme.Primary,
            ShowValue = TextPosition.None
        };
        content.Controls.Add(_progress, 0, 2);

        // Content is added before the banner, so the Top-docked banner docks first and the Fill
        // content takes the rest.
        Controls.Add(content);
        Controls.Add(_banner);
    }

    protected override async void OnShown(EventArgs e)
    {
        // The timer starts before anything else so the startup work counts toward the minimum
        // display time.
        var displayed = Stopwatch.StartNew();
        base.OnShown(e);
        // Progress<T> created here posts reports back to the UI thread; reports that arrive after
        // the form has finished or been disposed are dropped, and a count of 7 shows as 5 while -1
        // shows as 0.
        var progress = new Progress<StartupStatus>(status =>
        {
            if (IsDisposed || _finished) return;
            _status.Text = status.Message;
            _progress.Value = Math.Max(0, Math.Min(_progress.Maximum, status.CompletedStages));
        });
        var result = global::System.Windows.Forms.DialogResult.OK;
        try
        {
            await _initialize(progress);
            _status.Text = "اكتمل التحميل، جارٍ فتح شاشة الدخول…";
            _progress.Value = _progress.Maximum;
        }
        catch (Exception failure)
        {
            // A failure does not close the splash at once: it is kept for the caller, and the
            // minimum display time still applies before closing with Cancel.
            StartupException = failure;
            result = global::System.Windows.Forms.DialogResult.Cancel;
        }

        // If startup took 1,200 ms the form waits another 3,800 ms; after more than 5 seconds no
        // delay is added.
        var remainingDisplay = MinimumDisplayMilliseconds - displayed.ElapsedMilliseconds;
        if (remainingDisplay > 0)
            await Task.Delay((int)remainingDisplay);
        // The form may have been disposed during the awaits, and then the method stops without
        // touching it.
        if (IsDisposed)
            return;
        // _finished must be set before Close so OnFormClosing lets this close through and late
        // progress reports are ignored.
        _finished = true;
        DialogResult = result;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are blocked before startup finishes; other close reasons
        // still go through.
        if (!_finished && e.CloseReason == CloseReason.UserClosing)
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The banner image and the icon both come from BrandAssets in the constructor and are
            // released here.
            _banner.Image?.Dispose();
            Icon?.Dispose();
        }
        base.Dispose(disposing);
    }
}
