using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FontAwesome.Sharp;
using OMR.App.Modern.Utils;
using OMR.App.UI;

namespace OMR.App.Modern.RJControls
{
    /// <summary>زر مسطح بزوايا دائرية وتصاميم ألوان جاهزة وأيقونة (الأيقونات فارغة في هذه النسخة).</summary>
    public class RJButton : Button
    {
        private ButtonDesign _design = ButtonDesign.Normal;
        private int _borderRadius;

        public IconChar IconChar { get; set; }
        public Color IconColor { get; set; } = Color.White;
        public int IconSize { get; set; } = 24;

        public RJButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Design = ButtonDesign.Normal;
        }

        /// <summary>تصميم جاهز يحدد الألوان؛ Custom يترك الألوان لمن يضبطها.</summary>
        public ButtonDesign Design
        {
            get => _design;
            set
            {
                _design = value;
                if (value == ButtonDesign.Custom) return;
                BackColor = value switch
                {
                    ButtonDesign.Confirm => Theme.Success,
                    ButtonDesign.Delete => Theme.Danger,
                    ButtonDesign.Cancel => Theme.TextMuted,
                    ButtonDesign.Metro or ButtonDesign.IconButton => Theme.SurfaceAlt,
                    _ => Theme.Primary
                };
                ForeColor = value is ButtonDesign.Metro or ButtonDesign.IconButton ? Theme.Text : Color.White;
            }
        }

        public int BorderRadius
        {
            get => _borderRadius;
            set { _borderRadius = value; RoundedControl.Clip(this, value); Invalidate(); }
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            RoundedControl.Clip(this, _borderRadius);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_borderRadius <= 0 || FlatAppearance.BorderSize <= 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedControl.GetRoundedGPath(new Rectangle(0, 0, Width - 1, Height - 1), _borderRadius);
            using var pen = new Pen(FlatAppearance.BorderColor.IsEmpty ? ForeColor : FlatAppearance.BorderColor, FlatAppearance.BorderSize);
            e.Graphics.DrawPath(pen, path);
        }
    }
}
