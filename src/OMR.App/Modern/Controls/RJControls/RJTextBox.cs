using System;
using System.Drawing;
using System.Windows.Forms;
using OMR.App.Modern.Utils;
using OMR.App.UI;

namespace OMR.App.Modern.RJControls
{
    /// <summary>مربع نص بإطار دائري يتلوّن عند التركيز، ونص إرشادي يظهر ما دام فارغاً.</summary>
    public class RJTextBox : UserControl
    {
        protected readonly TextBox textBox = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
        private readonly Label _placeholder = new Label { AutoSize = false, Dock = DockStyle.Fill, Cursor = Cursors.IBeam };
        private Color _borderColor = Color.Gray;
        private Color _borderFocusColor = Color.RoyalBlue;
        private int _borderRadius;
        private int _borderSize = 1;
        private bool _focused;

        /// <summary>عند false يأخذ العنصر ألوان السمة عند إنشائه بدل الألوان المضبوطة عليه.</summary>
        public bool _Customizable { get; set; }

        public Color BorderColor { get => _borderColor; set { _borderColor = value; Invalidate(); } }
        public Color BorderFocusColor { get => _borderFocusColor; set { _borderFocusColor = value; Invalidate(); } }
        public int BorderRadius { get => _borderRadius; set { _borderRadius = value; Invalidate(); } }
        public int BorderSize { get => _borderSize; set { _borderSize = value; UpdatePadding(); Invalidate(); } }

        public string PlaceholderText { get => _placeholder.Text; set { _placeholder.Text = value; UpdatePlaceholder(); } }

        public bool MultiLine
        {
            get => textBox.Multiline;
            set { textBox.Multiline = value; textBox.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None; }
        }

        public override string Text
        {
            get => textBox.Text;
            set => textBox.Text = value;
        }

        public RJTextBox()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            _placeholder.Click += (s, e) => textBox.Focus();
            textBox.Enter += (s, e) => { _focused = true; UpdatePlaceholder(); Invalidate(); };
            textBox.Leave += (s, e) => { _focused = false; UpdatePlaceholder(); Invalidate(); };
            textBox.TextChanged += (s, e) => UpdatePlaceholder();
            Controls.Add(textBox);
            Controls.Add(_placeholder);
            _placeholder.BringToFront();
            Size = new Size(200, 32);
            UpdatePadding();
            UpdatePlaceholder();
        }

        private void UpdatePadding() => Padding = new Padding(_borderSize + 7, _borderSize + 6, _borderSize + 7, _borderSize + 4);

        private void UpdatePlaceholder() => _placeholder.Visible = !_focused && textBox.TextLength == 0 && _placeholder.Text.Length > 0;

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (_Customizable) return;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            BorderColor = Theme.Border;
            BorderFocusColor = Theme.Primary;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            textBox.BackColor = _placeholder.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            textBox.ForeColor = ForeColor;
            _placeholder.ForeColor = Color.FromArgb(ForeColor.R / 2 + BackColor.R / 2, ForeColor.G / 2 + BackColor.G / 2, ForeColor.B / 2 + BackColor.B / 2);
        }

        protected override void OnPaint(PaintEventArgs e) =>
            RoundedControl.PaintSurface(this, e.Graphics, _borderRadius, _borderSize, _focused ? _borderFocusColor : _borderColor);
    }
}
