/*
 * Turns RJChildForm into a themed dialog base. Controls is redirected to the inner client panel,
 * so subclasses add content beneath the window chrome. On load, the chrome's maximize and minimize
 * buttons follow MaximizeBox and MinimizeBox, and its labels get the bold font.
 */
using FontAwesome.Sharp;
using OMR.App.Modern.RJForms;
using System.Windows.Forms;

namespace OMR.App.UI
{
    public class RJDialogForm : RJChildForm
    {
        public RJDialogForm()
        {
            _DesktopPanelSize = false;
            DisableFormOptions = false;
            Theme.Apply(this);
            FormIcon = IconChar.FileLines;
            pnlClientArea.BackColor = Theme.Background;
        }

        /// <summary>
        /// This hides the base Controls rather than overriding it, so code that reaches the form as
        /// a Control or Form still gets the outer collection, as ApplyChromeFont does through
        /// base.Controls.
        /// </summary>
        public new Control.ControlCollection Controls => pnlClientArea.Controls;

        public Panel ContentPanel => pnlClientArea;

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            FormBorderStyle = FormBorderStyle.None;
            pnlClientArea.BackColor = BackColor;
            btnMaximize.Visible = MaximizeBox;
            btnMinimize.Visible = MinimizeBox;
            ApplyChromeFont(base.Controls);
        }

        private static void ApplyChromeFont(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control is Label) control.Font = Theme.FontBold;
                // Recursion stops at the client panel, so labels in the dialog's content keep
                // their own fonts.
                if (control.Name != "pnlClientArea") ApplyChromeFont(control.Controls);
            }
        }
    }
}
