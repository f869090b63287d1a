using System.Drawing;
using System.Windows.Forms;
using OMR.App.UI;

namespace OMR.App.Views
{
    /// <summary>شاشة مدمجة داخل إطار التطبيق. محسّنة للعرض من اليمين إلى اليسار.</summary>
    public class BaseView : UserControl
    {
        /// <summary>
        /// Empty by default; views that have a caption override this.
        /// </summary>
        public virtual string Title => string.Empty;

        public BaseView()
        {
            // Child controls inherit RightToLeft, so every view lays out right-to-left.
            RightToLeft = RightToLeft.Yes;
            Font = Theme.FontBase;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            // Reduces flicker when grids and cards redraw.
            DoubleBuffered = true;
        }

        /// <summary>يُستدعى عند عرض الشاشة لإعادة تحميل بياناتها.</summary>
        public virtual void OnActivated() { }
    }
}
