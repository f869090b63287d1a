/*
 * Packs a template and its image files into a zip and restores it. Export copies each existing
 * image the project points to into a "files/" entry, rewrites those paths to entry names and
 * writes a template copy holding the rewritten project as the manifest. Import reads the manifest,
 * extracts the referenced entries into a new folder, points the paths at the extracted files and
 * inserts a new template row. Both directions rewrite paths through MapFiles and return failures
 * as a Result instead of throwing.
 */
using System.IO.Compression;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;

namespace OMR.App.Services;

/// <summary>حزمة قالب (.omrtpl): ملف zip يحوي القالب (template.json) والصور التي يشير إليها مشروعه (files/).</summary>
public static class TemplatePackageService
{
    private const string ManifestEntry = "template.json";

    public static Result<string> Export(Template template, string path)
    {
        try
        {
            var project = JsonHelper.Deserialize<TemplateProject>(template.ProjectJson)
                ?? throw new InvalidDataException("مشروع القالب فارغ أو تالف.");
            using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
            // Keyed by source path, ignoring case, so a file referenced twice is stored once and
            // both references get the same entry name.
            var packed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? Pack(string? file)
            {
                // Empty paths and missing files stay unchanged; Import then finds no entry by that
                // name and leaves them as they are.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return file;
                if (!packed.TryGetValue(file!, out var entry))
                {
                    // The running count keeps names unique when files share a name: C:\a\logo.png
                    // becomes files/0-logo.png and a later D:\b\logo.png becomes files/1-logo.png.
                    entry = "files/" + packed.Count + "-" + Path.GetFileName(file);
                    using (var source = File.OpenRead(file!)) using (var target = zip.CreateEntry(entry).Open()) source.CopyTo(target);
                    packed[file!] = entry;
                }
                return entry;
            }
            MapFiles(project, Pack);
            // Only these five properties reach the manifest; IsGenerated and OutputDir keep their
            // defaults in the copy.
            var copy = new Template
            {
                Name = template.Name, PaperSize = template.PaperSize, Orientation = template.Orientation,
                Version = template.Version, ProjectJson = JsonHelper.Serialize(project),
            };
            using (var writer = new StreamWriter(zip.CreateEntry(ManifestEntry).Open()))
                writer.Write(JsonHelper.Serialize(copy));
            return Result.Ok(path, $"تم تصدير القالب «{template.Name}» مع {packed.Count} ملف صورة.");
        }
        catch (Exception ex) { return Result.Fail<string>("تعذّر تصدير القالب: " + ex.Message, ex); }
    }

    public static Result<Template> Import(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            // A missing manifest raises InvalidDataException, which the first catch reports as an
            // invalid package; other errors, such as malformed JSON, fall to the general catch.
            var manifest = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException();
            Template template;
            using (var reader = new StreamReader(manifest.Open()))
                template = JsonHelper.Deserialize<Template>(reader.ReadToEnd());
            var project = JsonHelper.Deserialize<TemplateProject>(template?.ProjectJson) ?? throw new InvalidDataException();

            // A GUID folder per import stops repeated imports of one package from overwriting each
            // other's images; it is created only when a file is actually extracted.
            var folder = Path.Combine(AppPaths.Templates, "imported-" + Guid.NewGuid().ToString("N"));
            string? Unpack(string? name)
            {
                var entry = string.IsNullOrEmpty(name) ? null : zip.GetEntry(name);
                if (entry == null) return name;
                // GetFileName drops the "files/" prefix, so files/1-logo.png is written as
                // 1-logo.png.
                var target = Path.Combine(folder, Path.GetFileName(entry.FullName));
                if (!File.Exists(target))
                {
                    Directory.CreateDirectory(folder);
                    using (var source = entry.Open()) using (var file = File.Create(target)) source.CopyTo(file);
                }
                return target;
            }
            MapFiles(project, Unpack);

            // مخرجات التوليد لا تُنقل: القالب المولَّد يُعاد توليده، والقالب الخارجي جاهز كما هو.
            var imported = new Template
            {
                Name = template!.Name, PaperSize = template.PaperSize, Orientation = template.Orientation,
                Version = template.Version, ProjectJson = JsonHelper.Serialize(project), IsGenerated = project.IsExternal,
            };
            imported.Id = AppServices.Templates.Insert(imported);
            return Result.Ok(imported, $"تم استيراد القالب «{imported.Name}».");
        }
        catch (InvalidDataException ex) { return Result.Fail<Template>("الملف المختار ليس حزمة قالب OMR صالحة (.omrtpl).", ex); }
        catch (Exception ex) { return Result.Fail<Template>("تعذّر استيراد القالب: " + ex.Message, ex); }
    }

    /// <summary>يمرّ على كل مسارات الملفات في المشروع ويستبدلها.</summary>
    private static void MapFiles(TemplateProject project, Func<string?, string?> map)
    {
        // Only the background, ImageElement and LogoElement paths are visited; a file path held
        // anywhere else is exported as it stands and not packed.
        project.BackgroundImagePath = map(project.BackgroundImagePath);
        foreach (var image in project.Elements.OfType<ImageElement>()) image.ImagePath = map(image.ImagePath);
        foreach (var logo in project.Elements.OfType<LogoElement>()) logo.ImagePath = map(logo.ImagePath);
    }
}
