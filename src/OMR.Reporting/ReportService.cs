/*
 * Turns exam data into report documents and writes reports out as PDF files. Each Build method
 * takes exam entities and fills a new ReportDocument with a title, summary pairs, sections, tables
 * or histograms, then returns it without saving anything. The roster, distribution and batch
 * summary reports first run the scores through the shared StatisticsService. SavePdf passes a
 * built document to the GDI renderer and places each resulting bitmap as one full-page A4 image.
 * PdfFromImages does the same for image files already on disk. Both PDF methods catch every
 * exception, log it and return a failed Result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Aspose.Pdf;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Entities;

namespace OMR.Reporting
{
    public class ReportService
    {
        /// <summary>
        /// Both helpers are created with the service and reused by every call; RenderPages and
        /// SavePdf both go through this one renderer.
        /// </summary>
        private readonly GdiReportRenderer _renderer = new GdiReportRenderer();
        private readonly StatisticsService _stats = new StatisticsService();

        /// <summary>
        /// Renders the document to one bitmap per page, then embeds each bitmap as an image that
        /// fills an A4 page with zero margins, so the PDF pages look the same as the rendered ones.
        /// On success the Result carries the output path. Any exception from rendering, encoding or
        /// saving is logged and returned as a failure whose message includes the exception text.
        /// </summary>
        public Result<string> SavePdf(ReportDocument doc, string path)
        {
            try
            {
                var pages = _renderer.Render(doc);
                // The inner try lets the finally below dispose every rendered bitmap whether or
                // not the PDF gets built; an error still reaches the outer catch.
                try
                {
                    using (var pdf = new Document())
                    {
                        foreach (var page in pages)
                        {
                            var pdfPage = pdf.Pages.Add();
                            pdfPage.SetPageSize(Aspose.Pdf.PageSize.A4.Width, Aspose.Pdf.PageSize.A4.Height);
                            pdfPage.PageInfo.Margin = new Aspose.Pdf.MarginInfo(0, 0, 0, 0);

                            using (var ms = new MemoryStream())
                            {
                                // Each bitmap is encoded as PNG into memory. The stream is then
                                // rewound so the PDF image reads it from the start, not from the
                                // end where Save left it.
                                page.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                ms.Position = 0;
                                var img = new Aspose.Pdf.Image { ImageStream = ms, FixWidth = Aspose.Pdf.PageSize.A4.Width, FixHeight = Aspose.Pdf.PageSize.A4.Height };
                                pdfPage.Paragraphs.Add(img);
                                // Called while the memory stream is still open, so the image is
                                // processed before the using block disposes its source.
                                pdf.ProcessParagraphs();
                            }
                        }
                        pdf.Save(path);
                    }
                }
                finally
                {
                    foreach (var p in pages) p.Dispose();
                }
                Log.Info("تم إنشاء تقرير PDF: {Path}", path);
                return Result.Ok(path, "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل إنشاء تقرير PDF");
                return Result.Fail<string>("فشل إنشاء التقرير: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the renderer's bitmaps directly; the caller owns them and must dispose them, as
        /// SavePdf does in its finally block.
        /// </summary>
        public List<Bitmap> RenderPages(ReportDocument doc)
        {
            return _renderer.Render(doc);
        }

        /// <summary>يجمّع الصور الموجودة كصفحات PDF بحجم A4، صورة لكل صفحة.</summary>
        public Result<string> PdfFromImages(IEnumerable<string> imagePaths, string outputPath)
        {
            try
            {
                int pageCount = 0;
                using (var pdf = new Document())
                {
                    foreach (var imgPath in imagePaths)
                    {
                        // Missing paths are skipped without error and are not counted as pages, so
                        // a list with some bad paths still yields a PDF of the rest.
                        if (!File.Exists(imgPath)) continue;

                        var page = pdf.Pages.Add();
                        page.SetPageSize(Aspose.Pdf.PageSize.A4.Width, Aspose.Pdf.PageSize.A4.Height);
                        page.PageInfo.Margin = new Aspose.Pdf.MarginInfo(0, 0, 0, 0);

                        // The whole file is read into memory and sized to the full A4 width and
                        // height with no margin, whatever the image's own size or aspect.
                        using (var ms = new MemoryStream(File.ReadAllBytes(imgPath)))
                        {
                            var img = new Aspose.Pdf.Image
                            {
                                ImageStream = ms,
                                FixWidth = Aspose.Pdf.PageSize.A4.Width,
                                FixHeight = Aspose.Pdf.PageSize.A4.Height
                            };
                            page.Paragraphs.Add(img);
                            pdf.ProcessParagraphs();
                        }
                        pageCount++;
                    }

                    // If no path existed, nothing is saved and a failure is returned; the using
                    // block still disposes the empty document. Example: three paths of which one
                    // exists give a one-page PDF, and the message reports 1 page.
                    if (pageCount == 0)
                        return Result.Fail<string>("لا توجد صور صالحة للتجميع.", null);

                    pdf.Save(outputPath);
                }
                Log.Info("تم تجميع {Pages} صفحة في PDF: {Path}", pageCount, outputPath);
                return Result.Ok(outputPath, $"تم إنشاء PDF من {pageCount} صفحة.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تجميع الصور في PDF");
                return Result.Fail<string>("فشل إنشاء PDF: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Invariant culture keeps the Gregorian calendar and a literal slash separator even under
        /// an Arabic current culture, so dates always print as four-digit year, two-digit month and
        /// two-digit day.
        /// </summary>
        private static string FormatDate(DateTime d) =>
            d.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one student's report: a summary of identity and score figures, then a table with
        /// one row per recorded answer in question order, checked against the answer key.
        /// </summary>
        public ReportDocument BuildStudentReport(
            Exam exam, Sheet sheet, Score score,
            IReadOnlyList<SheetAnswer> answers, IReadOnlyList<AnswerKeyEntry> key)
        {
            var doc = new ReportDocument
            {
                Title = "تقرير درجة طالب",
                Subtitle = exam.Title + " — " + exam.SubjectName + " — " + FormatDate(exam.ExamDate)
            };
            // The code falls back from StudentCode to Barcode to a dash. Scores show up to two
            // decimals, so 17.5 prints as 17.5 and 18.00 as 18. The essay row shows a dash when
            // EssayScore is zero or below.
            doc.AddSummary(
                ("الطالب", sheet.StudentName ?? "غير معروف"),
                ("الكود", sheet.StudentCode ?? sheet.Barcode ?? "—"),
                ("الفصل", exam.ClassName ?? "—"),
                ("الدرجة", $"{score.RawScore:0.##} من {score.MaxScore:0.##}"),
                ("درجة المقالي (مع الإضافية)", score.EssayScore > 0 ? $"{score.EssayScore:0.##}" : "—"),
                ("النسبة", $"{score.Percentage:0.#}%"),
                ("التقدير", score.Grade ?? "—"),
                ("صحيح", score.CorrectCount.ToString()),
                ("خطأ", score.WrongCount.ToString()),
                ("فراغ / مزدوج", $"{score.BlankCount} / {score.MultiCount}"));
            doc.AddSection("تفاصيل الإجابات");
            // Each key entry must have a distinct QuestionNo, because ToDictionary throws on a
            // duplicate key. An answer whose question has no key entry leaves k null and shows a
            // dash as the correct answer.
            var byQ = key.ToDictionary(k => k.QuestionNo);
            var table = new ReportTable
            {
                Headers = new[] { "السؤال", "إجابة الطالب", "الإجابة الصحيحة", "النتيجة" },
                Weights = new[] { 1f, 1.4f, 1.4f, 1.2f }
            };
            foreach (var ans in answers.OrderBy(x => x.QuestionNo))
            {
                byQ.TryGetValue(ans.QuestionNo, out var k);
                // A cancelled question is labelled cancelled even if the answer was blank or
                // correct. Otherwise blank takes precedence over IsCorrect, so an empty answer is
                // never labelled wrong.
                string res = k?.IsCancelled == true ? "ملغى"
                    : string.IsNullOrEmpty(ans.MarkedOptions) ? "فراغ"
                    : ans.IsCorrect ? "صحيح" : "خطأ";
                table.Rows.Add(new[]
                {
                    ans.QuestionNo.ToString(),
                    string.IsNullOrEmpty(ans.MarkedOptions) ? "—" : ans.MarkedOptions,
                    k?.CorrectOptions ?? "—",
                    res
                });
            }
            doc.AddTable(table);
            return doc;
        }

        /// <summary>
        /// Builds the class roster: a statistics summary, then every score ranked from highest
        /// percentage down.
        /// </summary>
        public ReportDocument BuildRosterReport(Exam exam, IReadOnlyList<Score> scores)
        {
            var stats = _stats.Compute(scores);
            var doc = new ReportDocument
            {
                Title = "كشف درجات",
                Subtitle = exam.Title + " — " + exam.SubjectName + " — " + FormatDate(exam.ExamDate)
            };
            doc.AddSummary(
                ("عدد الأوراق", stats.Count.ToString()),
                ("المتوسط", $"{stats.Mean:0.#}%"),
                ("الوسيط", $"{stats.Median:0.#}%"),
                ("الانحراف المعياري", $"{stats.StdDev:0.#}"),
                ("نسبة النجاح", $"{stats.PassRate:0.#}%"),
                ("أعلى/أدنى", $"{stats.Max:0.#}% / {stats.Min:0.#}%"));
            doc.AddSection("الدرجات مرتبة");
            // The essay column appears only if at least one score has a positive EssayScore.
            // Headers, Weights and each row's cells then have seven entries each, otherwise six,
            // and the three must stay in step.
            bool hasEssay = scores.Any(s => s.EssayScore > 0);
            var t = new ReportTable
            {
                Headers = hasEssay
                    ? new[] { "الترتيب", "الكود", "الطالب", "الدرجة", "المقالي", "النسبة", "التقدير" }
                    : new[] { "الترتيب", "الكود", "الطالب", "الدرجة", "النسبة", "التقدير" },
                Weights = hasEssay
                    ? new[] { .7f, 1f, 2.2f, 1f, .8f, .9f, 1f }
                    : new[] { .7f, 1f, 2.4f, 1f, .9f, 1f }
            };
            // Ranks follow position, so equal percentages still get consecutive, distinct ranks:
            // two students tied in third place are ranked 3 and 4, not both 3.
            int rank = 0;
            foreach (var s in scores.OrderByDescending(x => x.Percentage))
            {
                rank++;
                var cells = new List<string>
                {
                    rank.ToString(),
                    s.StudentCode ?? "—",
                    s.StudentName ?? "غير معروف",
                    $"{s.RawScore:0.##}/{s.MaxScore:0.##}"
                };
                // Added before the percentage so the cell order matches the essay header order.
                if (hasEssay) cells.Add(s.EssayScore > 0 ? s.EssayScore.ToString("0.##") : "—");
                cells.Add($"{s.Percentage:0.#}%");
                cells.Add(s.Grade ?? "—");
                t.Rows.Add(cells.ToArray());
            }
            doc.AddTable(t);
            return doc;
        }

        /// <summary>
        /// Builds one table row per QuestionAnalysis in the order given; nothing is recomputed
        /// here.
        /// </summary>
        public ReportDocument BuildItemAnalysisReport(Exam exam, IReadOnlyList<QuestionAnalysis> analyses)
        {
            var doc = new ReportDocument
            {
                Title = "تحليل الأسئلة",
                Subtitle = exam.Title + " — " + FormatDate(exam.ExamDate)
            };
            doc.AddSection("مؤشرات الأسئلة");
            var table = new ReportTable
            {
                Headers = new[] { "السؤال", "أجاب", "صحيح", "فراغ", "الصعوبة %", "التمييز", "توزيع الاختيارات" },
                Weights = new[] { .7f, .8f, .8f, .7f, 1f, .9f, 2.4f }
            };
            foreach (var a in analyses)
            {
                // Options are sorted by their marked-option string and separated by two spaces.
                // For example, counts A=5, C=2, B=3 print as A:5  B:3  C:2.
                string options = string.Join("  ", a.OptionCounts.OrderBy(kv => kv.Key)
                    .Select(kv => $"{kv.Key}:{kv.Value}"));
                table.Rows.Add(new[]
                {
                    a.QuestionNo.ToString(),
                    a.Answered.ToString(),
                    a.CorrectCount.ToString(),
                    a.BlankCount.ToString(),
                    $"{a.Difficulty:0.#}",
                    $"{a.Discrimination:0.##}",
                    options
                });
            }
            doc.AddTable(table);
            return doc;
        }

        public ReportDocument BuildDistributionReport(Exam exam, IReadOnlyList<Score> scores)
        {
            var stats = _stats.Compute(scores);
            var doc = new ReportDocument
            {
                Title = "توزيع الدرجات",
                Subtitle = exam.Title + " — " + FormatDate(exam.ExamDate)
            };
            doc.AddSummary(
                ("عدد الأوراق", stats.Count.ToString()),
                ("المتوسط", $"{stats.Mean:0.#}%"),
                ("الوسيط", $"{stats.Median:0.#}%"),
                ("الانحراف المعياري", $"{stats.StdDev:0.#}"),
                ("نسبة النجاح", $"{stats.PassRate:0.#}%"),
                ("المدى", $"{stats.Min:0.#}% — {stats.Max:0.#}%"));
            // The ten labels, 0-10 through 90-100, line up with the ten bins of
            // ExamStatistics.Histogram. The last bin also holds exactly 100%.
            var labels = Enumerable.Range(0, 10).Select(i => $"{i * 10}-{i * 10 + 10}").ToArray();
            doc.AddHistogram("توزيع النسب المئوية", labels, stats.Histogram);
            doc.AddSection("التقديرات");
            var t = new ReportTable
            {
                Headers = new[] { "التقدير", "العدد", "النسبة" },
                Weights = new[] { 1.5f, 1f, 1f }
            };
            // Grades are listed most frequent first, each with its share of all scores; for
            // example, 6 of 24 sheets gives 25%. Scores without a grade appear under an
            // empty-string key. The Count check avoids dividing by zero when there are no scores.
            foreach (var kv in stats.GradeCounts.OrderByDescending(kv => kv.Value))
                t.Rows.Add(new[]
                {
                    kv.Key,
                    kv.Value.ToString(),
                    stats.Count > 0 ? $"{kv.Value * 100.0 / stats.Count:0.#}%" : "0%"
                });
            doc.AddTable(t);
            return doc;
        }

        public ReportDocument BuildReviewCasesReport(Exam exam, IReadOnlyList<Sheet> sheets)
        {
            var doc = new ReportDocument
            {
                Title = "الحالات المُحالة للمراجعة اليدوية",
                Subtitle = exam.Title + " — " + FormatDate(exam.ExamDate)
            };
            doc.AddSection($"عدد الحالات: {sheets.Count}");
            var t = new ReportTable
            {
                Headers = new[] { "الورقة", "الباركود", "الطالب", "الثقة", "السبب" },
                Weights = new[] { .7f, 1.2f, 2f, .8f, 2.2f }
            };
            foreach (var s in sheets)
            {
                // Only one reason is shown even when several apply. A missing StudentId comes
                // first, then an average confidence below 1.0; any other sheet is reported as
                // having flagged answers.
                string reason = !s.StudentId.HasValue ? "طالب غير معروف"
                    : s.ConfidenceAvg < 1.0 ? "ثقة منخفضة في التمييز"
                    : "إجابات معلَّمة";
                // P0 multiplies by 100 and rounds to a whole percent using the current culture, so
                // 0.857 shows as about 86%.
                t.Rows.Add(new[]
                {
                    "#" + s.Id,
                    s.Barcode ?? "—",
                    s.StudentName ?? "غير معروف",
                    $"{s.ConfidenceAvg:P0}",
                    reason
                });
            }
            doc.AddTable(t);
            return doc;
        }

        /// <summary>
        /// The sheet counters come from the caller and are printed as given. The mean and pass rate
        /// come only from the supplied scores, so sheets in review or in error affect them only if
        /// their scores are passed in.
        /// </summary>
        public ReportDocument BuildBatchSummaryReport(Batch batch, Exam exam,
            (int Total, int Success, int Review, int Error) counters,
            IReadOnlyList<Score> scores)
        {
            var stats = _stats.Compute(scores);
            var doc = new ReportDocument
            {
                Title = "ملخّص دفعة تصحيح",
                Subtitle = batch.Name + " — " + exam.Title
            };
            doc.AddSummary(
                ("الاختبار", exam.Title),
                ("تاريخ الدفعة", FormatDate(batch.CreatedAt) + " " + batch.CreatedAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                ("إجمالي الأوراق", counters.Total.ToString()),
                ("مصحّح", counters.Success.ToString()),
                ("بانتظار المراجعة", counters.Review.ToString()),
                ("أخطاء", counters.Error.ToString()),
                ("متوسط النسب", $"{stats.Mean:0.#}%"),
                ("نسبة النجاح", $"{stats.PassRate:0.#}%"));
            // Same ten labels as the distribution report, matching the histogram bins.
            var labels = Enumerable.Range(0, 10).Select(i => $"{i * 10}-{i * 10 + 10}").ToArray();
            doc.AddHistogram("توزيع النسب", labels, stats.Histogram);
            return doc;
        }

        /// <summary>
        /// Builds a short result notice: a student section and a result section, each holding a
        /// summary block, with no tables.
        /// </summary>
        public ReportDocument BuildCertificate(Exam exam, Sheet sheet, Score score)
        {
            var doc = new ReportDocument
            {
                Title = "إشعار نتيجة",
                Subtitle = exam.Title
            };
            doc.AddSection("بيانات الطالب");
            doc.AddSummary(
                ("الاسم", sheet.StudentName ?? "غير معروف"),
                ("الكود", sheet.StudentCode ?? sheet.Barcode ?? "—"),
                ("المادة", exam.SubjectName ?? "—"),
                ("التاريخ", FormatDate(exam.ExamDate)));
            doc.AddSection("النتيجة");
            doc.AddSummary(
                ("الدرجة", $"{score.RawScore:0.##} من {score.MaxScore:0.##}"),
                ("النسبة", $"{score.Percentage:0.#}%"),
                ("التقدير", score.Grade ?? "—"),
                ("", ""));
            return doc;
        }
    }
}
