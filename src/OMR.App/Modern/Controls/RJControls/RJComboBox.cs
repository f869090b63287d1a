using System;
using System.Drawing;
using System.Windows.Forms;
using OMR.App.Modern.Utils;
using OMR.App.UI;

namespace OMR.App.Modern.RJControls
{
    /// <summary>
    /// قائمة منسدلة بإطار دائري: تسمية تعرض العنصر المختار وزر سهم يفتح القائمة الأصلية (comboList) التي خلفهما.
    /// </summary>
    public class RJComboBox : UserControl
    {
        protected readonly ComboBox comboList = new ComboBox { FlatStyle = FlatStyle.Flat, DropDownStyle = ComboBoxStyle.DropDownList };
        protected readonly Label label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
        protected readonly Button btnIcon = new Button { Text = "▾", FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, TabStop = false };
        private Color _borderColor = Color.Gray;
        private int _borderRadius;
        private int _borderSize = 1;

        /// <summary>عند false يأخذ العنصر ألوان السمة عند إنشائه بدل الألوان المضبوطة عليه.</summary>
        public bool Customizable { get; set; }

        public Color BorderColor { get => _borderColor; set { _borderColor = value; Invalidate(); } }
        public int BorderRadius { get => _borderRadius; set { _borderRadius = value; Invalidate(); } }
        public int BorderSize { get => _borderSize; set { _borderSize = value; SetComboComponentLocation(); Invalidate(); } }

        public ComboBox.ObjectCollection Items => comboList.Items;
        public int SelectedIndex { get => comboList.SelectedIndex; set => comboList.SelectedIndex = value; }
        public ComboBoxStyle DropDownStyle { get => comboList.DropDownStyle; set => comboList.DropDownStyle = value; }

        public RJComboBox()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            btnIcon.FlatAppearance.BorderSize = 0;
            label.Click += (s, e) => OpenList();
            btnIcon.Click += (s, e) => OpenList();
            comboList.SelectedIndexChanged += (s, e) => label.Text = comboList.Text;
            comboList.TextChanged += (s, e) => label.Text = comboList.Text;
            Controls.Add(label);
            Controls.Add(btnIcon);
            Controls.Add(comboList);
            Size = new Size(200, 32);
            SetComboComponentLocation();
        }

        private void OpenList()
        {
            comboList.Focus();
            comboList.DroppedDown = true;
        }

        /// <summary>يضع السهم على طرف العنصر والتسمية بجانبه والقائمة الأصلية خلفهما.</summary>
        protected virtual void SetComboComponentLocation()
        {
            int inner = Math.Max(1, ClientSize.Height - 2 * _borderSize);
            btnIcon.SetBounds(ClientSize.Width - _borderSize - 28, _borderSize, 28, inner);
            label.SetBounds(_borderSize + 6, _borderSize, Math.Max(1, ClientSize.Width - 2 * _borderSize - 36), inner);
            comboList.SetBounds(_borderSize, _borderSize, Math.Max(1, ClientSize.Width - 2 * _borderSize), comboList.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            SetComboComponentLocation();
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (Customizable) return;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            BorderColor = Theme.Border;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            label.BackColor = btnIcon.BackColor = comboList.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            label.ForeColor = btnIcon.ForeColor = comboList.ForeColor = ForeColor;
        }

        protected override void OnPaint(PaintEventArgs e) =>
            RoundedControl.PaintSurface(this, e.Graphics, _borderRadius, _borderSize, _borderColor);
    }
}
