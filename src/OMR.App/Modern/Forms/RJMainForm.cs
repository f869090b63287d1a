using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OMR.App.UI;

namespace OMR.App.Modern.RJForms
{
    /// <summary>
    /// النافذة الرئيسية: شريط عنوان (pnlTitleBar) ولوحة جانبية (pnlSide: ترويسة pnlSideMenuHeader وقائمة pnlSideMenu)
    /// وترويسة سطح المكتب (pnlDesktopHeader) وسطح المكتب (pnlDesktop) الذي تُعرض فيه النوافذ الفرعية.
    /// </summary>
    public class RJMainForm : RJBaseForm
    {
        protected readonly Panel pnlTitleBar = new Panel { Dock = DockStyle.Top, Height = 44 };
        protected readonly Label lblCaption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White };
        protected readonly Panel pnlSide = new Panel { Dock = DockStyle.Left, Width = 240 };
        protected readonly Panel pnlSideMenuHeader = new Panel { Dock = DockStyle.Top, Height = 64 };
        protected readonly Panel pnlSideMenu = new Panel { Dock = DockStyle.Fill };
        protected readonly Panel pnlDesktopHeader = new Panel { Dock = DockStyle.Top, Height = 48 };
        protected internal readonly Panel pnlDesktop = new Panel { Dock = DockStyle.Fill };

        public RJMainForm()
        {
            pnlTitleBar.BackColor = Theme.PrimaryDark;
            pnlSide.BackColor = pnlSideMenuHeader.BackColor = pnlSideMenu.BackColor = Theme.Sidebar;
            pnlDesktopHeader.BackColor = Theme.Primary;
            pnlDesktop.BackColor = Theme.Background;
            var close = TitleButton("✕", (s, e) => Close());
            var maximize = TitleButton("□", (s, e) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized);
            var minimize = TitleButton("–", (s, e) => WindowState = FormWindowState.Minimized);
            pnlTitleBar.Controls.AddRange(new Control[] { lblCaption, minimize, maximize, close });
            pnlSide.Controls.Add(pnlSideMenu);
            pnlSide.Controls.Add(pnlSideMenuHeader);
            Controls.Add(pnlDesktop);
            Controls.Add(pnlDesktopHeader);
            Controls.Add(pnlSide);
            Controls.Add(pnlTitleBar);
            MakeDraggable(pnlTitleBar);
            MakeDraggable(lblCaption);
        }

        private static Button TitleButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, Dock = DockStyle.Right, Width = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TabStop = false, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderSize = 0;
            button.Click += onClick;
            return button;
        }

        /// <summary>يعرض النافذة الفرعية مالئة سطح المكتب ويخفي ما سبقها (تبقى محمّلة للعودة إليها).</summary>
        public void DisplayChildForm(Form childForm)
        {
            foreach (var other in pnlDesktop.Controls.OfType<Form>().Where(f => f != childForm).ToList())
                other.Hide();
            childForm.TopLevel = false;
            childForm.FormBorderStyle = FormBorderStyle.None;
            childForm.Dock = DockStyle.Fill;
            if (!pnlDesktop.Controls.Contains(childForm))
                pnlDesktop.Controls.Add(childForm);
            childForm.Show();
            childForm.BringToFront();
            lblCaption.Text = childForm.Text;
        }
    }
}
