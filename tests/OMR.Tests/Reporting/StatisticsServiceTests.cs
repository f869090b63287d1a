/*
 * Checks StatisticsService on hand-computed data. Compute takes scores, with an optional pass
 * mark, and returns count, mean, median, pass rate, range, a ten-bin histogram and counts per
 * grade string. AnalyzeQuestions takes pairs of a sheet percentage and its answers, and reports
 * per-question counts, difficulty, discrimination and option counts. The Scores helper sets Grade
 * with a pass at 50 or more, and that is the source of GradeCounts.
 */
using OMR.Core.Entities;
using OMR.Reporting;
using Xunit;

namespace OMR.Tests.Reporting
{
    public class StatisticsServiceTests
    {
        private static List<Score> Scores(params double[] pct) =>
            pct.Select((p, i) => new Score { Percentage = p, Grade = p >= 50 ? "ناجح" : "راسب", StudentCode = "S" + i }).ToList();

        [Fact]
        public void Compute_MeanMedianPassRateAndHistogram()
        {
            // The sum is 389.9, and 389.9 / 6 = 64.983, which rounds to 64.98. Sorted, the values
            // are 30, 49.9, 50, 70, 90, 100, so the median is (50 + 70) / 2 = 60. Four of six
            // pass, which gives 66.67.
            var stats = new StatisticsService().Compute(Scores(90, 30, 100, 50, 70, 49.9));

            Assert.Equal(6, stats.Count);
            Assert.Equal(64.98, stats.Mean);
            Assert.Equal(60, stats.Median);
            Assert.Equal(66.67, stats.PassRate); // 50 passes, 49.9 does not
            Assert.Equal((30, 100), (stats.Min, stats.Max));
            // The bins are 10 points wide: 30 goes to bin 3, 49.9 to bin 4, 50 to bin 5, 70 to bin
            // 7, and both 90 and 100 to bin 9.
            Assert.Equal(new[] { 0, 0, 0, 1, 1, 1, 0, 1, 0, 2 }, stats.Histogram); // 100% falls in the last bin
            Assert.Equal(4, stats.GradeCounts["ناجح"]);
        }

        [Fact]
        public void Compute_OddCountMedianPassMarkAndEmpty()
        {
            var service = new StatisticsService();
            // With a pass mark of 70, only 80 passes, so the pass rate is 1 / 3 = 33.33. Sorted,
            // the values are 20, 60, 80, so the median is 60.
            var stats = service.Compute(Scores(80, 20, 60), 70);
            Assert.Equal(60, stats.Median);
            Assert.Equal(33.33, stats.PassRate);
            Assert.Equal(0, service.Compute(new List<Score>()).Count);
        }

        [Fact]
        public void AnalyzeQuestions_DifficultyDiscriminationAndOptionCounts()
        {
            // four sheets: the top 27% is the best sheet, the bottom 27% the worst one
            SheetAnswer A(int q, string marked, bool correct) => new SheetAnswer { QuestionNo = q, MarkedOptions = marked, IsCorrect = correct };
            // On question 1, the 95 sheet is right and the 10 sheet is left blank, so
            // discrimination is (1 − 0) / 1 = 1. On question 2 it is the reverse, giving −1. A
            // null marked option is counted without error.
            var sheets = new List<(double, List<SheetAnswer>)>
            {
                (40, new List<SheetAnswer> { A(1, "B", false), A(2, "A", true) }),
                (95, new List<SheetAnswer> { A(1, "A", true), A(2, "C", false) }),
                (10, new List<SheetAnswer> { A(1, "", false), A(2, "A", true) }),
                (70, new List<SheetAnswer> { A(1, "A", true), A(2, null, false) }),
            };

            var result = new StatisticsService().AnalyzeQuestions(sheets);

            Assert.Equal(new[] { 1, 2 }, result.Select(q => q.QuestionNo));
            var q1 = result[0];
            // Answered counts all four sheets, including the blank one. Two correct out of four
            // gives a difficulty of 50.
            Assert.Equal((4, 2, 1, 50.0, 1.0), (q1.Answered, q1.CorrectCount, q1.BlankCount, q1.Difficulty, q1.Discrimination));
            Assert.Equal(2, q1.OptionCounts["A"]);
            Assert.Equal(1, q1.OptionCounts["B"]);
            Assert.Equal(-1.0, result[1].Discrimination);
            Assert.Empty(new StatisticsService().AnalyzeQuestions(new List<(double, List<SheetAnswer>)>()));
        }
    }
}
