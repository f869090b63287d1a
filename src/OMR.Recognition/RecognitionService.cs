/*
 * Creates a recognition session for each template. External projects get a GridRecognitionSession
 * that measures pixels directly; others get a RecognitionSession wrapping an Aspose.OMR template
 * processor loaded from the pattern file. RecognitionSession runs the processor at the fill
 * threshold and, in dual-pass mode, again at a higher threshold. ParseElementValues flattens each
 * result into a name-to-value map, and answers whose two passes differ get lower confidence.
 * Barcode, teacher scores, boolean circles and the OCR name are then filled from the same map and
 * the project elements. The service's settings are read inside CreateSession, so later changes
 * affect only new sessions.
 */
using Aspose.OMR.Api;
using Aspose.OMR.Model;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Designer;
using OMR.Core.Interfaces;
using OMR.Core.Recognition;
using OMR.Core.Scoring;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OMR.Recognition
{
    /// <summary>
    /// إنشاء جلسات التمييز: محرك OMR للتصاميم، أو الشبكة للأوراق الخارجية
    /// </summary>
    public class RecognitionService : IRecognitionService
    {
        private readonly IOcrService _ocr;

        /// <summary>
        /// Percent passed to both session kinds; the grid session clamps it to 15–90%.
        /// </summary>
        public Int32 FillThreshold { get; set; } = 35;

        /// <summary>تمييز بمرورين بعتبتين مختلفتين لتقدير الثقة</summary>
        public Boolean DualPass { get; set; } = true;

        /// <summary>بنوك الأسئلة: عند تمييز أكثر من خيار للسؤال الواحد يُختار الأغمق</summary>
        public Boolean PickDarkestOnMultiMark { get; set; }

        public RecognitionService(IOcrService ocr)
        {
            _ocr = ocr;
        }

        public IRecognitionSession CreateSession(String omrPatternPath, TemplateProject project)
        {
            if (project.IsExternal)
            {
                return new GridRecognitionSession(project, _ocr, FillThreshold)
                {
                    PreferDarkest = PickDarkestOnMultiMark
                };
            }
            var engine = new OmrEngine();
            var processor = engine.GetTemplateProcessor(omrPatternPath);
            // Picking the darkest answer depends on the second pass's values, so enabling it also
            // forces dual-pass mode.
            return new RecognitionSession(processor, project, _ocr, FillThreshold, DualPass || PickDarkestOnMultiMark, PickDarkestOnMultiMark);
        }
    }
    internal sealed class RecognitionSession : IRecognitionSession
    {
        private readonly TemplateProcessor _processor;
        private readonly TemplateProject _project;
        private readonly IOcrService _ocr;
        private readonly int _threshold;
        private readonly bool _dualPass;
        private readonly bool _pickDarkest;

        public RecognitionSession(TemplateProcessor processor, TemplateProject project, IOcrService ocr, int threshold, bool dualPass, bool pickDarkest = false)
        {
            _processor = processor;
            _project = project;
            _ocr = ocr;
            _threshold = threshold;
            _dualPass = dualPass;
            _pickDarkest = pickDarkest;
        }

        public RecognizedSheetData Recognize(string imagePath)
        {
            try
            {
                var result = _processor.Recognize(imagePath, _threshold);
                var json = result.GetJson();
                var values = ParseElementValues(json, result.GetCsv());

                Dictionary<string, string> altValues = null;
                if (_dualPass)
                {
                    // The second pass uses a stricter threshold, 12 points higher and capped at
                    // 90: 35 becomes 47, and 85 becomes 90.
                    int altThreshold = Math.Min(_threshold + 12, 90);
                    var altResult = _processor.Recognize(imagePath, altThreshold);
                    altValues = ParseElementValues(altResult.GetJson(), altResult.GetCsv());
                }

                var data = new RecognizedSheetData { ImagePath = imagePath, Success = true, RawJson = json };
                double confSum = 0;
                int confCount = 0;
                foreach (var kv in values)
                {
                    // Keys like "Q12" become question 12, matched case-insensitively; a key such
                    // as "QA" fails the parse and is ignored.
                    if (kv.Key.StartsWith("Q", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(kv.Key.Substring(1), out int qNo))
                    {
                        string options = CleanOptions(kv.Value);
                        double conf = 1.0;
                        string alt = null;
                        if (altValues != null && altValues.TryGetValue(kv.Key, out string altRaw))
                            alt = CleanOptions(altRaw);
                        // A question missing from the second pass keeps confidence 1.0. If the
                        // passes disagree, confidence drops to 0.5.
                        if (alt != null && alt != options)
                        {
                            conf = 0.5;
                            // بنوك الأسئلة: عند تعدد الخيارات المُمَيَّزة يؤخذ الأغمق
                            if (_pickDarkest && options.Length > 1 && alt.Length == 1)
                            {
                                // Example: the first pass reads "AC" and the stricter pass reads
                                // "C", so only "C" is kept, with confidence 0.7.
                                options = alt;
                                conf = 0.7;
                            }
                        }

                        data.Answers.Add(new RecognizedAnswer { QuestionNo = qNo, MarkedOptions = options, Confidence = conf });
                        confSum += conf;
                        confCount++;
                    }
                    else if (kv.Key.Equals("ID", StringComparison.OrdinalIgnoreCase))
                    {
                        // ملاحظة: الباركود يُقرأ أولاً من منطقة العلامات الأربع
                        // (أدق وأسرع من OMR البكسلي). هذه القيمة احتياطية.
                        var barcode = new string(kv.Value.Where(char.IsDigit).ToArray());
                        // Only digits from the ID value are kept, and the value is used only when
                        // nothing is read from the sheet's barcode area below.
                        if (barcode.Length > 0) data.Barcode = barcode;
                    }
                }

                // المسار الصحيح: الباركود الحقيقي من منطقة العلامات الأربع باستخدام ZXing.Net
                var barcodeFromSheet = BarcodeReaderService.ReadFromSheet(imagePath, _project);
                if (!string.IsNullOrWhiteSpace(barcodeFromSheet))
                {
                    // A non-blank barcode read from the sheet replaces any ID value as it is,
                    // without filtering characters.
                    data.Barcode = barcodeFromSheet;
                }

                // The values map is not ordered by question, so answers are sorted here.
                data.Answers = data.Answers.OrderBy(a => a.QuestionNo).ToList();
                // With no question rows, the average confidence is 0.
                data.AverageConfidence = confCount > 0 ? confSum / confCount : 0;

                // صفوف «درجات المعلم» المظلّلة في الورقة المولّدة
                foreach (var score in _project.Elements.OfType<ScoreBubbleElement>().Where(s => s.Visible))
                {
                    data.EssayMax += score.MaxValue;
                    // Values are parsed with the invariant culture. A missing or non-numeric value
                    // adds no points, but the maximum is still counted.
                    if (values.TryGetValue(score.Name ?? score.Id, out string marked) && double.TryParse(marked,
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double points))
                        data.EssayScore += points;
                }

                // دائرة الغياب/نعم-لا: القيمة المظلّلة "1"
                foreach (var boolean in _project.Elements.OfType<BooleanElement>().Where(b => b.Visible))
                {
                    // Only the exact value "1" counts as shaded; a missing element counts as
                    // unshaded.
                    bool marked = values.TryGetValue(boolean.Name ?? boolean.Id, out string mark) && mark == "1";
                    data.BooleanValues[boolean.Name ?? boolean.Id] = marked;
                    if (marked && boolean.Purpose == BooleanPurpose.Absence) data.IsAbsent = true;
                }

                // OCR لخانة الاسم إن وُجدت في التصميم
                var nameField = _project.Elements.OfType<TextFieldElement>()
                    .FirstOrDefault(f => f.ReadWithOcr && f.Kind == HeaderFieldKind.StudentName);
                // The first student-name field marked ReadWithOcr is read whatever its Visible
                // flag; if OCR fails, OcrName is left unset.
                if (nameField != null)
                {
                    var ocr = _ocr.RecognizeText(imagePath, nameField.X, nameField.Y, nameField.Width, nameField.Height,
                        _project.PageWidthMm, _project.PageHeightMm);
                    if (ocr.Success) data.OcrName = ocr.Value;
                }

                return data;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تمييز الورقة {Image}", imagePath);
                return RecognizedSheetData.Failed(imagePath, ex.Message);
            }
        }

        /// <summary>
        /// Keys are case-insensitive. Every JSON object at any depth that has a name (ElementName,
        /// Name or name) and a scalar Value or value adds one entry; for a repeated name, the first
        /// occurrence wins. Unparsable JSON is only logged.
        /// </summary>
        internal static Dictionary<string, string> ParseElementValues(string json, string csv)
        {
            var values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var root = Newtonsoft.Json.Linq.JToken.Parse(json);
                    var nodes = root is Newtonsoft.Json.Linq.JContainer container
                        ? container.DescendantsAndSelf()
                        : new[] { root };

                    foreach (var obj in nodes.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        var name = (obj["ElementName"] ?? obj["Name"] ?? obj["name"])?.ToString();
                        var value = obj["Value"] ?? obj["value"];
                        if (string.IsNullOrEmpty(name) || value == null ||
                            value.Type == Newtonsoft.Json.Linq.JTokenType.Object ||
                            value.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                        {
                            continue;
                        }

                        if (!values.ContainsKey(name)) values[name] = value.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("تعذّر تحليل JSON لنتيجة التمييز: {Error}", ex.Message);
                }
            }

            // CSV is used only when the JSON gave no values. The header row "Element Name" and
            // lines with no comma are skipped.
            if (values.Count == 0 && !string.IsNullOrWhiteSpace(csv))
            {
                foreach (var line in csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split(',');
                    if (parts.Length < 2) continue;
                    var name = parts[0].Trim().Trim('"');
                    if (name.Length == 0 || name.Equals("Element Name", StringComparison.OrdinalIgnoreCase)) continue;
                    // Fields after the first are rejoined, so a line Q1,"A,C" yields the value
                    // A,C.
                    var value = string.Join(",", parts.Skip(1)).Trim().Trim('"');
                    if (!values.ContainsKey(name)) values[name] = value;
                }
            }

            return values;
        }

        internal static string CleanOptions(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Uppercases, keeps letters and digits, removes duplicates and sorts, so "c, a" and
            // "A,C" both become "AC" and the two passes can be compared as strings.
            var chars = value.ToUpperInvariant().Where(char.IsLetterOrDigit).Distinct().OrderBy(c => c).ToArray();
            return new string(chars);
        }

        public void Dispose()
        {
            (_processor as IDisposable)?.Dispose();
        }
    }
}
