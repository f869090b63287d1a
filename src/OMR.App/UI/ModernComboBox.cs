/*
 * Turns RJComboBox into a themed right-to-left dropdown built around its inner comboList. The
 * label and icon button are hidden, and the inner list is shown and inset 4 pixels within the
 * control. Selection, text and focus are forwarded outward so callers can treat the wrapper like a
 * standard ComboBox.
 */
using OMR.App.Modern.RJControls;
using System;
using System.Windows.Forms;

namespace OMR.App.UI
{
    public sealed class ModernComboBox : RJComboBox
    {
        /// <summary>
        /// Declared here and raised from the inner list's event, with this wrapper as the sender.
        /// </summary>
        public event EventHandler SelectedIndexChanged;

        public ModernComboBox()
        {
            Customizable = true;
            Font = Theme.FontBase;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            BorderColor = Theme.Border;
            BorderRadius = 6;
            BorderSize = 1;
            RightToLeft = RightToLeft.Yes;
            comboList.RightToLeft = RightToLeft.Yes;
            comboList.BackColor = Theme.Surface;
            comboList.ForeColor = Theme.Text;
            label.Visible = false;
            btnIcon.Visible = false;
            comboList.Visible = true;
            comboList.BringToFront();
            comboList.TabStop = true;
            comboList.SelectedIndexChanged += (sender, args) => SelectedIndexChanged?.Invoke(this, args);
            // Text typed or selected in the inner list raises the wrapper's own TextChanged.
            comboList.TextChanged += (sender, args) => OnTextChanged(args);
            // The height is the inner list's height plus 8 pixels, matching the 4-pixel inset
            // above and below.
            Height = comboList.PreferredHeight + 8;
            SetComboComponentLocation();
        }

        public override string Text
        {
            // Returns an empty string rather than null when the inner list is absent.
            get => comboList?.Text ?? string.Empty;
            set { if (comboList != null) comboList.Text = value ?? string.Empty; }
        }

        public FlatStyle FlatStyle { get => comboList.FlatStyle; set => comboList.FlatStyle = value; }
        public object SelectedValue { get => comboList.SelectedValue; set => comboList.SelectedValue = value; }
        public object SelectedItem { get => comboList.SelectedItem; set => comboList.SelectedItem = value; }
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Only runs while the inner list exists; the font, height and layout are then
            // reapplied to it.
            if (comboList != null)
            {
                comboList.Font = Font;
                Height = comboList.PreferredHeight + 8;
                SetComboComponentLocation();
            }
        }
        public int SelectionStart { get => comboList.SelectionStart; set => comboList.SelectionStart = value; }
        public void BeginUpdate() => comboList.BeginUpdate();
        public void EndUpdate() => comboList.EndUpdate();

        protected override void SetComboComponentLocation()
        {
            if (comboList == null) return;
            // The width is kept at least 1, so a control narrower than 8 pixels still gets a valid
            // size.
            comboList.SetBounds(4, 4, Math.Max(1, ClientSize.Width - 8), comboList.PreferredHeight);
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // Focus on the wrapper is passed to the inner list so keyboard input reaches it.
            comboList.Focus();
        }
    }
}
