/*
 * Builds an external template that is only regions drawn over a blank sheet, and draws synthetic
 * A4 scans whose bubbles sit inside those regions. The fact reads such a scan with a session that
 * has no pattern file and checks answers, confidence, essay score and absence. The Scan layout
 * must stay aligned with the region coordinates in External, because BatchRulesTests uses the same
 * scans and expects the same results.
 */
using System.Drawing;
using System.Drawing.Imaging;
using OMR.Core.Designer;
using OMR.Recognition;
using Xunit;

namespace OMR.Tests.Recognition
{
    public class GridRecognitionTests
    {
        /// <summary>Regions drawn over a scanned blank sheet: four questions (A is the rightmost bubble), the teacher's score row 0..5, the absence mark.</summary>
        internal static TemplateProject External() => new TemplateProject
        {
            IsExternal = true,
            Elements =
            {
                new BubbleBlockElement { X = 20, Y = 20, Width = 40, Height = 40, QuestionCount = 4, OptionsCount = 4 },
                new ScoreBubbleElement { X = 20, Y = 70, Width = 60, Height = 10, ValuesCsv = "0,1,2,3,4,5" },
                new BooleanElement { Name = "غياب", X = 100, Y = 20, Width = 10, Height = 10 },
            },
        };

        /// <summary>The printed bubbles of <see cref="External"/>, filled where marked: question → option indices, the score value, the absence mark.</summary>
        internal static string Scan(Dictionary<int, int[]> answers, int? score, bool absent) => SyntheticScan.Save(g =>
        {
            // Draws a 7 mm bubble centred on the given millimetre point, solid when marked and
            // outlined when not.
            void Bubble(double xMm, double yMm, bool filled)
            {
                var r = SyntheticScan.Px(xMm - 3.5, yMm - 3.5, 7, 7);
                if (filled) g.FillEllipse(Brushes.Black, r);
                else g.DrawEllipse(new Pen(Color.Black, 2), r);
            }
            // The block at X 20 is split into 10 mm columns: option 0 (A) is centred at 55 mm and
            // option 3 (D) at 25 mm, so A is rightmost. The rows are centred at 25, 35, 45 and 55
            // mm.
            for (int q = 1; q <= 4; q++)
                for (int o = 0; o < 4; o++)
                    Bubble(20 + (3 - o + 0.5) * 10, 20 + (q - 0.5) * 10, answers.TryGetValue(q, out var m) && m.Contains(o));
            // Score value 0 sits at 75 mm and 5 at 25 mm, running right to left like the options,
            // on a row centred in the 70 to 80 mm band.
            for (int v = 0; v <= 5; v++) Bubble(20 + (5 - v + 0.5) * 10, 75, v == score);
            // The absence bubble is centred in the box from 100 to 110 mm across and 20 to 30 mm
            // down.
            Bubble(105, 25, absent);
        });

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void External_template_is_read_by_the_grid_marks_blank_multi_mark_score_and_absence(bool absent)
        {
            var scan = Scan(new Dictionary<int, int[]> { [1] = new[] { 0 }, [3] = new[] { 1, 3 }, [4] = new[] { 2 } }, 4, absent);

            using var session = new RecognitionService(new OcrService()).CreateSession(null, External());
            var data = session.Recognize(scan);

            Assert.True(data.Success, data.ErrorMessage);
            Assert.Contains("\"Engine\":\"Grid\"", data.RawJson);
            // Option indices become letters, a blank question gives an empty string, and both
            // marks on Q3 are kept.
            Assert.Equal(new[] { "1:A", "2:", "3:BD", "4:C" }, data.Answers.Select(a => a.QuestionNo + ":" + a.MarkedOptions));
            // The two-mark question is expected to report a confidence of 0.5.
            Assert.Equal(0.5, data.Answers[2].Confidence);
            Assert.Equal((4.0, 5.0), (data.EssayScore, data.EssayMax));
            Assert.Equal(absent, data.IsAbsent);
            Assert.Equal(absent, data.BooleanValues["غياب"]);
        }
    }

    /// <summary>An A4 scan drawn at 4 px/mm on white.</summary>
    internal static class SyntheticScan
    {
        /// <summary>
        /// At four pixels per millimetre, the A4 page is 840 by 1188 pixels.
        /// </summary>
        public const int PxPerMm = 4;

        public static Rectangle Px(double x, double y, double w, double h) =>
            new Rectangle((int)(x * PxPerMm), (int)(y * PxPerMm), (int)(w * PxPerMm), (int)(h * PxPerMm));

        public static string Save(Action<Graphics> draw)
        {
            var path = Path.Combine(TestWorkspace.NewFolder(), "scan.png");
            using var bmp = new Bitmap(210 * PxPerMm, 297 * PxPerMm);
            using (var g = Graphics.FromImage(bmp))
            {
                // The page is cleared to white first so that only the drawn bubbles are dark.
                g.Clear(Color.White);
                draw(g);
            }
            bmp.Save(path, ImageFormat.Png);
            return path;
        }
    }
}
