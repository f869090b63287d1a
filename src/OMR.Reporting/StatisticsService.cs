/*
 * Computes summary statistics over exam scores and an item analysis of each question from
 * students' answers. Compute sorts the percentages once and derives the mean, median, spread, pass
 * rate, a ten-bin histogram and grade counts. AnalyzeQuestions ranks sheets by overall percentage,
 * takes a top group and a bottom group, and scores each question's correct rate and how far it
 * separates the two groups. Both methods return empty results for empty input, and neither keeps
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OMR.Core.Entities;

namespace OMR.Reporting
{
    public class ExamStatistics
    {
        public int Count { get; set; }
        public double Mean { get; set; }
        public double Median { get; set; }
        public double StdDev { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double PassRate { get; set; }
        /// <summary>
        /// Bin i counts percentages from 10·i up to just below 10·(i+1); bin 9 also takes 100.
        /// </summary>
        public int[] Histogram { get; set; } = new int[10];
        public Dictionary<string, int> GradeCounts { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>يمثّل تحليل سؤال واحد: صعوبته وتمييزه وتوزيع اختياراته.</summary>
    public class QuestionAnalysis
    {
        public int QuestionNo { get; set; }
        public int Answered { get; set; }
        public int CorrectCount { get; set; }
        public int BlankCount { get; set; }
        /// <summary>نسبة من أجاب صحيحاً.</summary>
        public double Difficulty { get; set; }
        /// <summary>تمييز = أداء المجموعة العليا − أداء المجموعة الدنيا.</summary>
        public double Discrimination { get; set; }
        public Dictionary<string, int> OptionCounts { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>وظائف إحصائية محضة على نتائج الاختبار.</summary>
    public class StatisticsService
    {
        /// <summary>
        /// passPercentage is an inclusive threshold on Percentage and defaults to 50. With no
        /// scores, only Count is set, and every other figure and every bin stay zero.
        /// </summary>
        public ExamStatistics Compute(IReadOnlyList<Score> scores, double passPercentage = 50)
        {
            var stats = new ExamStatistics { Count = scores.Count };
            if (scores.Count == 0) return stats;

            double[] pct = scores.Select(s => s.Percentage).OrderBy(p => p).ToArray();
            stats.Mean = Math.Round(pct.Average(), 2);
            // The odd case takes the middle value unrounded. The even case averages the two middle
            // values, so 40, 60, 70 and 90 give (60+70)/2 = 65.
            stats.Median = pct.Length % 2 == 1
                ? pct[pct.Length / 2]
                : Math.Round((pct[pct.Length / 2 - 1] + pct[pct.Length / 2]) / 2.0, 2);
            stats.Min = pct.First();
            stats.Max = pct.Last();
            // Population variance, divided by n rather than n-1 and measured from the already
            // rounded mean. For example, 40 and 60 give a mean of 50, a variance of 100 and a
            // StdDev of 10.
            double variance = pct.Sum(p => (p - stats.Mean) * (p - stats.Mean)) / pct.Length;
            stats.StdDev = Math.Round(Math.Sqrt(variance), 2);
            // Three of four percentages at or above the threshold give a pass rate of 75.
            stats.PassRate = Math.Round(pct.Count(p => p >= passPercentage) * 100.0 / pct.Length, 2);

            foreach (double p in pct)
            {
                // Example: 57.5 gives 5.75, which casts to bin 5; 100 gives 10, which is capped to
                // bin 9.
                int bin = (int)Math.Min(9, p / 10);
                stats.Histogram[bin]++;
            }
            // Scores with a null grade are counted under the empty string.
            foreach (var grp in scores.GroupBy(s => s.Grade ?? ""))
                stats.GradeCounts[grp.Key] = grp.Count();

            return stats;
        }

        /// <summary>
        /// يحلّل أداء السؤال ويحسب الصعوبة والتمييز.
        /// يحتاج قائمة بإجابات الطلاب مع النسبة الكلية لكل ورقة.
        /// </summary>
        public List<QuestionAnalysis> AnalyzeQuestions(
            IReadOnlyList<(double Percentage, List<SheetAnswer> Answers)> sheetAnswers)
        {
            var result = new List<QuestionAnalysis>();
            if (sheetAnswers.Count == 0) return result;

            // رتّب ورقات الطلاب حسب النسبة تنازلياً
            var ranked = sheetAnswers.OrderByDescending(x => x.Percentage).ToList();
            int n = ranked.Count;
            // About 27% of the sheets, and at least one, form each group. With n=10, round(2.7)
            // gives 3, so indices 0-2 are the top group and 7-9 the bottom. With n=1 both groups
            // are the same sheet, and discrimination comes out 0.
            int groupSize = Math.Max(1, (int)Math.Round(n * 0.27));
            var topIndices = new HashSet<int>(Enumerable.Range(0, groupSize));
            var bottomIndices = new HashSet<int>(Enumerable.Range(n - groupSize, groupSize));

            // جمع كل الأسئلة
            var questionGroups = ranked
                .SelectMany((sheet, index) => sheet.Answers.Select(a => (index, a)))
                .GroupBy(x => x.a.QuestionNo)
                .OrderBy(g => g.Key);

            // Each answer carries its sheet's rank index from SelectMany, which is how the checks
            // below tell top-group from bottom-group answers. Questions are grouped by number and
            // visited in ascending order. A question missing from a sheet is simply not counted
            // for that sheet.
            foreach (var qGroup in questionGroups)
            {
                var qa = new QuestionAnalysis { QuestionNo = qGroup.Key };
                int highCorrect = 0, lowCorrect = 0, highTotal = 0, lowTotal = 0;
                foreach (var (index, answer) in qGroup)
                {
                    // Answered counts every answer record, blanks included. A multi-mark string
                    // such as AB is counted as its own option key.
                    qa.Answered++;
                    if (string.IsNullOrEmpty(answer.MarkedOptions))
                        qa.BlankCount++;
                    else
                    {
                        string opt = answer.MarkedOptions;
                        qa.OptionCounts[opt] = qa.OptionCounts.TryGetValue(opt, out int c) ? c + 1 : 1;
                    }
                    if (answer.IsCorrect) qa.CorrectCount++;

                    if (topIndices.Contains(index))
                    {
                        highTotal++;
                        if (answer.IsCorrect) highCorrect++;
                    }
                    if (bottomIndices.Contains(index))
                    {
                        lowTotal++;
                        if (answer.IsCorrect) lowCorrect++;
                    }
                }

                // Difficulty is the percent correct out of all records, so 6 of 8 gives 75.0.
                // Discrimination is the top group's correct rate minus the bottom group's, so 3/3
                // − 1/3 gives 0.67. It is 0 when either group has no answer to the question.
                qa.Difficulty = qa.Answered > 0
                    ? Math.Round(qa.CorrectCount * 100.0 / qa.Answered, 1)
                    : 0;
                qa.Discrimination = highTotal > 0 && lowTotal > 0
                    ? Math.Round((double)highCorrect / highTotal - (double)lowCorrect / lowTotal, 2)
                    : 0;
                result.Add(qa);
            }
            return result;
        }
    }
}
