using ClosedXML.Excel;
using OMR.Acquisition;
using Xunit;

namespace OMR.Tests.Acquisition
{
    public class ExcelStudentImporterTests
    {
        [Fact]
        public void Template_WrittenReadBackDetectedAndMapped()
        {
            string path = Path.Combine(TestWorkspace.NewFolder(), "طلاب.xlsx");
            var importer = new ExcelStudentImporter();

            // The workbook is written to an Arabic file name, so a non-ASCII path has to survive
            // both writing and reading.
            Assert.True(importer.CreateTemplateFile(path).Success);
            var read = importer.ReadFile(path);

            Assert.True(read.Success, read.Message);
            Assert.Equal(ExcelStudentImporter.TemplateHeaders, read.Value.Headers);
            var cols = new[] { "code", "name", "grade", "section", "class" }
                .Select(f => ExcelStudentImporter.DetectColumn(read.Value.Headers, f)).ToArray();
            // The template's headers are detected in the order they are written: code, name,
            // grade, section, class.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, cols);
            var (students, errors) = importer.MapRows(read.Value, cols[0], cols[1], cols[2], cols[3], cols[4]);
            Assert.Empty(errors);
            var s = Assert.Single(students);
            // The template carries exactly one sample row, and this is it.
            Assert.Equal(("1001", "محمد أحمد", "الأول متوسط", "عام", "1/أ"), (s.Code, s.Name, s.Grade, s.Section, s.ClassName));
        }

        [Fact]
        public void MapRows_ReportsBlankCodeOrNameAndDuplicateCodes_SkipsEmptyRows()
        {
            string path = Path.Combine(TestWorkspace.NewFolder(), "list.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("S");
                // Name comes before code here, the reverse of the template, so the mapping has to
                // come from the headers rather than from position.
                var rows = new[]
                {
                    new[] { "الاسم", "رقم الطالب" },
                    new[] { "سارة", "١٢٣" },   // Arabic-Indic digits become 123
                    new[] { "", "200" },
                    new[] { "خالد", "" },
                    new[] { "", "" },
                    new[] { "منى", "123" },
                    new[] { "علي", "300" },
                };
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < 2; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
                wb.SaveAs(path);
            }
            var importer = new ExcelStudentImporter();
            var data = importer.ReadFile(path).Value;
            // There are six data rows under the header, and the all-blank one is dropped, which
            // leaves 5.
            Assert.Equal(5, data.Rows.Count);

            var (students, errors) = importer.MapRows(data,
                ExcelStudentImporter.DetectColumn(data.Headers, "code"), ExcelStudentImporter.DetectColumn(data.Headers, "name"));

            // The first 123 (from the Arabic-Indic row) is kept and its later duplicate is
            // rejected; the rows with a blank code or name give no student.
            Assert.Equal(new[] { "123", "300" }, students.Select(x => x.Code));
            Assert.Equal(3, errors.Count);
            Assert.StartsWith("الصف 3:", errors[0]);
            Assert.StartsWith("الصف 4:", errors[1]);
            Assert.StartsWith("الصف 6: الكود «123» مكرر", errors[2]);   // the sheet's own row, after the blank one
        }

        /// <summary>
        /// DetectColumn gives -1 for a field with no matching header. "Track" counts as section,
        /// and "الشعبة" counts as class, not section.
        /// </summary>
        [Theory]
        [InlineData("Code,Full Name,Grade,Track,Class", "0,1,2,3,4")]
        [InlineData("رقم الهوية,اسم الطالب,الشعبة", "0,1,-1,-1,2")]
        [InlineData("Student Code,Student Name", "0,1,-1,-1,-1")]
        public void DetectColumn_FindsArabicAndEnglishHeaders(string headers, string expected)
        {
            var h = headers.Split(',');
            Assert.Equal(expected, string.Join(",", new[] { "code", "name", "grade", "section", "class" }
                .Select(f => ExcelStudentImporter.DetectColumn(h, f))));
        }

        [Fact]
        public void ReadFile_MissingOrEmptyRefused()
        {
            string dir = TestWorkspace.NewFolder(), empty = Path.Combine(dir, "empty.xlsx");
            // The workbook has a worksheet but no cells, which counts as empty, not as missing.
            using (var wb = new XLWorkbook()) { wb.Worksheets.Add("S"); wb.SaveAs(empty); }
            var importer = new ExcelStudentImporter();

            Assert.Equal("الملف غير موجود.", importer.ReadFile(Path.Combine(dir, "none.xlsx")).Message);
            Assert.Equal("الملف فارغ.", importer.ReadFile(empty).Message);
        }
    }
}
