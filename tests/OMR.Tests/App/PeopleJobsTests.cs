/*
 * Tests the dashboard and the people and admin screens (students, teachers, subjects, classes,
 * users, audit log, exams) by calling their handlers and reading their private fields by
 * reflection. Screen opens a fresh workspace, runs an optional seed and activates a view without
 * showing it in a window; Click finds a button by its text and runs its OnClick. Dialogs that a
 * screen opens modally are answered by Modals, a queue of steps a UI timer takes one at a time in
 * order, while MessageBoxes records message texts and gives its answer. Both are set up before the
 * click, since the click blocks inside the dialog's modal loop. Fill writes values into a dialog's
 * controls and submits it.
 */
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using OMR.App;
using OMR.App.Forms;
using OMR.App.UI;
using OMR.App.Views;
using OMR.Core;
using OMR.Core.Entities;
using Xunit;

namespace OMR.Tests.App
{
    /// <summary>Jobs 3–9 and 15 driven through their screens' own handlers; their dialogs answered from a UI timer.</summary>
    public class PeopleJobsTests
    {
        /// <summary>
        /// Public is included so the same lookup also finds public members such as OnClick.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static object Call(object o, string name, params object[] args)
        {
            // Each class's own declarations are searched from the most derived type upward, so a
            // private method declared in a base class is found too.
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetMethod(name, Any | BindingFlags.DeclaredOnly) is MethodInfo m) return m.Invoke(o, args);
            // Reached only when no type in the chain declares the name.
            throw new MissingMethodException(name);
        }

