using System.Windows.Forms;

namespace OMR.App.Modern
{
    /// <summary>صندوق رسائل التطبيق (مدخل واحد لكل الرسائل والأسئلة).</summary>
    public static class RJMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options) =>
            MessageBox.Show(text, caption, buttons, icon, defaultButton, options);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options) =>
            MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options);
    }
}
