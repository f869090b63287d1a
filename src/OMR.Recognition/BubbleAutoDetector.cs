/*
 * Finds answer-sheet bubbles in an image file and groups them into grid blocks. The image is
 * loaded, converted to a grayscale byte array and scanned for dark connected components that pass
 * size, shape, fill and outline tests. Detect then votes a typical bubble size from same-row
 * neighbours, drops components far from that size or without a horizontal neighbour, and groups
 * the rest into rows, gap-separated segments and vertically stacked blocks. DetectBlobRects runs
 * only the component scan and returns the raw rectangles. All state is local to each call, so the
 * static methods share nothing between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using OMR.Common.Logging;

namespace OMR.Recognition
{
    /// <summary>
    /// الكشف التلقائي عن كتل فقاعات الاختيار في صورة الورقة.
    /// فقاعات الشبكة مكونات داكنة بأبعاد متناسبة وكثافة معقولة يغطي محيطَها حدٌّ داكن،
    /// يُقدَّر حجمها ثم تُجمَّع في صفوف ومقاطع وكتل.
    /// </summary>
    public static class BubbleAutoDetector
    {
        /// <summary>
        /// One grid found on the sheet: Rows counts stacked segments and Columns counts bubbles per
        /// segment, which is the same for every segment in the block.
        /// </summary>
        public class DetectedBlock
        {
            /// <summary>
            /// Spans the outermost bubble centres padded by half a step on each side, so it is not
            /// the tight bounding box of the bubble pixels.
            /// </summary>
            public RectangleF Bounds { get; set; }
            public int Rows { get; set; }
            public int Columns { get; set; }
            /// <summary>
            /// Every block from one Detect call carries the same voted size, not a size measured
            /// for that block.
            /// </summary>
            public float BubbleSize { get; set; }
        }

        /// <summary>
        /// الكشف الخام عن مكونات الفقاعات (مستطيلاتها المحيطة) دون تجميعها في كتل.
        /// </summary>
        public static List<RectangleF> DetectBlobRects(string imagePath)
        {
            byte[,] gray;
            int width, height;
            // The bitmap is disposed as soon as the gray array is built; everything afterwards
            // works only on the array and the saved dimensions.
            using (var bmp = new Bitmap(imagePath))
            {
                width = bmp.Width;
                height = bmp.Height;
                gray = ToGray(bmp);
            }

            // Blobs store centre and size, so the top-left corner is the centre minus half the
            // width and height. This path skips the size vote and the neighbour filter.
            return FindBubbleBlobs(gray, width, height)
                .Select(b => new RectangleF(b.Cx - b.W / 2f, b.Cy - b.H / 2f, b.W, b.H))
                .ToList();
        }

        public static List<DetectedBlock> Detect(string imagePath, Action<string> trace = null)
        {
            byte[,] gray;
            int width, height;
            using (var bmp = new Bitmap(imagePath))
            {
                width = bmp.Width;
                height = bmp.Height;
                gray = ToGray(bmp);
            }

            var result = new List<DetectedBlock>();

            var allBlobs = FindBubbleBlobs(gray, width, height);
            // With fewer than four components there are too few same-row pairs to vote on, so an
            // empty list is returned and a warning is logged.
            if (allBlobs.Count < 4)
            {
                Log.Warn("الكشف التلقائي: لم يُعثر على فقاعات كافية ({Count})", allBlobs.Count);
                return result;
            }

            // إبقاء الفقاعات الصالحة: حجم متسق مع حجم الشبكة المقدَّر
            float bubbleSize = EstimateBubbleSizeByNeighborVote(allBlobs);
            if (trace != null)
            {
                trace($"rawBlobs={allBlobs.Count} votedBubbleSize={bubbleSize:F1}");
            }

            var blobs = allBlobs
                .Where(b =>
                {
                    // Size is the mean of width and height. With a voted size of 20, only blobs
                    // with a mean size from 14.4 to 28 pass.
                    float size = (b.W + b.H) / 2f;
                    return size >= bubbleSize * 0.72f && size <= bubbleSize * 1.4f
                        ;
                })
                .ToList();

            // إبقاء الفقاعات التي لها جار أفقي في النطاق المتوقع (تستبعد نقاط الضجيج المنعزلة)
            blobs = KeepBlobsWithHorizontalNeighbor(blobs, bubbleSize);

            var blocks = GroupIntoBlocks(blobs, bubbleSize, trace);
            Log.Info("الكشف التلقائي: {Blobs} فقاعة => {Blocks} كتلة (قطر ≈ {Size:F0}px)",
                blobs.Count, blocks.Count, bubbleSize);
            if (trace != null)
            {
                trace($"blobs={blobs.Count} bubbleSize={bubbleSize:F1} blocks={blocks.Count}");
            }
            // Blocks are banded by their top edge in steps of four bubble sizes, then ordered
            // right to left within a band. With size 20, tops of 150 and 170 both round to band 2,
            // so only Right decides their order.
            return blocks
                .OrderBy(b => Math.Round(b.Bounds.Top / (bubbleSize * 4)))
                .ThenByDescending(b => b.Bounds.Right)
                .ToList();
        }

        private static byte[,] ToGray(Bitmap source)
        {
            // Drawing into a fresh 24bpp bitmap gives a fixed three-bytes-per-pixel layout
            // whatever the source format was, which the index arithmetic below relies on.
            using (var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(source, 0, 0, source.Width, source.Height);
                }

                var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    int stride = data.Stride;
                    var buffer = new byte[stride * bmp.Height];
                    // Stride can include padding at the end of each row, so rows are addressed by
                    // y times stride rather than by width times 3.
                    Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);

                    var gray = new byte[bmp.Height, bmp.Width];
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        int row = y * stride;
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            int i = row + x * 3;
                            // In 24bpp memory the byte order is blue, green, red, so the weights
                            // 114, 587 and 299 go to B, G and R in that order. The weights sum to
                            // 1000, so the result never exceeds 255.
                            gray[y, x] = (byte)((buffer[i] * 114 + buffer[i + 1] * 587 + buffer[i + 2] * 299) / 1000);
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
        /// Centre and size of a component's bounding box, in pixels.
        /// </summary>
        private struct Blob
        {
            public float Cx, Cy, W, H;
        }

        /// <summary>
        /// مكونات داكنة بحجم ونسبة أبعاد وكثافة معقولة، يغطي محيطَها حدٌّ داكن.
        /// </summary>
        private static List<Blob> FindBubbleBlobs(byte[,] gray, int width, int height)
        {
            // The same cut-off of 140 is used in RingScore, so the outline test reads darkness the
            // same way as the component scan.
            const int threshold = 140;
            // Limits scale with image width: for a width of 2480, minSize is 9 and maxSize is 137
            // pixels.
            int minSize = Math.Max(6, width / 260);
            int maxSize = width / 18;
            var labels = new int[height, width];
            var blobs = new List<Blob>();
            // An explicit stack is used for the flood fill instead of recursion. A pixel is
            // labelled when it is pushed, so it is never pushed twice.
            var stackX = new int[width * height / 4];
            var stackY = new int[width * height / 4];
            int nextLabel = 1;

            // The outer one-pixel border is never a seed and never filled, so components touching
            // the image edge are cut off there.
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    if (labels[y, x] != 0 || gray[y, x] >= threshold)
                    {
                        continue;
                    }

                    // Labels are taken even for components rejected later, which is harmless
                    // because labels only mark visited pixels.
                    int label = nextLabel++;
                    int minX = x, maxX = x, minY = y, maxY = y;
                    int area = 0;
                    int sp = 0;
                    stackX[sp] = x; stackY[sp] = y; sp++;
                    labels[y, x] = label;
                    while (sp > 0)
                    {
                        sp--;
                        int cx = stackX[sp], cy = stackY[sp];
                        area++;
                        if (cx < minX) minX = cx;
                        if (cx > maxX) maxX = cx;
                        if (cy < minY) minY = cy;
                        if (cy > maxY) maxY = cy;
                        for (int d = 0; d < 4; d++)
                        {
                            // Directions 0 to 3 are right, left, down and up, so connectivity is
                            // four-way and diagonal touches start separate components.
                            int nx = cx + (d == 0 ? 1 : d == 1 ? -1 : 0);
                            int ny = cy + (d == 2 ? 1 : d == 3 ? -1 : 0);
                            if (nx <= 0 || ny <= 0 || nx >= width - 1 || ny >= height - 1)
                            {
                                continue;
                            }
                            if (labels[ny, nx] != 0 || gray[ny, nx] >= threshold)
                            {
                                continue;
                            }
                            labels[ny, nx] = label;
                            if (sp < stackX.Length)
                            {
                                stackX[sp] = nx; stackY[sp] = ny; sp++;
                            }
                        }
                    }

                    int bw = maxX - minX + 1;
                    int bh = maxY - minY + 1;
                    // A component is rejected if either side falls outside the size range.
                    if (bw < minSize || bh < minSize || bw > maxSize || bh > maxSize)
                    {
                        continue;
                    }
                    float aspect = bw / (float)bh;
                    if (aspect < 0.65f || aspect > 1.55f)
                    {
                        continue;
                    }
                    // Fill density is dark pixels over the bounding-box area. A hollow printed
                    // circle is low and a filled mark is high, and both fit the 0.08 to 0.95
                    // range. Solid blocks and very sparse specks do not.
                    float density = area / (float)(bw * bh);
                    if (density < 0.08f || density > 0.95f)
                    {
                        continue;
                    }

                    float cxCenter = (minX + maxX) / 2f;
                    float cyCenter = (minY + maxY) / 2f;
                    // The outline must be dark on at least 18 of the 28 sample points, since 17/28
                    // is about 0.607 and 18/28 is about 0.643.
                    if (RingScore(gray, width, height, cxCenter, cyCenter, bw / 2f, bh / 2f) < 0.62f)
                    {
                        continue;
                    }

                    blobs.Add(new Blob
                    {
                        Cx = cxCenter,
                        Cy = cyCenter,
                        W = bw,
                        H = bh
                    });
                }
            }

            return blobs;
        }

        /// <summary>نسبة عينات محيط الإطار المحيط التي تغطيها بكسلات داكنة (حدود خطوط الخانة)</summary>
        private static float RingScore(byte[,] gray, int width, int height, float cx, float cy, float rx, float ry)
        {
            // The ellipse is pulled about one pixel inward from the box edge so samples land on
            // the outline stroke. Boxes narrower than about 6.4 pixels on either side score 0 and
            // are rejected.
            rx -= 1.2f;
            ry -= 1.2f;
            if (rx < 2f || ry < 2f)
            {
                return 0f;
            }

            const int samples = 28;
            int hits = 0;
            for (int i = 0; i < samples; i++)
            {
                double angle = 2 * Math.PI * i / samples;
                int px = (int)Math.Round(cx + rx * Math.Cos(angle));
                int py = (int)Math.Round(cy + ry * Math.Sin(angle));
                bool dark = false;
                // A point counts as dark if any pixel in the 3x3 patch around it is below 140.
                // This tolerates rounding and thin or slightly offset outlines.
                for (int oy = -1; oy <= 1 && !dark; oy++)
                {
                    for (int ox = -1; ox <= 1 && !dark; ox++)
                    {
                        int x = px + ox, y = py + oy;
                        if (x >= 0 && y >= 0 && x < width && y < height && gray[y, x] < 140)
                        {
                            dark = true;
                        }
                    }
                }
                if (dark)
                {
                    hits++;
                }
            }
            return hits / (float)samples;
        }

        private static List<DetectedBlock> GroupIntoBlocks(List<Blob> blobs, float bubbleSize, Action<string> trace = null)
        {
            var rows = new List<List<Blob>>();
            // Blobs are taken top to bottom. A blob joins the current row when it lies within 0.55
            // bubble sizes of that row's mean centre Y, so a row can drift slowly as blobs are
            // added.
            foreach (var blob in blobs.OrderBy(b => b.Cy))
            {
                var last = rows.LastOrDefault();
                if (last != null && Math.Abs(last.Average(b => b.Cy) - blob.Cy) <= bubbleSize * 0.55f)
                {
                    last.Add(blob);
                }
                else
                {
                    rows.Add(new List<Blob> { blob });
                }
            }

            var gaps = new List<float>();
            foreach (var row in rows)
            {
                var ordered = row.OrderBy(b => b.Cx).ToList();
                for (int i = 1; i < ordered.Count; i++)
                {
                    gaps.Add(ordered[i].Cx - ordered[i - 1].Cx);
                }
            }

            // The typical horizontal pitch is the median of in-row centre gaps between 0.9 and 3.4
            // bubble sizes. If no gap is in that range, Median returns 0 and the fallback of 1.5
            // bubble sizes is used.
            float typicalGap = gaps.Count > 0
                ? Median(gaps.Where(g => g >= bubbleSize * 0.9f && g <= bubbleSize * 3.4f).ToList())
                : bubbleSize * 1.5f;
            if (typicalGap <= 0)
            {
                typicalGap = bubbleSize * 1.5f;
            }

            var segments = new List<List<Blob>>();
            foreach (var row in rows)
            {
                var ordered = row.OrderBy(b => b.Cx).ToList();
                var current = new List<Blob> { ordered[0] };
                for (int i = 1; i < ordered.Count; i++)
                {
                    // A gap larger than 1.9 pitches starts a new segment. With a pitch of 30,
                    // centres 57 or more apart are split. Rows are never empty, so ordered[0]
                    // always exists.
                    if (ordered[i].Cx - ordered[i - 1].Cx > typicalGap * 1.9f)
                    {
                        segments.Add(current);
                        current = new List<Blob>();
                    }
                    current.Add(ordered[i]);
                }
                segments.Add(current);
            }

            if (trace != null)
            {
                trace($"rows={rows.Count} typicalGap={typicalGap:F1} segments={segments.Count}");
                trace("segment sizes => " + string.Join("  ", segments.GroupBy(s => s.Count).OrderBy(g => g.Key).Select(g => g.Key + ":" + g.Count())));
                trace("row sizes => " + string.Join(" ", rows.Select(r => r.Count)));
            }

            // تجميع المقاطع المتساوية العدد والمحاذاة عمودياً في كتل
            bool[] used = new bool[segments.Count];
            // Segments are sorted by mean Y while keeping their original index, so the used flags
            // still line up. Each seed collects matching segments from below in top-to-bottom
            // order.
            var segmentsWithCenter = segments
                .Select((segment, index) => new { segment, index })
                .OrderBy(t => t.segment.Average(b => b.Cy))
                .ToList();

            var blocks = new List<DetectedBlock>();
            foreach (var seed in segmentsWithCenter)
            {
                if (used[seed.index])
                {
                    continue;
                }

                used[seed.index] = true;
                var column = new List<List<Blob>> { seed.segment };
                float minX = seed.segment.Min(b => b.Cx);
                float maxX = seed.segment.Max(b => b.Cx);
                float lastCenter = seed.segment.Average(b => b.Cy);
                float measuredRowGap = -1;

                foreach (var candidate in segmentsWithCenter)
                {
                    // Only unused segments with exactly the seed's bubble count can join, which is
                    // what keeps every block rectangular.
                    if (used[candidate.index] || candidate.segment.Count != seed.segment.Count)
                    {
                        continue;
                    }

                    float center = candidate.segment.Average(b => b.Cy);
                    if (center <= lastCenter)
                    {
                        continue;
                    }

                    float candidateMinX = candidate.segment.Min(b => b.Cx);
                    float candidateMaxX = candidate.segment.Max(b => b.Cx);
                    // Alignment is always checked against the seed's first and last centre X, not
                    // against the last accepted segment, with a tolerance of 0.6 pitches.
                    if (Math.Abs(candidateMinX - minX) > typicalGap * 0.6f ||
                        Math.Abs(candidateMaxX - maxX) > typicalGap * 0.6f)
                    {
                        continue;
                    }

                    float rowGap = center - lastCenter;
                    // The first accepted row gap must be at most 3.5 bubble sizes, and it then
                    // fixes the row pitch for the block. Later segments are accepted while each
                    // step from the last accepted one is at most 1.7 times that pitch.
                    if (measuredRowGap < 0)
                    {
                        if (rowGap <= bubbleSize * 3.5f)
                        {
                            column.Add(candidate.segment);
                            used[candidate.index] = true;
                            measuredRowGap = rowGap;
                            lastCenter = center;
                        }
                        continue;
                    }

                    if (rowGap > measuredRowGap * 1.7f)
                    {
                        continue;
                    }

                    column.Add(candidate.segment);
                    used[candidate.index] = true;
                    lastCenter = center;
                }

                var columnBubbles = column.SelectMany(s => s).ToList();
                // A seed with a single bubble and no partners is dropped. A seed of two or more
                // bubbles is kept even with Rows equal to 1.
                if (columnBubbles.Count < 2)
                {
                    continue;
                }

                float left = columnBubbles.Min(b => b.Cx - b.W / 2f);
                float right = columnBubbles.Max(b => b.Cx + b.W / 2f);
                float top = columnBubbles.Min(b => b.Cy - b.H / 2f);
                float bottom = columnBubbles.Max(b => b.Cy + b.H / 2f);
                int rowsCount = column.Count;
                int columnsCount = seed.segment.Count;
                // The step is the centre-to-centre span divided by the number of intervals. For 4
                // columns with left 100, right 220 and width 20, the step is (120 - 20) / 3, about
                // 33.3. Fallbacks apply for single rows or columns and for non-positive results.
                float xStep = columnsCount > 1
                    ? (right - left - columnBubbles[0].W) / (columnsCount - 1)
                    : typicalGap;
                float yStep = rowsCount > 1
                    ? (bottom - top - columnBubbles[0].H) / (rowsCount - 1)
                    : bubbleSize * 1.6f;
                if (xStep <= 0)
                {
                    xStep = typicalGap;
                }
                if (yStep <= 0)
                {
                    yStep = bubbleSize * 1.6f;
                }

                float firstX = columnBubbles.Min(b => b.Cx);
                float lastX = columnBubbles.Max(b => b.Cx);
                float firstY = columnBubbles.Min(b => b.Cy);
                float lastY = columnBubbles.Max(b => b.Cy);

                // With centres from 110 to 210 and a step of 33.3, X is about 93.3 and the width
                // is about 133.3, so each cell is centred on a bubble.
                blocks.Add(new DetectedBlock
                {
                    Bounds = new RectangleF(
                        firstX - xStep / 2f,
                        firstY - yStep / 2f,
                        lastX - firstX + xStep,
                        lastY - firstY + yStep),
                    Rows = rowsCount,
                    Columns = columnsCount,
                    BubbleSize = bubbleSize
                });
            }

            return blocks;
        }

        private static float Median(List<float> values)
        {
            if (values.Count == 0)
            {
                return 0;
            }
            values.Sort();
            // Sorts the caller's list in place. For an even count it returns the lower middle
            // value: 4 values give index 1. An empty list gives 0.
            return values[(values.Count - 1) / 2];
        }

        /// <summary>تقدير حجم الفقاعة بتصويت أزواج متجاورة أفقياً في الصف نفسه بأحجام متقاربة</summary>
        private static float EstimateBubbleSizeByNeighborVote(List<Blob> blobs)
        {
            var votes = new List<float>();
            var sorted = blobs.OrderBy(b => b.Cy).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                var a = sorted[i];
                float sizeA = (a.W + a.H) / 2f;
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    var b = sorted[j];
                    // Blobs are sorted by Y, so the scan can stop at the first one lying more than
                    // 0.6 of a's size below a.
                    if (b.Cy - a.Cy > sizeA * 0.6f)
                    {
                        break;
                    }
                    float sizeB = (b.W + b.H) / 2f;
                    if (sizeB < sizeA * 0.8f || sizeB > sizeA * 1.25f)
                    {
                        continue;
                    }
                    float dx = Math.Abs(b.Cx - a.Cx);
                    // A pair votes only if the two blobs are within 0.8 to 1.25 of each other in
                    // size and their centres are 1.05 to 3.2 sizes apart horizontally. Each
                    // qualifying pair adds both sizes.
                    if (dx >= sizeA * 1.05f && dx <= sizeA * 3.2f)
                    {
                        votes.Add(sizeA);
                        votes.Add(sizeB);
                    }
                }
            }

            // Fewer than 6 votes means fewer than three qualifying pairs.
            if (votes.Count < 6)
            {
                // أصوات غير كافية: وسيط أحجام كل المكونات
                var sizes = blobs.Select(b => (b.W + b.H) / 2f).ToList();
                return Median(sizes);
            }

            return Median(votes);
        }

        /// <summary>الإبقاء على الفقاعات التي لها جار في الصف نفسه على مسافة أفقية بين 1.05 و3.4 من حجم الفقاعة</summary>
        private static List<Blob> KeepBlobsWithHorizontalNeighbor(List<Blob> blobs, float bubbleSize)
        {
            var keep = new List<Blob>();
            foreach (var blob in blobs)
            {
                // Struct Equals compares all four fields, so an identical duplicate is treated as
                // the blob itself. The minimum spacing of 1.05 sizes also rules out any blob at
                // the same X.
                bool has = blobs.Any(o => !o.Equals(blob)
                    && Math.Abs(o.Cy - blob.Cy) <= bubbleSize * 0.55f
                    && Math.Abs(o.Cx - blob.Cx) >= bubbleSize * 1.05f
                    && Math.Abs(o.Cx - blob.Cx) <= bubbleSize * 3.4f);
                if (has)
                {
                    keep.Add(blob);
                }
            }

            return keep;
        }
    }
}
