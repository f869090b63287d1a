/*
 * Turns a template design into a printable answer sheet and its recognition pattern. Render lays
 * out a PageMarkup in millimetres, four corner squares first and then every visible element in
 * ZOrder through AddElement, saves it as a .markup JSON file and hands it to OmrEngine, which
 * writes the outputs named after it into the folder. Generate renders once as
 * template-<id>/AnswerSheet; GenerateForStudents renders one sheet per student in a students
 * subfolder, filling name fields and encoding the code in barcodes. Temporary markup and barcode
 * files are deleted after each render, even when it fails.
 */
using System.Drawing.Imaging;
using System.Globalization;
using Aspose.OMR.Api;
using Aspose.OMR.Model;
using Newtonsoft.Json;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Interfaces;
using BarcodeFormat = ZXing.BarcodeFormat;
using BarcodeWriter = ZXing.BarcodeWriter;
using ZXing.Common;

namespace OMR.Recognition;

/// <summary>
/// توليد ورقة الإجابة من تصميم القالب: تُكتب عناصر الصفحة بالمليمتر (نصوص، خطوط، صور، فقاعات)
/// ثم يرسمها محرك OMR إلى AnswerSheet.png ويكتب نمط التمييز AnswerSheet.omr في مجلد القالب.
/// أسماء عناصر النمط: Q&lt;رقم السؤال&gt; قيمها تسميات الخيارات، وID لشبكة رقم الطالب.
/// </summary>
public class TemplateGenerationService : ITemplateGenerationService
{
    private const int Dpi = 200;
    /// <summary>
    /// About 0.3528 mm per point; used to turn font sizes into heights and back.
    /// </summary>
    private const double MmPerPt = 25.4 / 72;
    private readonly string _templatesFolder;

    public TemplateGenerationService(string templatesFolder)
    {
        _templatesFolder = templatesFolder;
    }

