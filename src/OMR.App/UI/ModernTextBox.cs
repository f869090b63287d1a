/*
 * Themed right-to-left wrapper around RJTextBox whose inner textBox is exposed through Input and
 * pass-through properties. Text changes, focus and font changes are routed between the wrapper and
 * the inner box so it acts as one text field.
 */
using OMR.App.Modern.RJControls;
using System.Windows.Forms;

namespace OMR.App.UI
{
    public sealed class ModernTextBox : RJTextBox
    {
        public ModernTextBox()
        {
            _Customizable = true;
            BorderRadius = 6;
            BorderSize = 1;
            BorderColor = Theme.Border;
            BorderFocusColor = Theme.Primary;
            Font = Theme.FontBase;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            RightToLeft = RightToLeft.Yes;
            textBox.RightToLeft = RightToLeft.Yes;
            textBox.TextChanged += (sender, args) => OnTextChanged(args);
            textBox.TabStop = true;
            // A single-line box is the font height plus 16 pixels of padding tall.
            Height = Font.Height + 16;
        }

        public TextBox Input => textBox;
        public bool UseSystemPasswordChar { get => textBox.UseSystemPasswordChar; set => textBox.UseSystemPasswordChar = value; }
        public bool ReadOnly { get => textBox.ReadOnly; set => textBox.ReadOnly = value; }
        public bool Multiline { get => MultiLine; set => MultiLine = value; }
        public HorizontalAlignment TextAlign { get => textBox.TextAlign; set => textBox.TextAlign = value; }
        public void SelectAll() => textBox.SelectAll();
        /// <summary>
        /// Because this uses new instead of override, focus reaches the inner box only when called
        /// through a ModernTextBox reference; OnEnter covers other paths.
        /// </summary>
        public new bool Focus() => textBox.Focus();
        protected override void OnEnter(System.EventArgs e)
        {
            base.OnEnter(e);
            textBox.Focus();
        }

        protected override void OnFontChanged(System.EventArgs e)
        {
            base.OnFontChanged(e);
            // Multiline boxes keep the height they were given; only single-line boxes resize when
            // the font changes.
            if (textBox != null && !MultiLine) Height = Font.Height + 16;
        }
    }
}
