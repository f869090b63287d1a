/*
 * Drives the template screens, the template designer and the answer-key form the way a user would,
 * then checks what reaches the database, the files and the message boxes. Reflection helpers climb
 * the type hierarchy to reach private methods and fields, and mouse and key events are fed
 * straight into the designer's handlers. Dialogs the action will open are handled by timers that
 * act on the next visible form of a type. Each timer must be started before the button click,
 * because the click blocks in a modal loop, and that loop is what pumps the timer's ticks. The
 * timers are disposed by `using` when the test ends.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OMR.App;
using OMR.App.Forms;
using OMR.App.UI;
using OMR.App.Views;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Scoring;
using OMR.Tests.Recognition;
using PdfSharp.Pdf.IO;
using Xunit;

namespace OMR.Tests.App
{
    /// <summary>Templates (design, generate, external sheet, student sheets PDF) and the answer key, driven through their screens.</summary>
    public class TemplateJobsTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Lookup is by name and parameter count only, not by parameter types, starting at the
        /// runtime type and moving to base types, so handlers declared on a base control or view
        /// are found too.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
        {
            for (var t = o.GetType(); ; t = t.BaseType)
                if (t.GetMethods(Any).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length) is MethodInfo m) return m.Invoke(o, args);
        }

        /// <summary>
        /// The loop over base types is needed because GetField with NonPublic does not return
        /// private fields declared on a base class, such as a grid held by a base view.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); ; t = t.BaseType)
                if (t.GetField(name, Any) is FieldInfo f) return (T)f.GetValue(o);
        }

        /// <summary>
        /// Depth-first: each child comes before its own descendants, and the root control itself is
        /// left out.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

        /// <summary>Clicks a button of a screen (toolbox buttons sit on tab pages that need not be showing).</summary>
        private static void Click(Control screen, string text) => Call(All(screen).OfType<ModernButton>().First(b => b.Text == text), "OnClick", EventArgs.Empty);

        /// <summary>
        /// Searches every tool strip on the form and uses the first button whose text matches, so
        /// button texts must be unique across strips.
        /// </summary>
        private static void Command(Form designer, string text) =>
            All(designer).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripButton>()).First(b => b.Text == text).PerformClick();

        /// <summary>Does what the user does in the next modal form of type T (of that type name, if given), once it shows.</summary>
        private static Timer When<T>(Action<T> act, string typeName = null) where T : Form
        {
            // A Windows Forms timer ticks only while this thread pumps messages, which happens
            // during the modal ShowDialog started by the next click.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // The Visible check skips forms that are not shown yet; the optional type name
                // narrows the search when T is plain Form, which would otherwise match any open
                // window.
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (typeName == null || f.GetType().Name == typeName));
                if (form == null) return;
                // The timer stops before acting, so a modal dialog opened by the action cannot run
                // the same action again on the next tick.
                timer.Stop();
                act(form);
            };
            timer.Start();
            return timer;
        }

        /// <summary>Fills a FieldDialog (combo fields by their value) and presses its save button.</summary>
        private static Timer Submit(params (string Key, object Value)[] values) => When<FieldDialog>(dialog =>
        {
            // Combo fields are matched with Equals on each ComboItem's Value, so callers must pass
            // the boxed value's exact type; that is why enums are passed as (int)PaperSize.Letter.
            var fields = Field<Dictionary<string, Control>>(dialog, "_fields");
            foreach (var (key, value) in values)
                if (fields[key] is ModernComboBox combo) combo.SelectedItem = combo.Items.Cast<FieldDialog.ComboItem>().First(i => Equals(i.Value, value));
                else fields[key].Text = value.ToString();
            Call(dialog, "TrySubmit");
        });

        /// <summary>In the next open-file dialog, types the file's path and presses Open.</summary>
        private static Timer PickFile(string path) => When<Form>(form =>
        {
            // The path is typed into the file dialog's own window through that window's internal
            // members, and then its open handler is called as if the button were pressed.
            var dialog = Field<FileDialog>(form, "owner");
            Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
            Call(dialog, "OnClickOpenSaveButton", null, EventArgs.Empty);
        }, "DialogForm");

        /// <summary>Drags the mouse over the designer's canvas between two points in mm on the page.</summary>
        private static void Drag(Form designer, double x1, double y1, double x2, double y2)
        {
            // The mapping here is pixel = 20 + mm × zoom, rounded; at zoom 3, 150 mm becomes 470
            // px. It must match the designer's own mm-to-pixel mapping.
            float zoom = Field<float>(designer, "_zoom");
            MouseEventArgs At(double x, double y) => new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(20 + x * zoom), (int)Math.Round(20 + y * zoom), 0);
            // One move between down and up is enough for a drag; passing the same start and end
            // points acts as a plain click.
            Call(designer, "CanvasMouseDown", null, At(x1, y1));
            Call(designer, "CanvasMouseMove", null, At(x2, y2));
            Call(designer, "CanvasMouseUp", null, At(x2, y2));
        }

        private static void Key(Form designer, Keys keys) => Call(designer, "OnKey", null, new KeyEventArgs(keys));

        /// <summary>
        /// Reads the project back from the database, so it shows what was saved, not what the open
        /// form holds.
        /// </summary>
        private static TemplateProject Project(int templateId) => JsonHelper.Deserialize<TemplateProject>(AppServices.Templates.GetById(templateId).ProjectJson);

        /// <summary>A template as the templates screen leaves it in the database, and the screen with it selected.</summary>
        private static (Template, TemplatesView) Stored(TemplateProject project, bool generated = false)
        {
            // Row 0 is assumed to be this template, so the templates table must be empty
            // beforehand.
            var t = new Template { Name = project.Name, ProjectJson = JsonHelper.Serialize(project), IsGenerated = generated };
            t.Id = AppServices.Templates.Insert(t);
            var view = new TemplatesView();
            view.OnActivated();
            // Selecting the row makes the screen's selection-dependent buttons act on this
            // template.
            Field<DataGridView>(view, "Grid").Rows[0].Selected = true;
            return (t, view);
        }

        /// <summary>
        /// Call wraps exceptions in TargetInvocationException; only a Win32Exception inside one is
        /// swallowed, and any other failure still fails the test.
        /// </summary>
        private static void ThrowsOnlyWithoutAViewer(Action open)
        {
            // Mono has no shell to open a file or explorer.exe: the screen got as far as handing the path on.
            try { open(); } catch (TargetInvocationException e) when (e.InnerException is Win32Exception) { }
        }

        // ─────────────────────────────── job 10: new template, designed and saved

        [Fact]
        public void New_template_is_designed_from_the_templates_screen_and_saved_on_closing()
        {
            AppWorkspace.Open();
            // Yes answers the save-before-closing prompt, so closing the designer saves the
            // project.
            using var boxes = new MessageBoxes(DialogResult.Yes);
            var view = new TemplatesView();
            // The name dialog opens first and the designer second, and each timer waits for its
            // own form type.
            using var name = Submit(("name", "نصفي"), ("paper", (int)PaperSize.Letter), ("margin", 10));
            using var design = When<TemplateDesignerForm>(f => { Click(f, "مجموعة أسئلة"); f.Close(); });

            Click(view, "إضافة +");

            var t = AppServices.Templates.GetAll(null).Single();
            var project = Project(t.Id);
            Assert.Equal(("نصفي", PaperSize.Letter, 10.0, 2), (t.Name, t.PaperSize, project.MarginMm, t.Version));
            // The added question block numbers on from 51, and the project counts 65 questions in
            // all.
            Assert.Equal((65, 51), (project.TotalQuestions, project.Elements.OfType<BubbleBlockElement>().Last().StartNumber));
            Assert.Contains("هل تريد حفظ التغييرات قبل الإغلاق؟", boxes.Texts);
        }

        [Fact]
        public void Designer_moves_resizes_undoes_copies_orders_layers_edits_properties_validates_and_saves()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var (t, _) = Stored(GeneratedSheet.DefaultProject());
            using var f = new TemplateDesignerForm(t);
            TemplateElement Block(string name) => Field<TemplateProject>(f, "_project").Elements.Single(e => e.Name == name);

            Drag(f, 150, 100, 140, 105);      // move مجموعة1 (110,58 80×215) by -10,+5 mm
            Drag(f, 180, 278, 180, 248);      // its bottom-right handle up by 30 mm
            // The second drag grabs the moved block's bottom-right corner at (100+80, 63+215) =
            // (180, 278) and lifts it 30 mm, so the height goes from 215 to 185.
            Assert.Equal((100.0, 63.0, 80.0, 185.0), (Block("مجموعة1").X, Block("مجموعة1").Y, Block("مجموعة1").Width, Block("مجموعة1").Height));
            // Two undos revert the resize and then the move.
            Key(f, Keys.Control | Keys.Z);
            Key(f, Keys.Control | Keys.Z);
            Assert.Equal((110.0, 215.0), (Block("مجموعة1").X, Block("مجموعة1").Height));
            // One redo reapplies only the move, so X returns to 100 while the height stays 215.
            Key(f, Keys.Control | Keys.Y);
            Assert.Equal((100.0, 215.0), (Block("مجموعة1").X, Block("مجموعة1").Height));

            Drag(f, 140, 100, 140, 100);      // a plain click on it keeps the resize to redo
            Key(f, Keys.Control | Keys.Y);
            // The click in between did not clear the redo stack, so the resize comes back.
            Assert.Equal(185.0, Block("مجموعة1").Height);
            Drag(f, 140, 100, 140, 100);      // select it, copy, paste: a copy 5 mm off, on top, with the same numbers
            Key(f, Keys.Control | Keys.C);
            Key(f, Keys.Control | Keys.V);
            var copy = (BubbleBlockElement)Block("مجموعة3");
            var layers = Field<ListBox>(f, "_layers");
            // The paste lands 5 mm off the original at (100+5, 63+5) and appears first in the
            // layers list, which means on top.
            Assert.Equal((105.0, 68.0, 1, copy), (copy.X, copy.Y, copy.StartNumber, Field<TemplateElement>(layers.Items[0], "Element")));
            // After the layer command, the copy is the last entry in the layers list, and
            // selecting that entry puts it in the property grid.
            Command(f, "للخلف");
            layers.SelectedIndex = layers.Items.Count - 1;
            var grid = Field<PropertyGrid>(f, "_properties");
            Assert.Same(copy, grid.SelectedObject);
            Command(f, "فحص القالب");
            // The copy repeats its original's question numbers, so validation reports overlapping
            // numbers.
            Assert.Contains("تداخل في أرقام الأسئلة", boxes.Texts.Last());

            // the grid sets the value, then raises PropertyValueChanged with the old one (as on Windows; Mono's grid passes the new one)
            GridItem Find(GridItem i, string name) => i.PropertyDescriptor?.Name == name ? i : i.GridItems.Cast<GridItem>().Select(x => Find(x, name)).FirstOrDefault(x => x != null);
            GridItem Row(string name)
            {
                var root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                return Find(root, name);
            }
            var startNumber = Row("StartNumber");
            // The value is set first and the event then carries the old value 1, which is what the
            // designer records for undo.
            startNumber.PropertyDescriptor.SetValue(copy, 51);
            Call(grid, "OnPropertyValueChanged", new PropertyValueChangedEventArgs(startNumber, 1));
            Key(f, Keys.Control | Keys.Z);    // a property edit is undone and redone like any other
            Assert.Equal(1, ((BubbleBlockElement)Block("مجموعة3")).StartNumber);
            Key(f, Keys.Control | Keys.Y);
            Command(f, "فحص القالب");
            // Moving the copy's numbering to 51 clears the overlap and gives 75 questions in all.
            Assert.Equal("القالب سليم.\nإجمالي الأسئلة: 75", boxes.Texts.Last());

            Drag(f, 3, 45, 30, 60);           // a rubber band over the frame and مجموعة2: one grid row edits both
            var selected = grid.SelectedObjects.Cast<TemplateElement>().ToArray();
            Assert.Equal(new[] { "إطار", "مجموعة2" }, selected.Select(e => e.Name));
            foreach (var e in selected) e.Locked = true;
            // One event for a multi-selection edit is recorded as one step, so a single undo
            // unlocks both elements.
            Call(grid, "OnPropertyValueChanged", new PropertyValueChangedEventArgs(Row("Locked"), false));
            Assert.All(selected, e => Assert.True(e.Locked));
            Key(f, Keys.Control | Keys.Z);
            Assert.DoesNotContain(Field<TemplateProject>(f, "_project").Elements, e => e.Locked);

            Key(f, Keys.Control | Keys.S);
            // Ctrl+S saves the project, and the version reaches 2.
            Assert.Equal(2, AppServices.Templates.GetById(t.Id).Version);
            // The copy has the lowest ZOrder, with its redone StartNumber and pasted position, so
            // the layer change and the edits survived saving.
            var bottom = (BubbleBlockElement)Project(t.Id).Elements.OrderBy(e => e.ZOrder).First();
            Assert.Equal(("مجموعة3", 51, 105.0), (bottom.Name, bottom.StartNumber, bottom.X));
        }

        // ─────────────────────────────── job 11: generate, preview, open the folder

        [Fact]
        public void Template_is_generated_from_the_designer_then_previewed_and_its_folder_opened_from_the_screen()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var (t, view) = Stored(GeneratedSheet.DefaultProject());
            // The designer's generate command runs, and then the designer is closed; the Edit
            // click opens it.
            using var design = When<TemplateDesignerForm>(f => { Command(f, "توليد / تجهيز"); f.Close(); });

            Click(view, "تعديل");

            var stored = AppServices.Templates.GetById(t.Id);
            // Output goes to a folder named after the template id inside the templates folder.
            Assert.Equal((true, Path.Combine(AppPaths.Templates, "template-" + t.Id)), (stored.IsGenerated, stored.OutputDir));
            Assert.All(new[] { "AnswerSheet.png", "AnswerSheet.omr" }, file => Assert.True(File.Exists(Path.Combine(stored.OutputDir, file))));
            var grid = Field<DataGridView>(view, "Grid");
            // The grid shows the generated flag after generation; the row is selected again before
            // the preview and open-folder buttons.
            Assert.Equal("نعم", grid.Rows[0].Cells["Generated"].Value);
            grid.Rows[0].Selected = true;
            ThrowsOnlyWithoutAViewer(() => Click(view, "معاينة الورقة"));
            ThrowsOnlyWithoutAViewer(() => Click(view, "فتح مجلد المخرجات"));
            // Exactly one message box appears, the generation summary for 50 questions; preview
            // and open-folder add none.
            Assert.StartsWith("تم توليد ورقة الإجابة ونمط التمييز (50 سؤالاً)", boxes.Texts.Single());
        }

        [Theory]
        [InlineData("معاينة الورقة", "القالب لم يُولَّد بعد. افتحه في المصمّم واضغط «توليد».")]
        [InlineData("فتح مجلد المخرجات", "لا يوجد مجلد مخرجات بعد — ولّد القالب أولاً.")]
        [InlineData("طباعة نماذج الطلاب PDF", "ولّد القالب أولاً من المصمّم.")]
        public void A_template_not_yet_generated_is_neither_previewed_opened_nor_printed(string button, string warning)
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var (_, view) = Stored(GeneratedSheet.DefaultProject());

            Click(view, button);

            // The template is stored as not generated, so each button shows exactly one warning
            // and does nothing else.
            Assert.Equal(warning, boxes.Texts.Single());
        }

        // ─────────────────────────────── job 12: external template from a scanned blank sheet

        [Fact]
        public void External_template_is_made_from_a_scanned_blank_sheet_with_a_drawn_region_and_detected_bubbles()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes(DialogResult.Yes);
            // a blank printed sheet: 10 questions × 4 bubbles of 7 mm, 10 mm apart, from (100, 60) mm
            var blank = SyntheticScan.Save(g =>
            {
                // Each 7 mm bubble sits in the middle of a 10 mm cell: the first spans 101.5 to
                // 108.5 mm with its centre at 105, the middle of the 100 to 110 cell.
                for (int q = 0; q < 10; q++)
                    for (int o = 0; o < 4; o++) g.DrawEllipse(new Pen(Color.Black, 2), SyntheticScan.Px(101.5 + o * 10, 61.5 + q * 10, 7, 7));
            });
            var view = new TemplatesView();
            // The timers cover the file pick, then the name dialog, then the designer, in the
            // order the button opens them.
            using var pick = PickFile(blank);
            using var info = Submit(("name", "ورقة الوزارة"));
            using var design = When<TemplateDesignerForm>(f =>
            {
                Click(f, "قيمة منطقية (غياب)");
                // The boolean region is drawn from (20,20) to (30,30) mm, giving the 10×10 box
                // asserted below.
                Drag(f, 20, 20, 30, 30);
                Command(f, "اكتشاف الفقاعات");
                f.Close();
            });

            Click(view, "قالب من ورقة ممسوحة...");

            var project = Project(AppServices.Templates.GetAll(null).Single().Id);
            Assert.True(project.IsExternal && File.Exists(project.BackgroundImagePath));
            // The scanned background is kept inside the templates folder, not at the scan's
            // original path.
            Assert.Equal(AppPaths.Templates, Path.GetDirectoryName(project.BackgroundImagePath));
            Near(new[] { 20.0, 20, 10, 10 }, project.Elements.OfType<BooleanElement>().Single());
            var block = project.Elements.OfType<BubbleBlockElement>().Single();
            Assert.Equal((1, 10, 4), (block.StartNumber, block.QuestionCount, block.OptionsCount));
            // Four options by 10 mm gives a width of 40, and ten questions by 10 mm gives a height
            // of 100, from (100, 60).
            Near(new[] { 100.0, 60, 40, 100 }, block);     // the block's cells around the printed bubbles
            Assert.Contains(boxes.Texts, x => x.StartsWith("تم الكشف عن 1 مجموعة أسئلة (إجمالي 10 سؤالاً)"));
        }

        [Fact]
        public void External_template_keeps_the_paper_size_and_orientation_chosen_for_it_when_left_unchanged()
        {
            AppWorkspace.Open();
            // No discards the designer's changes, so the paper size and orientation can only come
            // from the name dialog.
            using var boxes = new MessageBoxes(DialogResult.No);   // the designer's changes, if any, are not saved
            var view = new TemplatesView();
            using var pick = PickFile(SyntheticScan.Save(g => { }));
            using var info = Submit(("name", "ورقة"), ("paper", (int)PaperSize.A5), ("orient", (int)PageOrientation.Landscape));
            using var design = When<TemplateDesignerForm>(f => f.Close());

            Click(view, "قالب من ورقة ممسوحة...");

            var t = AppServices.Templates.GetAll(null).Single();
            Assert.Equal((PaperSize.A5, PageOrientation.Landscape), (t.PaperSize, t.Orientation));
        }

        /// <summary>An element's place and size in mm, within a millimetre (a pixel of the fitted page, the detector's edges).</summary>
        private static void Near(double[] expected, TemplateElement e) =>
            Assert.All(expected.Zip(new[] { e.X, e.Y, e.Width, e.Height }, (x, a) => a - x), d => Assert.InRange(d, -1, 1));

        // ─────────────────────────────── job 14: personalised student sheets as one PDF

        [Fact]
        public void Personalised_sheets_of_the_chosen_class_are_printed_as_one_PDF_with_a_page_per_student()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            // Two of the three students are in class 1/أ, so two sheets are expected.
            foreach (var (code, name, cls) in new[] { ("101", "أحمد", "1/أ"), ("102", "سارة", "1/ب"), ("103", "ليلى", "1/أ") })
                AppServices.Students.Insert(new Student { Code = code, Name = name, Grade = "الأول", ClassName = cls });
            var (t, view) = Stored(GeneratedSheet.DefaultProject(), generated: true);
            using var pick = Submit(("class", "1/أ"));

            ThrowsOnlyWithoutAViewer(() => Click(view, "طباعة نماذج الطلاب PDF"));

            using (var pdf = PdfReader.Open(Directory.GetFiles(AppPaths.Exports, "*.pdf").Single(), PdfDocumentOpenMode.Import))
                Assert.Equal(2, pdf.PageCount);
            // One personalised PNG is written for each student of the chosen class, under the
            // template's students folder.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(AppPaths.Templates, "template-" + t.Id, "students"), "*.png").Length);
            Assert.StartsWith("تم إنشاء ملف PDF يحوي 2 نموذجاً مخصّصاً.", boxes.Texts.Single());
        }

        // ─────────────────────────────── job 16: answer key and scoring policy

        private static Exam ExamOn(TemplateProject project, string outputDir = null)
        {
            // The template counts as generated only when an output folder is given, and the exam
            // is read back from the database so its id and stored values are present.
            var t = new Template { Name = "قالب", ProjectJson = JsonHelper.Serialize(project), OutputDir = outputDir, IsGenerated = outputDir != null };
            t.Id = AppServices.Templates.Insert(t);
            return AppServices.Exams.GetById(AppServices.Exams.Insert(new Exam { Title = "نصفي", TemplateId = t.Id }));
        }

        private static void Quick(AnswerKeyForm form, string input)
        {
            // Single requires the form to hold exactly one such text box, the quick-entry field.
            All(form).OfType<ModernTextBox>().Single().Text = input;
            Click(form, "تطبيق");
        }

        /// <summary>
        /// Each row's second and third cells are joined, and the rows are separated by spaces, so
        /// an empty row leaves an empty slot, as in "A BD C ".
        /// </summary>
        private static string Answers(AnswerKeyForm form) => string.Join(" ",
            Field<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[1].Value}{r.Cells[2].Value}"));

        [Fact]
        public void Answer_key_and_policy_are_entered_and_saved_with_the_total_marks()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var exam = ExamOn(GeneratedSheet.DefaultProject());
            using var form = new AnswerKeyForm(exam);

            // 52 letters are typed, but the key below holds only 50 rows, so letters beyond the
            // last question are dropped.
            Quick(form, string.Concat(Enumerable.Repeat("ABCD", 13)));
            Field<NumericUpDown>(form, "_correctMark").Value = 2;
            Click(form, "تعبئة الوزن للكل");
            Field<CheckBox>(form, "_negativeEnabled").Checked = true;
            Field<NumericUpDown>(form, "_negativeValue").Value = 0.5M;
            Field<ModernComboBox>(form, "_multiMark").SelectedIndex = 2;
            Click(form, "حفظ المفتاح والسياسة");

            var key = AppServices.Exams.GetAnswerKey(exam.Id);
            // The answers repeat A to D from question 1, and every weight is 2 because the
            // fill-weight button copied the correct mark to every row.
            Assert.Equal(Enumerable.Range(1, 50).Select(q => "ABCD"[(q - 1) % 4] + ":2"), key.Select(k => k.CorrectOptions + ":" + k.Weight));
            var saved = AppServices.Exams.GetById(exam.Id);
            var policy = JsonHelper.Deserialize<ScoringPolicy>(saved.ScoringPolicyJson);
            Assert.Equal((2.0, true, 0.5, MultiMarkPolicy.SendToReview), (policy.CorrectMark, policy.EnableNegativeMarking, policy.DefaultNegativeMark, policy.MultiMark));
            // The total is 50 questions × 2 marks = 100.
            Assert.Equal(100, saved.TotalMarks);
            Assert.Equal("تم حفظ مفتاح الإجابة (50 سؤال موضوعي، الدرجة الكلية 100).", boxes.Texts.Single());
        }

        [Theory]
        [InlineData("abcd", "A B C D")]
        [InlineData("1=A 2=bd,3=C", "A BD C ")]
        [InlineData("١=A ٢=BD ٣=C", "A BD C ")]
        public void Quick_entry_takes_a_string_of_answers_or_number_equals_answer(string input, string grid)
        {
            AppWorkspace.Open();
            // This template has 4 questions, so a fourth missing answer shows as a trailing empty
            // slot.
            using var form = new AnswerKeyForm(ExamOn(GridRecognitionTests.External()));

            Quick(form, input);

            Assert.Equal(grid, Answers(form));
        }

        [Fact]
        public void Quick_entry_gives_each_question_only_its_own_block_s_options_to_pick()
        {
            AppWorkspace.Open();
            var project = new TemplateProject { IsExternal = true };
            project.Elements.Add(new BubbleBlockElement { StartNumber = 1, QuestionCount = 2, OptionsCount = 4 });
            project.Elements.Add(new BubbleBlockElement { StartNumber = 3, QuestionCount = 2, OptionsCount = 2 });
            using var form = new AnswerKeyForm(ExamOn(project));

            Quick(form, "ABCB");

            Assert.Equal("A B C B", Answers(form));
            // Every chosen answer must be among its own row's combo items, so each row's choices
            // come from the block that holds its question.
            Assert.All(Field<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>(),
                r => Assert.Contains(r.Cells[1].Value, ((DataGridViewComboBoxCell)r.Cells[1]).Items.Cast<object>()));
        }

        [Theory]
        [InlineData(DialogResult.Yes, 8.5)]
        [InlineData(DialogResult.No, 100)]
        public void Total_marks_are_the_weights_of_answered_uncancelled_questions_plus_the_essay_maximum(DialogResult keepBlanks, double total)
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes(keepBlanks);
            var exam = ExamOn(GridRecognitionTests.External());   // 4 questions and a teacher's score row 0..5
            using var form = new AnswerKeyForm(exam);
            Field<NumericUpDown>(form, "_correctMark").Value = 1.5M;
            Quick(form, "1=A 2=B 3=CD");
            var rows = Field<DataGridView>(form, "_grid").Rows;
            // Question 1 gets weight 2, question 2 is marked cancelled, and question 3's weight is
            // blanked; question 4 gets no answer.
            rows[0].Cells[3].Value = "2";
            rows[1].Cells[5].Value = true;
            rows[2].Cells[3].Value = "";

            Click(form, "حفظ المفتاح والسياسة");

            Assert.StartsWith("الأسئلة التالية بلا إجابة (ستُستثنى من المفتاح):\n4", boxes.Texts[0]);
            // With Yes, the total is 2 (Q1) + 1.5 (Q3, the blank weight saved as the 1.5 correct
            // mark) + 5 (teacher's row maximum) = 8.5, with cancelled Q2 left out. With No, no key
            // rows are stored and the total is 100.
            Assert.Equal(total, AppServices.Exams.GetById(exam.Id).TotalMarks);
            Assert.Equal(keepBlanks == DialogResult.Yes ? new[] { "1:A:2:False", "2:B:1:True", "3:CD:1.5:False" } : new string[0],
                AppServices.Exams.GetAnswerKey(exam.Id).Select(k => $"{k.QuestionNo}:{k.CorrectOptions}:{k.Weight}:{k.IsCancelled}"));
        }

        [Fact]
        public void Answer_key_is_read_from_the_teachers_filled_model_sheet()
        {
            AppWorkspace.Open();
            using var boxes = new MessageBoxes();
            var project = GeneratedSheet.DefaultProject();
            var folder = AppServices.TemplateGeneration.Generate(project, 1).Value;
            // Question 9 is left unshaded and question 7 gets two marks; the others follow
            // "ABCD"[q % 4], so question 1 is B and question 4 is A.
            var marks = Enumerable.Range(1, 50).Where(q => q != 9).ToDictionary(q => "Q" + q, q => q == 7 ? "BD" : "ABCD"[q % 4].ToString());
            var model = GeneratedSheet.Fill(Path.Combine(folder, "AnswerSheet.png"), folder, marks);
            using var form = new AnswerKeyForm(ExamOn(project, folder));
            using var pick = PickFile(model);

            Click(form, "قراءة من ورقة نموذج المعلم...");

            // 49 answers are filled, which is 50 minus unshaded question 9, whose slot stays empty
            // in the grid.
            Assert.Equal(string.Join(" ", Enumerable.Range(1, 50).Select(q => marks.TryGetValue("Q" + q, out var m) ? m : "")), Answers(form));
            Assert.StartsWith("تمت تعبئة 49 إجابة من ورقة النموذج.\nأسئلة بلا تظليل (تُركت فارغة = مستثناة من التصحيح): 1", boxes.Texts.Single());
        }
    }
}
