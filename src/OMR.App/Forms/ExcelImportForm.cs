/*
 * Shows a spreadsheet's headers and first rows so the user can map columns to student fields
 * before an import. The constructor builds the layout: five mapping combos, each pre-selected by
 * header detection, plus a preview grid. Submit checks the code and name choices and closes with
 * OK. The caller then reads the chosen zero-based column indexes from the five Column properties.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OMR.Acquisition;
using OMR.App.UI;
using OMR.Core;

namespace OMR.App.Forms
{
    /// <summary>
    /// Column editor for an Excel student import: the admin picks which column of the spreadsheet
    /// holds the code, the name and the optional grade/section/class, then confirms the import.
    /// </summary>
    public class ExcelImportForm : RJDialogForm
    {
        private readonly ExcelStudentImporter.ExcelSheetData _data;
        private readonly ModernComboBox _codeCombo;
        private readonly ModernComboBox _nameCombo;
        private readonly ModernComboBox _gradeCombo;
        private readonly ModernComboBox _sectionCombo;
        private readonly ModernComboBox _classCombo;

        /// <summary>
        /// Item 0 of each combo is the "unused" placeholder, so subtracting one maps it to -1. Any
        /// other item maps to its zero-based column, for example item 3 to column 2.
        /// </summary>
        public int CodeColumn => _codeCombo.SelectedIndex - 1;
        public int NameColumn => _nameCombo.SelectedIndex - 1;
        public int GradeColumn => _gradeCombo.SelectedIndex - 1;
        public int SectionColumn => _sectionCombo.SelectedIndex - 1;
        public int ClassColumn => _classCombo.SelectedIndex - 1;

        public ExcelImportForm(ExcelStudentImporter.ExcelSheetData data, string fileName)
        {
            // Must be set before the MappingCombo calls below, because they read the headers from
            // this field.
            _data = data;
            Theme.Apply(this);
            Text = "استيراد طلاب من Excel — " + fileName;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 560);
            MinimumSize = new Size(720, 460);
            BackColor = Theme.Surface;

            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 150, ColumnCount = 4,
                Padding = new Padding(12, 8, 12, 0)
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            _codeCombo = MappingCombo("code");
            _nameCombo = MappingCombo("name");
            _gradeCombo = MappingCombo("grade");
            _sectionCombo = MappingCombo("section");
            _classCombo = MappingCombo("class");

            AddMapRow(top, 0, "كود الطالب (إلزامي):", _codeCombo, "اسم الطالب (إلزامي):", _nameCombo);
            AddMapRow(top, 1, "الصف (اختياري):", _gradeCombo, "القسم (اختياري):", _sectionCombo);
            AddMapRow(top, 2, "الفصل (اختياري):", _classCombo, null, null);

            var info = new Label
            {
                Text = $"عدد الصفوف في الملف: {data.Rows.Count} — تحققت المطابقة التلقائية من أسماء الأعمدة، "
                       + "عدّلها إن لزم ثم اضغط استيراد.",
                Dock = DockStyle.Top, Height = 30,
                ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0)
            };

            // Preview grid.
            var grid = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(grid);
            foreach (var header in data.Headers)
                grid.Columns.Add(Guid.NewGuid().ToString("N"), header.Length == 0 ? "—" : header);
            // Only the first 50 rows are previewed. Each row is cast to object[] to match the
            // params argument of Rows.Add.
            foreach (var row in data.Rows.Take(50))
                grid.Rows.Add(row.Cast<object>().ToArray());

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(12, 8, 12, 8)
            };
            var go = UiKit.Button("استيراد", Theme.Success, (s, e) => Submit());
            var cancel = UiKit.GhostButton("إلغاء", (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            buttons.Controls.Add(go);
            buttons.Controls.Add(cancel);

            // Docking is laid out from the back of the z-order forward. So buttons claims the
            // bottom, then top and info stack at the top edge. Moving the Fill grid to the front
            // makes it take only the space left over.
            Controls.Add(grid);
            Controls.Add(info);
            Controls.Add(top);
            Controls.Add(buttons);
            grid.BringToFront();

            // Enter runs Submit and Escape triggers cancel, matching the two buttons.
            AcceptButton = go;
            CancelButton = cancel;
        }

        /// <summary>
        /// Builds one combo listing every header, numbered from 1, after the placeholder.
        /// DetectColumn's result is shifted by one to skip the placeholder, so a return of -1
        /// selects "unused".
        /// </summary>
        private ModernComboBox MappingCombo(string field)
        {
            var combo = UiKit.Combo();
            combo.Dock = DockStyle.Fill;
            combo.Items.Add("— غير مستخدم —");
            for (int i = 0; i < _data.Headers.Count; i++)
            {
                var h = _data.Headers[i];
                combo.Items.Add($"العمود {i + 1}: {(h.Length == 0 ? "(بلا عنوان)" : h)}");
            }
            combo.SelectedIndex = ExcelStudentImporter.DetectColumn(_data.Headers, field) + 1;
            return combo;
        }

        private static void AddMapRow(TableLayoutPanel panel, int row, string label1, Control control1,
            string label2, Control control2)
        {
            // RowCount only grows and a row style is added only when that row has none, so each
            // row gets one fixed height of font height plus 24. A null second label leaves columns
            // 2 and 3 of that row empty, as for the class row.
            panel.RowCount = Math.Max(panel.RowCount, row + 1);
            if (panel.RowStyles.Count <= row)
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.FontBase.Height + 24));

            panel.Controls.Add(new Label
            {
                Text = label1, ForeColor = Theme.Text, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, row);
            panel.Controls.Add(control1, 1, row);
            if (label2 != null)
            {
                panel.Controls.Add(new Label
                {
                    Text = label2, ForeColor = Theme.Text, Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 2, row);
                panel.Controls.Add(control2, 3, row);
            }
        }

        private void Submit()
        {
            // Code and name are the only required fields and are checked in that order, so the
            // first failure shows its warning and leaves the dialog open. The optional columns are
            // not checked for overlap.
            if (CodeColumn < 0)
            {
                UiKit.Warn("حدد عمود كود الطالب.", "تنبيه");
                return;
            }
            if (NameColumn < 0)
            {
                UiKit.Warn("حدد عمود اسم الطالب.", "تنبيه");
                return;
            }
            if (CodeColumn == NameColumn)
            {
                UiKit.Warn("عمود الكود وعمود الاسم لا يمكن أن يتطابقا.", "تنبيه");
                return;
            }
            // Setting OK before Close is what tells the caller to read the Column properties.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
