/*
 * Checks TemplateProject's validation and its JSON form. A two-block base project is valid. Each
 * validation case changes one thing and expects either no errors or exactly one message containing
 * a given phrase. The round-trip test serialises each element type, reads back type, Id and
 * derived totals, then checks bare element lists and how stored grade lists are read.
 */
using OMR.Common;
using OMR.Core.Designer;
using OMR.Core.Entities;
using OMR.Core.Scoring;
using Xunit;

namespace OMR.Tests.Core
{
    public class TemplateProjectTests
    {
        /// <summary>
        /// B2 starts numbering at 21, which the overlap case and the 40-question total below rely
        /// on.
        /// </summary>
        private static TemplateProject Project() => new TemplateProject
        {
            Name = "قالب",
            Elements =
            {
                new BubbleBlockElement { Name = "B1", X = 10, Y = 10, Width = 60, Height = 80 },
                new BubbleBlockElement { Name = "B2", StartNumber = 21, X = 75, Y = 10, Width = 60, Height = 80 },
            }
        };

        [Theory]
        [InlineData("valid", null)]
        [InlineData("essay-only", null)]
        [InlineData("external-a5-12-options", null)]
        [InlineData("no-name", "اسم القالب")]
        [InlineData("no-questions", "مجموعة أسئلة")]
        [InlineData("a5", "A5")]
        [InlineData("margin", "الهوامش")]
        [InlineData("questions", "عدد الأسئلة")]
        [InlineData("options", "عدد الخيارات")]
        [InlineData("overlap", "تداخل")]
        [InlineData("barcodes", "باركود")]
        [InlineData("outside", "خارج حدود")]
        public void Validate_reports_each_rule(string change, string? error)
        {
            var p = Project();
            var b1 = (BubbleBlockElement)p.Elements[0];
            // Each invalid change must break only one rule, because Assert.Single fails if a
            // change trips two.
            switch (change)
            {
                // A lone score-bubble element passes, so it satisfies the rule that the
                // no-questions case breaks.
                case "essay-only": p.Elements = new List<TemplateElement> { new ScoreBubbleElement { Name = "S" } }; break;
                // A5 and 9 options are each rejected in other cases, but an external project
                // accepts A5 with 12 options.
                case "external-a5-12-options": p.IsExternal = true; p.PaperSize = PaperSize.A5; b1.OptionsCount = 12; break;
                case "no-name": p.Name = " "; break;
                case "no-questions": p.Elements.Clear(); break;
                case "a5": p.PaperSize = PaperSize.A5; break;
                case "margin": p.MarginMm = 31; break;
                case "questions": b1.QuestionCount = 0; break;
                case "options": b1.OptionsCount = 9; break;
                // Only B1's QuestionCount changes here; its position and size stay as they were.
                case "overlap": b1.QuestionCount = 21; break;
                // Three barcode elements exceed the number the validator allows.
                case "barcodes": for (int i = 0; i < 3; i++) p.Elements.Add(new BarcodeElement { Name = "C" + i }); break;
                case "outside": p.Orientation = PageOrientation.Landscape; b1.Y = 150; break;
            }
            var errors = p.Validate();
            if (error == null) Assert.Empty(errors);
            else Assert.Contains(error, Assert.Single(errors));
        }

        [Fact]
        public void Json_round_trip_keeps_element_types_and_policy_lists()
        {
            var p = Project();
            var b1 = (BubbleBlockElement)p.Elements[0];
            b1.GroupTitle = "الجزء الأول"; b1.CustomLabelsCsv = "ص,خ"; b1.OptionsCount = 2;
            p.Elements.Add(new ScoreBubbleElement { Name = "S", ValuesCsv = "0,0.5,1,7.5" });
            p.Elements.Add(new TextFieldElement { Name = "T", Label = "الاسم:", Sample = "ليلى", Kind = HeaderFieldKind.ClassName });
            p.Elements.Add(new BarcodeElement { Name = "Q", Kind = BarcodeKind.Code128 });
            p.Elements.Add(new LineElement { Name = "L", StrokeWidth = 1, Horizontal = false });

            var back = JsonHelper.Deserialize<TemplateProject>(JsonHelper.Serialize(p));
            Assert.Equal(p.Elements.Select(e => e.GetType()), back.Elements.Select(e => e.GetType()));
            Assert.Equal(p.Elements.Select(e => e.Id), back.Elements.Select(e => e.Id));
            var bb = (BubbleBlockElement)back.Elements[0];
            // OptionLabels come from CustomLabelsCsv, and GroupTitle survives the trip.
            Assert.Equal("الجزء الأول|ص|خ", string.Join("|", new[] { bb.GroupTitle }.Concat(bb.OptionLabels)));
            // EssayMaxScore 7.5 is the largest value in the score element's ValuesCsv; the two
            // bubble blocks give 40 questions.
            Assert.Equal((40, 7.5), (back.TotalQuestions, back.EssayMaxScore));
            var tf = (TextFieldElement)back.Elements[3];
            Assert.Equal(("الاسم:", "ليلى", HeaderFieldKind.ClassName), (tf.Label, tf.Sample, tf.Kind));
            Assert.False(((LineElement)back.Elements[5]).Horizontal);

            // designer copy/paste serialises the bare element list
            var pasted = JsonHelper.Deserialize<List<TemplateElement>>(JsonHelper.Serialize(p.Elements.Skip(3).ToList()));
            // Skip(3) leaves the text field, barcode and line, so index 1 must come back as a
            // BarcodeElement.
            Assert.IsType<BarcodeElement>(pasted[1]);

            // stored policies replace the default grade list instead of adding to it
            var policy = JsonHelper.Deserialize<ScoringPolicy>(JsonHelper.Serialize(new ScoringPolicy { GradeBoundaries = { new GradeBoundary(95, "ممتاز+") } }));
            Assert.Equal(7, policy.GradeBoundaries.Count);   // 6 defaults + 1, not 13
            // Whitespace-only JSON yields null rather than an exception.
            Assert.Null(JsonHelper.Deserialize<TemplateProject>(" "));
        }
    }
}
