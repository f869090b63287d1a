/*
 * Four admin grids for exams, teachers, subjects and classes, each built on CrudViewBase<T>. Each
 * view declares its columns, loads its list from the matching AppServices service using the search
 * text, and turns each entity into a row array. Add, edit and delete run through a modal
 * FieldDialog or a confirmation prompt. On success each action calls the service, writes an
 * Audit.Log entry and calls Reload to rebuild the grid. The exams view also manages answer keys
 * through AnswerKeyForm, from its own toolbar button and right after an exam is created.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using OMR.App.Forms;
using OMR.App.UI;
using OMR.Common.Extensions;
using OMR.Core.Entities;

namespace OMR.App.Views
{
    #region الاختبارات
    public class ExamsView : CrudViewBase<Exam>
    {
        public override string Title => "الاختبارات ومفاتيح الإجابة";

        /// <summary>
        /// The answer-key button acts on the base class's current Selected row. It calls Reload
        /// after the dialog closes so the Key column shows any change to the key.
        /// </summary>
        public ExamsView() : base(true)
        {
            // زر مفتاح الإجابة خاص بهذه الشاشة
            Toolbar.Controls.Add(UiKit.Button("مفتاح الإجابة", Theme.Accent, (s, e) =>
            {
                var exam = Selected;
                if (exam == null) { UiKit.Warn("حدد اختباراً أولاً."); return; }
                using (var frm = new AnswerKeyForm(exam))
                {
                    frm.ShowDialog(FindForm());
                }
                Reload();
            }));
        }

        protected override void ConfigureColumns(DataGridView grid)
        {
            grid.Columns.Add("Title", "الاختبار");
            grid.Columns.Add("Template", "القالب");
            grid.Columns.Add("Subject", "المادة");
            grid.Columns.Add("Class", "الفصل");
            grid.Columns.Add("Date", "التاريخ");
            grid.Columns.Add("Key", "المفتاح");
            // A FillWeight of 180, against the DataGridView default of 100, gives the title column
            // a larger share of the width when the columns fill the grid.
            grid.Columns["Title"].FillWeight = 180;
        }

        /// <summary>
        /// The search text is passed through TrimToNull before it reaches the service filter.
        /// </summary>
        protected override List<Exam> LoadData(string search) =>
            AppServices.Exams.GetAll(search.TrimToNull());

        protected override object[] GetRow(Exam x)
        {
            // This makes one GetAnswerKey lookup per exam row. A key with 40 entries shows as "40
            // سؤال", and an empty key shows the not-entered label.
            int keyCount = AppServices.Exams.GetAnswerKey(x.Id).Count;
            return new object[] { x.Title, x.TemplateName, x.SubjectName, x.ClassName,
                x.ExamDate.ToString("yyyy/MM/dd"), keyCount > 0 ? $"{keyCount} سؤال" : "غير مُدخل" };
        }

        /// <summary>
        /// There is no null entry here, unlike the other lookups, so the dialog always offers a
        /// real template. Templates that are not yet generated stay selectable and only get a
        /// suffix on their name.
        /// </summary>
        private static IEnumerable<(object, string)> TemplateItems() =>
            AppServices.Templates.GetAll().Select(t => ((object)t.Id, t.Name + (t.IsGenerated ? "" : " (غير مولَّد)")));

        /// <summary>
        /// The leading null item lets the subject stay unset. ReadDialog maps that null back
        /// through `as int?`, so SubjectId becomes null.
        /// </summary>
        private static IEnumerable<(object, string)> SubjectItems()
        {
            yield return ((object)null, "— بدون —");
            foreach (var s in AppServices.Subjects.GetAll()) yield return (s.Id, s.Name);
        }

        private static IEnumerable<(object, string)> ClassItems()
        {
            yield return ((object)null, "— بدون —");
            foreach (var c in AppServices.Classes.GetAll()) yield return (c.Id, c.Name);
        }

        private static IEnumerable<(object, string)> TeacherItems()
        {
            yield return ((object)null, "— بدون —");
            foreach (var t in AppServices.Teachers.GetAll()) yield return (t.Id, t.Name);
        }

        protected override void OnAdd()
        {
            // This guard keeps the template combo from being empty. ReadDialog casts the template
            // value straight to int, so it needs a selection to exist.
            if (!AppServices.Templates.GetAll().Any())
            {
                UiKit.Warn("أنشئ قالب ورقة إجابة أولاً من شاشة القوالب.");
                return;
            }
            var dlg = BuildDialog("إنشاء اختبار", null);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            var exam = ReadDialog(dlg, new Exam());
            // Only new exams get a default ScoringPolicy serialized to JSON. ReadDialog never
            // touches this field, so editing keeps the stored policy.
            exam.ScoringPolicyJson = Common.JsonHelper.Serialize(new Core.Scoring.ScoringPolicy());
            // Insert returns the new key. It is stored on the entity so the audit entry and the
            // GetById reload below refer to the saved row.
            exam.Id = AppServices.Exams.Insert(exam);
            AppServices.Audit.Log("إنشاء اختبار", nameof(Exam), exam.Id, exam.Title);
            // فتح شاشة مفتاح الإجابة فوراً
            using (var frm = new AnswerKeyForm(AppServices.Exams.GetById(exam.Id)))
            {
                frm.ShowDialog(FindForm());
            }
            // Reload runs after the key form closes, so the new row already shows its key count.
            Reload();
        }

        protected override void OnEdit(Exam item)
        {
            var dlg = BuildDialog("تعديل اختبار", item);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            // ReadDialog writes the dialog values into the same instance that is bound to the
            // selected row, and Update then saves that instance.
            ReadDialog(dlg, item);
            AppServices.Exams.Update(item);
            AppServices.Audit.Log("تعديل اختبار", nameof(Exam), item.Id, item.Title);
            Reload();
        }

        protected override void OnDelete(Exam item)
        {
            if (!UiKit.Confirm($"حذف الاختبار «{item.Title}» ومفتاح إجابته؟")) return;
            // Only InvalidOperationException from Delete is caught, and its message is shown as a
            // warning. The audit entry and Reload happen only when the delete succeeds.
            try
            {
                AppServices.Exams.Delete(item.Id);
                AppServices.Audit.Log("حذف اختبار", nameof(Exam), item.Id, item.Title);
                Reload();
            }
            catch (System.InvalidOperationException ex)
            {
                UiKit.Warn(ex.Message);
            }
        }

        /// <summary>
        /// When existing is null the dialog is in create mode: the text fields start empty, the
        /// combos start on no value, and the date defaults to today. The date validator normalizes
        /// the digits and turns slashes into dashes before TryParse, so yyyy/MM/dd input is parsed
        /// as yyyy-MM-dd.
        /// </summary>
        private FieldDialog BuildDialog(string title, Exam existing)
        {
            return new FieldDialog(title, 520)
                .AddText("title", "عنوان الاختبار", existing?.Title, required: true)
                .AddCombo("template", "القالب", TemplateItems(), existing?.TemplateId)
                .AddCombo("subject", "المادة", SubjectItems(), existing?.SubjectId)
                .AddCombo("class", "الفصل", ClassItems(), existing?.ClassId)
                .AddCombo("teacher", "المعلّم", TeacherItems(), existing?.TeacherId)
                .AddText("date", "التاريخ (yyyy/mm/dd)", (existing?.ExamDate ?? System.DateTime.Today).ToString("yyyy/MM/dd"),
                    required: true, validator: v =>
                        System.DateTime.TryParse(v.NormalizeDigits().Replace('/', '-'), out _)
                            ? null : "صيغة التاريخ غير صحيحة.");
        }

        /// <summary>
        /// This uses the same digit normalization and slash replacement as the validator, so
        /// DateTime.Parse accepts any text the dialog already let through. The template value is
        /// cast to int, which depends on the combo having a selection.
        /// </summary>
        private Exam ReadDialog(FieldDialog d, Exam exam)
        {
            exam.Title = d.GetText("title");
            exam.TemplateId = (int)d.GetComboValue("template")!;
            exam.SubjectId = d.GetComboValue("subject") as int?;
            exam.ClassId = d.GetComboValue("class") as int?;
            exam.TeacherId = d.GetComboValue("teacher") as int?;
            exam.ExamDate = System.DateTime.Parse(d.GetText("date").NormalizeDigits().Replace('/', '-'));
            return exam;
        }
    }
    #endregion

    #region المعلمون
    public class TeachersView : CrudViewBase<Teacher>
    {
        public override string Title => "إدارة المعلمين";

        protected override void ConfigureColumns(DataGridView grid)
        {
            grid.Columns.Add("Name", "الاسم");
            grid.Columns.Add("Phone", "الهاتف");
            grid.Columns.Add("Email", "البريد الإلكتروني");
            grid.Columns["Name"].FillWeight = 180;
        }

        protected override List<Teacher> LoadData(string search) => AppServices.Teachers.GetAll(search.TrimToNull());

        protected override object[] GetRow(Teacher t) => new object[] { t.Name, t.Phone, t.Email };

        protected override void OnAdd()
        {
            var dlg = new FieldDialog("إضافة معلّم", 460)
                .AddText("name", "الاسم", required: true)
                .AddText("phone", "الهاتف")
                .AddText("email", "البريد الإلكتروني");
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            // Empty phone and email fields become null through TrimToNull. The phone value also
            // carries a null-forgiving operator.
            AppServices.Teachers.Insert(new Teacher
            {
                Name = dlg.GetText("name"),
                Phone = dlg.GetText("phone").TrimToNull()!,
                Email = dlg.GetText("email").TrimToNull()
            });
            // The Insert result is not kept, so this audit entry has a null entity id and records
            // only the name that was entered.
            AppServices.Audit.Log("إضافة معلّم", nameof(Teacher), null, dlg.GetText("name"));
            Reload();
        }

        protected override void OnEdit(Teacher item)
        {
            var dlg = new FieldDialog("تعديل معلّم", 460)
                .AddText("name", "الاسم", item.Name, required: true)
                .AddText("phone", "الهاتف", item.Phone)
                .AddText("email", "البريد الإلكتروني", item.Email);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            item.Name = dlg.GetText("name");
            item.Phone = dlg.GetText("phone").TrimToNull()!;
            item.Email = dlg.GetText("email").TrimToNull();
            AppServices.Teachers.Update(item);
            AppServices.Audit.Log("تعديل معلّم", nameof(Teacher), item.Id, item.Name);
            Reload();
        }

        protected override void OnDelete(Teacher item)
        {
            if (!UiKit.Confirm($"حذف المعلّم «{item.Name}»؟")) return;
            AppServices.Teachers.Delete(item.Id);
            AppServices.Audit.Log("حذف معلّم", nameof(Teacher), item.Id, item.Name);
            Reload();
        }
    }
    #endregion

    #region المواد
    public class SubjectsView : CrudViewBase<Subject>
    {
        public override string Title => "إدارة المواد";

        protected override void ConfigureColumns(DataGridView grid)
        {
            grid.Columns.Add("Name", "المادة");
            grid.Columns.Add("Code", "الرمز");
            grid.Columns.Add("Teacher", "المعلّم");
            grid.Columns["Name"].FillWeight = 180;
        }

        protected override List<Subject> LoadData(string search) => AppServices.Subjects.GetAll(search.TrimToNull());

        protected override object[] GetRow(Subject s) => new object[] { s.Name, s.Code, s.TeacherName };

        /// <summary>
        /// This builds the same teacher list as the exams view: a leading null "none" item,
        /// followed by every teacher as an id and name pair.
        /// </summary>
        private static IEnumerable<(object, string)> TeacherItems()
        {
            yield return ((object)null, "— بدون —");
            foreach (var t in AppServices.Teachers.GetAll()) yield return (t.Id, t.Name);
        }

        protected override void OnAdd()
        {
            var dlg = new FieldDialog("إضافة مادة", 460)
                .AddText("name", "اسم المادة", required: true)
                .AddText("code", "الرمز")
                .AddCombo("teacher", "المعلّم", TeacherItems(), null);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            AppServices.Subjects.Insert(new Subject
            {
                Name = dlg.GetText("name"),
                Code = dlg.GetText("code").TrimToNull(),
                TeacherId = dlg.GetComboValue("teacher") as int?
            });
            AppServices.Audit.Log("إضافة مادة", nameof(Subject), null, dlg.GetText("name"));
            Reload();
        }

        protected override void OnEdit(Subject item)
        {
            var dlg = new FieldDialog("تعديل مادة", 460)
                .AddText("name", "اسم المادة", item.Name, required: true)
                .AddText("code", "الرمز", item.Code)
                .AddCombo("teacher", "المعلّم", TeacherItems(), item.TeacherId);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            item.Name = dlg.GetText("name");
            item.Code = dlg.GetText("code").TrimToNull();
            // Choosing the "none" item clears the subject's teacher, because `as int?` yields
            // null.
            item.TeacherId = dlg.GetComboValue("teacher") as int?;
            AppServices.Subjects.Update(item);
            AppServices.Audit.Log("تعديل مادة", nameof(Subject), item.Id, item.Name);
            Reload();
        }

        protected override void OnDelete(Subject item)
        {
            if (!UiKit.Confirm($"حذف المادة «{item.Name}»؟")) return;
            AppServices.Subjects.Delete(item.Id);
            AppServices.Audit.Log("حذف مادة", nameof(Subject), item.Id, item.Name);
            Reload();
        }
    }
    #endregion

    #region الفصول
    public class ClassesView : CrudViewBase<SchoolClass>
    {
        public override string Title => "إدارة الفصول (صف ← قسم ← فصل)";

        protected override void ConfigureColumns(DataGridView grid)
        {
            grid.Columns.Add("Grade", "الصف");
            grid.Columns.Add("Section", "القسم");
            grid.Columns.Add("Name", "الفصل");
            grid.Columns.Add("Count", "عدد الطلاب");
        }

        protected override List<SchoolClass> LoadData(string search) => AppServices.Classes.GetAll(search.TrimToNull());

        /// <summary>
        /// StudentCount comes with each loaded class. This view only displays it and never computes
        /// it.
        /// </summary>
        protected override object[] GetRow(SchoolClass c) => new object[] { c.Grade, c.Section, c.Name, c.StudentCount };

        private static FieldDialog BuildDialog(string title, SchoolClass existing)
        {
            return new FieldDialog(title, 460)
                .AddText("grade", "الصف (مثل: الأول متوسط)", existing?.Grade, required: true)
                .AddText("section", "القسم (مثل: عام، تعليم إلكتروني)", existing?.Section)
                .AddText("name", "اسم الفصل (مثل: 1/أ)", existing?.Name, required: true);
        }

        protected override void OnAdd()
        {
            var dlg = BuildDialog("إضافة فصل", null);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            AppServices.Classes.Insert(new SchoolClass
            {
                Grade = dlg.GetText("grade"),
                Section = dlg.GetText("section").TrimToNull(),
                Name = dlg.GetText("name")
            });
            // The audit entity type here is the literal "Class". The details join grade, section
            // and name with slashes, using the raw section text, which may be empty.
            AppServices.Audit.Log("إضافة فصل", "Class", null, $"{dlg.GetText("grade")} / {dlg.GetText("section")} / {dlg.GetText("name")}");
            Reload();
        }

        protected override void OnEdit(SchoolClass item)
        {
            var dlg = BuildDialog("تعديل فصل", item);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            item.Grade = dlg.GetText("grade");
            item.Section = dlg.GetText("section").TrimToNull();
            item.Name = dlg.GetText("name");
            AppServices.Classes.Update(item);
            // Edit and delete audit entries record only the class name, not its grade or section.
            AppServices.Audit.Log("تعديل فصل", "Class", item.Id, item.Name);
            Reload();
        }

        protected override void OnDelete(SchoolClass item)
        {
            if (!UiKit.Confirm($"حذف الفصل «{item.Grade} / {item.Section} / {item.Name}»؟")) return;
            AppServices.Classes.Delete(item.Id);
            AppServices.Audit.Log("حذف فصل", "Class", item.Id, item.Name);
            Reload();
        }
    }
    #endregion
}
