/*
 * A generic list screen built on three parts: a toolbar, a search box and a grid. Each reload
 * sends the trimmed search text to LoadData, turns each item into a grid row with GetRow and
 * stores the item in the row's Tag. Edit and delete read the first selected row's Tag back as the
 * item and warn when nothing is selected. Subclasses supply the columns, the data and the add,
 * edit and delete actions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OMR.App.UI;
using OMR.Common.Logging;

namespace OMR.App.Views
{
    /// <summary>
    /// قاعدة موحدة لشاشات القوائم (طلاب، معلمون، مواد، فصول…):
    /// شريط أدوات + بحث + جدول بأعمدة موحدة الشكل + عمليات CRUD.
    /// </summary>
    public abstract class CrudViewBase<T> : BaseView where T : class
    {
        protected readonly DataGridView Grid;
        protected readonly ModernTextBox SearchBox;
        protected readonly FlowLayoutPanel Toolbar;
        private List<T> _items = new List<T>();

        protected CrudViewBase(bool allowEdit = true)
        {
            Toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 52,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 8, 0, 8)
            };
            // Without edit rights there are no add, edit or delete buttons, and double-clicking a
            // row does nothing.
            if (allowEdit)
            {
                Toolbar.Controls.Add(UiKit.Button("إضافة +", Theme.Primary, (s, e) => OnAdd()));
                Toolbar.Controls.Add(UiKit.GhostButton("تعديل", (s, e) => WithSelected(OnEdit)));
                Toolbar.Controls.Add(UiKit.GhostButton("حذف", (s, e) => WithSelected(OnDelete)));
            }
            SearchBox = UiKit.TextBox("بحث...");
            SearchBox.Width = 240;
            SearchBox.Margin = new Padding(16, 4, 4, 4);
            // Reloads on every keystroke, so LoadData runs once per character typed.
            SearchBox.TextChanged += (s, e) => Reload();
            Toolbar.Controls.Add(SearchBox);

            Grid = new ModernGrid { Dock = DockStyle.Fill };
            Theme.Style(Grid);
            Grid.CellDoubleClick += (s, e) => { if (allowEdit && e.RowIndex >= 0) WithSelected(OnEdit); };
            ConfigureColumns(Grid);

            // The grid is added before the toolbar, so the toolbar takes the top strip and the
            // grid fills the space left below it.
            Controls.Add(Grid);
            Controls.Add(Toolbar);
        }

        public override void OnActivated() => Reload();

        protected void Reload()
        {
            try
            {
                _items = LoadData(SearchBox.Text.Trim());
                Grid.SuspendLayout();
                Grid.Rows.Clear();
                foreach (var item in _items)
                {
                    int idx = Grid.Rows.Add(GetRow(item));
                    // Storing the item in Tag is what lets Selected return the entity without a
                    // second lookup.
                    Grid.Rows[idx].Tag = item;
                }
                Grid.ResumeLayout();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تحميل بيانات الشاشة {View}", GetType().Name);
                UiKit.Error("تعذّر تحميل البيانات: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Returns null when no row is selected, or when the row's Tag is not a T.
        /// </summary>
        protected T Selected => Grid.SelectedRows.Count == 0 ? default(T) : Grid.SelectedRows[0].Tag as T;

        private void WithSelected(Action<T> action)
        {
            var item = Selected;
            if (item == null) { UiKit.Warn("يُرجى تحديد سجل من الجدول أولاً.", "تنبيه"); return; }
            action(item);
        }

        protected abstract void ConfigureColumns(DataGridView grid);
        protected abstract List<T> LoadData(string search);
        protected abstract object[] GetRow(T item);
        protected abstract void OnAdd();
        protected abstract void OnEdit(T item);
        protected abstract void OnDelete(T item);
    }
}
