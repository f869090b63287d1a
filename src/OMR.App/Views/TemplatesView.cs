/*
 * Lists answer-sheet templates in a grid and handles their lifecycle: create, edit, delete,
 * export, import, preview and printing personalised sheets. New templates come either from a
 * built-in starter layout or from a scanned blank sheet used as a background. Each one is stored
 * with its design serialised as TemplateProject JSON in ProjectJson. Create and edit both end in
 * the modal designer, followed by a grid reload. Preview, output folder and student printing only
 * work after the designer has generated output, which they detect through IsGenerated and
 * OutputDir.
 */
using OMR.App.Services;
using OMR.App.UI;
using OMR.Common;
using OMR.Common.Extensions;
using OMR.Core;
using OMR.Core.Designer;
using OMR.Core.Entities;

namespace OMR.App.Views;

public class TemplatesView : CrudViewBase<Template>
{
    public override string Title => "قوالب أوراق الإجابة";

    public TemplatesView() : base(allowEdit: true)
    {
        Toolbar.Height = 96;
        Toolbar.Controls.Add(UiKit.Button("قالب من ورقة ممسوحة...", Theme.Accent, (s, e) => AddExternalTemplate()));
        Toolbar.Controls.Add(UiKit.Button("طباعة نماذج الطلاب PDF", Theme.Warning, (s, e) => GenerateForStudents()));
        Toolbar.Controls.Add(UiKit.GhostButton("تصدير القالب...", (s, e) => ExportTemplate()));
        Toolbar.Controls.Add(UiKit.GhostButton("استيراد قالب...", (s, e) => ImportTemplate()));
        Toolbar.Controls.Add(UiKit.GhostButton("معاينة الورقة", (s, e) => Preview()));
        Toolbar.Controls.Add(UiKit.GhostButton("فتح مجلد المخرجات", (s, e) => OpenOutput()));
    }

    private void ExportTemplate()
    {
        var t = Selected;
        if (t == null) { UiKit.Warn("حدد قالباً أولاً."); return; }
        // The suggested file name passes through Safe, so a template name containing characters
        // such as '/' or ':' still yields a valid default name.
        using var dlg = new SaveFileDialog { Filter = "حزمة قالب OMR|*.omrtpl", FileName = Safe(t.Name) + ".omrtpl" };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The export result is only audited when it succeeds. The success message is shown
        // together with result.Value.
        var result = TemplatePackageService.Export(t, dlg.FileName);
        if (result.Success)
        {
            AppServices.Audit.Log("تصدير قالب", "Template", t.Id, Path.GetFileName(dlg.FileName));
            UiKit.Info(result.Message + "\n" + result.Value);
        }
        else UiKit.Error(result.Message);
    }

    private void ImportTemplate()
    {
        using var dlg = new OpenFileDialog { Filter = "حزمة قالب OMR|*.omrtpl|كل الملفات|*.*" };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // On success, the audit entry uses the Id and Name of the imported template, and Reload
        // makes the new row appear in the grid.
        var result = TemplatePackageService.Import(dlg.FileName);
        if (result.Success)
        {
            AppServices.Audit.Log("استيراد قالب", "Template", result.Value.Id, result.Value.Name);
            UiKit.Info(result.Message);
            Reload();
        }
        else UiKit.Error(result.Message);
    }

