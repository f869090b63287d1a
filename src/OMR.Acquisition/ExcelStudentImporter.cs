/*
 * Builds a one-sheet Excel template with the expected headers and a sample row, and turns a filled
 * workbook into Student objects in two steps. ReadFile loads the first worksheet's used range as
 * trimmed strings. It keeps the header row separately and records the worksheet row number of each
 * non-blank data row. DetectColumn guesses a field's column index from header keywords, and
 * MapRows uses those indexes to build students, collecting one message per rejected row instead of
 * failing. Headers, Rows and RowNumbers are filled together, so index r in Rows and in RowNumbers
 * refers to the same sheet row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using OMR.Common;
using OMR.Common.Extensions;
using OMR.Common.Logging;
using OMR.Core.Entities;

namespace OMR.Acquisition
{
    /// <summary>
    /// استيراد بيانات الطلاب من ملف Excel وإنشاء قالب نموذجي.
    /// </summary>
    public class ExcelStudentImporter
    {
        /// <summary>أعمدة القالب بالترتيب.</summary>
        public static readonly string[] TemplateHeaders =
            { "كود الطالب", "اسم الطالب", "الصف", "القسم", "الفصل" };

        /// <summary>يُنشئ ملف قالب فارغاً بالعناوين العربية.</summary>
        public Result<string> CreateTemplateFile(string path)
        {
            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("الطلاب");
                    // Right-to-left layout puts column 1 at the right edge, matching the Arabic
                    // headers.
                    ws.RightToLeft = true;
                    for (int i = 0; i < TemplateHeaders.Length; i++)
                    {
                        ws.Cell(1, i + 1).Value = TemplateHeaders[i];
                        ws.Cell(1, i + 1).Style.Font.Bold = true;
                        ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromArgb(220, 230, 245);
                    }
                    // أمثلة توضيحية
                    ws.Cell(2, 1).Value = "1001";
                    ws.Cell(2, 2).Value = "محمد أحمد";
                    ws.Cell(2, 3).Value = "الأول متوسط";
                    ws.Cell(2, 4).Value = "عام";
                    ws.Cell(2, 5).Value = "1/أ";
                    ws.Column(1).Style.NumberFormat.Format = "@"; // تنسيق نص للأكواد
                    // Columns are sized only after all values are written, so the widths fit both
                    // the headers and the sample row.
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(path);
                }
                // The empty second argument passes no success message; the caller gets the saved
                // path back as the value.
                return Result.Ok(path, "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل إنشاء قالب Excel");
                // Any failure, such as an unwritable or locked path, is logged and returned as a
                // failed result rather than thrown.
                return Result.Fail<string>("فشل إنشاء القالب: " + ex.Message, ex);
            }
        }

        /// <summary>يقرأ صفوف الملف ويعيد العناوين والصفوف كنصوص.</summary>
        public Result<ExcelSheetData> ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return Result.Fail<ExcelSheetData>("الملف غير موجود.");

                var data = new ExcelSheetData();
                using (var wb = new XLWorkbook(path))
                {
                    var ws = wb.Worksheets.First();
                    // RangeUsed covers only non-empty cells, so the header row is the first used
                    // row, which need not be sheet row 1; it is null when the sheet has no
                    // content.
                    var range = ws.RangeUsed();
                    if (range == null)
                        return Result.Fail<ExcelSheetData>("الملف فارغ.");

                    // Every data row array gets exactly colCount entries, so any column index
                    // found in Headers is valid for every row.
                    int colCount = range.ColumnCount();
                    var firstRow = range.FirstRow();
                    for (int c = 1; c <= colCount; c++)
                        data.Headers.Add(firstRow.Cell(c).GetString().Trim());

                    // Rows whose cells are all empty after trimming are dropped; RowNumbers keeps
                    // the sheet's own row number so later messages point to the right line.
                    foreach (var row in range.Rows().Skip(1))
                    {
                        var values = new string[colCount];
                        bool any = false;
                        for (int c = 1; c <= colCount; c++)
                        {
                            values[c - 1] = row.Cell(c).GetString().Trim();
                            if (values[c - 1].Length > 0) any = true;
                        }
                        if (any) { data.Rows.Add(values); data.RowNumbers.Add(row.RowNumber()); }
                    }
                }
                return Result.Ok(data, $"قُرئ {data.Rows.Count} صفاً.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل قراءة ملف Excel: {Path}", path);
                return Result.Fail<ExcelSheetData>("تعذّر قراءة الملف: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// يكتشف العمود الموافق لحقل معياري من عناوين العربية أو الإنجليزية.
        /// </summary>
        public static int DetectColumn(IReadOnlyList<string> headers, string field)
        {
            // Keywords are tried in order, and the first keyword found in any header wins, so
            // specific terms come before short general ones. Any field name other than the four
            // listed falls through to the class keywords.
            string[] keywords = field switch
            {
                "code" => new[] { "كود", "رقم الطالب", "السجل", "هوية", "الرقم", "رقم", "code", "id", "civil" },
                "name" => new[] { "اسم", "الاسم", "name", "student" },
                "grade" => new[] { "الصف", "صف", "grade", "level" },
                "section" => new[] { "القسم", "قسم", "المسار", "section", "track" },
                _ => new[] { "الفصل", "فصل", "الشعبة", "شعبة", "class" }
            };
            foreach (var kw in keywords)
                for (int i = 0; i < headers.Count; i++)
                {
                    string h = (headers[i] ?? "").ToLowerInvariant();
                    if (h.Length == 0) continue;
                    // Matching is by substring on lower-cased text. For "code", the keyword "id"
                    // matches any header containing those letters. For "name", a header "Student
                    // ID" matches "student" when no earlier keyword matched another header.
                    if (h.Contains(kw)) return i;
                }
            // -1 means not found; MapRows treats -1, like any out-of-range index, as an absent
            // column.
            return -1;
        }

        /// <summary>يحوّل صفوف المعاينة إلى كائنات طلاب مع تحقق الحقول الإلزامية.</summary>
        public (List<Student> Students, List<string> Errors) MapRows(
            ExcelSheetData data, int codeCol, int nameCol, int gradeCol = -1, int sectionCol = -1, int classCol = -1)
        {
            var result = new List<Student>();
            var errors = new List<string>();
            // Codes are compared ignoring case, so "A12" and "a12" count as duplicates; the first
            // occurrence is kept and later ones are reported.
            var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int r = 0; r < data.Rows.Count; r++)
            {
                var row = data.Rows[r];
                // Returns null for a negative or out-of-range column, which lets optional fields
                // be skipped by passing -1.
                string At(int col) => col >= 0 && col < row.Length ? row[col].Trim() : null;

                string code = At(codeCol).NormalizeDigits().TrimToNull();
                string name = At(nameCol).TrimToNull();
                // Code and name are the only required fields; a row missing either is reported and
                // not added.
                if (code == null || name == null)
                {
                    // Messages use RowNumbers, not the loop index, so they name the worksheet row
                    // the user sees.
                    errors.Add($"الصف {data.RowNumbers[r]}: كود أو اسم فارغ.");
                    continue;
                }
                if (!seenCodes.Add(code))
                {
                    errors.Add($"الصف {data.RowNumbers[r]}: الكود «{code}» مكرر داخل الملف.");
                    continue;
                }
                // Optional fields that are blank or whose column is absent are stored as null.
                result.Add(new Student
                {
                    Code = code,
                    Name = name,
                    Grade = At(gradeCol).TrimToNull(),
                    Section = At(sectionCol).TrimToNull(),
                    ClassName = At(classCol).TrimToNull(),
                });
            }
            // Both lists are returned together, so a caller can import the valid students and
            // still show every rejected row.
            return (result, errors);
        }

        /// <summary>البيانات الخام المقروءة من الملف.</summary>
        public class ExcelSheetData
        {
            public List<string> Headers { get; } = new List<string>();
            public List<string[]> Rows { get; } = new List<string[]>();
            public List<int> RowNumbers { get; } = new List<int>();
        }
    }
}
