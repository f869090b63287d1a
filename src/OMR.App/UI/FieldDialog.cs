/*
 * Builds a borderless modal form from labelled input rows at run time. Callers chain AddText,
 * AddNumber, AddCombo and AddCheck, each registering its control under a key. They then show the
 * dialog and, once it returns OK, read the values back with the same keys. Save runs the text
 * validators and stays open on the first error, focusing that field. The form's height grows to
 * fit each added row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OMR.App.UI
{
    /// <summary>نافذة حوار بسيطة لإدارة البيانات (إضافة/تعديل).</summary>
    public class FieldDialog : RJDialogForm
    {
        private readonly TableLayoutPanel _table;
        /// <summary>
        /// Keyed lookup used by the Get methods and by TrySubmit to focus a field that fails
        /// validation.
        /// </summary>
        private readonly Dictionary<string, Control> _fields = new Dictionary<string, Control>();
        /// <summary>
        /// A validator returns an error message, or null or empty when the value passes; only
        /// AddText registers them.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> _validators = new Dictionary<string, Func<string, string>>();

        public FieldDialog(string title, int width = 460)
        {
            Theme.Apply(this);
            Text = title;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // The starting height of 120 is replaced by AddRow, which resizes the form to fit the
            // table.
            ClientSize = new Size(width, 120);
            BackColor = Theme.Surface;

            _table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                Padding = new Padding(16, 16, 16, 0)
            };
            // The label column is fixed at 130 pixels and the input column takes the remaining
            // width.
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                Height = 60,
                Padding = new Padding(16, 10, 16, 10)
            };
            // Save does not close directly; TrySubmit closes with OK only after every validator
            // passes.
            var save = UiKit.Button("حفظ", Theme.Primary, (_, __) => TrySubmit());
            var cancel = UiKit.GhostButton("إلغاء", (_, __) => { DialogResult = DialogResult.Cancel; Close(); });
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);

            Controls.Add(_table);
            Controls.Add(buttons);
            // Enter goes through the same validation as the save button, and Escape cancels.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>يضيف حقل نصّ. لو كان مطلوباً يُفحص عند الحفظ.</summary>
        public FieldDialog AddText(string key, string label, string value = null, bool required = false,
            Func<string, string> validator = null)
        {
            var box = UiKit.TextBox();
            box.Text = value ?? string.Empty;
            box.Dock = DockStyle.Fill;
            AddRow(key, label, box);
            if (required)
            {
                // A required field wraps the optional validator. Blank or whitespace input fails
                // with a message naming the label; otherwise the custom validator decides, and
                // with none the null result means pass.
                _validators[key] = (v) => string.IsNullOrWhiteSpace(v) ? $"حقل «{label}» مطلوب." : validator?.Invoke(v);
            }
            else if (validator != null)
            {
                _validators[key] = validator;
            }
            return this;
        }

        public FieldDialog AddNumber(string key, string label, decimal value, decimal min, decimal max, int decimals = 0)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Value = Math.Max(min, Math.Min(max, value)),
                Font = Theme.FontBase,
                Dock = DockStyle.Left,
                Width = 140
            };
            AddRow(key, label, n);
            return this;
        }

        public FieldDialog AddCombo(string key, string label, IEnumerable<(object Value, string Text)> items, object selected = null)
        {
            var combo = UiKit.Combo();
            combo.Dock = DockStyle.Fill;
            var list = items.Select(i => new ComboItem(i.Value, i.Text)).ToList();
            foreach (var it in list)
                combo.Items.Add(it);
            // object.Equals compares boxed values by value, so an int key matches an equal int.
            // When nothing matches, the first item is selected, or none if the list is empty.
            var idx = list.FindIndex(i => Equals(i.Value, selected));
            combo.SelectedIndex = idx >= 0 ? idx : (list.Count > 0 ? 0 : -1);
            AddRow(key, label, combo);
            return this;
        }

        public FieldDialog AddCheck(string key, string label, bool value)
        {
            var chk = new CheckBox { Checked = value, Text = string.Empty, Dock = DockStyle.Left, Width = 40 };
            AddRow(key, label, chk);
            return this;
        }

        private void AddRow(string key, string label, Control control)
        {
            var lbl = new Label
            {
                Text = label,
                Font = Theme.FontBase,
                ForeColor = Theme.Text,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            };
            // Each row goes at index RowCount, which is then incremented, so rows appear in the
            // order they were added.
            var row = _table.RowCount;
            _table.RowCount = row + 1;
            // Each row is the font height plus 24 pixels tall.
            _table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.FontBase.Height + 24));
            _table.Controls.Add(lbl, 0, row);
            _table.Controls.Add(control, 1, row);
            _fields[key] = control;
            // Leaves 76 pixels under the table, enough for the 60-pixel button bar.
            ClientSize = new Size(ClientSize.Width, _table.PreferredSize.Height + 76);
        }

        private void TrySubmit()
        {
            // تحقّق من كل الحقول قبل الإغلاق
            foreach (var kv in _validators)
            {
                // GetText trims the value, so whitespace-only input reaches validators as an empty
                // string.
                var error = kv.Value?.Invoke(GetText(kv.Key));
                if (!string.IsNullOrEmpty(error))
                {
                    UiKit.Warn(error, "تنبيه");
                    _fields[kv.Key].Focus();
                    return;
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        public string GetText(string key)
        {
            var c = _fields[key];
            // Invariant culture keeps the decimal separator as '.' whatever the user's locale.
            if (c is NumericUpDown n) return n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (c.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// These getters cast the control directly, so the key must belong to a control of the
        /// matching kind.
        /// </summary>
        public decimal GetNumber(string key) => ((NumericUpDown)_fields[key]).Value;

        public bool GetCheck(string key) => ((CheckBox)_fields[key]).Checked;

        /// <summary>
        /// Returns the selected ComboItem's Value, or null when nothing is selected.
        /// </summary>
        public object GetComboValue(string key) => ((ModernComboBox)_fields[key]).SelectedItem is ComboItem i ? i.Value : null;

        /// <summary>عنصر قائمة منسدلة.</summary>
        public sealed class ComboItem
        {
            public object Value { get; }
            public string Text { get; }
            public ComboItem(object value, string text) { Value = value; Text = text; }
            /// <summary>
            /// The combo list shows each item by ToString, so the display text is Text and Value
            /// stays hidden.
            /// </summary>
            public override string ToString() => Text;
        }
    }
}
