/*
 * Exports one small results table to CSV, Excel, JSON and XML, then reads each file back with its
 * own library to check that the Arabic names and values survive. Table builds the fixture, and one
 * of its cells holds both an Arabic comma and embedded double quotes to test escaping. Each export
 * returns a result carrying Success, Message and, for CSV, Value. The last test gives a path
 * inside a folder that does not exist and expects a failure result with a message instead of an
 * exception.
 */
using System.Data;
using System.Text;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using OMR.Reporting;
using Xunit;

namespace OMR.Tests.Reporting
{
    public class ExportServiceTests
    {
        /// <summary>Built the way ResultsView.BuildTable builds it: string columns with Arabic names.</summary>
        private static DataTable Table()
        {
            var table = new DataTable("Results");
            // Columns.Add(name) creates string columns, so the integers 1 and 20 are stored and
            // exported as "1" and "20".
            foreach (var h in new[] { "الترتيب", "الكود", "الطالب", "الدرجة القصوى", "التقدير" }) table.Columns.Add(h);
            table.Rows.Add(1, "1001", "أحمد، \"الأول\"", 20, "ممتاز");
            table.Rows.Add(2, "1002", "منى علي", 20, "جيد");
            return table;
        }

        [Fact]
        public void ToCsv_Utf8WithBomArabicHeadersAndQuotedCells()
        {
            string path = Path.Combine(TestWorkspace.NewFolder(), "نتائج.csv");
            var r = new ExportService().ToCsv(Table(), path);

            Assert.True(r.Success, r.Message);
            Assert.Equal(path, r.Value);
            Assert.Contains("CSV", r.Message);
            // These three bytes are the UTF-8 byte order mark at the very start of the file.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // Only the field containing quotes is wrapped, and its inner quotes are doubled. "منى
            // علي" contains a space but stays unquoted.
            Assert.Equal(new[] { "الترتيب,الكود,الطالب,الدرجة القصوى,التقدير", "1,1001,\"أحمد، \"\"الأول\"\"\",20,ممتاز", "2,1002,منى علي,20,جيد" }, lines);
        }

        [Fact]
        public void ToExcel_SheetNamedFromTitleRightToLeftWithArabicHeaders()
        {
            string path = Path.Combine(TestWorkspace.NewFolder(), "r.xlsx");
            // The title holds ':' and '/', which sheet names cannot contain, and it is longer than
            // the 31-character limit for a sheet name.
            var r = new ExportService().ToExcel(Table(), path, "اختبار الرياضيات: الفصل الأول/الدور الثاني 2025");

            Assert.True(r.Success, r.Message);
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheets.Single();
                // Both ':' and '/' become '-', and the result is cut to 31 characters.
                Assert.Equal("اختبار الرياضيات- الفصل الأول-ا", ws.Name); // 31 characters, no : or /
                Assert.True(ws.RightToLeft);
                // Row 1 holds the headers, so data starts at row 3 for the second record.
                Assert.Equal("الدرجة القصوى", ws.Cell(1, 4).GetString());
                Assert.Equal("منى علي", ws.Cell(3, 3).GetString());
            }
        }

        [Fact]
        public void ToJson_AndToXml_KeepArabicNamesAndValues()
        {
            string dir = TestWorkspace.NewFolder(), json = Path.Combine(dir, "r.json"), xml = Path.Combine(dir, "r.xml");
            var export = new ExportService();

            Assert.True(export.ToJson(Table(), json).Success);
            // The JSON is an array with one object per row, keyed by column name.
            var rows = JArray.Parse(File.ReadAllText(json));
            Assert.Equal(2, rows.Count);
            Assert.Equal("منى علي", (string)rows[1]["الطالب"]);

            Assert.True(export.ToXml(Table(), xml, "Rows").Success);
            var ds = new DataSet();
            // ReadXml takes the root element as the DataSet name and the table element as the
            // table name, which is why "Rows" and "Results" come back.
            ds.ReadXml(xml);
            Assert.Equal("Rows", ds.DataSetName);
            var back = ds.Tables["Results"];
            Assert.Equal(new[] { "الترتيب", "الكود", "الطالب", "الدرجة القصوى", "التقدير" }, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("أحمد، \"الأول\"", back.Rows[0]["الطالب"]);
        }

        [Fact]
        public void Export_ToUnwritablePathFailsWithMessage()
        {
            // The parent folder is never created, so the write fails.
            string missing = Path.Combine(TestWorkspace.NewFolder(), "no-such-dir", "r.csv");
            var r = new ExportService().ToCsv(Table(), missing);
            Assert.False(r.Success);
            Assert.StartsWith("فشل التصدير إلى CSV", r.Message);
        }
    }
}
