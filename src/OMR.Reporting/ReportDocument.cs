using System;
using System.Collections.Generic;

namespace OMR.Reporting
{
    /// <summary>وثيقة تقرير: عنوان وعنوان فرعي ثم كتل بالترتيب (ملخص، قسم، جدول، مدرج تكراري) يرسمها GdiReportRenderer.</summary>
    public class ReportDocument
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";

        /// <summary>الكتل بترتيب إضافتها: string قسم، (Label, Value)[] ملخص، ReportTable، ReportHistogram.</summary>
        internal List<object> Blocks { get; } = new List<object>();

        /// <summary>أزواج (عنوان، قيمة) تُرسم زوجين في كل سطر.</summary>
        public void AddSummary(params (string Label, string Value)[] items) => Blocks.Add(items);

        /// <summary>
        /// Blocks are drawn by runtime type, so a section is stored as a plain string.
        /// </summary>
        public void AddSection(string title) => Blocks.Add(title);

        public void AddTable(ReportTable table) => Blocks.Add(table);

        /// <summary>
        /// Labels pair with values by index. Missing labels draw empty, and extra ones are ignored.
        /// </summary>
        public void AddHistogram(string title, string[] labels, int[] values) =>
            Blocks.Add(new ReportHistogram { Title = title, Labels = labels, Values = values });
    }

    /// <summary>جدول تقرير: عرض كل عمود بنسبة وزنه، والعمود الأول في أقصى اليمين.</summary>
    public class ReportTable
    {
        public string[] Headers { get; set; } = new string[0];
        /// <summary>
        /// Sets the column count and relative widths; Headers and row cells follow it.
        /// </summary>
        public float[] Weights { get; set; } = new float[0];
        public List<string[]> Rows { get; } = new List<string[]>();
    }

    internal class ReportHistogram
    {
        public string Title;
        public string[] Labels;
        public int[] Values;
    }
}