        private static T Get<T>(object o, string field)
        {
            // Without DeclaredOnly, but still walking up, so a base class's private field is
            // reached through its declaring type.
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetField(field, Any) is FieldInfo f) return (T)f.GetValue(o);
            throw new MissingFieldException(field);
        }

        /// <summary>
        /// Every control under c, depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

        /// <summary>Clicks the screen's button with this text.</summary>
        private static void Click(Control view, string text) => Call(All(view).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);

        /// <summary>
        /// The grid is read from a field named Grid, so this works on any screen that declares that
        /// field.
        /// </summary>
        private static IEnumerable<DataGridViewRow> GridRows(Control view) => Get<DataGridView>(view, "Grid").Rows.Cast<DataGridViewRow>();

        /// <summary>
        /// Cell values joined with "|"; a null value joins as empty, which is why empty columns
        /// appear as "||" in the expected rows.
        /// </summary>
        private static List<string> Rows(Control view) => GridRows(view).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();

        /// <summary>Selects the row holding the value, then clicks the button.</summary>
        private static void On(Control view, string value, string button)
        {
            // The first row with a cell equal to the value; First throws when no row holds it.
            GridRows(view).First(r => r.Cells.Cast<DataGridViewCell>().Any(c => Equals(c.Value, value))).Selected = true;
            Click(view, button);
        }

        /// <summary>
        /// Setting the text is enough for the tests to see filtered rows; nothing else is triggered
        /// here.
        /// </summary>
        private static void Search(Control view, string text) => Get<Control>(view, "SearchBox").Text = text;

        /// <summary>Fills a dialog (FieldDialog keys, else control fields; combos by value or index) and submits it.</summary>
        private static Action<Form> Fill(params (string Key, object Value)[] values) => form =>
        {
            // FieldDialog keeps its inputs in a dictionary by key; other dialogs are reached
            // through their named fields.
            var fields = form is FieldDialog ? Get<Dictionary<string, Control>>(form, "_fields") : null;
            foreach (var (key, value) in values)
            {
                // A FieldDialog key missing from the dictionary makes the indexer throw rather
                // than fall back to a field.
                var c = fields?[key] ?? Get<Control>(form, key);
                if (c is CheckBox chk) chk.Checked = (bool)value;
                else if (c is ModernComboBox combo && !(value is string)) combo.SelectedIndex = fields == null ? (int)value
                    : combo.Items.Cast<FieldDialog.ComboItem>().ToList().FindIndex(i => Equals(i.Value, value));
                else c.Text = (string)value;
            }
            // A refused submit can leave the dialog open; in Teachers and Classes the next queued
            // step of the same type then acts on that same dialog.
            Call(form, form is FieldDialog ? "TrySubmit" : "Submit");
        };

        /// <summary>Answers the modal forms a screen opens, in order, each step on the open form of its type's name.</summary>
        private sealed class Modals : IDisposable
        {
            /// <summary>
            /// Ticks on the UI thread, so steps run inside the modal loop of the dialog being
            /// answered.
            /// </summary>
            private readonly Timer _timer = new Timer { Interval = 60 };
            /// <summary>
            /// Each step pairs a form type name with the action to run on a visible form of that
            /// name, taken strictly first in, first out.
            /// </summary>
            private readonly Queue<(string Type, Action<Form> Act)> _steps = new Queue<(string, Action<Form>)>();
            /// <summary>
            /// Lets a test assert that every queued step was used.
            /// </summary>
            public int Left => _steps.Count;

            public Modals()
            {
                _timer.Tick += (s, e) =>
                {
                    // Only the step at the head is considered, and only a visible form whose type
                    // name matches it; at most one step runs per tick.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && _steps.Count > 0 && f.GetType().Name == _steps.Peek().Type);
                    if (form != null) _steps.Dequeue().Act(form);
                };
                _timer.Start();
            }

            /// <summary>
            /// The type argument only supplies the default name; the optional name covers forms
            /// matched by name alone, such as Mono's file dialog form.
            /// </summary>
            public Modals On<T>(Action<Form> act, string type = null) where T : Form { _steps.Enqueue((type ?? typeof(T).Name, act)); return this; }

            /// <summary>Answers a file dialog (Mono: CommonDialog.DialogForm) with a path.</summary>
            public Modals File(string path) => On<Form>(f =>
            {
                // The Mono dialog form's owner field holds the FileDialog, whose name box and
                // Open/Save handler are driven as in BatchJobsTests.
                var dialog = Get<FileDialog>(f, "owner");
                Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
                Call(dialog, "OnClickOpenSaveButton", null, EventArgs.Empty);
            }, "DialogForm");

            public void Dispose() => _timer.Dispose();
        }

        /// <summary>Workspace opened behind the licence gate, seeded, then the screen shown as MainForm.Navigate shows it.</summary>
        private static T Screen<T>(Action seed = null) where T : BaseView, new()
        {
            // Opened before seeding so the seed writes into the new workspace.
            AppWorkspace.Open();
            seed?.Invoke();
            var view = new T();
            // The view is not placed in a window; activation alone loads its grid.
            view.OnActivated();
            return view;
        }

        [Fact]
        public void Dashboard_CountsAndLicenceState()
        {
            AppWorkspace.Open();
            AppServices.Students.Insert(new Student { Code = "1", Name = "أ" });
            int exam = AppServices.Exams.Insert(new Exam { Title = "ت", TemplateId = AppServices.Templates.Insert(new Template { Name = "ق" }) });
            int batch = AppServices.Batches.Insert(new Batch { ExamId = exam, Name = "د" });
            // One sheet in each status: Recognized and Reviewed count as corrected (2),
            // NeedsReview and Error count 1 each, and Pending is counted in no card.
            foreach (var st in new[] { SheetStatus.Pending, SheetStatus.Recognized, SheetStatus.Reviewed, SheetStatus.NeedsReview, SheetStatus.Error })
                AppServices.Sheets.Insert(new Sheet { BatchId = batch, ExamId = exam, ImageOriginal = "x.png", Status = st });
            var view = new DashboardView(null!);
            view.OnActivated();
            // Each card's second child holds the caption and its first the number; cards are
            // compared in panel order.
            Assert.Equal(new[] { "الطلاب=1", "القوالب=1", "الاختبارات=1", "أوراق مصحّحة=2", "بانتظار المراجعة=1", "أخطاء تمييز=1" },
                Get<FlowLayoutPanel>(view, "_cards").Controls.Cast<Control>().Select(c => c.Controls[1].Text + "=" + c.Controls[0].Text));
            Assert.StartsWith("الترخيص غير مفعل", Get<Label>(view, "_licenseState").Text);
        }

        [Fact]
        public void Students_AddEditDelete_CodeTakenRefused()
        {
            var view = Screen<StudentsView>(() =>
            {
                AppServices.Classes.Insert(new SchoolClass { Grade = "الثاني", Section = "عام", Name = "2/ب" });
                AppServices.Classes.Insert(new SchoolClass { Grade = "الأول", Section = "عام", Name = "1/أ" });
            });
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // Combo values here are indices, chosen so the saved row shows the second grade's
            // class; the code is typed in Arabic-Indic digits and saved as 1001.
            using var modals = new Modals()   // grade, section and class picked from the dialog's cascading lists
                .On<StudentDialog>(Fill(("_code", "١٠٠١"), ("_name", "سارة"), ("_grade", 1), ("_section", 0), ("_class", 0)))
                .On<StudentDialog>(Fill(("_code", "1001"), ("_name", "مكرر")))
                .On<StudentDialog>(Fill(("_code", "1002"), ("_name", "خالد")))
                .On<StudentDialog>(Fill(("_code", "1001")))
                .On<StudentDialog>(Fill(("_name", "خالد سعد"), ("_active", false)));
            // Three adds; the second uses the taken code 1001 and is refused.
            Click(view, "إضافة +"); Click(view, "إضافة +"); Click(view, "إضافة +");
            On(view, "1002", "تعديل");   // refused: the code is taken
            On(view, "1002", "تعديل");
            // The first add kept the normalised code and the picked grade, section and class,
            // active.
            Assert.Equal("1001|سارة|الثاني|عام|2/ب|نعم", Rows(view).Single(r => r.StartsWith("1001")));
            On(view, "1001", "حذف");
            // After the edit the second student keeps code 1002 with a new name and is inactive;
            // the first is deleted.
            Assert.Equal(new[] { "1002|خالد سعد||||لا" }, Rows(view));
            // All five steps were used, and two message boxes carry the code-taken refusal, one
            // from the add and one from the edit.
            Assert.Equal((0, 2), (modals.Left, boxes.Texts.Count(t => t.Contains("مستخدم لطالب آخر"))));
            // Audit entries come back newest first; the two refusals logged nothing.
            Assert.Equal(new[] { "حذف طالب", "تعديل طالب", "إضافة طالب", "إضافة طالب" }, AppServices.AuditLog.GetRecent().Select(a => a.Action));

            using var dialog = new StudentDialog(null);   // a letter typed inside the grade leaves the caret after it
            // The grade ModernComboBox wraps an inner ComboBox named comboList, which receives the
            // typing.
            var gradeBox = Get<ComboBox>(Get<ModernComboBox>(dialog, "_grade"), "comboList");
            gradeBox.Text = "الول";
            gradeBox.SelectionStart = 2;
            // Inserting one letter at index 2 gives a five-letter text with the caret at 3, right
            // after the inserted letter.
            gradeBox.SelectedText = "أ";
            Assert.Equal(("الأول", 3), (gradeBox.Text, gradeBox.SelectionStart));
        }

        [Fact]
        public void Students_FiltersGradeSectionClass_WithSearch()
        {
            var view = Screen<StudentsView>(() =>
            {
                foreach (var (g, sec, name) in new[] { ("الأول", "عام", "1/أ"), ("الأول", "عام", "1/ب"), ("الأول", "تحفيظ", "1/ج"), ("الثاني", "عام", "2/أ") })
                {
                    AppServices.Classes.Insert(new SchoolClass { Grade = g, Section = sec, Name = name });
                    AppServices.Students.Insert(new Student { Code = name, Name = "ط", Grade = g, Section = sec, ClassName = name });
                }
            });
            var (grade, section, cls) = (Get<ModernComboBox>(view, "_gradeFilter"), Get<ModernComboBox>(view, "_sectionFilter"), Get<ModernComboBox>(view, "_classFilter"));
            // Skip(1) drops the combo's first item, the no-filter entry.
            string Items(ModernComboBox c) => string.Join(",", c.Items.Cast<object>().Skip(1));
            string Codes() => string.Join(",", Rows(view).Select(r => r.Split('|')[0]).OrderBy(x => x));
            Assert.Equal(("الأول,الثاني", "1/أ,1/ب,1/ج,2/أ"), (Items(grade), Codes()));
            // Index 1 is the first grade after the no-filter entry; the section list narrows to
            // that grade's sections and the grid to its three students.
            grade.SelectedIndex = 1;
            Assert.Equal(("تحفيظ,عام", "1/أ,1/ب,1/ج"), (Items(section), Codes()));
            // Index 2 picks the second listed section; the class list narrows to that grade and
            // section's two classes.
            section.SelectedIndex = 2;
            Assert.Equal(("1/أ,1/ب", "1/أ,1/ب"), (Items(cls), Codes()));
            cls.SelectedIndex = 2;
            Assert.Equal("1/ب", Codes());
            // Back to all classes; the search text then filters within the remaining grade and
            // section.
            cls.SelectedIndex = 0;
            Search(view, "أ");
            Assert.Equal("1/أ", Codes());
            // Clearing the grade also widens sections and classes, so the search alone gives the
            // two matching codes.
            grade.SelectedIndex = 0;
            Assert.Equal("1/أ,2/أ", Codes());
        }

        [Fact]
        public void Students_ExcelTemplateThenImportThroughColumnMapping()
        {
            var view = Screen<StudentsView>(() => AppServices.Students.Insert(new Student { Code = "7", Name = "موجود" }));
            string path = Path.Combine(TestWorkspace.NewFolder(), "طلاب.xlsx");
            using var boxes = new MessageBoxes(DialogResult.No);
            // Saves the template to path; No refuses the offer to open it.
            using (new Modals().File(path)) Click(view, "تنزيل قالب Excel");
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheets.First();
                // Column 5 holds the class values written below, but its header is renamed, so the
                // mapping has no class column.
                ws.Cell(1, 5).Value = "ملاحظة";   // not a class header any more: left unused by the mapping
                // Rows 3 to 6: a code in Arabic-Indic digits, the same code again, an empty code,
                // and code 7, which is already stored.
                foreach (var (r, code, name) in new[] { (3, "٢٠٠٢", "منى"), (4, "2002", "مكرر"), (5, "", "بلا كود"), (6, "7", "قديم") })
                    (ws.Cell(r, 1).Value, ws.Cell(r, 2).Value, ws.Cell(r, 5).Value) = (code, name, "1/أ");
                wb.Save();
            }
            // The mapping form is answered three times: code and name on the same column is
            // refused, code on index 0 is refused as no column, and the third choice is accepted.
            using (new Modals().File(path)
                .On<ExcelImportForm>(Fill(("_codeCombo", 2), ("_nameCombo", 2)))
                .On<ExcelImportForm>(Fill(("_codeCombo", 0)))
                .On<ExcelImportForm>(Fill(("_codeCombo", 1), ("_sectionCombo", 0))))
                Click(view, "استيراد من Excel...");
            Assert.Equal(new[] { "تم إنشاء القالب. فتحه الآن للتعبئة؟", "عمود الكود وعمود الاسم لا يمكن أن يتطابقا.", "حدد عمود كود الطالب." }, boxes.Texts.Take(3));
            // Traced: three valid rows (the template's own sample row, 2002 and 7), two imported,
            // 7 skipped as already stored; the duplicate 2002 and the empty code are the two
            // rejected rows.
            Assert.StartsWith("تم استيراد 2 طالباً من 3 صفاً صالحاً (تجاهُل 1 كوداً مكرراً في القاعدة).\n\nصفوف مرفوضة (2)", boxes.Texts[3]);
            // The class column was not mapped, and the stored student 7 keeps its name.
            Assert.Equal(new[] { "1001|محمد أحمد|الأول متوسط|||نعم", "2002|منى||||نعم", "7|موجود||||نعم" }, Rows(view).OrderBy(r => r));
        }

        [Fact]
        public void Students_CsvImport_SkipsHeaderAndShortLines_IgnoresTakenCodes()
        {
            var view = Screen<StudentsView>(() => AppServices.Students.Insert(new Student { Code = "11", Name = "موجود" }));
            string dir = TestWorkspace.NewFolder(), csv = Path.Combine(dir, "s.csv"), empty = Path.Combine(dir, "e.csv");
            // Header, a quoted row in Arabic-Indic digits, a semicolon row with the taken code 11,
            // a tab row, a one-field row and a row with no code.
            File.WriteAllLines(csv, new[] { "كود,اسم,صف,قسم,فصل", "\"١٠\",\"سارة\",الأول,عام,1/أ", "11;جديد", "12\tعلي\tالثاني", "13", ",بلا كود" });
            // Only a header, so the second import finds no data.
            File.WriteAllText(empty, "code,name\n");
            using var boxes = new MessageBoxes();
            using (new Modals().File(csv).File(empty)) { Click(view, "استيراد CSV"); Click(view, "استيراد CSV"); }
            // Only 10 and 12 are imported: 11 is already stored, and the last two lines give no
            // usable student.
            Assert.Equal("تم استيراد 2 طالباً (تم تجاهل الأكواد المكررة).", boxes.Texts[0]);
            Assert.StartsWith("لم يُعثر على بيانات صالحة", boxes.Texts[1]);
            // Student 11 keeps its stored name; 12 has only a grade because its line has three
            // fields.
            Assert.Equal(new[] { "10|سارة|الأول|عام|1/أ|نعم", "11|موجود||||نعم", "12|علي|الثاني|||نعم" }, Rows(view).OrderBy(r => r));
        }

        [Fact]
        public void Teachers_AddEditSearchDelete()
        {
            var view = Screen<TeachersView>();
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // Two clicks but three steps: the blank name is refused and the dialog stays open, so
            // the third step completes the second add.
            using (new Modals().On<FieldDialog>(Fill(("name", "أحمد"), ("phone", "0500"))).On<FieldDialog>(Fill(("name", " "))).On<FieldDialog>(Fill(("name", "منى"), ("email", "m@s.sa"))))
            { Click(view, "إضافة +"); Click(view, "إضافة +"); }
            // Search matches part of the name and hides the other teacher.
            Search(view, "من");
            Assert.Equal(new[] { "منى||m@s.sa" }, Rows(view));
            using (new Modals().On<FieldDialog>(Fill(("name", "منى سعد"), ("phone", "0555")))) On(view, "منى", "تعديل");
            Assert.Equal(new[] { "منى سعد|0555|m@s.sa" }, Rows(view));
            // Delete confirmed by the Yes answer of the message boxes.
            On(view, "منى سعد", "حذف");
            // Clearing the search shows the remaining teacher again.
            Search(view, "");
            Assert.Equal(new[] { "أحمد|0500|" }, Rows(view));
            Assert.Equal("حقل «الاسم» مطلوب.", boxes.Texts[0]);
        }

        [Fact]
        public void Subjects_AddWithTeacherEditDelete()
        {
            int teacher = 0;
            var view = Screen<SubjectsView>(() => teacher = AppServices.Teachers.Insert(new Teacher { Name = "أحمد" }));
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // The teacher combo is set by the teacher's id through its ComboItem value.
            using (new Modals().On<FieldDialog>(Fill(("name", "رياضيات"), ("code", "M1"), ("teacher", teacher)))) Click(view, "إضافة +");
            Assert.Equal(new[] { "رياضيات|M1|أحمد" }, Rows(view));
            // An empty code and a null teacher clear both columns on edit.
            using (new Modals().On<FieldDialog>(Fill(("name", "الرياضيات"), ("code", ""), ("teacher", null)))) On(view, "رياضيات", "تعديل");
            Assert.Equal(new[] { "الرياضيات||" }, Rows(view));
            On(view, "الرياضيات", "حذف");
            Assert.Empty(Rows(view));
        }

        [Fact]
        public void Classes_GradeAndNameRequired_EditDelete_CountsStudents()
        {
            // A student stored with the class name, so the new class counts 1.
            var view = Screen<ClassesView>(() => AppServices.Students.Insert(new Student { Code = "1", Name = "سارة", ClassName = "1/أ" }));
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // One click, three steps: no grade is refused, then an empty name is refused, then the
            // name completes the same dialog.
            using (new Modals().On<FieldDialog>(Fill(("name", "1/أ"))).On<FieldDialog>(Fill(("grade", "الأول"), ("section", "عام"), ("name", ""))).On<FieldDialog>(Fill(("name", "1/أ"))))
                Click(view, "إضافة +");
            // The second word of each refusal names the missing field.
            Assert.Equal(new[] { "«الصف", "«اسم" }, boxes.Texts.Select(t => t.Split(' ')[1]));   // «… » مطلوب.
            Assert.Equal(new[] { "الأول|عام|1/أ|1" }, Rows(view));
            using (new Modals().On<FieldDialog>(Fill(("section", ""), ("name", "1/ب")))) On(view, "1/أ", "تعديل");
            // After the rename the student count is 0, because the student's class name stays the
            // old one.
            Assert.Equal(new[] { "الأول||1/ب|0" }, Rows(view));
            On(view, "1/ب", "حذف");
            Assert.Empty(Rows(view));
        }

        [Fact]
        public void Users_AddEditDisableAndResetPassword()
        {
            var view = Screen<UsersView>();
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // The second add differs only in letter case and is refused as a taken username.
            using (new Modals().On<FieldDialog>(Fill(("username", "sara"), ("fullname", "سارة"), ("pass", "pass1"), ("role", (int)UserRole.Reviewer)))
                .On<FieldDialog>(Fill(("username", "SARA"), ("fullname", "أخرى"), ("pass", "pass2"))))
            { Click(view, "إضافة +"); Click(view, "إضافة +"); }
            // The first user can sign in with its password and the role picked by index.
            Assert.Equal(UserRole.Reviewer, AppServices.Auth.Login("sara", "pass1").Value.Role);
            using (new Modals().On<FieldDialog>(Fill(("fullname", "سارة علي"), ("role", (int)UserRole.Operator)))) On(view, "sara", "تعديل");
            // Row 1, because the signed-in admin occupies row 0.
            Assert.Equal("sara|سارة علي|مصحّح|نعم", Rows(view)[1]);
            Form reset = null;
            // The first reset gives a three-letter password, refused as shorter than 4; the form
            // is captured to check it is disposed.
            using (new Modals().On<FieldDialog>(f => Fill(("pass", "abc"))(reset = f)).On<FieldDialog>(Fill(("pass", "newpass"))))
            { On(view, "sara", "إعادة تعيين كلمة المرور"); On(view, "sara", "إعادة تعيين كلمة المرور"); }
            Assert.True(AppServices.Auth.Login("sara", "newpass").Success);
            Assert.True(reset.IsDisposed);   // the dialog is released once answered
            // The reset is logged under the acting admin with the target username as details.
            Assert.Equal("api:Admin|sara", AppServices.AuditLog.GetRecent().Where(a => a.Action.StartsWith("إعادة تعيين")).Select(a => a.Username + "|" + a.Details).Single());
            On(view, "sara", "حذف");
            // Delete leaves the user listed but inactive.
            Assert.Equal("sara|سارة علي|مصحّح|لا", Rows(view)[1]);
            Assert.Equal(new[] { "اسم المستخدم موجود مسبقاً.", "كلمة المرور يجب ألا تقل عن 4 أحرف.", "تمت إعادة تعيين كلمة المرور." }, boxes.Texts.Take(3));
        }

        [Fact]
        public void Users_OwnAccountAndLastActiveAdminProtected()
        {
            int b = 0;
            // A second admin inserted without IsActive set; the final comment treats it as
            // inactive.
            var view = Screen<UsersView>(() => b = AppServices.Users.Insert(new User { Username = "b", FullName = "ب", PasswordHash = "-", Role = UserRole.Admin }));
            var me = UserSession.Current!.Username;
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // Deleting the signed-in account is refused, giving the first message.
            On(view, me, "حذف");
            using (new Modals().On<FieldDialog>(Fill(("active", false))).On<FieldDialog>(Fill(("role", (int)UserRole.Operator))).On<FieldDialog>(Fill(("role", (int)UserRole.Admin), ("active", false)))
                .On<FieldDialog>(Fill(("fullname", "ب ب"))).On<FieldDialog>(Fill(("active", true))).On<FieldDialog>(Fill(("role", (int)UserRole.Operator))))
            { On(view, "b", "تعديل"); On(view, me, "تعديل"); On(view, me, "تعديل"); On(view, "b", "تعديل"); On(view, "b", "تعديل"); On(view, me, "تعديل"); }
            Assert.Equal(new[] { "لا يمكنك تعطيل حسابك الحالي.", "لا يمكن تعطيل آخر مشرف نشِط في النظام.", "لا يمكن تعطيل آخر مشرف نشِط في النظام.",
                "لا يمكنك تعطيل حسابك الحالي أو تغيير دوره." }, boxes.Texts);   // an inactive admin is edited; with two active admins, my own role still may not change
            Assert.Equal(new[] { "api:Admin|مستخدم Admin|مشرف|نعم", "b|ب ب|مشرف|نعم" }, Rows(view));
            AppServices.Users.SetActive(b, true);
            AppServices.Users.SetActive(UserSession.Current.Id, false);
            // A session user with an id stored in no row, so no active admin of this school is
            // signed in.
            UserSession.Start(new User { Id = -1, Role = UserRole.Admin });   // signed in, but not an active admin of this school
            On(view, "b", "حذف");
            // With b the only active admin, deleting it is refused and b stays active.
            Assert.Equal("لا يمكن تعطيل آخر مشرف نشِط.", boxes.Texts.Last());
            Assert.True(AppServices.Users.GetById(b).IsActive);
        }

        [Fact]
        public void AuditLog_ListSearch_ClearFromSettingsAdminOnly()
        {
            var view = Screen<AuditView>(() => { AppServices.Audit.Log("إضافة طالب", details: "سارة"); AppServices.Audit.Log("حذف فصل", details: "1/أ"); });
            // Substring(20) drops the leading time column; entries come newest first.
            Assert.Equal(new[] { "api:Admin|حذف فصل|1/أ", "api:Admin|إضافة طالب|سارة" }, Rows(view).Select(r => r.Substring(20)));
            Search(view, "سارة");
            // Substring(30) also drops the ten characters of the username and its separator.
            Assert.Equal("إضافة طالب|سارة", Rows(view).Single().Substring(30));

            // Used without activation; only its clear handler is called.
            var settings = new SettingsView();
            using var boxes = new MessageBoxes(DialogResult.No);
            // No refuses the clear, so both entries stay.
            Call(settings, "ClearAuditLog");
            Assert.Equal(2, AppServices.AuditLog.GetRecent().Count);
            boxes.Answer = DialogResult.Yes;
            Call(settings, "ClearAuditLog");
            Assert.Equal("تم مسح 2 سجلاً من سجل التدقيق.", boxes.Texts.Last());
            // The clear logs itself, leaving a single entry that records the count removed.
            Assert.Equal("مسح سجل التدقيق|مُسح 2 سجلاً", AppServices.AuditLog.GetRecent().Select(a => a.Action + "|" + a.Details).Single());
            // A reviewer session, so the next clear is refused and the log keeps its single entry.
            UserSession.Start(new User { Username = "r", Role = UserRole.Reviewer });
            Call(settings, "ClearAuditLog");
            Assert.Equal("هذه العملية متاحة لمدير النظام فقط.", boxes.Texts.Last());
            Assert.Single(AppServices.AuditLog.GetRecent());
        }

        [Fact]
        public void Exams_AddEditDelete_DateValidated()
        {
            var view = Screen<ExamsView>();
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // With no generated template the add stops at a message.
            Click(view, "إضافة +");
            Assert.Equal("أنشئ قالب ورقة إجابة أولاً من شاشة القوالب.", boxes.Texts.Single());
            int template = AppServices.Templates.Insert(new Template { Name = "ورقة", IsGenerated = true });
            int subject = AppServices.Subjects.Insert(new Subject { Name = "علوم" });
            int cls = AppServices.Classes.Insert(new SchoolClass { Grade = "الأول", Name = "1/أ" });
            int teacher = AppServices.Teachers.Insert(new Teacher { Name = "أحمد" });
            // The first date is refused and the dialog stays open; the second, in Arabic-Indic
            // digits, is saved as 2024/05/12; the answer-key form that follows is just closed.
            using (new Modals()
                .On<FieldDialog>(Fill(("title", "اختبار"), ("template", template), ("subject", subject), ("class", cls), ("teacher", teacher), ("date", "2024/13/45")))
                .On<FieldDialog>(Fill(("date", "٢٠٢٤/٠٥/١٢")))
                .On<AnswerKeyForm>(f => f.Close()))
                Click(view, "إضافة +");
            Assert.Equal("صيغة التاريخ غير صحيحة.", boxes.Texts.Last());
            // The last column reports that no answer key has been entered.
            Assert.Equal(new[] { "اختبار|ورقة|علوم|1/أ|2024/05/12|غير مُدخل" }, Rows(view));
            var exam = AppServices.Exams.GetAll().Single();
            Assert.Equal(teacher, exam.TeacherId);
            // A dash-separated date is accepted and shown with slashes; the null subject clears
            // the subject.
            using (new Modals().On<FieldDialog>(Fill(("date", "2024-06-01"), ("subject", null)))) On(view, "اختبار", "تعديل");
            Assert.Equal(new[] { "اختبار|ورقة||1/أ|2024/06/01|غير مُدخل" }, Rows(view));
            int batch = AppServices.Batches.Insert(new Batch { ExamId = exam.Id, Name = "د" });
            // Deletion is refused while a batch refers to the exam.
            On(view, "اختبار", "حذف");
            Assert.Equal("لا يمكن حذف الاختبار لوجود دفعات تصحيح مرتبطة به.", boxes.Texts.Last());
            AppServices.Batches.Delete(batch);
            // With the batch gone the same delete goes through.
            On(view, "اختبار", "حذف");
            Assert.Empty(Rows(view));
        }
    }
}
