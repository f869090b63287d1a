/*
 * Draws a themed switch in place of RJToggleButton's own painting: a 48x24 rounded track, an
 * 18-pixel white knob and the label text beside it, mirrored when RightToLeft is Yes.
 * GetPreferredSize reserves room for the track next to the measured text, so AutoSize fits both.
 */
using System.Drawing;
using System.Windows.Forms;
using OMR.App.Modern.RJControls;
using OMR.App.Modern.Utils;

namespace OMR.App.UI
{
    public sealed class ModernToggle : RJToggleButton
    {
        public ModernToggle()
        {
            Checked = false;
            Font = Theme.FontBase;
            RightToLeft = RightToLeft.Yes;
            AutoSize = true;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            var text = System.Windows.Forms.TextRenderer.MeasureText(Text, Font);
            // 64 pixels cover the 48-pixel track plus spacing. The height is at least 32: text 20
            // high gives 32, text 30 high gives 38.
            return new Size(text.Width + 64, System.Math.Max(32, text.Height + 8));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's color makes the area around the track blend with its
            // surroundings.
            e.Graphics.Clear(Parent?.BackColor ?? Theme.Surface);
            var graphics = e.Graphics;
            var state = graphics.Save();
            try
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var rightToLeft = RightToLeft == RightToLeft.Yes;
                // The track sits against the right edge (Width - 52) in right-to-left, otherwise
                // at x = 2. It is centred vertically but never above y = 2.
                var track = new Rectangle(rightToLeft ? Width - 52 : 2, System.Math.Max(2, (Height - 24) / 2), 48, 24);
                using (var trackPath = RoundedControl.GetRoundedGPath(track, 12))
                using (var trackBrush = new SolidBrush(Enabled ? (Checked ? Theme.Primary : Theme.TextMuted) : Theme.Border))
                    graphics.FillPath(trackBrush, trackPath);
                // Offset 26 is the far end of the track and 3 the near end. Checked moves the knob
                // right in left-to-right and left in right-to-left; for example, left-to-right
                // checked gives 2 + 26 = 28, spanning 28 to 46 inside a track ending at 50.
                var knobX = track.X + ((Checked ? !rightToLeft : rightToLeft) ? 26 : 3);
                using (var knob = new SolidBrush(Color.White))
                    graphics.FillEllipse(knob, knobX, track.Y + 3, 18, 18);
                // The text gets the width minus 62, starting at 2 in right-to-left (the track is
                // on the right) or at 58, after the track, otherwise.
                var textArea = new Rectangle(rightToLeft ? 2 : 58, 0, System.Math.Max(0, Width - 62), Height);
                var flags = System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter;
                if (rightToLeft) flags |= System.Windows.Forms.TextFormatFlags.Right | System.Windows.Forms.TextFormatFlags.RightToLeft;
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, Text, Font, textArea, Enabled ? ForeColor : SystemColors.GrayText, flags);
                if (Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, Theme.Text, BackColor);
            }
            finally { graphics.Restore(state); }
        }
    }
}
