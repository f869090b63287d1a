/*
 * Reads a scanned answer sheet by projecting each visible template element's millimetre rectangle
 * onto the image and measuring bubble darkness straight from the pixels. Recognize turns the image
 * into a grayscale byte matrix once with ToGray. For each bubble block row, score row or boolean
 * element, it calls MeasureRow, which samples discs around each cell centre with DiscDarkness and
 * keeps the darkest reading. PickMarked turns a row's darkness values into marked option indices
 * and a confidence. Answers, teacher scores, boolean flags, a raw darkness JSON, the barcode and
 * an optional OCR name are gathered into one RecognizedSheetData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using OMR.Common.Logging;
using OMR.Core.Designer;
using OMR.Core.Interfaces;
using OMR.Core.Recognition;
using OMR.Core.Scoring;

namespace OMR.Recognition
{
    /// <summary>
    /// تمييز ورقة خارجية عبر شبكة التصميم
    /// </summary>
    internal sealed class GridRecognitionSession : IRecognitionSession
    {
        private readonly TemplateProject _project;
        private readonly IOcrService _ocr;
        /// <summary>
        /// Fraction of full black (0.15 to 0.9) that an option's darkness must reach to count as
        /// filled; fixed in the constructor.
        /// </summary>
        private readonly double _fillThreshold;

        /// <summary>
        /// A marked option must also beat the row's median darkness by this much, so a row that is
        /// dark everywhere (shading, a poor scan) marks nothing.
        /// </summary>
        private const double RelativeMargin = 0.14;
        /// <summary>
        /// If the lightest marked option beats the darkest unmarked one by less than this, the
        /// row's confidence drops to 0.5.
        /// </summary>
        private const double AmbiguityBand = 0.06;

        /// <summary>
        /// Used by PickMarked only for single-select rows that have more than one mark: when true,
        /// a darkness gap of 0.02 (instead of 0.12) is enough to keep only the darkest option.
        /// </summary>
        public Boolean PreferDarkest 
        { 
            set;
            get;
        }

        public GridRecognitionSession(TemplateProject project, IOcrService ocr, Int32 fillThresholdPercent)
        {
            _project = project;
            _ocr = ocr;
            // Percent becomes a clamped fraction: 35 gives 0.35, 5 is raised to 0.15, and 95 is
            // lowered to 0.9.
            _fillThreshold = Math.Max(0.15, Math.Min(0.9, fillThresholdPercent / 100.0));
        }

        public RecognizedSheetData Recognize(String imagePath)
        {
            try
            {
                var data = new RecognizedSheetData { ImagePath = imagePath, Success = true };
                // Builds {"Engine":"Grid","Cells":[{"Q":n,"D":[...]}...]}, with one cell per
                // bubble-block question holding its per-option darkness.
                var rawRows = new StringBuilder("{\"Engine\":\"Grid\",\"Cells\":[");
                Boolean first = true;

                Byte[,] gray;
                Int32 imgW, imgH;
                // The bitmap is released right after conversion, so all sampling below uses the
                // gray matrix; the barcode and OCR steps reopen the file by path.
                using (var bmp = new Bitmap(imagePath))
                {
                    imgW = bmp.Width;
                    imgH = bmp.Height;
                    gray = ToGray(bmp);
                }

                double confSum = 0;
                int confCount = 0;

                // Hidden elements are skipped, and element types other than the three handled
                // below add nothing.
                foreach (var element in _project.Elements.Where(e => e.Visible))
                {
                    if (element is BubbleBlockElement block)
                    {
                        var labels = block.OptionLabels;
                        for (Int32 row = 0; row < block.QuestionCount; row++)
                        {
                            var darkness = MeasureRow(gray, imgW, imgH, element, row, block.QuestionCount, block.OptionsCount);
                            var marked = PickMarked(darkness, block.MultiSelect);
                            var sb = new StringBuilder();
                            foreach (var i in marked.Indices)
                            {
                                // Labels are appended in ascending option index order; an index
                                // with no label adds nothing.
                                if (i < labels.Count) sb.Append(labels[i]);
                            }

                            data.Answers.Add(new RecognizedAnswer
                            {
                                QuestionNo = block.StartNumber + row,
                                MarkedOptions = sb.ToString(),
                                Confidence = marked.Confidence
                            });
                            confSum += marked.Confidence;
                            confCount++;

                            if (!first) rawRows.Append(",");
                            first = false;
                            // Invariant culture keeps the decimal point as "." whatever the
                            // machine locale, so the text stays valid JSON.
                            rawRows.Append($"{{\"Q\":{block.StartNumber + row},\"D\":[{String.Join(",", darkness.Select(d => d.ToString("0.00", CultureInfo.InvariantCulture)))}]}}");
                        }
                    }
                    else if (element is ScoreBubbleElement score)
                    {
                        var values = score.Values;
                        // An empty value list is skipped before PickMarked, which needs at least
                        // one darkness value.
                        if (values.Count == 0) continue;
                        // The maximum is added even when no score bubble is marked.
                        data.EssayMax += score.MaxValue;
                        var darkness = MeasureRow(gray, imgW, imgH, element, 0, 1, values.Count);
                        var marked = PickMarked(darkness, false);
                        if (marked.Indices.Count > 0)
                        {
                            // If several marks survive PickMarked, only the lowest-index one is
                            // scored.
                            data.EssayScore += values[marked.Indices[0]];
                        }
                    }
                    else if (element is BooleanElement boolean)
                    {
                        var darkness = MeasureRow(gray, imgW, imgH, element, 0, 1, 1);
                        // A single cell cannot go through PickMarked: its median equals its own
                        // darkness, so the relative margin would never be met. Only the absolute
                        // threshold applies.
                        bool marked = darkness[0] >= _fillThreshold;
                        data.BooleanValues[boolean.Name ?? boolean.Id] = marked;
                        if (marked && boolean.Purpose == BooleanPurpose.Absence) data.IsAbsent = true;
                    }
                }

                // With no question rows at all, the average confidence is 1.0.
                data.AverageConfidence = confCount > 0 ? confSum / confCount : 1.0;
                rawRows.Append("]}");
                data.RawJson = rawRows.ToString();

                // الباركود
                var barcode = BarcodeReaderService.ReadFromSheet(imagePath, _project);
                if (!String.IsNullOrWhiteSpace(barcode))
                {
                    // Only letters and digits are kept from the decoded barcode.
                    data.Barcode = new String(barcode.Where(Char.IsLetterOrDigit).ToArray());
                }

                // OCR لخانة الاسم
                var nameField = _project.Elements.OfType<TextFieldElement>()
                    .FirstOrDefault(f => f.Visible && f.ReadWithOcr && f.Kind == HeaderFieldKind.StudentName);
                if (nameField != null)
                {
                    // OCR is run only for the first visible student-name field marked ReadWithOcr;
                    // if it fails, OcrName is left unset.
                    var ocr = _ocr.RecognizeText(imagePath, nameField.X, nameField.Y, nameField.Width, nameField.Height,
                        _project.PageWidthMm, _project.PageHeightMm);
                    if (ocr.Success) data.OcrName = ocr.Value;
                }

                return data;
            }
            catch (Exception ex)
            {
                // Any failure, from loading the image to OCR, is logged and returned as a failed
                // result instead of being thrown.
                Log.Error(ex, "فشل التمييز الشبكي للورقة {Image}", imagePath);
                return RecognizedSheetData.Failed(imagePath, ex.Message);
            }
        }
        
        /// <summary>
        /// قياس قتامة الدوائر في صف سؤال (أو خانة) واحد
        /// </summary>
        private Double[] MeasureRow(Byte[,] gray, Int32 imgW, Int32 imgH,
            TemplateElement element, Int32 row, Int32 rowCount, Int32 colCount)
        {
            // Page millimetres are scaled to image pixels. Example: X = 20 mm on a 210 mm page
            // scanned 2480 px wide gives 20 / 210 × 2480 ≈ 236 px.
            double elX = element.X / _project.PageWidthMm * imgW;
            double elY = element.Y / _project.PageHeightMm * imgH;
            double elW = element.Width / _project.PageWidthMm * imgW;
            double elH = element.Height / _project.PageHeightMm * imgH;

            double cellW = elW / colCount;
            double cellH = elH / rowCount;
            // The disc radius is 32% of the smaller cell side, with a floor of 3 px so tiny cells
            // still sample some pixels.
            double radius = Math.Min(cellW, cellH) * 0.32;
            if (radius < 3) radius = 3;

            Boolean rtlOrder = element is BubbleBlockElement block ? block.RtlOptions : element is ScoreBubbleElement score ? score.RtlOrder : true;
            double[] darkness = new double[colCount];
            for (Int32 c = 0; c < colCount; c++)
            {
                // في الخانات العربية ترتيب الخيارات من اليمين للشمال
                int physCol = rtlOrder ? colCount - 1 - c : c;
                double cx = elX + (physCol + 0.5) * cellW;
                double cy = elY + (row + 0.5) * cellH;

                // نبحث عن أغمق نقطة قرب المركز (تسامح مع الانحراف 22% من الخلية)
                double best = 0;
                // Steps the disc centre in 0.11-cell increments within about ±22% of the cell, so
                // a slightly shifted scan still hits the bubble; the darkest sample wins.
                for (double dy = -0.22; dy <= 0.22; dy += 0.11)
                {
                    for (double dx = -0.22; dx <= 0.22; dx += 0.11)
                    {
                        double d = DiscDarkness(gray, imgW, imgH, cx + dx * cellW, cy + dy * cellH, radius);
                        if (d > best) best = d;
                    }
                }
                darkness[c] = best;
            }
            return darkness;
        }

        private static Double DiscDarkness(Byte[,] gray, Int32 imgW, Int32 imgH, Double cx, Double cy, Double radius)
        {
            // The disc's bounding box is clipped to the image, and a box that collapses to a line
            // or less gives darkness 0.
            int x0 = Math.Max(0, (Int32)(cx - radius));
            int x1 = Math.Min(imgW - 1, (Int32)(cx + radius));
            int y0 = Math.Max(0, (Int32)(cy - radius));
            int y1 = Math.Min(imgH - 1, (Int32)(cy + radius));
            if (x1 <= x0 || y1 <= y0) return 0;

            double r2 = radius * radius;
            long sum = 0;
            int count = 0;
            for (Int32 y = y0; y <= y1; y++)
            {
                double dy = y - cy;
                for (Int32 x = x0; x <= x1; x++)
                {
                    // Pixels outside the circle of the given radius are skipped, so only the disc
                    // is averaged.
                    if ((x - cx) * (x - cx) + dy * dy > r2) continue;
                    sum += gray[y, x];
                    count++;
                }
            }
            if (count == 0) return 0;
            // Darkness is 1 minus the mean gray over 255. A mean gray of 51 gives 1 − 51/255 =
            // 0.8, and pure white gives 0.
            return 1.0 - (sum / (255.0 * count));
        }

        internal (List<Int32> Indices, Double Confidence) PickMarked(Double[] darkness, Boolean multiSelect)
        {
            // Sorting a copy keeps the caller's array in option order, which the returned indices
            // refer to.
            var sorted = (Double[])darkness.Clone();
            Array.Sort(sorted);
            // Lower median for even lengths. For [0.10, 0.62, 0.12, 0.11], sorted index 1 gives
            // 0.11. With threshold 0.35, only option 1 (0.62 ≥ 0.35 and 0.51 ≥ 0.14) is marked.
            double median = sorted[(sorted.Length - 1) / 2];

            var marked = new List<Int32>();
            for (Int32 i = 0; i < darkness.Length; i++)
            {
                if (darkness[i] >= _fillThreshold && darkness[i] - median >= RelativeMargin)
                    marked.Add(i);
            }

            // A row with no marks keeps confidence 1.0, since a blank answer is not treated as
            // uncertain.
            var confidence = 1.0;
            if (marked.Count > 0)
            {
                double minMarked = marked.Min(i => darkness[i]);
                double maxOther = 0;
                for (Int32 i = 0; i < darkness.Length; i++)
                    if (!marked.Contains(i) && darkness[i] > maxOther) maxOther = darkness[i];

                if (minMarked - maxOther < AmbiguityBand) confidence = 0.5;
                // A marked option within 0.05 of the threshold caps confidence at 0.6. In the
                // example above, 0.62 − 0.35 = 0.27, so confidence stays 1.0.
                if (minMarked - _fillThreshold < 0.05) confidence = Math.Min(confidence, 0.6);
            }

            // For a single-select row with several marks, the gap between the two darkest decides.
            // If it is too small, every mark is kept and confidence becomes 0.5.
            if (!multiSelect && marked.Count > 1)
            {
                var ordered = marked.OrderByDescending(i => darkness[i]).ToList();
                var gap = darkness[ordered[0]] - darkness[ordered[1]];
                if (PreferDarkest)
                {
                    // بنك أسئلة المواد: الاختيار الأغمق لا يُرفض — تؤكده مقارنة الجيران
                    if (gap >= 0.02)
                    {
                        marked = new List<Int32> { ordered[0] };
                        // A gap of at least 0.06 caps confidence at 0.85; a smaller gap (at least
                        // 0.02) caps it at 0.6.
                        confidence = Math.Min(confidence, gap >= AmbiguityBand ? 0.85 : 0.6);
                    }
                    else confidence = 0.5;
                }
                else if (gap >= 0.12)
                {
                    marked = new List<Int32> { ordered[0] };
                    confidence = Math.Min(confidence, 0.7);
                }
                else confidence = 0.5;
            }

            return (marked, confidence);
        }

        private static Byte[,] ToGray(Bitmap source)
        {
            // Redrawing into a fresh 24bpp bitmap gives a fixed 3-bytes-per-pixel layout, whatever
            // the source's pixel format.
            using (var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(source, 0, 0, source.Width, source.Height);
                var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    int stride = data.Stride;
                    // Stride can include row padding, so each row starts at y × stride and not at
                    // y × width × 3.
                    byte[] buffer = new byte[stride * bmp.Height];
                    Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                    var gray = new Byte[bmp.Height, bmp.Width];
                    for (Int32 y = 0; y < bmp.Height; y++)
                    {
                        int rowStart = y * stride;
                        for (Int32 x = 0; x < bmp.Width; x++)
                        {
                            int idx = rowStart + x * 3;
                            // Bytes are in blue, green, red order; the weights are 0.114 B + 0.587
                            // G + 0.299 R in integer thousandths. White gives 255 000 / 1000 =
                            // 255.
                            gray[y, x] = (Byte)((buffer[idx] * 114 + buffer[idx + 1] * 587 + buffer[idx + 2] * 299) / 1000);
                        }
                    }
                    return gray;
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// The session holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
