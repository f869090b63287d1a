/*
 * Hosts a UserControl screen in a dialog window: the view fills the padded content area, and the
 * window's title, icon and help message come from the arguments.
 */
using FontAwesome.Sharp;
using System.Windows.Forms;

namespace OMR.App.UI
{
    public sealed class RJViewForm : RJDialogForm
    {
        public RJViewForm(UserControl view, string title, IconChar icon)
        {
            Text = title;
            FormIcon = icon;
            HelpMessage = "استخدم أدوات شاشة «" + title + "» لإدارة البيانات. الانتقال بين الشاشات متاح في القائمة اليمنى.";
            view.Dock = DockStyle.Fill;
            ContentPanel.Padding = new Padding(16);
            Controls.Add(view);
        }
    }
}
