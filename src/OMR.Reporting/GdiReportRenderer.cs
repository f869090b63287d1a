/*
 * Draws a ReportDocument onto a list of 1240×1754 bitmaps (A4 at 150 dpi), laid out right to left.
 * Render keeps one current Graphics g and a vertical cursor y, which its local functions share.
 * NewPage disposes the old Graphics, starts a white bitmap and resets y to the top margin. Ensure
 * calls NewPage when the next piece would pass the bottom margin. The title and subtitle open the
 * first page, then each block is drawn according to its runtime type. The caller receives the
 * bitmaps undisposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace OMR.Reporting
{
    /// <summary>يرسم وثيقة التقرير صفحات A4 (150 نقطة/بوصة) عبر GDI+ من اليمين إلى اليسار.</summary>
    public class GdiReportRenderer
    {
        private const int PageWidth = 1240, PageHeight = 1754, Margin = 70, Dpi = 150;
        private const string FontName = "Segoe UI";

        public List<Bitmap> Render(ReportDocument doc)
        {
            var pages = new List<Bitmap>();
            Graphics g = null;
            // With a 70-px margin, the content runs from x=70 to right=1170, so width=1100, and it
            // stops at bottom=1684.
            float y = 0, right = PageWidth - Margin, width = PageWidth - 2 * Margin, bottom = PageHeight - Margin;
            var accent = Color.FromArgb(31, 78, 121);
            using (var titleFont = new Font(FontName, 34, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var subFont = new Font(FontName, 20, GraphicsUnit.Pixel))
            using (var sectionFont = new Font(FontName, 24, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var bodyFont = new Font(FontName, 17, GraphicsUnit.Pixel))
            using (var boldFont = new Font(FontName, 17, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var accentBrush = new SolidBrush(accent))
            using (var shade = new SolidBrush(Color.FromArgb(236, 241, 247)))
            using (var headerFill = new SolidBrush(Color.FromArgb(205, 220, 238)))
            using (var gridPen = new Pen(Color.FromArgb(160, 170, 185)))
            using (var accentPen = new Pen(accent, 3))
            using (var rtl = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap)
                   { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            using (var center = new StringFormat(rtl) { Alignment = StringAlignment.Center })
            {
                void NewPage()
                {
                    // g is null on the first call, so only later pages dispose the previous page's
                    // Graphics before replacing it.
                    g?.Dispose();
                    var bmp = new Bitmap(PageWidth, PageHeight);
                    bmp.SetResolution(Dpi, Dpi);
                    pages.Add(bmp);
                    g = Graphics.FromImage(bmp);
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    y = Margin;
                }
                void Ensure(float height) { if (y + height > bottom) NewPage(); }
                // Null text is drawn as empty. The formats use NoWrap with ellipsis trimming, so
                // long text is cut to one line inside its rectangle.
                void Text(string s, Font f, Brush b, float x, float top, float w, float h, StringFormat fmt) =>
                    g.DrawString(s ?? "", f, b, new RectangleF(x, top, w, h), fmt);
                void Heading(string s)
                {
                    Text(s, sectionFont, accentBrush, Margin, y, width, 36, rtl);
                    // A heading takes 50 px: 36 for the text, the rule at 40, then a gap.
                    g.DrawLine(gridPen, Margin, y + 40, right, y + 40);
                    y += 50;
                }

                NewPage();
                Text(doc.Title, titleFont, Brushes.Black, Margin, y, width, 50, center);
                y += 54;
                if (!string.IsNullOrEmpty(doc.Subtitle))
                {
                    Text(doc.Subtitle, subFont, Brushes.DimGray, Margin, y, width, 32, center);
                    y += 36;
                }
                g.DrawLine(accentPen, Margin, y + 6, right, y + 6);
                y += 26;

                foreach (var block in doc.Blocks)
                {
                    switch (block)
                    {
                        case string section:
                            // The 90 px reserve covers the 50-px heading plus room below it.
                            Ensure(90);
                            Heading(section);
                            break;

                        case ValueTuple<string, string>[] pairs:
                            // زوجان في كل سطر: العنوان مظلل يمين القيمة
                            float half = width / 2, rowH = 38;
                            for (int i = 0; i < pairs.Length; i++)
                            {
                                // Pairs fill rows two at a time. An even index starts a new row,
                                // advancing y except before the first pair, and takes the right
                                // half; an odd index takes the left half.
                                if (i % 2 == 0) { if (i > 0) y += rowH; Ensure(rowH); }
                                // An empty pair still uses its slot, so the pairs after it keep
                                // their positions.
                                if (string.IsNullOrEmpty(pairs[i].Item1) && string.IsNullOrEmpty(pairs[i].Item2)) continue;
                                // Worked numbers: half=550 and labelW=247.5. For i=0, x=620, so
                                // the label is drawn from 922.5 to 1170 and the value from 620
                                // with width 286.5. For i=1, x=70.
                                float x = right - (i % 2 + 1) * half, labelW = half * 0.45f;
                                g.FillRectangle(shade, x + half - labelW, y + 2, labelW - 8, rowH - 4);
                                Text(pairs[i].Item1, boldFont, Brushes.Black, x + half - labelW, y, labelW - 16, rowH, rtl);
                                Text(pairs[i].Item2, bodyFont, Brushes.Black, x, y, half - labelW - 16, rowH, rtl);
                            }
                            // This moves past the last row and adds a 14-px gap.
                            y += rowH + 14;
                            break;

                        case ReportTable table:
                            float total = table.Weights.Sum(), cellH = 32;
                            // Widths are proportional to the weights. For example, weights {2,1,1}
                            // over 1100 px give 550, 275 and 275. The column count follows
                            // Weights: missing cells print blank and extra cells are ignored.
                            var widths = table.Weights.Select(w => width * w / total).ToArray();
                            void Row(string[] cells, Font f, Brush fill)
                            {
                                float x = right;
                                for (int c = 0; c < widths.Length; c++)
                                {
                                    // Columns are laid out leftward from the right margin, so
                                    // column 0 sits at the far right.
                                    x -= widths[c];
                                    if (fill != null) g.FillRectangle(fill, x, y, widths[c], cellH);
                                    g.DrawRectangle(gridPen, x, y, widths[c], cellH);
                                    Text(c < cells.Length ? cells[c] : "", f, Brushes.Black, x + 4, y, widths[c] - 8, cellH, center);
                                }
                                y += cellH;
                            }
                            // This reserves room for the header and at least one row, so a header
                            // never ends a page alone.
                            Ensure(cellH * 2);
                            Row(table.Headers, boldFont, headerFill);
                            for (int r = 0; r < table.Rows.Count; r++)
                            {
                                // After a page break, the header row is repeated before the next
                                // data row.
                                if (y + cellH > bottom) { NewPage(); Row(table.Headers, boldFont, headerFill); }
                                Row(table.Rows[r], bodyFont, r % 2 == 1 ? shade : null);
                            }
                            y += 20;
                            break;

                        case ReportHistogram hist:
                            // الأعمدة من اليمين: العدد فوق كل عمود والتسمية تحته
                            float chartH = 320, slot = width / Math.Max(1, hist.Values.Length);
                            Ensure(chartH + 110);
                            Heading(hist.Title);
                            // max is at least 1, which keeps the division safe when values are
                            // empty or all zero. For example, with values {3,6} the bars are
                            // 286*3/6=143 and 286 px high. The 34 px left out of the 320 keep room
                            // for the count above the tallest bar.
                            int max = Math.Max(1, hist.Values.DefaultIfEmpty(0).Max());
                            float baseY = y + chartH;
                            for (int i = 0; i < hist.Values.Length; i++)
                            {
                                float x = right - (i + 1) * slot, barH = (chartH - 34) * hist.Values[i] / max;
                                // Each bar fills the middle 70% of its slot, with slot 0 at the
                                // right.
                                g.FillRectangle(accentBrush, x + slot * 0.15f, baseY - barH, slot * 0.7f, barH);
                                Text(hist.Values[i].ToString(), boldFont, Brushes.Black, x, baseY - barH - 30, slot, 28, center);
                                Text(i < hist.Labels.Length ? hist.Labels[i] : "", bodyFont, Brushes.DimGray, x, baseY + 4, slot, 28, center);
                            }
                            g.DrawLine(gridPen, Margin, baseY, right, baseY);
                            // The 50 px below the baseline clear the labels, which sit from +4 to
                            // +32.
                            y = baseY + 50;
                            break;
                    }
                }
                // Only the last page's Graphics is still open here; earlier ones were disposed by
                // NewPage.
                g.Dispose();
            }
            return pages;
        }
    }
}
