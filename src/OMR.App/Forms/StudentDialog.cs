/*
 * Shows a modal form that adds a new student or edits an existing one. The constructor loads the
 * school classes once, builds a two-column table of labels and fields, and prefills the fields
 * from the given student. The grade, section and class fields are editable drop-downs, and
 * RefillCascade narrows their suggestion lists whenever grade or section changes. Submit checks
 * the code and name, writes all values into the existing student or a new one, exposes it through
 * Value, and closes the form with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FontAwesome.Sharp;
using OMR.App.UI;
using OMR.Core.Entities;
using OMR.Common.Extensions;

namespace OMR.App.Forms
{
    public class StudentDialog : RJDialogForm
    {
        private readonly ModernTextBox _code;
        private readonly ModernTextBox _name;
        private readonly ModernComboBox _grade;
        private readonly ModernComboBox _section;
        private readonly ModernComboBox _class;
        private readonly CheckBox _active;

        /// <summary>
        /// Null means the dialog is adding a student. When set, Submit writes into this same
        /// instance.
        /// </summary>
        private readonly Student? _existing;
        private readonly System.Collections.Generic.List<SchoolClass> _classes;
        /// <summary>
        /// True while RefillCascade runs, so the Text and selection changes caused by refilling the
        /// combos do not call it again.
        /// </summary>
        private bool _cascading;

        public Student Value { get; private set; }

        public StudentDialog(Student? existing)
        {
            _existing = existing;
            // Loaded once, so the suggestion lists do not pick up classes changed while the dialog
            // is open.
            _classes = AppServices.Classes.GetAll();
            Theme.Apply(this);

            Text = existing == null ? "إضافة طالب" : "تعديل طالب: " + existing.Name;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // Scales with the font but never below 460x370. For example, a scale of 1.25 gives 575
            // by 462, since 462.5 is truncated.
            ClientSize = new System.Drawing.Size(
                Math.Max(460, (int)(460 * Theme.FontScale)), Math.Max(370, (int)(370 * Theme.FontScale)));
            BackColor = Theme.Surface;

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                Padding = new System.Windows.Forms.Padding(16, 16, 16, 0),
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _code = UiKit.TextBox();
            _name = UiKit.TextBox();
            _grade = EditableCombo();
            _section = EditableCombo();
            _class = EditableCombo();
            _active = new CheckBox { Checked = existing?.IsActive ?? true };

            AddRow(table, "كود الطالب", _code);
            AddRow(table, "اسم الطالب", _name);
            AddRow(table, "الصف", _grade);
            AddRow(table, "القسم", _section);
            AddRow(table, "الفصل", _class);
            // The active checkbox is shown only when editing. New students are always saved as
            // active.
            if (existing != null) AddRow(table, "نشِط", _active);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = Theme.FontBold.Height + 44,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new System.Windows.Forms.Padding(16, 10, 16, 10),
            };
            var ok = UiKit.Button("حفظ", Theme.Primary, (_, _) => Submit());
            var cancel = UiKit.GhostButton("إلغاء", (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            _code.Text = existing?.Code ?? "";
            _name.Text = existing?.Name ?? "";
            _grade.Text = existing?.Grade ?? "";
            _section.Text = existing?.Section ?? "";
            _class.Text = existing?.ClassName ?? "";

            // Runs after the fields are prefilled, so the initial lists are already filtered by
            // the student's grade and section. The handlers are attached only afterwards.
            RefillCascade();
            _grade.SelectedIndexChanged += (_, _) => { if (!_cascading) RefillCascade(); };
            _grade.TextChanged += (_, _) => { if (!_cascading) RefillCascade(); };
            _section.SelectedIndexChanged += (_, _) => { if (!_cascading) RefillCascade(); };
            _section.TextChanged += (_, _) => { if (!_cascading) RefillCascade(); };
        }

        private static ModernComboBox EditableCombo() => new ModernComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.FontBase,
            Dock = DockStyle.Fill,
        };

        private static void AddRow(TableLayoutPanel table, string label, System.Windows.Forms.Control control)
        {
            // The new row's index is the current RowCount. The label goes in column 0 and the
            // field in column 1 of that row.
            var row = table.RowCount;
            table.RowCount = row + 1;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.FontBase.Height + 24));
            table.Controls.Add(
                new System.Windows.Forms.Label
                {
                    Text = label,
                    ForeColor = Theme.Text,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                }, 0, row);
            table.Controls.Add(control, 1, row);
        }

        private void RefillCascade()
        {
            _cascading = true;
            try
            {
                // The grade list is never filtered. Sections are filtered by the typed grade, and
                // class names by both grade and section. A blank grade or section disables its
                // filter. For example, grade "3" with an empty section lists the classes of grade
                // 3 in every section.
                Refill(_grade, _classes.Select(c => c.Grade));
                var grade = _grade.Text.TrimToNull();
                Refill(_section, _classes.Where(c => grade == null || c.Grade == grade).Select(c => c.Section));
                var section = _section.Text.TrimToNull();
                Refill(
                    _class,
                    _classes
                        .Where(c => (grade == null || c.Grade == grade) && (section == null || c.Section == section))
                        .Select(c => c.Name));
            }
            finally
            {
                _cascading = false;
            }
        }

        private static void Refill(ModernComboBox combo, IEnumerable<string?> items)
        {
            // The typed text and caret position are saved before the items are cleared and
            // restored afterwards, so a refill does not disturb what the user is typing.
            var text = combo.Text;
            var caret = combo.SelectionStart;
            combo.Items.Clear();
            // Blank entries are dropped and duplicates merged, then the rest are sorted with the
            // default string order.
            foreach (var item in items.Where(x => !x.IsBlank()).Distinct().OrderBy(x => x))
                combo.Items.Add(item);
            combo.Text = text;
            combo.SelectionStart = caret;
        }

        private void Submit()
        {
            // Only the code has its digits normalized. Code and name are checked in that order,
            // and focus moves to the first one that is missing.
            var code = _code.Text.NormalizeDigits().TrimToNull();
            var name = _name.Text.TrimToNull();
            if (code == null)
            {
                UiKit.Warn("كود الطالب مطلوب.");
                _code.Focus();
                return;
            }
            if (name == null)
            {
                UiKit.Warn("اسم الطالب مطلوب.");
                _name.Focus();
                return;
            }

            // Blank grade, section or class text is stored as null.
            Value = _existing ?? new Student();
            Value.Code = code;
            Value.Name = name;
            Value.Grade = _grade.Text.TrimToNull();
            Value.Section = _section.Text.TrimToNull();
            Value.ClassName = _class.Text.TrimToNull();
            // A new student is always active. An edited one takes the checkbox value.
            Value.IsActive = _existing == null || _active.Checked;

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
