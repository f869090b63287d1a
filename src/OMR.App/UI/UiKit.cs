/*
 * Builds ready-styled controls and message boxes. Each factory reads Theme values once at
 * creation, so a control keeps its colours if the theme changes later; message boxes all go
 * through RJMessageBox with right-aligned, right-to-left text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OMR.App.Modern;

namespace OMR.App.UI
{
    /// <summary>عناصر الواجهة الجاهزة بألوان السمة، ورسائل المستخدم.</summary>
    public static class UiKit
    {
        private const MessageBoxOptions Rtl = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;

        /// <summary>
        /// Flat, borderless and filled with color; the minimum height tracks the bold font, so
        /// buttons grow with the font scale.
        /// </summary>
        public static ModernButton Button(string text, Color color, EventHandler onClick)
        {
            var button = new ModernButton
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                MinimumSize = new Size(96, Theme.FontBold.Height + 14),
                Padding = new Padding(10, 2, 10, 2),
                Margin = new Padding(4),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Built on Button, then switched to a surface fill with primary text and a 1 px primary
        /// border.
        /// </summary>
        public static ModernButton GhostButton(string text, EventHandler onClick)
        {
            var button = Button(text, Theme.Surface, onClick);
            button.ForeColor = Theme.Primary;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Theme.Primary;
            return button;
        }

        public static ModernTextBox TextBox(string placeholder = null) => new ModernTextBox { PlaceholderText = placeholder ?? string.Empty };

        public static ModernComboBox Combo() => new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public static Label Muted(string text) => new Label
        {
            Text = text, AutoSize = true, Font = Theme.FontBase, ForeColor = Theme.TextMuted, Margin = new Padding(6, 10, 6, 4)
        };

        public static Label Title(string text) => new Label
        {
            Text = text, AutoSize = true, Font = Theme.FontBig, ForeColor = Theme.Text, Padding = new Padding(4)
        };

        public static Panel Card()
        {
            var card = new Panel { BackColor = Theme.Surface, Padding = new Padding(12) };
            // Theme.Border is read on every paint, so the border follows theme changes while the
            // fill stays as created.
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, Theme.Border, ButtonBorderStyle.Solid);
            return card;
        }

        public static void Info(string message, string title = "معلومة") =>
            RJMessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Rtl);

        public static void Warn(string message, string title = "تنبيه") =>
            RJMessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, Rtl);

        public static void Error(string message, string title = "خطأ") =>
            RJMessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);

        /// <summary>
        /// Button2, which is No, is the default, so pressing Enter declines; only Yes returns true.
        /// </summary>
        public static bool Confirm(string message, string title = "تأكيد") =>
            RJMessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, Rtl) == DialogResult.Yes;
    }
}
