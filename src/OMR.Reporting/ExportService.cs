/*
 * Writes a DataTable to a file as CSV, an Excel workbook, JSON or XML. Each public method passes a
 * format-specific write action to Export. Export runs that action and logs the row count. On
 * success it returns the path in a success Result; if anything throws, it logs the exception and
 * returns a failure Result carrying its message.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using OMR.Common;
using OMR.Common.Logging;

namespace OMR.Reporting
{
    /// <summary>تصدير جدول النتائج إلى CSV وExcel وJSON وXML مع الحفاظ على النص العربي.</summary>
    public class ExportService
    {
        /// <summary>CSV بترميز UTF-8 مع BOM ليقرأه Excel عربياً.</summary>
        public Result<string> ToCsv(DataTable table, string path) => Export(table, path, "CSV", () =>
        {
            // The header line comes first, then one line per row. Values are converted with the
            // invariant culture, so decimals and dates do not follow the machine's locale. Every
            // cell, header names included, passes through Csv for quoting.
            var lines = new[] { table.Columns.Cast<DataColumn>().Select(c => c.ColumnName) }
                .Concat(table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))))
                .Select(cells => string.Join(",", cells.Select(Csv)));
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
        });

        public Result<string> ToExcel(DataTable table, string path, string sheetTitle) => Export(table, path, "Excel", () =>
        {
            using (var wb = new XLWorkbook())
            {
                // اسم الورقة في Excel: 31 حرفاً على الأكثر وبلا : \ / ? * [ ]
                string name = new string((sheetTitle ?? "").Select(c => ":\\/?*[]".IndexOf(c) >= 0 ? '-' : c).Take(31).ToArray()).Trim();
                var ws = wb.Worksheets.Add(name.Length > 0 ? name : "النتائج");
                ws.RightToLeft = true;
                ws.Cell(1, 1).InsertTable(table);
                ws.Columns().AdjustToContents();
                wb.SaveAs(path);
            }
        });

        public Result<string> ToJson(DataTable table, string path) =>
            Export(table, path, "JSON", () => File.WriteAllText(path, JsonHelper.Serialize(table)));

        /// <summary>XML: العنصر الجذر rootName وفيه عنصر لكل صف باسم الجدول.</summary>
        public Result<string> ToXml(DataTable table, string path, string rootName) => Export(table, path, "XML", () =>
        {
            using (var ds = new DataSet(rootName))
            {
                // A DataTable can belong to only one DataSet. Adding a copy leaves the caller's
                // table detached and avoids the exception that adding one already owned by another
                // DataSet would raise.
                ds.Tables.Add(table.Copy());
                ds.WriteXml(path);
            }
        });

        /// <summary>
        /// Quotes a cell only when it holds a comma, quote or line break, doubling inner quotes.
        /// For example, a,"b becomes "a,""b", while plain text passes unchanged.
        /// </summary>
        private static string Csv(string s) =>
            s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

        private static Result<string> Export(DataTable table, string path, string kind, Action write)
        {
            try
            {
                // The write runs inside the try so that any I/O or library exception becomes a
                // failure Result instead of reaching the caller.
                write();
                Log.Info("تم تصدير {Rows} صفاً بصيغة {Kind}: {Path}", table.Rows.Count, kind, path);
                return Result.Ok(path, $"تم تصدير {table.Rows.Count} صفاً إلى ملف {kind}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل التصدير بصيغة {Kind}: {Path}", kind, path);
                return Result.Fail<string>($"فشل التصدير إلى {kind}: " + ex.Message, ex);
            }
        }
    }
}
