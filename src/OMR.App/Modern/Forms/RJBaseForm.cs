using System;
using System.Drawing;
using System.Windows.Forms;

namespace OMR.App.Modern.RJForms
{
    /// <summary>نافذة بلا إطار النظام: إطار رفيع بلون BorderColor، وتغيير الحجم من الحواف عند Resizable.</summary>
    public class RJBaseForm : Form
    {
        private const int WM_NCHITTEST = 0x84, HTCLIENT = 1, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTBOTTOM = 15, HTBOTTOMRIGHT = 17;
        private const int Grip = 6;
        private int _borderSize = 1;
        private Color _borderColor = Color.Gray;
        private bool _primaryForm = true;

        /// <summary>نافذة رئيسية للتطبيق: تظهر في شريط المهام وتتوسط الشاشة؛ غيرها يتوسط النافذة المالكة.</summary>
        public bool PrimaryForm
        {
            get => _primaryForm;
            set
            {
                _primaryForm = value;
                ShowInTaskbar = value;
                StartPosition = value ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            }
        }

        /// <summary>يسمح بتغيير حجم النافذة بسحب حوافها.</summary>
        public bool Resizable { get; set; } = true;

        public int BorderSize { get => _borderSize; set { _borderSize = value; Padding = new Padding(value); Invalidate(); } }
        public Color BorderColor { get => _borderColor; set { _borderColor = value; Invalidate(); } }

        public RJBaseForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Padding = new Padding(_borderSize);
            PrimaryForm = true;
        }

        /// <summary>يجعل السحب على العنصر يحرّك النافذة (شريط العنوان).</summary>
        protected void MakeDraggable(Control handle)
        {
            Point start = Point.Empty, origin = Point.Empty;
            handle.MouseDown += (s, e) => { start = Cursor.Position; origin = Location; };
            handle.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && TopLevel && WindowState == FormWindowState.Normal)
                    Location = new Point(origin.X + Cursor.Position.X - start.X, origin.Y + Cursor.Position.Y - start.Y);
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            base.OnLoad(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_borderSize <= 0) return;
            using var pen = new Pen(_borderColor, _borderSize) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset };
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_NCHITTEST || !Resizable || WindowState != FormWindowState.Normal || (int)m.Result != HTCLIENT) return;
            var p = PointToClient(Cursor.Position);
            bool right = p.X >= ClientSize.Width - Grip, bottom = p.Y >= ClientSize.Height - Grip;
            if (right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
            else if (right) m.Result = (IntPtr)HTRIGHT;
            else if (bottom) m.Result = (IntPtr)HTBOTTOM;
            else if (p.X < Grip) m.Result = (IntPtr)HTLEFT;
            else if (p.Y < Grip) m.Result = (IntPtr)HTTOP;
        }
    }
}