    public Result<string> Generate(TemplateProject project, int templateId)
    {
        try
        {
            var folder = Path.Combine(_templatesFolder, "template-" + templateId);
            Render(project, folder, "AnswerSheet", null);
            Log.Info("وُلِّد القالب {Id} في {Folder}", templateId, folder);
            return Result.Ok(folder, $"تم توليد ورقة الإجابة ونمط التمييز ({project.TotalQuestions} سؤالاً) في:\n{folder}");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "فشل توليد القالب {Id}", templateId);
            return Result.Fail<string>("تعذّر توليد القالب: " + ex.Message, ex);
        }
    }

    /// <summary>ورقة مخصّصة لكل طالب: اسمه في حقل الاسم وكوده في كل باركود. تُرجع مسارات الصور بالترتيب.</summary>
    public Result<List<string>> GenerateForStudents(TemplateProject project, int templateId,
        IEnumerable<Student> students, IProgress<int>? progress)
    {
        try
        {
            var folder = Path.Combine(_templatesFolder, "template-" + templateId, "students");
            var images = new List<string>();
            foreach (var student in students)
            {
                // Names run sheet-0001, sheet-0002 and so on, and progress reports how many are
                // done. An exception stops the loop and returns a failure, leaving the sheets
                // already rendered on disk.
                images.Add(Render(project, folder, $"sheet-{images.Count + 1:0000}", student));
                progress?.Report(images.Count);
            }
            return Result.Ok(images, $"تم توليد {images.Count} نموذجاً مخصّصاً.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "فشل توليد نماذج الطلاب للقالب {Id}", templateId);
            return Result.Fail<List<string>>("تعذّر توليد نماذج الطلاب: " + ex.Message, ex);
        }
    }

    private static string Render(TemplateProject project, string folder, string name, Student? student)
    {
        Directory.CreateDirectory(folder);
        var page = new PageMarkup { WidthMm = project.PageWidthMm, HeightMm = project.PageHeightMm, Dpi = Dpi };
        // temp[0] is the markup file; barcode images are appended by the callback, so the finally
        // block deletes them too.
        var temp = new List<string> { Path.Combine(folder, name + ".markup") };

        // علامات الزوايا الأربع عند حدود الهوامش
        double m = project.MarginMm, s = 5, right = page.WidthMm - m - s, bottom = page.HeightMm - m - s;
        // Squares are 5 mm with their outer edges on the margins: a 210 x 297 page with a 10 mm
        // margin gets them at x 10 and 195, y 10 and 282.
        foreach (var (x, y) in new[] { (m, m), (right, m), (m, bottom), (right, bottom) })
            page.Items.Add(new MarkupItem { Kind = "rect", X = x, Y = y, Width = s, Height = s, Filled = true });

        try
        {
            // Hidden elements are skipped, and lower ZOrder values go into the list first.
            foreach (var element in project.Elements.Where(e => e.Visible).OrderBy(e => e.ZOrder))
                AddElement(page.Items, element, student, () =>
                {
                    // Extra images are numbered from temp.Count, giving name-1.png, name-2.png and
                    // so on within one render.
                    temp.Add(Path.Combine(folder, $"{name}-{temp.Count}.png"));
                    return temp[temp.Count - 1];
                });
            // Written after all elements, so every image it references already exists.
            File.WriteAllText(temp[0], JsonConvert.SerializeObject(page));
            new OmrEngine().GenerateTemplate(temp[0], folder, name);
        }
        finally
        {
            foreach (var file in temp) File.Delete(file);
        }
        return Path.Combine(folder, name + ".png");
    }

    private static void AddElement(List<MarkupItem> items, TemplateElement element, Student? student, Func<string> newImageFile)
    {
        switch (element)
        {
            case BubbleBlockElement b:
            {
                double top = b.Y;
                if (!string.IsNullOrWhiteSpace(b.GroupTitle))
                {
                    // The title takes 1.8 times its font size: 12 pt gives 12 x 0.3528 x 1.8,
                    // about 7.6 mm, and the rows share the remaining height.
                    double titleH = b.TitleFontSize * MmPerPt * 1.8;
                    Text(items, b.X, top, b.Width, titleH, b.GroupTitle, b.TitleFontSize, true, 1);
                    top += titleH;
                }
                // rows is the ceiling of QuestionCount over columns: 50 questions in 3 columns
                // give 17 rows, and a column count below 1 is treated as 1.
                int columns = Math.Max(1, b.Columns), rows = (b.QuestionCount + columns - 1) / columns;
                var labels = b.OptionLabels;
                double colW = b.Width / columns, rowH = (b.Y + b.Height - top) / rows;
                // The bubble is BubbleSize, shrunk so RowGap still fits in the row, but never
                // below 1.5 mm.
                double d = Math.Max(1.5, Math.Min(b.BubbleSize, rowH - b.RowGap));
                // Room for the number is its digit count times 0.65 plus 0.5, in font-size units
                // converted to mm: questions 1 to 50 at 10 pt give (2 x 0.65 + 0.5) x 10 x 0.3528,
                // about 6.35 mm.
                double numW = ((b.StartNumber + b.QuestionCount - 1).ToString().Length * 0.65 + 0.5) * b.FontSize * MmPerPt;
                // Spacing between option centres is the bubble plus BubbleGap, reduced so all
                // options fit in the column beside the number.
                double pitch = Math.Min(d + b.BubbleGap, (colW - numW) / Math.Max(1, labels.Count));
                // The option label is at most FontSize and no larger than the bubble minus its
                // inner gap.
                double labelPt = Math.Min(b.FontSize, (d - b.BubbleInnerGap) / MmPerPt);
                // Questions fill columns from the right, top to bottom: q / rows is the column and
                // q % rows the row, so with 17 rows question index 20 sits in the second column
                // from the right, fourth row, centred at top + 3.5 row heights.
                for (int q = 0; q < b.QuestionCount; q++)
                {
                    // الرقم أولاً من اليمين ثم الخيارات باتجاه اليسار
                    double colRight = b.X + b.Width - q / rows * colW, cy = top + (q % rows + 0.5) * rowH;
                    Text(items, colRight - numW, cy - rowH / 2, numW, rowH, (b.StartNumber + q).ToString(), b.FontSize, true, 0);
                    // All options of one question share the name Q<number> with the label as
                    // value; option o is centred (o + 0.5) pitches left of the number area, so the
                    // first label sits next to the number.
                    for (int o = 0; o < labels.Count; o++)
                        Bubble(items, "Q" + (b.StartNumber + q), labels[o], colRight - numW - pitch * (o + 0.5), cy, d, labelPt);
                }
                break;
            }
            case IdGridElement grid:
            {
                // صف لكل خانة، والأرقام 0..9 من اليمين
                double rowH = grid.Height / grid.DigitsCount, colW = grid.Width / 10;
                // The diameter is capped at 70% of the row and at a width/11, so the ten bubbles
                // in a row stay apart.
                double d = Math.Min(rowH * 0.7, grid.Width / 11);
                // Every bubble is named ID with its digit as value, one row per digit position and
                // digit 0 at the right; labels are 55% of the diameter.
                for (int row = 0; row < grid.DigitsCount; row++)
                    for (int digit = 0; digit < 10; digit++)
                        Bubble(items, "ID", digit.ToString(), grid.X + grid.Width - (digit + 0.5) * colW,
                            grid.Y + (row + 0.5) * rowH, d, d * 0.55 / MmPerPt);
                break;
            }
            case ScoreBubbleElement score:
            {
                var values = score.Values;
                // The diameter fits within 72% of the height and 80% of a column; an empty value
                // list adds nothing.
                double colW = score.Width / Math.Max(1, values.Count), d = Math.Min(score.Height * 0.72, colW * 0.8);
                for (int i = 0; i < values.Count; i++)
                {
                    // RtlOrder mirrors only the position, not the value: with three values,
                    // values[0] goes to the rightmost slot. The name falls back to Id when Name is
                    // null.
                    int index = score.RtlOrder ? values.Count - 1 - i : i;
                    // Up to two decimals in invariant form, so 2.5 gives "2.5" and 3 gives "3".
                    Bubble(items, score.Name ?? score.Id, values[i].ToString("0.##", CultureInfo.InvariantCulture),
                        score.X + (index + 0.5) * colW, score.Y + score.Height / 2, d, d * 0.4 / MmPerPt);
                }
                break;
            }
            case BooleanElement boolean:
                // A single bubble valued "1", 80% of the shorter side, with no label; a 4 mm
                // caption below it extends 5 mm past each side.
                Bubble(items, boolean.Name ?? boolean.Id, "1", boolean.X + boolean.Width / 2, boolean.Y + boolean.Height / 2,
                    Math.Min(boolean.Width, boolean.Height) * 0.8, 0);
                Text(items, boolean.X - 5, boolean.Y + boolean.Height, boolean.Width + 10, 4,
                    boolean.Purpose == BooleanPurpose.Absence ? "غياب" : "نعم/لا", 7, false, 1);
                break;
            case BarcodeElement code:
            {
                // The caption takes a quarter of the height up to 5 mm: 30 mm gives 5 and 25,
                // while 12 mm gives 3 and 9.
                double captionH = Math.Min(5, code.Height * 0.25), h = code.Height - captionH;
                bool qr = code.Kind == BarcodeKind.QrCode;
                // A QR code is a square whose side is the smaller of the width and code height,
                // centred across the box; Code 128 uses the full width.
                double w = qr ? Math.Min(code.Width, h) : code.Width, x = code.X + (code.Width - w) / 2;
                if (qr) h = w;
                // Without a student, an outline rectangle marks the barcode area.
                if (student == null)
                    items.Add(new MarkupItem { Kind = "rect", X = x, Y = code.Y, Width = w, Height = h, Stroke = 0.2 });
                else
                {
                    // كود الطالب وحده، فيستخرجه BatchProcessor.ExtractStudentCode كما هو
                    var writer = new BarcodeWriter
                    {
                        Format = qr ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128,
                        Options = new EncodingOptions { Width = Px(w), Height = Px(h), Margin = 1, PureBarcode = true },
                    };
                    // The bitmap is sized by Px from the box, and PureBarcode leaves out printed
                    // text because the caption is drawn separately.
                    var file = newImageFile();
                    using (var bitmap = writer.Write(student.Code)) bitmap.Save(file, ImageFormat.Png);
                    items.Add(new MarkupItem { Kind = "image", X = x, Y = code.Y, Width = w, Height = h, ImagePath = file });
                }
                // The caption starts at Y + h, so under a QR code it follows the square rather
                // than the bottom of the box.
                Text(items, code.X, code.Y + h, code.Width, captionH, code.Caption, 8, false, 1);
                break;
            }
            case LabelElement label:
                Text(items, label.X, label.Y, label.Width, label.Height, label.Text, label.FontSizePt, label.Bold, label.Alignment);
                break;
            case TextElement text:
                Text(items, text.X, text.Y, text.Width, text.Height, text.Text, text.FontSize, text.Bold, 0);
                break;
            case TextFieldElement field:
            {
                // Half the field height in points times 0.8, capped at 10: a 10 mm field gives
                // about 11.3 and so 10 pt, while a 6 mm field gives about 6.8 pt.
                double pt = Math.Min(10, field.Height / 2 / MmPerPt * 0.8);
                // Without a student, or for other field kinds, the value is null and the line
                // prints blank.
                string? value = student == null ? null : field.Kind switch
                {
                    HeaderFieldKind.StudentName => student.Name,
                    HeaderFieldKind.StudentId => student.Code,
                    HeaderFieldKind.ClassName => student.ClassName,
                    _ => null,
                };
                Text(items, field.X, field.Y, field.Width, field.Height / 2, field.Label, pt, true, 0);
                Text(items, field.X, field.Y + field.Height / 2, field.Width, field.Height / 2 - 1, value, pt, false, 1);
                Line(items, field.X + 1, field.Y + field.Height - 0.8, field.Width - 2, 0, 0.2);
                break;
            }
            case WriteInElement write:
                Text(items, write.X, write.Y, write.Width, 5, write.Label, 9, false, 0);
                // A 5 mm band holds the label and the lines split the rest evenly, each 0.8 mm
                // above its slot's bottom: a height of 25 with 4 lines puts them at Y + 9.2, 14.2,
                // 19.2 and 24.2.
                for (int i = 1; i <= write.LinesCount; i++)
                    Line(items, write.X + 1, write.Y + 5 + (write.Height - 5) * i / write.LinesCount - 0.8, write.Width - 2, 0, 0.2);
                break;
            // An image or logo whose file is missing matches no case and is left off the sheet.
            case ImageElement image when File.Exists(image.ImagePath):
                items.Add(new MarkupItem { Kind = "image", X = image.X, Y = image.Y, Width = image.Width, Height = image.Height, ImagePath = image.ImagePath });
                break;
            case LogoElement logo when File.Exists(logo.ImagePath):
                items.Add(new MarkupItem { Kind = "image", X = logo.X, Y = logo.Y, Width = logo.Width, Height = logo.Height, ImagePath = logo.ImagePath });
                break;
            case LineElement line:
                Line(items, line.X, line.Y, line.Horizontal ? line.Width : 0, line.Horizontal ? 0 : line.Height, line.ThicknessMm);
                break;
            case BoxElement box:
                items.Add(new MarkupItem { Kind = "rect", X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Stroke = box.BorderMm });
                break;
            case RectangleElement rect:
                items.Add(new MarkupItem { Kind = "rect", X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height, Stroke = rect.StrokeWidth, Filled = rect.Filled });
                break;
        }
    }

    /// <summary>
    /// Converts mm to pixels at Dpi: 40 mm gives round(40 / 25.4 x 200) = 315.
    /// </summary>
    private static int Px(double mm) => (int)Math.Round(mm / 25.4 * Dpi);

    private static void Text(List<MarkupItem> items, double x, double y, double w, double h, string? text, double pt, bool bold, int align) =>
        items.Add(new MarkupItem { Kind = "text", X = x, Y = y, Width = w, Height = h, Text = text, FontSize = pt, Bold = bold, Align = align });

    private static void Line(List<MarkupItem> items, double x, double y, double dx, double dy, double thickness) =>
        items.Add(new MarkupItem { Kind = "line", X = x, Y = y, Width = dx, Height = dy, Stroke = thickness });

    /// <summary>
    /// Unlike the other items, X and Y are the bubble centre and Width is its diameter; the value
    /// doubles as the printed label.
    /// </summary>
    private static void Bubble(List<MarkupItem> items, string name, string value, double cx, double cy, double d, double labelPt) =>
        items.Add(new MarkupItem { Kind = "bubble", Name = name, Value = value, X = cx, Y = cy, Width = d, Text = value, FontSize = labelPt, Stroke = 0.25 });
}
