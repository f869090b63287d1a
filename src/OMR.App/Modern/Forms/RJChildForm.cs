using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FontAwesome.Sharp;
using OMR.App.UI;

namespace OMR.App.Modern.RJForms
{
    /// <summary>
    /// نافذة فرعية لها شريط عنوان خاص (عنوان، مساعدة، تصغير، تكبير، إغلاق) ومنطقة محتوى pnlClientArea.
    /// تُعرض داخل سطح مكتب النافذة الرئيسية أو كنافذة حوار مستقلة.
    /// </summary>
    public class RJChildForm : RJBaseForm
    {
        protected readonly Panel pnlTitleBar = new Panel { Dock = DockStyle.Top, Height = 38 };
        protected readonly Label lblCaption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 10, 0) };
        protected readonly Panel pnlClientArea = new Panel { Dock = DockStyle.Fill, Name = "pnlClientArea" };
        protected readonly Button btnClose = TitleButton("✕");
        protected readonly Button btnMaximize = TitleButton("□");
        protected readonly Button btnMinimize = TitleButton("–");
        protected readonly Button btnHelp = TitleButton("؟");
        private string _helpMessage = string.Empty;
        private bool _disableFormOptions;

        /// <summary>أيقونة شريط العنوان (فارغة في هذه النسخة).</summary>
        public IconChar FormIcon { get; set; }

        /// <summary>نص المساعدة الذي يعرضه زر «؟» في شريط العنوان.</summary>
        public string HelpMessage
        {
            get => _helpMessage;
            set { _helpMessage = value ?? string.Empty; btnHelp.Visible = !_disableFormOptions && _helpMessage.Length > 0; }
        }

        /// <summary>عند فتحها كنافذة مستقلة تأخذ حجم سطح مكتب النافذة الرئيسية.</summary>
        public bool _DesktopPanelSize { get; set; } = true;

        /// <summary>يخفي خيارات شريط العنوان (المساعدة والتصغير والتكبير) ويبقي الإغلاق.</summary>
        public bool DisableFormOptions
        {
            get => _disableFormOptions;
            set
            {
                _disableFormOptions = value;
                btnMaximize.Visible = btnMinimize.Visible = !value;
                btnHelp.Visible = !value && _helpMessage.Length > 0;
            }
        }

        public RJChildForm()
        {
            PrimaryForm = false;
            pnlTitleBar.BackColor = Theme.SurfaceAlt;
            lblCaption.ForeColor = Theme.Text;
            btnHelp.Visible = false;
            btnClose.Click += (s, e) => Close();
            btnMinimize.Click += (s, e) => { if (TopLevel) WindowState = FormWindowState.Minimized; };
            btnMaximize.Click += (s, e) => { if (TopLevel) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            btnHelp.Click += (s, e) => RJMessageBox.Show(this, _helpMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            pnlTitleBar.Controls.AddRange(new Control[] { lblCaption, btnHelp, btnMinimize, btnMaximize, btnClose });
            Controls.Add(pnlClientArea);
            Controls.Add(pnlTitleBar);
            MakeDraggable(pnlTitleBar);
            MakeDraggable(lblCaption);
        }

        private static Button TitleButton(string text)
        {
            var button = new Button { Text = text, Dock = DockStyle.Right, Width = 40, FlatStyle = FlatStyle.Flat, TabStop = false, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>ClientSize المطلوب هو حجم منطقة المحتوى؛ يضاف إليه شريط العنوان.</summary>
        protected override void SetClientSizeCore(int x, int y) => base.SetClientSizeCore(x, y + pnlTitleBar.Height);

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            lblCaption.Text = Text;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (_DesktopPanelSize && TopLevel && Application.OpenForms.OfType<RJMainForm>().FirstOrDefault() is RJMainForm main)
                Size = main.pnlDesktop.Size;
            base.OnLoad(e);
        }
    }
}