    private void AddExternalTemplate()
    {
        using var pick = new OpenFileDialog
        {
            Title = "اختر صورة الورقة المرجعية (سكان لورقة فارغة)",
            Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
        };
        if (pick.ShowDialog(FindForm()) != DialogResult.OK) return;

        // معلومات الورقة الأصلية: حجمها واتجاهها.
        var info = new FieldDialog("قالب من ورقة خارجية", 460)
            .AddText("name", "اسم القالب", Path.GetFileNameWithoutExtension(pick.FileName), required: true)
            .AddCombo("paper", "مقاس الورقة الأصلية", new List<(object, string)>
            {
                ((int)PaperSize.A4, "A4 (210×297 مم)"),
                ((int)PaperSize.A5, "A5 (148×210 مم)"),
                ((int)PaperSize.Letter, "Letter (216×279 مم)"),
            })
            .AddCombo("orient", "اتجاه الورقة", new List<(object, string)>
            {
                ((int)PageOrientation.Portrait, "طولي (Portrait)"),
                ((int)PageOrientation.Landscape, "عرضي (Landscape)"),
            });
        if (info.ShowDialog(FindForm()) != DialogResult.OK) return;

        try
        {
            // حفظ الصورة المرجعية داخل مجلد القوالب.
            Directory.CreateDirectory(AppPaths.Templates);
            // The scan is re-encoded as PNG whatever its source format, so the stored reference
            // file always has a .png extension.
            var refFile = Path.Combine(AppPaths.Templates, $"external-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // The using block disposes the source image right after saving, which releases the
            // picked file.
            using (var src = Image.FromFile(pick.FileName))
                src.Save(refFile, System.Drawing.Imaging.ImageFormat.Png);

            var project = new TemplateProject
            {
                Name = info.GetText("name"),
                IsExternal = true,
                BackgroundImagePath = refFile,
                PaperSize = (PaperSize)(int)info.GetComboValue("paper"),
                Orientation = (PageOrientation)(int)info.GetComboValue("orient"),
                MarginMm = 0,   // إحداثيات العناصر تُقاس من حافة الصورة ذاتها
            };
            // لا عناصر افتراضية: تُضاف لاحقاً من المصمّم
            var entity = new Template
            {
                Name = project.Name,
                PaperSize = project.PaperSize,
                Orientation = project.Orientation,
                ProjectJson = JsonHelper.Serialize(project),
                IsGenerated = true,
            };
            // The Id returned by Insert is written back before the audit and designer steps, so
            // both work with the stored row.
            entity.Id = AppServices.Templates.Insert(entity);
            AppServices.Audit.Log("إنشاء قالب خارجي", "Template", entity.Id, entity.Name);
            OpenDesigner(entity);
        }
        catch (Exception ex) { UiKit.Error("تعذّر استيراد الصورة: " + ex.Message); }
    }

    protected override void ConfigureColumns(DataGridView grid)
    {
        grid.Columns.Add("Name", "اسم القالب");
        grid.Columns.Add("Questions", "الأسئلة");
        grid.Columns.Add("Generated", "مولَّد؟");
        grid.Columns.Add("Version", "الإصدار");
        grid.Columns.Add("Modified", "آخر تعديل");
        // A weight of 200 gives the name column twice the share of a column at the default weight
        // of 100.
        grid.Columns["Name"].FillWeight = 200;
    }

    protected override List<Template> LoadData(string search) =>
        AppServices.Templates.GetAll(search.TrimToNull());

    protected override object[] GetRow(Template t)
    {
        // If ProjectJson cannot be deserialised, project is null and the questions column shows 0.
        // A template that was never modified shows its creation time instead.
        var project = JsonHelper.Deserialize<TemplateProject>(t.ProjectJson);
        return new object[]
        {
            t.Name, project?.TotalQuestions ?? 0, t.IsGenerated ? "نعم" : "لا", t.Version,
            (t.ModifiedAt ?? t.CreatedAt).ToDisplay(),
        };
    }

    protected override void OnAdd()
    {
        // Margins default to 8 and are limited to 0–30. A5 is offered only for external templates,
        // not here.
        var dlg = new FieldDialog("قالب جديد", 460)
            .AddText("name", "اسم القالب", required: true)
            .AddCombo("paper", "مقاس الورق", new List<(object, string)>
            {
                ((int)PaperSize.A4, "A4 (210×297 مم)"),
                ((int)PaperSize.Letter, "Letter (216×279 مم)"),
            })
            .AddCombo("orient", "اتجاه الورقة", new List<(object, string)>
            {
                ((int)PageOrientation.Portrait, "طولي (Portrait)"),
                ((int)PageOrientation.Landscape, "عرضي (Landscape)"),
            })
            .AddNumber("margin", "الهوامش (مم)", 8, 0, 30);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // The starter layout is built first, and the dialog's paper, orientation and margin then
        // overwrite its values.
        var project = DefaultProject(dlg.GetText("name"));
        project.PaperSize = (PaperSize)(int)dlg.GetComboValue("paper");
        project.Orientation = (PageOrientation)(int)dlg.GetComboValue("orient");
        project.MarginMm = (double)dlg.GetNumber("margin");

        var entity = new Template
        {
            Name = project.Name,
            PaperSize = project.PaperSize,
            Orientation = project.Orientation,
            ProjectJson = JsonHelper.Serialize(project),
        };
        entity.Id = AppServices.Templates.Insert(entity);
        AppServices.Audit.Log("إنشاء قالب", "Template", entity.Id, entity.Name);
        OpenDesigner(entity);
    }

    protected override void OnEdit(Template item) => OpenDesigner(item);

    protected override void OnDelete(Template item)
    {
        if (!UiKit.Confirm($"حذف القالب «{item.Name}»؟")) return;
        try
        {
            // Only InvalidOperationException from Delete is shown as a warning. Any other
            // exception is not caught here.
            AppServices.Templates.Delete(item.Id);
            AppServices.Audit.Log("حذف قالب", "Template", item.Id, item.Name);
            Reload();
        }
        catch (InvalidOperationException ex) { UiKit.Warn(ex.Message); }
    }

    // ═══════════════════════════════════════════════════
    //  المصمّم
    // ═══════════════════════════════════════════════════

    private void OpenDesigner(Template template)
    {
        using var frm = new Forms.TemplateDesignerForm(template);
        frm.ShowDialog(FindForm());
        // Reload runs however the designer was closed, so the grid reflects anything saved inside
        // it.
        Reload();
    }

    private void Preview()
    {
        var t = Selected;
        if (t == null) { UiKit.Warn("حدد قالباً أولاً."); return; }
        var png = t.OutputDir == null ? null : Path.Combine(t.OutputDir, "AnswerSheet.png");
        // Preview needs all three conditions: the flag is set, an output folder is known, and
        // AnswerSheet.png exists in it.
        if (!t.IsGenerated || png == null || !File.Exists(png))
        {
            UiKit.Warn("القالب لم يُولَّد بعد. افتحه في المصمّم واضغط «توليد».");
            return;
        }
        System.Diagnostics.Process.Start(png);
    }

    /// <summary>توليد نسخ مخصّصة للطلاب المحددين وتجميعها ملف PDF واحد.</summary>
    private void GenerateForStudents()
    {
        var t = Selected;
        if (t == null) { UiKit.Warn("حدد قالباً أولاً."); return; }
        if (!t.IsGenerated) { UiKit.Warn("ولّد القالب أولاً من المصمّم."); return; }
        var project = Common.JsonHelper.Deserialize<OMR.Core.Designer.TemplateProject>(t.ProjectJson);
        if (project == null) { UiKit.Error("تعذّر قراءة مشروع القالب."); return; }

        // Only active students are offered. Options puts a null "all" entry first, then the
        // distinct, non-blank values sorted with the default string comparer.
        var all = AppServices.Students.GetAll().Where(s => s.IsActive).ToList();
        List<(object Value, string Text)> Options(IEnumerable<string> values) =>
            new List<(object Value, string Text)> { ((object?)null, "— الكل —") }
            .Concat(values.Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct().OrderBy(v => v).Select(v => ((object?)v, v))).ToList();

        using var pick = new FieldDialog("طباعة نماذج الطلاب PDF", 520)
            .AddCombo("grade", "الصف", Options(all.Select(s => s.Grade)))
            .AddCombo("section", "القسم", Options(all.Select(s => s.Section)))
            .AddCombo("class", "الفصل", Options(all.Select(s => s.ClassName)));
        if (pick.ShowDialog(FindForm()) != DialogResult.OK) return;

        // Choosing the "all" entry yields null through the as cast, which switches that filter
        // off. For example, grade "5" with section and class left at "all" keeps every active
        // student in grade 5.
        string? grade = pick.GetComboValue("grade") as string;
        string? section = pick.GetComboValue("section") as string;
        string? className = pick.GetComboValue("class") as string;
        var students = all
            .Where(s => (grade == null || s.Grade == grade)
                     && (section == null || s.Section == section)
                     && (className == null || s.ClassName == className))
            .OrderBy(s => s.ClassName).ThenBy(s => s.Name).ToList();
        if (students.Count == 0) { UiKit.Warn("لا يوجد طلاب مطابقون للفلاتر المحددة."); return; }

        var pdfPath = Path.Combine(AppPaths.Exports,
            $"نماذج-الطلاب-{Safe(t.Name)}-{DateTime.Now:yyyyMMdd-HHmm}.pdf");

        // The bar's maximum is one step beyond the student count. For 30 students it is 31, and
        // step 31 is reported only after the PDF has been built.
        using var wait = new ProgressDialog("توليد نماذج الطلاب وتجميعها في PDF...", students.Count + 1);
        var task = Task.Run(() =>
        {
            var progress = new Progress<int>(wait.Report);
            var gen = AppServices.TemplateGeneration.GenerateForStudents(project, t.Id, students, progress);
            // A generation failure is rewrapped as Result<string>, so both branches of the lambda
            // return the same type as PdfFromImages.
            if (!gen.Success) return Result.Fail<string>(gen.Message);
            var pdf = AppServices.Reports.PdfFromImages(gen.Value!, pdfPath);
            ((IProgress<int>)progress).Report(students.Count + 1);
            return pdf;
        });
        wait.RunWith(task, FindForm());
        // task.Result is read only after RunWith returns.
        var result = task.Result;

        if (result.Success)
        {
            AppServices.Audit.Log("طباعة نماذج طلاب", "Template", t.Id,
                $"{students.Count} طالباً => {Path.GetFileName(pdfPath)}");
            UiKit.Info($"تم إنشاء ملف PDF يحوي {students.Count} نموذجاً مخصّصاً.\n{result.Value}");
            System.Diagnostics.Process.Start(result.Value!);
        }
        else UiKit.Error(result.Message);
    }

    private void OpenOutput()
    {
        var t = Selected;
        // The null-conditional covers both no selection and a template without an output folder.
        if (t?.OutputDir == null || !Directory.Exists(t.OutputDir))
        {
            UiKit.Warn("لا يوجد مجلد مخرجات بعد — ولّد القالب أولاً.");
            return;
        }
        System.Diagnostics.Process.Start("explorer.exe", t.OutputDir);
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '-', so "a/b" becomes "a-b".
    /// </summary>
    private static string Safe(string name) => string.Concat(name.Select(c =>
        Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

    /// <summary>
    /// The starter layout has a title, a barcode, a name field, a frame and two bubble blocks of 25
    /// questions with 4 options each. The block numbered 1–25 sits at the larger X and the block
    /// numbered 26–50 at the smaller one.
    /// </summary>
    private static TemplateProject DefaultProject(string name)
    {
        var p = new TemplateProject { Name = name };
        p.Elements.Add(new LabelElement
        {
            Name = "العنوان", Text = name,
            X = 45, Y = 8, Width = 120, Height = 12, FontSizePt = 16, Bold = true, Alignment = 1,
        });
        p.Elements.Add(new BarcodeElement { Name = "رمز", X = 172, Y = 8, Width = 24, Height = 30 });
        p.Elements.Add(new TextFieldElement { Name = "الاسم", Label = "اسم الطالب:", X = 25, Y = 32, Width = 120, Height = 10 });
        p.Elements.Add(new BoxElement { Name = "إطار", X = 14, Y = 52, Width = 182, Height = 228 });
        p.Elements.Add(new BubbleBlockElement { Name = "مجموعة1", X = 110, Y = 58, Width = 80, Height = 215, StartNumber = 1, QuestionCount = 25, OptionsCount = 4 });
        p.Elements.Add(new BubbleBlockElement { Name = "مجموعة2", X = 22, Y = 58, Width = 80, Height = 215, StartNumber = 26, QuestionCount = 25, OptionsCount = 4 });
        int z = 0;
        // ZOrder runs from 0 to 5 in the order the elements were added.
        foreach (var e in p.Elements) e.ZOrder = z++;
        return p;
    }
}
