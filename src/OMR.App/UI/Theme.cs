/*
 * Holds the current colours and fonts as static properties and applies them to forms and grids.
 * Initialize sets all of them from a dark flag, a font family and a scale setting; the static
 * constructor calls it with light colours and "auto" scale so the properties are filled before
 * first use. Apply and Style copy the values onto controls at call time, so controls styled before
 * a later Initialize keep the old look until styled again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OMR.App.UI
{
    /// <summary>ألوان التطبيق وخطوطه (فاتح أو داكن) وتطبيقها على النوافذ والجداول.</summary>
    public static class Theme
    {
        public static bool Dark { get; private set; }
        /// <summary>
        /// Multiplier applied to every font size in Initialize; 1 means the base sizes.
        /// </summary>
        public static float FontScale { get; private set; } = 1f;

        /// <summary>
        /// Primary to Danger and the sidebar colours are the same in both modes; only Background
        /// through TextMuted depend on Dark.
        /// </summary>
        public static Color Primary { get; private set; }
        public static Color PrimaryDark { get; private set; }
        public static Color Accent { get; private set; }
        public static Color Success { get; private set; }
        public static Color Warning { get; private set; }
        public static Color Danger { get; private set; }
        public static Color Background { get; private set; }
        public static Color Surface { get; private set; }
        public static Color SurfaceAlt { get; private set; }
        public static Color Border { get; private set; }
        public static Color Text { get; private set; }
        public static Color TextMuted { get; private set; }
        public static Color Sidebar { get; private set; }
        public static Color SidebarText { get; private set; }
        public static Color SidebarActive { get; private set; }

        public static Font FontBase { get; private set; }
        public static Font FontSmall { get; private set; }
        public static Font FontBold { get; private set; }
        public static Font FontSubtitle { get; private set; }
        public static Font FontBig { get; private set; }

        static Theme() => Initialize(false, AppTypography.DefaultFamily, "auto");

        /// <summary>يختار الألوان والخط وحجمه: "auto" يتبع ارتفاع الشاشة، أو نسبة مئوية مثل "110".</summary>
        public static void Initialize(bool dark, string fontFamily, string fontScale)
        {
            Dark = dark;
            // "110" parses to 1.1; a value that doesn't parse or isn't above zero, such as "auto",
            // uses working-area height over 900 clamped to 0.9..1.4: 1040 px gives about 1.16, 720
            // px gives 0.8 and so 0.9, and no primary screen counts as 900, giving 1. Invariant
            // culture lets "112.5" parse with a dot whatever the system locale.
            FontScale = float.TryParse(fontScale, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent) && percent > 0
                ? percent / 100f
                : System.Math.Max(0.9f, System.Math.Min(1.4f, (Screen.PrimaryScreen?.WorkingArea.Height ?? 900) / 900f));

            Primary = Color.FromArgb(37, 99, 235);
            PrimaryDark = Color.FromArgb(30, 64, 175);
            Accent = Color.FromArgb(13, 148, 136);
            Success = Color.FromArgb(22, 163, 74);
            Warning = Color.FromArgb(217, 119, 6);
            Danger = Color.FromArgb(220, 38, 38);
            Sidebar = Color.FromArgb(30, 36, 50);
            SidebarText = Color.FromArgb(226, 232, 240);
            SidebarActive = Color.FromArgb(37, 99, 235);
            Background = dark ? Color.FromArgb(17, 24, 39) : Color.FromArgb(243, 246, 250);
            Surface = dark ? Color.FromArgb(31, 41, 55) : Color.White;
            SurfaceAlt = dark ? Color.FromArgb(55, 65, 81) : Color.FromArgb(238, 242, 247);
            Border = dark ? Color.FromArgb(75, 85, 99) : Color.FromArgb(209, 213, 219);
            Text = dark ? Color.FromArgb(243, 244, 246) : Color.FromArgb(17, 24, 39);
            TextMuted = dark ? Color.FromArgb(156, 163, 175) : Color.FromArgb(107, 114, 128);

            // Base sizes of 12, 10.5, 12, 15 and 24 pt are scaled; at 1.1 FontBase is 13.2 pt and
            // FontBig 26.4 pt.
            FontBase = AppTypography.Create(fontFamily, 12f * FontScale);
            FontSmall = AppTypography.Create(fontFamily, 10.5f * FontScale);
            FontBold = AppTypography.Create(fontFamily, 12f * FontScale, FontStyle.Bold);
            FontSubtitle = AppTypography.Create(fontFamily, 15f * FontScale, FontStyle.Bold);
            FontBig = AppTypography.Create(fontFamily, 24f * FontScale, FontStyle.Bold);
        }

        /// <summary>ألوان وخط واتجاه (من اليمين لليسار) للنافذة.</summary>
        public static void Apply(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Text;
            form.Font = FontBase;
            // RightToLeftLayout mirrors the form's layout only while RightToLeft is Yes, so both
            // are set together.
            form.RightToLeft = RightToLeft.Yes;
            form.RightToLeftLayout = true;
        }

        /// <summary>شكل موحّد للجداول: للقراءة فقط، تحديد صف كامل، أعمدة تملأ العرض.</summary>
        public static void Style(DataGridView grid)
        {
            grid.BackgroundColor = Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Border;
            grid.Font = FontBase;
            grid.RightToLeft = RightToLeft.Yes;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // With header visual styles enabled, WinForms ignores the header cell colours set
            // below, so this must stay false for the PrimaryDark header to show.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // A fixed header height of bold font height plus 16 px; resizing is disabled so the
            // user can't change it.
            grid.ColumnHeadersHeight = FontBold.Height + 16;
            grid.ColumnHeadersDefaultCellStyle.BackColor = PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            // Same as the back colour so a header doesn't recolour when selected.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.Font = FontBold;
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = Primary;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = SurfaceAlt;
            // Row height follows the scaled base font: its height plus 12 px.
            grid.RowTemplate.Height = FontBase.Height + 12;
        }
    }
}
