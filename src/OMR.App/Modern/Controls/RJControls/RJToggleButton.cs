using System.Windows.Forms;

namespace OMR.App.Modern.RJControls
{
    /// <summary>مفتاح تشغيل/إيقاف؛ حالته في Checked ويرسمه الصنف المشتق.</summary>
    public class RJToggleButton : CheckBox
    {
        public RJToggleButton()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }
    }
}
