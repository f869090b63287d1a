/*
 * Manages students in a grid that is filtered by search text and by three cascading filters
 * (grade, then section, then class), whose choices come from the class records rather than from
 * the students. Add, edit and delete go through StudentDialog and the Students service, and each
 * successful change is written to the audit log before the grid reloads. The Excel and CSV imports
 * both build a list of students, pass it to BulkInsert and finish by calling OnActivated, which
 * refills the filters and then runs the base activation. The _loadingFilters flag is shared by the
 * constructor handlers and RefreshFilters so that rebuilding the combos does not start nested
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OMR.App.Forms;
using OMR.App.UI;
using OMR.Common.Extensions;
using OMR.Core.Entities;

namespace OMR.App.Views
{
    /// <summary>إدارة الطلاب مع فلاتر الصف والقسم والفصل واستيراد من Excel أو CSV.</summary>
    public class StudentsView : CrudViewBase<Student>
    {
        /// <summary>
        /// Index 0 of each filter combo is always the "all" entry, which SelectedOf turns into
        /// null, meaning no filter on that field.
        /// </summary>
        private readonly ModernComboBox _gradeFilter;
        private readonly ModernComboBox _sectionFilter;
        private readonly ModernComboBox _classFilter;
        /// <summary>
        /// True only while RefreshFilters rebuilds the combos, because every SelectedIndex change
        /// made by Refill raises SelectedIndexChanged and would otherwise trigger RefreshFilters
        /// and Reload again.
        /// </summary>
        private bool _loadingFilters;

        public override string Title => "إدارة الطلاب";

        public StudentsView() : base(allowEdit: true)
        {
            Toolbar.Height = 96;

            // زران للاستيراد: الرئيسي Excel
            Toolbar.Controls.Add(UiKit.Button("استيراد من Excel...", Theme.Accent,
                (s, e) => ImportExcel()));
            Toolbar.Controls.Add(UiKit.GhostButton("تنزيل قالب Excel", (s, e) => DownloadTemplate()));
            Toolbar.Controls.Add(UiKit.GhostButton("استيراد CSV", (s, e) => ImportCsv()));

            // The combos start with only their "all" entry; RefreshFilters fills in the real
            // values.
            _gradeFilter = Filter("كل الصفوف");
            _sectionFilter = Filter("كل الأقسام");
            _classFilter = Filter("كل الفصول");
            Toolbar.Controls.Add(_gradeFilter);
            Toolbar.Controls.Add(_sectionFilter);
            Toolbar.Controls.Add(_classFilter);

            // A grade or section change first narrows the lists below it and then reloads, while
            // the class filter is the last level and only reloads.
            _gradeFilter.SelectedIndexChanged += (s, e) => { if (!_loadingFilters) { RefreshFilters(); Reload(); } };
            _sectionFilter.SelectedIndexChanged += (s, e) => { if (!_loadingFilters) { RefreshFilters(); Reload(); } };
            _classFilter.SelectedIndexChanged += (s, e) => { if (!_loadingFilters) Reload(); };
        }

        /// <summary>
        /// Builds a 140-pixel combo that holds just the "all" text and has it selected.
        /// </summary>
        private static ModernComboBox Filter(string allText)
        {
            var combo = UiKit.Combo();
            combo.Width = 140;
            combo.Margin = new Padding(6, 6, 2, 4);
            combo.Items.Add(allText);
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Gives null for the "all" entry (index 0) or for no selection (-1), otherwise the item
        /// text; LoadData passes these nulls through as "no filter".
        /// </summary>
        private static string SelectedOf(ModernComboBox combo)
            => combo.SelectedIndex <= 0 ? null : combo.SelectedItem?.ToString();

        /// <summary>
        /// The filters are rebuilt before the base activation, so they reflect the current class
        /// records.
        /// </summary>
        public override void OnActivated()
        {
            RefreshFilters();
            base.OnActivated();
        }

        /// <summary>
        /// Each level is built only from classes matching the selections above it. For example,
        /// with grade "5" chosen, sections come only from grade-5 classes, and if the previously
        /// chosen section is not among them, it falls back to "all", so the class list covers every
        /// grade-5 section.
        /// </summary>
        private void RefreshFilters()
        {
            _loadingFilters = true;
            try
            {
                var classes = AppServices.Classes.GetAll();

                string grade = SelectedOf(_gradeFilter);
                Refill(_gradeFilter, "كل الصفوف",
                    classes.Select(c => c.Grade).Where(g => !g.IsBlank()).Distinct().OrderBy(g => g));

                // Read again after the grade refill, because Refill resets the selection to "all"
                // when the old grade no longer appears in the class records.
                grade = SelectedOf(_gradeFilter);
                Refill(_sectionFilter, "كل الأقسام",
                    classes.Where(c => grade == null || c.Grade == grade).Select(c => c.Section)
                        .Where(x => !x.IsBlank()).Distinct().OrderBy(x => x));

                string section = SelectedOf(_sectionFilter);
                Refill(_classFilter, "كل الفصول",
                    classes.Where(c => (grade == null || c.Grade == grade) && (section == null || c.Section == section))
                        .Select(c => c.Name).Where(x => !x.IsBlank()).Distinct().OrderBy(x => x));
            }
            finally { _loadingFilters = false; }
        }

        /// <summary>إعادة تعبئة فلتر مع محاولة الحفاظ على القيمة المختارة.</summary>
        private static void Refill(ModernComboBox combo, string allText, IEnumerable<string> items)
        {
            // Keeps the selection by its text across the rebuild. With "B" selected and new items
            // A and C, IndexOf returns -1, so the combo falls back to index 0. The final
            // SelectedIndex assignment raises SelectedIndexChanged, which is why callers set
            // _loadingFilters first.
            string selected = combo.SelectedIndex <= 0 ? null : combo.SelectedItem?.ToString();
            combo.Items.Clear();
            combo.Items.Add(allText);
            foreach (var item in items) combo.Items.Add(item);
            int index = selected == null ? 0 : combo.Items.IndexOf(selected);
            combo.SelectedIndex = index < 0 ? 0 : index;
        }

        /// <summary>
        /// Column order must match the value order returned by GetRow.
        /// </summary>
        protected override void ConfigureColumns(DataGridView grid)
        {
            grid.Columns.Add("Code", "الكود");
            grid.Columns.Add("Name", "اسم الطالب");
            grid.Columns.Add("Grade", "الصف");
            grid.Columns.Add("Section", "القسم");
            grid.Columns.Add("Class", "الفصل");
            grid.Columns.Add("Active", "نشِط");
            grid.Columns["Name"].FillWeight = 180;
            grid.Columns["Active"].FillWeight = 40;
        }

        /// <summary>
        /// A blank search becomes null, and the filters are passed in the order class, grade,
        /// section.
        /// </summary>
        protected override List<Student> LoadData(string search)
            => AppServices.Students.GetAll(search.TrimToNull(), SelectedOf(_classFilter),
                                           SelectedOf(_gradeFilter), SelectedOf(_sectionFilter));

        /// <summary>
        /// IsActive is shown as yes or no text instead of a boolean cell.
        /// </summary>
        protected override object[] GetRow(Student s)
            => new object[] { s.Code, s.Name, s.Grade, s.Section, s.ClassName, s.IsActive ? "نعم" : "لا" };

        /// <summary>
        /// A null entity opens the dialog for a new student. The code is checked for uniqueness
        /// before Insert, and a clash only shows a warning, so nothing is saved or logged.
        /// </summary>
        protected override void OnAdd()
        {
            using (var dlg = new StudentDialog(null))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                var entity = dlg.Value;
                if (AppServices.Students.GetByCode(entity.Code) != null)
                {
                    UiKit.Warn($"الكود «{entity.Code}» مستخدم لطالب آخر.", "تنبيه");
                    return;
                }
                AppServices.Students.Insert(entity);
                AppServices.Audit.Log("إضافة طالب", "Student", null, entity.Name);
                Reload();
            }
        }

        protected override void OnEdit(Student item)
        {
            using (var dlg = new StudentDialog(item))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                // A match on another Id means the new code clashes; finding the same Id only means
                // the student kept its own code.
                var existing = AppServices.Students.GetByCode(dlg.Value.Code);
                if (existing != null && existing.Id != item.Id)
                {
                    UiKit.Warn($"الكود «{dlg.Value.Code}» مستخدم لطالب آخر.", "تنبيه");
                    Reload(); // الحوار عدّل السجل نفسه؛ يُعاد تحميله من القاعدة
                    return;
                }
                AppServices.Students.Update(dlg.Value);
                AppServices.Audit.Log("تعديل طالب", "Student", item.Id, item.Name);
                Reload();
            }
        }

        /// <summary>
        /// After confirmation, the delete, the audit entry (using the item's Id and name) and the
        /// reload happen in that order.
        /// </summary>
        protected override void OnDelete(Student item)
        {
            if (!UiKit.Confirm($"حذف الطالب «{item.Name}»؟\nسيُفصل عن أوراقه المصحّحة إن وُجدت.", "تأكيد")) return;
            AppServices.Students.Delete(item.Id);
            AppServices.Audit.Log("حذف طالب", "Student", item.Id, item.Name);
            Reload();
        }

        private void DownloadTemplate()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "ملفات Excel|*.xlsx",
                FileName = "قالب-استيراد-الطلاب.xlsx"
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                // The result carries Success, the file path in Value used to open the template,
                // and an error Message shown on failure.
                var result = AppServices.ExcelImport.CreateTemplateFile(dlg.FileName);
                if (result.Success)
                {
                    if (UiKit.Confirm("تم إنشاء القالب. فتحه الآن للتعبئة؟", "تأكيد"))
                        System.Diagnostics.Process.Start(result.Value);
                }
                else UiKit.Error(result.Message, "خطأ");
            }
        }

        /// <summary>استيراد الطلاب من ملف Excel: قراءة ← مطابقة الأعمدة ← إدراج تراكمي.</summary>
        private void ImportExcel()
        {
            // Three steps: read the workbook, let the user map its columns in ExcelImportForm,
            // then convert the rows with MapRows and insert them in bulk. Cancelling either
            // dialog, or a failed read, leaves the data untouched.
            using (var dlg = new OpenFileDialog { Filter = "ملفات Excel|*.xlsx;*.xlsm" })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

                var read = AppServices.ExcelImport.ReadFile(dlg.FileName);
                if (!read.Success) { UiKit.Error(read.Message, "خطأ"); return; }

                using (var mapping = new ExcelImportForm(read.Value, Path.GetFileName(dlg.FileName)))
                {
                    if (mapping.ShowDialog(FindForm()) != DialogResult.OK) return;

                    // MapRows returns the valid students together with descriptions of the rows it
                    // rejected.
                    var (students, skipped) = AppServices.ExcelImport.MapRows(
                        read.Value, mapping.CodeColumn, mapping.NameColumn,
                        mapping.GradeColumn, mapping.SectionColumn, mapping.ClassColumn);

                    // With no valid rows, up to the first ten rejection descriptions are shown and
                    // nothing is inserted.
                    if (students.Count == 0)
                    {
                        UiKit.Warn("لا توجد صفوف صالحة للاستيراد." +
                                   (skipped.Count > 0 ? "\n" + string.Join("\n", skipped.Take(10)) : ""), "تنبيه");
                        return;
                    }

                    // BulkInsert returns how many rows were added. For example, with 50 valid rows
                    // and 47 added, the message reports 3 as codes already in the database, and
                    // more than ten rejected rows end the list with "...".
                    int added = AppServices.Students.BulkInsert(students);
                    AppServices.Audit.Log("استيراد طلاب من Excel", "Student", null,
                                          $"أُضيف {added} من {students.Count}");

                    string message = $"تم استيراد {added} طالباً من {students.Count} صفاً صالحاً"
                                   + (students.Count - added > 0 ? $" (تجاهُل {students.Count - added} كوداً مكرراً في القاعدة)" : "")
                                   + ".";
                    if (skipped.Count > 0)
                        message += $"\n\nصفوف مرفوضة ({skipped.Count}):\n" + string.Join("\n", skipped.Take(10))
                                 + (skipped.Count > 10 ? "\n..." : "");

                    UiKit.Info(message, "معلومة");
                    // OnActivated is used instead of Reload so the filter lists are refilled as
                    // well.
                    OnActivated();
                }
            }
        }

        /// <summary>
        /// Each line is split on commas, semicolons or tabs, and each part is trimmed and stripped
        /// of double quotes. A line is used only if it has a code and a name; grade, section and
        /// class are optional trailing fields that become null when missing or blank.
        /// </summary>
        private void ImportCsv()
        {
            using (var dlg = new OpenFileDialog { Filter = "ملفات CSV|*.csv|كل الملفات|*.*" })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    var students = new List<Student>();
                    foreach (var line in File.ReadAllLines(dlg.FileName))
                    {
                        // For example, "1001;Ali;5;A;5A" gives the code, name, grade, section and
                        // class in that order, while "1001,Ali" leaves the last three null.
                        var parts = line.Split(new[] { ',', ';', '\t' }).Select(p => p.Trim().Trim('"')).ToArray();
                        if (parts.Length < 2 || parts[0].IsBlank() || parts[1].IsBlank()) continue;
                        // تجاوز صف العنوان إن كان موجوداً
                        if (parts[0].Contains("كود") || parts[0].ToLowerInvariant().Contains("code")) continue;

                        students.Add(new Student
                        {
                            Code = parts[0].NormalizeDigits(),
                            Name = parts[1],
                            Grade = parts.Length > 2 ? parts[2].TrimToNull() : null,
                            Section = parts.Length > 3 ? parts[3].TrimToNull() : null,
                            ClassName = parts.Length > 4 ? parts[4].TrimToNull() : null
                        });
                    }

                    // Reached when every line was blank, too short or looked like a header.
                    if (students.Count == 0)
                    {
                        UiKit.Warn("لم يُعثر على بيانات صالحة في الملف.\nالصيغة المتوقعة: كود، اسم، صف، قسم، فصل.", "تنبيه");
                        return;
                    }

                    int added = AppServices.Students.BulkInsert(students);
                    AppServices.Audit.Log("استيراد طلاب من CSV", "Student", null, $"أُضيف {added} من {students.Count}");
                    // This message always mentions ignored duplicates, whatever the difference
                    // between added and the number of rows read. Any exception from reading the
                    // file or inserting ends up in the catch below as a single error message.
                    UiKit.Info($"تم استيراد {added} طالباً (تم تجاهل الأكواد المكررة).", "معلومة");
                    OnActivated();
                }
                catch (Exception ex) { UiKit.Error("فشل الاستيراد: " + ex.Message, "خطأ"); }
            }
        }
    }
}
