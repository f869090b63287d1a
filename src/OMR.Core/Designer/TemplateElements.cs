/*
 * Lightweight data models for the elements a print template is built from. A property grid edits
 * them through the Browsable, DisplayName, Category and Description attributes, and their
 * coordinates are in millimetres. The abstract base holds identity, position, size, stacking
 * order, visibility and the lock flag, and each derived type adds only its own settings. Two
 * properties are derived rather than stored: the option labels of a question block and the numeric
 * values of a score row. Each is rebuilt from CSV text every time it is read, so editing that text
 * in the grid changes the result at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace OMR.Core.Designer
{
    // العناصر نماذج بيانات خفيفة: الخصائص تتغيّر من المصمم (PropertyGrid)
    // وإحداثياتها بالمليمتر.

    /// <summary>العنصر الأساسي في القالب.</summary>
    public abstract partial class TemplateElement
    {
        /// <summary>
        /// Each new element gets a fresh GUID written as 32 hex digits with no hyphens; it is
        /// hidden from the grid so the user cannot edit it.
        /// </summary>
        [Browsable(false)]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Read-only and abstract; every subclass returns a fixed display text for its kind.
        /// </summary>
        [DisplayName("النوع")]
        [Category("عام")]
        public abstract string TypeName { get; }

        [DisplayName("الاسم")]
        [Category("عام")]
        [Description("اسم العنصر داخل القالب (فريد)")]
        public string Name { get; set; }

        [DisplayName("س (مم)")]
        [Category("الموضع والحجم")]
        public double X { get; set; }

        [DisplayName("ص (مم)")]
        [Category("الموضع والحجم")]
        public double Y { get; set; }

        [DisplayName("العرض (مم)")]
        [Category("الموضع والحجم")]
        public double Width { get; set; } = 40;

        [DisplayName("الارتفاع (مم)")]
        [Category("الموضع والحجم")]
        public double Height { get; set; } = 20;

        /// <summary>
        /// Hidden from the grid; nothing in these classes reads or changes it.
        /// </summary>
        [Browsable(false)]
        public int ZOrder { get; set; }

        [DisplayName("ظاهر")]
        [Category("عام")]
        public bool Visible { get; set; } = true;

        [DisplayName("مقفول")]
        [Category("عام")]
        [Description("منع التحريك والتحجيم بالفأرة")]
        public bool Locked { get; set; }
    }

    /// <summary>بلوك فقاعات: يمثّل N سؤال × عدد خيارات.</summary>
    public partial class BubbleBlockElement : TemplateElement
    {
        public override string TypeName => "مجموعة أسئلة";

        [DisplayName("رقم أول سؤال")]
        [Category("الأسئلة")]
        [Description("لتوزيع الأسئلة على عدة مجموعات: تبدأ كل مجموعة من رقم مختلف")]
        public int StartNumber { get; set; } = 1;

        [DisplayName("عدد الأسئلة")]
        [Category("الأسئلة")]
        public int QuestionCount { get; set; } = 20;

        [DisplayName("عدد الخيارات")]
        [Category("الأسئلة")]
        public int OptionsCount { get; set; } = 4;

        [DisplayName("تسميات عربية")]
        [Category("الأسئلة")]
        [Description("أ ب ج د بدل A B C D")]
        public bool ArabicLabels { get; set; }

        [DisplayName("تسميات مخصصة")]
        [Category("الأسئلة")]
        [Description("تسميات مفصولة بفواصل تتجاوز الافتراضية — مثال للصواب والخطأ: ص,خ")]
        public string? CustomLabelsCsv { get; set; }

        [Browsable(false)]
        public IReadOnlyList<string> OptionLabels
        {
            get
            {
                var labels = new List<string>(OptionsCount);
                // التسميات المخصصة أولاً (صحيح/خطأ، صواب/خطأ...)
                if (!string.IsNullOrWhiteSpace(CustomLabelsCsv))
                {
                    // Both the ASCII comma and the Arabic comma separate labels, so text typed in
                    // either keyboard layout splits correctly.
                    foreach (var t in CustomLabelsCsv.Split(new[] { ',', '،' },
                                 StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Extra custom labels beyond OptionsCount are dropped.
                        if (labels.Count == OptionsCount) break;
                        var s = t.Trim();
                        // A token made only of spaces, such as the middle of "a, ,b", trims to
                        // empty and is skipped without taking a position.
                        if (s.Length > 0) labels.Add(s);
                    }
                }
                var latin = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
                var arabic = new[] { "أ", "ب", "ج", "د", "هـ", "و", "ز", "ح", "ط", "ي", "ك", "ل" };
                var src = ArabicLabels ? arabic : latin;
                // The index starts at the number of custom labels, so the built-in label keeps its
                // position. A third option after two custom labels gets "C", not "A".
                for (int i = labels.Count; i < OptionsCount && i < src.Length; i++)
                    labels.Add(src[i]);
                return labels;
            }
        }

        [DisplayName("متعدد الإجابات")]
        [Category("الأسئلة")]
        [Description("السماح بتظليل أكثر من خيار للسؤال الواحد")]
        public bool MultiSelect { get; set; }

        [DisplayName("الخيارات يمين→يسار")]
        [Category("الأسئلة")]
        [Description("للقوالب الخارجية: أول خيار (أ) هو الأقصى يميناً داخل المنطقة المرسومة")]
        public bool RtlOptions { get; set; } = true;

        [DisplayName("عدد الأعمدة")]
        [Category("الأسئلة")]
        [Description("توزيع أسئلة المجموعة على أعمدة داخلية")]
        public int Columns { get; set; } = 1;

        [Browsable(false)]
        public BubbleDirection Direction { get; set; }
    }

    /// <summary>رمز: QR أو باركود.</summary>
    public partial class BarcodeElement : TemplateElement
    {
        public override string TypeName => "باركود / QR";

        [DisplayName("نوع الرمز")]
        [Category("الرمز")]
        public BarcodeKind Kind { get; set; }

        [DisplayName("الوصف")]
        [Category("الرمز")]
        [Description("نص يُطبع تحت الرمز")]
        public string Caption { get; set; } = "رمز الطالب";
    }

    /// <summary>حقل معلومات: عنوان عربي + نوع الحقل.</summary>
    public partial class TextFieldElement : TemplateElement
    {
        public override string TypeName => "حقل معلومات";

        [DisplayName("العنوان")]
        [Category("الحقل")]
        public string Label { get; set; } = "اسم الطالب:";

        [DisplayName("نوع الحقل")]
        [Category("الحقل")]
        public HeaderFieldKind Kind { get; set; }

        [DisplayName("قراءة OCR")]
        [Category("الحقل")]
        [Description("قصّ هذه المنطقة وقراءتها بمحرّك OCR العربي أثناء التصحيح")]
        public bool ReadWithOcr { get; set; } = true;
    }

    /// <summary>نص عربي (عنوان/ملاحظة).</summary>
    public class LabelElement : TemplateElement
    {
        public override string TypeName => "نص";

        [DisplayName("النص")]
        [Category("النص")]
        public string Text { get; set; } = "نص جديد";

        [DisplayName("حجم الخط (نقطة)")]
        [Category("النص")]
        public double FontSizePt { get; set; } = 12;

        [DisplayName("عريض")]
        [Category("النص")]
        public bool Bold { get; set; }

        [DisplayName("المحاذاة")]
        [Category("النص")]
        [Description("0=يمين، 1=وسط، 2=يسار")]
        public int Alignment { get; set; } = 1;
    }

    /// <summary>صورة (شعار مثلاً).</summary>
    public class ImageElement : TemplateElement
    {
        public override string TypeName => "صورة / شعار";

        [DisplayName("مسار الصورة")]
        [Category("الصورة")]
        public string? ImagePath { get; set; }
    }

    /// <summary>خط زخرفي/تقسيم.</summary>
    public partial class LineElement : TemplateElement
    {
        public override string TypeName => "خط";

        [DisplayName("أفقي")]
        [Category("الخط")]
        public bool Horizontal { get; set; } = true;

        [DisplayName("السماكة (مم)")]
        [Category("الخط")]
        public double ThicknessMm { get; set; } = 0.4;
    }

    /// <summary>صندوق مؤطَّر للتجميع.</summary>
    public class BoxElement : TemplateElement
    {
        public override string TypeName => "صندوق";

        [DisplayName("سماكة الحد (مم)")]
        [Category("الصندوق")]
        public double BorderMm { get; set; } = 0.4;
    }

    /// <summary>
    /// صف «درجات المعلم»: صف فقاعات يظلّله المصحّح لتمثيل الدرجة المقالية.
    /// </summary>
    public partial class ScoreBubbleElement : TemplateElement
    {
        public override string TypeName => "درجات المعلم (مقالي)";

        [DisplayName("القيم")]
        [Category("الدرجات")]
        [Description("قيم الفقاعات بالترتيب مفصولة بفواصل، مثال: 0,1,2,...,20 أو 0.25,0.5,0.75")]
        public string ValuesCsv { get; set; } = "0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20";

        [DisplayName("يمين→يسار")]
        [Category("الدرجات")]
        [Description("أول قيمة هي الفقاعة الأقصى يميناً داخل المنطقة المرسومة")]
        public bool RtlOrder { get; set; } = true;

        [Browsable(false)]
        public IReadOnlyList<double> Values
        {
            get
            {
                var vals = new List<double>();
                if (string.IsNullOrWhiteSpace(ValuesCsv)) return vals;
                foreach (var t in ValuesCsv.Split(new[] { ',', '،' }, StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(t.Trim(), System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var v))
                        vals.Add(v);
                return vals;
            }
        }

        [Browsable(false)]
        public double MaxValue
        {
            get
            {
                double m = 0;
                foreach (var v in Values) if (v > m) m = v;
                return m;
            }
        }
    }
}
