/*
 * Models the sheet-template designer. Each element subclass carries its defaults and the
 * property-grid metadata an editor shows: category, display name, description, and read-only or
 * browsable flags. TemplateProject owns the element list and the page settings. Page width and
 * height, and the totals TotalQuestions, MaxOptions and EssayMaxScore, are recomputed from the
 * current settings and Elements on every access, so nothing is cached. Validate checks the same
 * list against the derived page size and returns every problem as a message. NextName supplies
 * unused names for new elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using OMR.Core.Entities;

namespace OMR.Core.Designer
{
    /// <summary>
    /// عناصر محرّر القوالب.
    /// كل عنصر يعرف كيف يظهر في خصائص المحرّر ويحدّد موقعه بالمليمتر.
    /// </summary>
    public abstract partial class TemplateElement
    {
        [Category("الموضع")]
        [DisplayName("تنسيق البحث")]
        public bool LockToFormat { get; set; }
    }

    /// <summary>
    /// A free-text element whose text, font size (default 10) and bold flag are edited in the
    /// "النص" category.
    /// </summary>
    public class TextElement : TemplateElement
    {
        public override string TypeName => "نص حرّ";

        [Category("النص")]
        [DisplayName("النص")]
        public string Text { get; set; } = "نص";

        [Category("النص")]
        [DisplayName("حجم الخط")]
        public double FontSize { get; set; } = 10;

        [Category("النص")]
        [DisplayName("عريض")]
        public bool Bold { get; set; }
    }

    public partial class LineElement : TemplateElement
    {
        [Category("الخط")]
        [DisplayName("سمك الخط")]
        public double StrokeWidth { get; set; } = 0.3;
    }

    /// <summary>
    /// Shares LineElement's 0.3 default stroke width and adds a fill flag that defaults to false.
    /// </summary>
    public class RectangleElement : TemplateElement
    {
        public override string TypeName => "مربع";

        [Category("الخط")]
        [DisplayName("سمك الخط")]
        public double StrokeWidth { get; set; } = 0.3;

        [Category("الخط")]
        [DisplayName("ملوّن")]
        public bool Filled { get; set; }
    }

    public class LogoElement : TemplateElement
    {
        public override string TypeName => "صورة/شعار";

        [Category("الصورة")]
        [DisplayName("مسار الصورة")]
        [Description("عنصر مطبوع (يُستثنى من كشفه بالماسح) — للأعمال التجارية")]
        public string ImagePath { get; set; }
    }

    /// <summary>حقل بيانات من الهيدر (اسم الطالب/ID/الصف/المادة/التاريخ).</summary>
    public partial class TextFieldElement : TemplateElement
    {
        [Category("الحقل")]
        [DisplayName("نوع الحقل")]
        public HeaderFieldKind Field { get; set; } = HeaderFieldKind.StudentName;

        [Category("الحقل")]
        [DisplayName("عينة القيمة")]
        [Description("للمعاينة فقط — عند الطباعة تُملأ بيانات الطالب/الامتحان")]
        public string Sample { get; set; } = "محمد أحمد";
    }

    /// <summary>باركود في الرأس/التذييل — عند الطباعة يُولّد محتواه من بيانات الطالب.</summary>
    public partial class BarcodeElement : TemplateElement
    {
        [Category("الحقل")]
        [DisplayName("العنوان")]
        public string Label { get; set; } = "باركود";

        [Category("الحقل")]
        [DisplayName("عينة المحتوى")]
        [Description("للمعاينة فقط — عند الطباعة يُملأ بكود الطالب/مفتاح الورقة")]
        public string Sample { get; set; } = "STU-000123";
    }

    /// <summary>
    /// مجموعة أسئلة بفقاعات — مطلوبة في القالب ما لم يحوِ حقل درجة مقالية.
    /// </summary>
    public partial class BubbleBlockElement : TemplateElement
    {
        /// <summary>
        /// Bubble geometry defaults in millimetres: 4 diameter, 1.2 inner gap, 1.0 between bubbles
        /// and 1.2 between question rows. Font sizes are in points, 8 for options and 9 for the
        /// group title.
        /// </summary>
        [Category("الفقاعات")]
        [DisplayName("قطر الفقاعة (مم)")]
        public double BubbleSize { get; set; } = 4;

        [Category("الفقاعات")]
        [DisplayName("خلوي داخل الفقاعة (مم)")]
        public double BubbleInnerGap { get; set; } = 1.2;

        [Category("الفقاعات")]
        [DisplayName("فراغ بين الفقاعات (مم)")]
        public double BubbleGap { get; set; } = 1.0;

        [Category("الفقاعات")]
        [DisplayName("فراغ بين أسطر السؤال (مم)")]
        public double RowGap { get; set; } = 1.2;

        [Category("الفقاعات")]
        [DisplayName("حجم خط الخيارات (pt)")]
        public double FontSize { get; set; } = 8;

        /// <summary>
        /// Has no default, so a new block starts with a null title.
        /// </summary>
        [Category("العنوان")]
        [DisplayName("عنوان المجموعة")]
        public string GroupTitle { get; set; }

        [Category("العنوان")]
        [DisplayName("حجم خط العنوان (pt)")]
        public double TitleFontSize { get; set; } = 9;
    }

    public enum BooleanPurpose { Absence, RecordOnly }

    public enum BarcodeKind { QrCode, Code128 }

    public enum BubbleDirection { Horizontal, Vertical }

    public enum HeaderFieldKind { StudentName, StudentId, ClassName, SubjectName, ExamDate, Custom }

    /// <summary>دائرة إجابة ثنائية (نعم/لا).</summary>
    public class BooleanElement : TemplateElement
    {
        public override string TypeName => "قيمة منطقية (نعم/لا)";

        [Category("القيمة")]
        [DisplayName("الغرض")]
        [Description("Absence = دائرة غياب تُصفّر الورقة، RecordOnly = تسجيل فقط")]
        public BooleanPurpose Purpose { get; set; } = BooleanPurpose.Absence;
    }

    /// <summary>
    /// شبكة رقم الطالب — عمود فقاعات لكل خانة.
    /// </summary>
    public class IdGridElement : TemplateElement
    {
        public override string TypeName => "شبكة رقم الطالب";

        /// <summary>
        /// Defaults to 6 digit columns. Validate applies no range check to this value.
        /// </summary>
        [Category("الشبكة")]
        [DisplayName("عدد الخانات")]
        public int DigitsCount { get; set; } = 6;
    }

    public class WriteInElement : TemplateElement
    {
        public override string TypeName => "إجابة كتابية";

        [Category("الحقل")]
        [DisplayName("العنوان")]
        public string Label { get; set; } = "أجب هنا:";

        [Category("الحقل")]
        [DisplayName("عدد الأسطر")]
        public int LinesCount { get; set; } = 3;
    }

    /// <summary>مشروع القالب — تُولَّد منه خطة الورقة.</summary>
    public class TemplateProject
    {
        /// <summary>
        /// Validate reports an error when this is null, empty or whitespace only.
        /// </summary>
        [Category("الصفحة")]
        [DisplayName("اسم القالب")]
        public string Name { get; set; } = "قالب جديد";

        /// <summary>
        /// Read by BaseSize to get page dimensions. Validate rejects A5 unless IsExternal is set.
        /// </summary>
        [Category("الصفحة")]
        [DisplayName("مقاس الورق")]
        [Description("A4 أو A5 أو Letter — ملاحظة: مولّد الأوراق لا يدعم A5 (القوالب الخارجية تدعمه)")]
        public PaperSize PaperSize { get; set; } = PaperSize.A4;

        [Category("الصفحة")]
        [DisplayName("اتجاه الورقة")]
        [Description("Portrait = طولي، Landscape = عرضي")]
        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;

        /// <summary>
        /// Validate accepts 0 through 30 inclusive. The element bounds check uses the full page,
        /// not the area inside the margin.
        /// </summary>
        [Category("الصفحة")]
        [DisplayName("الهوامش (مم)")]
        [Description("هامش موحّد لجهات الصفحة الأربع — يظهر كدليل في المحرّر ويُطبَّق على توليد الورقة")]
        public double MarginMm { get; set; } = 8;

        /// <summary>
        /// Marked read-only for the property grid only and can still be set from code. When true,
        /// Validate allows A5 and raises the per-block option limit from 8 to 12.
        /// </summary>
        [Category("الصفحة")]
        [DisplayName("قالب خارجي")]
        [ReadOnly(true)]
        public bool IsExternal { get; set; }

        [Browsable(false)]
        public string BackgroundImagePath { get; set; }  // صورة خلفية الصفحة على القرص

        /// <summary>
        /// Holds every element kind on the page. All derived totals and validation read this list
        /// directly, so changes show up on the next access.
        /// </summary>
        [Browsable(false)]
        public List<TemplateElement> Elements { get; set; } = new List<TemplateElement>();

        /// <summary>
        /// Sums MaxValue over visible score elements only, so hidden ones add nothing; with none
        /// present the sum is 0.
        /// </summary>
        public double EssayMaxScore => Elements
            .OfType<ScoreBubbleElement>().Where(s => s.Visible).Sum(s => s.MaxValue);

        /// <summary>
        /// Portrait keeps the base width, while Landscape swaps the axes. For example, A4 landscape
        /// gives a width of 297 and a height of 210.
        /// </summary>
        [Browsable(false)]
        public double PageWidthMm => Orientation == PageOrientation.Portrait ? BaseSize().w : BaseSize().h;

        [Browsable(false)]
        public double PageHeightMm => Orientation == PageOrientation.Portrait ? BaseSize().h : BaseSize().w;

        /// <summary>
        /// Base dimensions are portrait millimetres. Every value other than A5 and Letter, A4
        /// included, falls through to 210 by 297.
        /// </summary>
        private (double w, double h) BaseSize() => PaperSize switch
        {
            PaperSize.A5 => (148, 210),
            PaperSize.Letter => (215.9, 279.4),
            _ => (210, 297),
        };

        // ---- مشتقّات ----
        [Category("إحصاء")]
        [DisplayName("إجمالي الأسئلة")]
        [ReadOnly(true)]
        public int TotalQuestions => Elements.OfType<BubbleBlockElement>().Sum(b => b.QuestionCount);

        /// <summary>
        /// DefaultIfEmpty(0) makes this return 0 when there are no bubble blocks, instead of Max
        /// throwing on an empty sequence.
        /// </summary>
        [Browsable(false)]
        public int MaxOptions => Elements.OfType<BubbleBlockElement>()
            .Select(b => b.OptionsCount).DefaultIfEmpty(0).Max();

        // ---- تحقّق ----
        public List<string> Validate()
        {
            // Errors are collected rather than thrown, and every check runs. An empty list means
            // the project passed.
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(Name)) errors.Add("اسم القالب مطلوب.");

            // Materialised once because the list is used for the empty check, the per-block limits
            // and the overlap ranges.
            var blocks = Elements.OfType<BubbleBlockElement>().ToList();
            // A template with no bubble blocks is still accepted if it contains at least one score
            // element. Unlike EssayMaxScore, this check ignores the Visible flag.
            if (blocks.Count == 0 && !Elements.OfType<ScoreBubbleElement>().Any())
                errors.Add("يجب إضافة مجموعة أسئلة (فقاعات) واحدة على الأقل.");
            if (!IsExternal && PaperSize == PaperSize.A5)
                errors.Add("مولّد الأوراق لا يدعم مقاس A5 — استخدم A4/Letter أو قالباً خارجياً.");
            if (MarginMm < 0 || MarginMm > 30)
                errors.Add("الهوامش يجب أن تكون بين 0 و30 مم.");

            // The same bound appears in the message, so the text always matches the limit that was
            // applied.
            int maxOpts = IsExternal ? 12 : 8;
            foreach (var b in blocks)
            {
                // The two checks are independent, so one block can add two errors.
                if (b.QuestionCount < 1 || b.QuestionCount > 300) errors.Add($"عدد الأسئلة في «{b.Name}» يجب أن يكون بين 1 و300.");
                if (b.OptionsCount < 2 || b.OptionsCount > maxOpts) errors.Add($"عدد الخيارات في «{b.Name}» يجب أن يكون بين 2 و{maxOpts}.");
            }

            // Ranges are inclusive. With StartNumber 1 and QuestionCount 20 the range is 1..20, so
            // a block starting at 20 overlaps it, while one starting at 21 does not.
            var ranges = blocks.Select(b => (from: b.StartNumber, to: b.StartNumber + b.QuestionCount - 1, name: b.Name)).ToList();
            // Each unordered pair is compared once because j starts after i. A block that overlaps
            // two others produces two messages.
            for (int i = 0; i < ranges.Count; i++)
                for (int j = i + 1; j < ranges.Count; j++)
                    if (ranges[i].from <= ranges[j].to && ranges[j].from <= ranges[i].to)
                        errors.Add($"تداخل في أرقام الأسئلة بين «{ranges[i].name}» و«{ranges[j].name}».");

            // Allows up to two barcode elements; a third produces an error.
            if (Elements.OfType<BarcodeElement>().Count() > 2)
                errors.Add("لا يُسمح بأكثر من رمزَي باركود/QR في القالب.");

            // Every element is checked, hidden or not. Touching the edge is allowed: on A4
            // portrait, X 200 with Width 10 ends at 210, which is not greater than 210.
            foreach (var e in Elements)
                if (e.X < 0 || e.Y < 0 || e.X + e.Width > PageWidthMm || e.Y + e.Height > PageHeightMm)
                    errors.Add($"العنصر «{e.Name}» يقع خارج حدود الورقة.");

            return errors;
        }

        /// <summary>
        /// Returns the prefix joined with the smallest positive number not already used as an
        /// exact, case-sensitive name. With "Q1" and "Q3" present, "Q1" is taken and "Q2" is
        /// returned, so gaps get reused.
        /// </summary>
        public string NextName(string prefix)
        {
            int i = 1;
            while (Elements.Any(e => e.Name == prefix + i)) i++;
            return prefix + i;
        }
    }
}
