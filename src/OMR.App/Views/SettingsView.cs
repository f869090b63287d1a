/*
 * Builds the settings screen: four card sections (appearance, recognition, performance, backup)
 * placed in right-to-left tabs above a bottom save bar. OnActivated loads each control from
 * AppServices.Settings, where flags are stored as the strings "1" and "0" and numbers as integer
 * text. Save writes every key back, applies the stored settings, logs the change to the audit log
 * and confirms it to the user. The font family and scale combos drive a live preview label whose
 * Font object this view owns. The backup buttons call the backup service, and only administrators
 * get the audit-clearing button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OMR.App.UI;
using OMR.Common;
using OMR.Core;

namespace OMR.App.Views
{
    /// <summary>
    /// Settings tab page whose controls are created once in the constructor and refreshed from
    /// stored settings each time the view is activated.
    /// </summary>
    public class SettingsView : BaseView
    {
        private readonly NumericUpDown _threshold;
        private readonly CheckBox _dualPass;
        private readonly CheckBox _pickDarkest;
        private readonly NumericUpDown _parallelism;
        private readonly NumericUpDown _dpi;
        private readonly CheckBox _darkMode;
        private readonly ModernComboBox _fontCombo;
        private readonly ModernComboBox _fontScaleCombo;
        private readonly Label _fontPreview;
        private readonly CheckBox _autoBackup;
        private readonly CheckBox _preprocess;
        /// <summary>
        /// The font currently shown by the preview label; the view owns it and disposes it when it
        /// is replaced or when the view is disposed.
        /// </summary>
        private Font? _previewFont;

        public override string Title => "الإعدادات";

        public SettingsView()
        {
            // ── التمييز والتصحيح ──
            var recognition = Section("إعدادات التمييز والتصحيح", 0);
            recognition.Height = 195;
            // Fill threshold in percent, limited to 5–95, defaulting to 35.
            _threshold = Number(5, 95, 35);
            recognition.Controls.Add(Row("عتبة التعبئة (%) لاعتبار الفقاعة مظلَّلة:", _threshold, 0));
            _dualPass = new ModernToggle { Text = "التمييز المزدوج (تمريرة تحقق ثانية — أدق، أبطأ قليلاً)", AutoSize = true, ForeColor = Theme.Text };
            recognition.Controls.Add(Row(null, _dualPass, 1));
            _preprocess = new ModernToggle { Text = "تحسين الصور تلقائياً قبل التمييز (للصور الرديئة)", AutoSize = true, ForeColor = Theme.Text };
            recognition.Controls.Add(Row(null, _preprocess, 2));
            _pickDarkest = new ModernToggle { Text = "عند تظليل أكثر من إجابة: اعتماد الإجابة الأشد تظليلاً (بدل سياسة التحديد المزدوج)", AutoSize = true, ForeColor = Theme.Text };
            recognition.Controls.Add(Row(null, _pickDarkest, 3));

            // ── الأداء ──
            var performance = Section("الأداء", 1);
            // Zero is kept as its own value meaning automatic, so the range starts at 0 and goes
            // up to 64.
            _parallelism = Number(0, 64, 0);
            performance.Controls.Add(Row("عدد خيوط المعالجة (0 = تلقائي حسب أنوية المعالج):", _parallelism, 0));
            _dpi = Number(100, 600, 300);
            performance.Controls.Add(Row("دقة المسح/تحويل PDF (نقطة/بوصة):", _dpi, 1));

            // ── المظهر والخط ──
            var appearance = Section("المظهر", 2);
            appearance.Height = 210;
            _darkMode = new ModernToggle { Text = "الوضع الداكن (يتطلب إعادة تشغيل البرنامج)", AutoSize = true, ForeColor = Theme.Text };
            appearance.Controls.Add(Row(null, _darkMode, 0));

            _fontCombo = UiKit.Combo();
            _fontCombo.Width = 240;
            _fontCombo.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (var family in FontFamily.Families.OrderBy(f => f.Name))
                _fontCombo.Items.Add(family.Name);
            // Makes sure the default family can always be shown and selected, even when that font
            // is not installed.
            if (!_fontCombo.Items.Contains(AppTypography.DefaultFamily))
                _fontCombo.Items.Insert(0, AppTypography.DefaultFamily);
            // Both events are handled because DropDown style lets the user type a family name as
            // well as pick one from the list.
            _fontCombo.SelectedIndexChanged += (s, e) => UpdateFontPreview();
            _fontCombo.TextChanged += (s, e) => UpdateFontPreview();
            appearance.Controls.Add(Row("خط التطبيق (بعد إعادة التشغيل):", _fontCombo, 1));

            _fontScaleCombo = UiKit.Combo();
            _fontScaleCombo.Width = 240;
            _fontScaleCombo.SelectedIndexChanged += (sender, args) => UpdateFontPreview();
            // Item order matters: index 0 means automatic, and both OnActivated and Save map
            // indices 1–5 to these percentages.
            foreach (var scale in new[] { "تلقائي", "90%", "100%", "110%", "125%", "140%" })
                _fontScaleCombo.Items.Add(scale);
            appearance.Controls.Add(Row("حجم الخط:", _fontScaleCombo, 2));

            _fontPreview = new Label
            {
                Text = "معاينة: نظام التصحيح الآلي 0123 ABC",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 34,
                ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            appearance.Controls.Add(_fontPreview);
            // Moving the preview to the front of the z-order makes it dock after the rows, so it
            // sits below them in the card.
            _fontPreview.BringToFront();

            // ── النسخ الاحتياطي ──
            var backup = Section("النسخ الاحتياطي", 3);
            _autoBackup = new ModernToggle { Text = "نسخة احتياطية تلقائية عند إغلاق البرنامج", AutoSize = true, ForeColor = Theme.Text };
            backup.Controls.Add(Row(null, _autoBackup, 0));
            var backupButtons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Top,
                Height = 48,
            };
            backupButtons.Controls.Add(UiKit.Button("نسخة احتياطية الآن", Theme.Accent, (s, e) => BackupNow()));
            backupButtons.Controls.Add(UiKit.GhostButton("استعادة نسخة...", (s, e) => RestoreBackup()));
            backupButtons.Controls.Add(UiKit.GhostButton("فتح مجلد النسخ", (s, e) => System.Diagnostics.Process.Start("explorer.exe", AppPaths.Backups)));
            // The button is added only for administrators; ClearAuditLog checks the role again
            // before doing anything.
            if (UserSession.IsAdmin)
                backupButtons.Controls.Add(UiKit.Button("مسح سجل التدقيق", Theme.Danger, (s, e) => ClearAuditLog()));
            backup.Controls.Add(backupButtons);
            backupButtons.BringToFront();

            // ── حفظ ──
            var saveBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(8),
            };
            saveBar.Controls.Add(UiKit.Button("حفظ الإعدادات", Theme.Success, (s, e) => Save()));

            // ── تنظيم في علامات تبويب ──
            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = Theme.FontBase,
                RightToLeft = RightToLeft.Yes,
                Multiline = true,
                RightToLeftLayout = true,
                Padding = new Point(12, 8),
            };
            var panels = new[] { appearance, recognition, performance, backup };
            var titles = new[] { "المظهر والخط", "التصحيح", "الأداء والمسح", "النسخ الاحتياطي" };
            for (int i = 0; i < panels.Length; i++)
            {
                var page = new TabPage(titles[i])
                {
                    BackColor = Theme.Background,
                    Padding = new Padding(12),
                    AutoScroll = true,
                };
                var panel = panels[i];
                panel.MinimumSize = new Size(580, 0);
                // Grows each card to fit its top-docked children plus 70 pixels for the title and
                // padding. With 40-pixel rows, appearance gives 3×40 + 34 = 154, plus 70 is 224,
                // which is larger than its preset 210. The title label is not docked, so it is not
                // counted.
                panel.Height = Math.Max(panel.Height, panel.Controls.Cast<Control>().Where(control => control.Dock == DockStyle.Top).Sum(control => control.Height) + 70);
                page.Controls.Add(panel);
                tabs.TabPages.Add(page);
            }

            // Order matters for docking: the save bar, added last, is docked first and takes the
            // bottom edge, and the tab control fills the remaining space.
            Controls.Add(tabs);
            Controls.Add(saveBar);
        }

        private Panel Section(string title, int order)
        {
            var panel = UiKit.Card();
            panel.Dock = DockStyle.Top;
            panel.Height = 150;
            panel.Padding = new Padding(16, 40, 16, 8);
            // The title is placed from the card's width at creation time and anchored top-right,
            // so it follows the right edge when the card is resized.
            var lbl = new Label { Text = title, Font = Theme.FontSubtitle, ForeColor = Theme.Primary, Location = new Point(panel.Width - 250, 10), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panel.Controls.Add(lbl);
            return panel;
        }

        private static NumericUpDown Number(int min, int max, int value) => new NumericUpDown { Minimum = min, Maximum = max, Value = value, Width = 110, Font = Theme.FontBase };

        private static Control Row(string? label, Control control, int index)
        {
            // Each row is at least 40 pixels tall and grows with the base font height plus 18.
            var row = new Panel { Dock = DockStyle.Top, Height = Math.Max(40, Theme.FontBase.Height + 18) };
            control.Dock = DockStyle.Left;
            // Toggles fill the row so their long text gets the full width; other controls dock
            // left, opposite the 380-pixel label docked right.
            if (control is CheckBox) { control.Dock = DockStyle.Fill; }
            row.Controls.Add(control);
            if (label != null) row.Controls.Add(new Label { Text = label, ForeColor = Theme.Text, Dock = DockStyle.Right, Width = 380, TextAlign = ContentAlignment.MiddleLeft });
            return row;
        }

        public override void OnActivated()
        {
            var settings = AppServices.Settings;
            _threshold.Value = AppServices.GetInt("RecognitionFillThreshold", 35);
            _dualPass.Checked = settings.Get("DualPassRecognition", "1") == "1";
            _pickDarkest.Checked = settings.Get("PickDarkestOnMultiMark", "0") == "1";
            _preprocess.Checked = settings.Get("PreprocessImages", "0") == "1";
            _parallelism.Value = AppServices.GetInt("Parallelism", 0);
            _dpi.Value = AppServices.GetInt("ScanDpi", 300);
            _darkMode.Checked = settings.Get("DarkMode", "0") == "1";
            _fontCombo.Text = settings.Get("AppFontFamily", AppTypography.DefaultFamily);
            var scale = settings.Get("AppFontScale", "auto");
            // Maps the stored scale to a combo index; for example "125" selects index 4 ("125%").
            // Anything unknown, including "auto", falls back to index 0.
            _fontScaleCombo.SelectedIndex = scale switch
            {
                "90" => 1,
                "100" => 2,
                "110" => 3,
                "125" => 4,
                "140" => 5,
                _ => 0
            };
            // Called explicitly because setting SelectedIndex to a value it already had does not
            // raise SelectedIndexChanged.
            UpdateFontPreview();
            _autoBackup.Checked = settings.Get("AutoBackupOnExit", "1") == "1";
        }

        private void Save()
        {
            var settings = AppServices.Settings;
            settings.Set("RecognitionFillThreshold", ((int)_threshold.Value).ToString());
            settings.Set("DualPassRecognition", _dualPass.Checked ? "1" : "0");
            settings.Set("PickDarkestOnMultiMark", _pickDarkest.Checked ? "1" : "0");
            settings.Set("PreprocessImages", _preprocess.Checked ? "1" : "0");
            settings.Set("Parallelism", ((int)_parallelism.Value).ToString());
            settings.Set("ScanDpi", ((int)_dpi.Value).ToString());
            settings.Set("DarkMode", _darkMode.Checked ? "1" : "0");
            // A blank or whitespace-only family name is stored as the default family.
            settings.Set("AppFontFamily", _fontCombo.Text.Trim().Length > 0 ? _fontCombo.Text.Trim() : AppTypography.DefaultFamily);
            // Index 0 is stored as "auto"; any other entry loses its percent sign, so "110%" is
            // stored as "110", which the switch in OnActivated reads back.
            settings.Set("AppFontScale", _fontScaleCombo.SelectedIndex <= 0 ? "auto" : _fontScaleCombo.SelectedItem!.ToString()!.TrimEnd('%'));
            settings.Set("AutoBackupOnExit", _autoBackup.Checked ? "1" : "0");
            // Called only after every key has been written, so the whole set of changes is applied
            // at once.
            AppServices.ApplyStoredSettings();
            AppServices.Audit.Log("تعديل الإعدادات");
            UiKit.Info("تم حفظ الإعدادات.");
        }

        private void UpdateFontPreview()
        {
            // Combo events can fire during construction before the scale combo and preview label
            // exist, so the method returns early until they are created.
            if (_fontPreview == null || _fontScaleCombo == null) return;

            var fontName = _fontCombo.Text.Trim();
            if (fontName.Length == 0)
                return;

            try
            {
                float scale = 1f;
                // Without an explicit percentage the preview uses a scale of 1; for example "125%"
                // parses to 125, giving 14 × 1.25 = 17.5 points.
                if (_fontScaleCombo.SelectedIndex > 0 && int.TryParse(_fontScaleCombo.Text.TrimEnd('%'), out var parsedScale))
                    scale = parsedScale / 100f;

                var font = AppTypography.Create(fontName, 14f * scale);
                // If the new font equals the one already shown, the duplicate is disposed and the
                // label is left as it is.
                if (_previewFont?.Equals(font) == true)
                {
                    font.Dispose();
                    return;
                }

                // The label is switched to the new font before the old font is disposed, so it
                // never refers to a disposed font.
                var oldPreviewFont = _previewFont;
                _previewFont = font;
                _fontPreview.Font = font;
                _fontPreview.Height = Math.Max(40, font.Height + 16);
                oldPreviewFont?.Dispose();
                _fontPreview.Text = $"معاينة بخط {fontName}: نظام التصحيح الآلي 0123 ABC";
            }
            catch (ArgumentException)
            {
                _fontPreview.Text = "اسم الخط غير صالح — سيُستخدم Sakkal Majalla.";
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class disposes the child controls, including the preview label, before the
            // font that label used is released.
            base.Dispose(disposing);
            if (disposing)
            {
                _previewFont?.Dispose();
                _previewFont = null;
            }
        }

        private void ClearAuditLog()
        {
            if (!UserSession.IsAdmin)
            {
                UiKit.Warn("هذه العملية متاحة لمدير النظام فقط.");
                return;
            }
            if (!UiKit.Confirm("سيُمسح سجل التدقيق بالكامل نهائياً.\nيُنصح بأخذ نسخة احتياطية أولاً. متابعة؟"))
                return;
            // Clear returns the number of removed entries. The clearing is logged afterwards, so
            // that log entry is written after the clear and is not removed by it.
            var deleted = AppServices.AuditLog.Clear();
            AppServices.Audit.Log("مسح سجل التدقيق", details: $"مُسح {deleted} سجلاً");
            UiKit.Info($"تم مسح {deleted} سجلاً من سجل التدقيق.");
        }

        private void BackupNow()
        {
            // On success the message and the result's Value are shown on separate lines; on
            // failure only the message is shown.
            var result = AppServices.Backup.CreateBackup();
            if (result.Success)
                UiKit.Info(result.Message + "\n" + result.Value);
            else
                UiKit.Error(result.Message);
        }

        private void RestoreBackup()
        {
            // The using declaration disposes the dialog when the method returns, whichever path it
            // takes.
            using var dialog = new OpenFileDialog
            {
                Filter = "نسخ احتياطية|omr-backup-*.db|كل الملفات|*.*",
                InitialDirectory = AppPaths.Backups,
            };
            // The owning form is passed so the dialog opens as a modal child of the window.
            if (dialog.ShowDialog(this.FindForm()) != DialogResult.OK) return;
            if (!UiKit.Confirm("ستُستبدل قاعدة البيانات الحالية بالنسخة المحددة،\nوسيُغلق البرنامج بعدها لإعادة التشغيل. متابعة؟")) return;
            var result = AppServices.Backup.RestoreBackup(dialog.FileName);
            if (result.Success)
            {
                UiKit.Info(result.Message);
                // After a successful restore the application exits so it restarts on the restored
                // database; if the restore fails, the app stays open and shows the error.
                Application.Exit();
            }
            else
                UiKit.Error(result.Message);
        }
    }
}
