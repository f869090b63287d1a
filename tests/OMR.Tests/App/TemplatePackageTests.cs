/*
 * Round-trips a template through the package format. It builds an external template whose
 * background and image element both point at one PNG, exports it, deletes the PNG, and imports the
 * package, so the imported images can only come from the package itself. It then hands the
 * importer a plain text file with the package extension and checks that it is refused.
 */
using System.Drawing.Imaging;
using OMR.App;
using OMR.App.Services;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using Xunit;

namespace OMR.Tests.App
{
    public class TemplatePackageTests
    {
        [Fact]
        public void A_template_exported_as_a_package_imports_back_with_its_images_and_other_files_are_refused()
        {
            AppWorkspace.Open();
            var folder = TestWorkspace.NewFolder();
            var sheet = Path.Combine(folder, "blank-sheet.png");
            using (var bmp = new System.Drawing.Bitmap(60, 80)) bmp.Save(sheet, ImageFormat.Png);
            var project = new TemplateProject { Name = "ورقة خارجية", IsExternal = true, BackgroundImagePath = sheet };
            project.Elements.Add(new ImageElement { ImagePath = sheet });
            project.Elements.Add(new BubbleBlockElement { X = 20, Y = 20, Width = 60, Height = 100, QuestionCount = 10, OptionsCount = 4 });
            var template = new Template { Name = project.Name, ProjectJson = JsonHelper.Serialize(project), IsGenerated = true };
            template.Id = AppServices.Templates.Insert(template);

            var package = Path.Combine(folder, "قالب.omrtpl");
            Assert.True(TemplatePackageService.Export(template, package).Success);
            var original = File.ReadAllBytes(sheet);
            // Deleting the source image here means the byte comparison below can only pass if the
            // package carried its own copy.
            File.Delete(sheet);
            var imported = TemplatePackageService.Import(package);

            Assert.True(imported.Success, imported.Message);
            var back = AppServices.Templates.GetById(imported.Value.Id);
            Assert.NotEqual(template.Id, back.Id);
            Assert.True(back.IsGenerated);
            var p = JsonHelper.Deserialize<TemplateProject>(back.ProjectJson);
            Assert.Equal(10, p.TotalQuestions);
            // Import rewrites the background path to a file under the app's templates folder.
            Assert.StartsWith(AppPaths.Templates, p.BackgroundImagePath);
            Assert.Equal(original, File.ReadAllBytes(p.BackgroundImagePath));
            // The image element shared the background file, and it is rewritten to that same new
            // path.
            Assert.Equal(p.BackgroundImagePath, p.Elements.OfType<ImageElement>().Single().ImagePath);

            var notPackage = Path.Combine(folder, "other.omrtpl");
            File.WriteAllText(notPackage, "ليست حزمة");
            var refused = TemplatePackageService.Import(notPackage);
            Assert.False(refused.Success);
            Assert.Contains("ليس حزمة قالب", refused.Message);
            // FileShare.None makes this open throw if Import still holds a handle on the refused
            // file.
            File.Open(notPackage, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();   // not left open
            // Two rows: the original and the imported copy, since the refused file added none.
            Assert.Equal(2, AppServices.Templates.GetAll().Count);
        }
    }
}
