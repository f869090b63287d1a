using System;
using System.Windows.Forms;
using OMR.ApiClient;
using OMR.App.UI;
using OMR.Common;

namespace OMR.App.Forms
{
    /// <summary>الدخول بالرقم الإحصائي للمدرسة وكلمة المرور عبر منصة المدرسة، ثم فتح مساحة عمل المدرسة.</summary>
    public class LoginForm : RJDialogForm
    {
        private readonly ModernTextBox _school;
        private readonly ModernTextBox _password;
        private readonly CheckBox _remember;
        private readonly System.Windows.Forms.Label _message;
        private readonly Button _signIn;

        public LoginForm()
        {
            Theme.Apply(this);
            Text = "تسجيل الدخول — " + BrandAssets.ProductName;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            // The window scales with the font scale but is never smaller than 480×400.
            ClientSize = new System.Drawing.Size(Math.Max(480, (int)(480 * Theme.FontScale)), Math.Max(400, (int)(400 * Theme.FontScale)));
            BackColor = Theme.Surface;

            var logo = new PictureBox { Image = BrandAssets.Load("brand-logo.jpg"), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 110 };
            // The loaded image is released together with the picture box.
            logo.Disposed += (_, _) => logo.Image?.Dispose();
            var table = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(16, 12, 16, 0) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // A saved login prefills the school number and leaves "remember" ticked. The password
            // is always typed again.
            var saved = AppServices.RemoteAuth.LoadSaved();
            _school = UiKit.TextBox("الرقم الإحصائي");
            _school.Text = saved?.UserName ?? "";
            _password = UiKit.TextBox("كلمة المرور");
            _password.UseSystemPasswordChar = true;
            _remember = new CheckBox { Text = "تذكر هذا الجهاز", Checked = saved != null, AutoSize = true, ForeColor = Theme.Text };
            AddRow(table, "الرقم الإحصائي للمدرسة", _school);
            AddRow(table, "كلمة المرور", _password);
            AddRow(table, "", _remember);
            // The message area is two text lines tall, so a longer server message still shows.
            _message = new System.Windows.Forms.Label { Dock = DockStyle.Top, Height = 2 * Theme.FontBase.Height + 8, ForeColor = Theme.Danger, Padding = new Padding(16, 4, 16, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Theme.FontBold.Height + 44, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(16, 10, 16, 10) };
            _signIn = UiKit.Button("دخول", Theme.Primary, async (_, _) => await SignInAsync());
            var exit = UiKit.GhostButton("خروج", (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
            buttons.Controls.Add(_signIn);
            buttons.Controls.Add(exit);

            // Top-docked controls stack in reverse of the order they are added. The logo ends up
            // first, then the fields, then the message.
            Controls.Add(_message);
            Controls.Add(table);
            Controls.Add(logo);
            Controls.Add(buttons);
            AcceptButton = _signIn;
            CancelButton = exit;
        }

        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            // Each call appends one fixed-height row, with the caption in column 0 and the control
            // in column 1.
            var row = table.RowCount;
            table.RowCount = row + 1;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.FontBase.Height + 24));
            table.Controls.Add(new System.Windows.Forms.Label { Text = label, ForeColor = Theme.Text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill;
            table.Controls.Add(control, 1, row);
        }

        private async Task SignInAsync()
        {
            // Disabling the button prevents a second sign-in while one is awaited. The finally
            // block re-enables it on every path.
            _signIn.Enabled = false;
            _message.ForeColor = Theme.TextMuted;
            _message.Text = "جارٍ التحقق من بيانات الدخول…";
            try
            {
                var result = await AppServices.RemoteAuth.SignInAsync(_school.Text, _password.Text,
                    DeviceIdentity.Get(AppPaths.AuthenticationFolder), typeof(LoginForm).Assembly.GetName().Version.ToString(), _remember.Checked);
                if (!result.Success)
                {
                    _message.ForeColor = Theme.Danger;
                    _message.Text = result.Message;
                    return;
                }
                // The workspace is opened before the OK result, so the caller finds it ready.
                AppServices.OpenWorkspace(result.Value);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                _message.ForeColor = Theme.Danger;
                _message.Text = ex.Message;
            }
            finally
            {
                _signIn.Enabled = true;
            }
        }
    }
}
