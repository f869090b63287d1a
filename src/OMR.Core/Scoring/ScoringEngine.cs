/*
 * Scores one recognised sheet against an answer key under a ScoringPolicy. Score walks the key in
 * question order and pairs each entry with the first recognised answer for that number. It
 * canonicalises both sides, classifies the answer as cancelled, multi-marked, blank, correct or
 * wrong, and adds points and maximum marks by weight. It then clamps the total, computes the
 * percentage and grade, and sets the review flag. Recognised answers with no key entry are
 * ignored. ResolveGrade maps a percentage to the highest boundary it reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OMR.Core.Entities;

namespace OMR.Core.Scoring
{
    /// <summary>إجابة ممرّرة للمحرّك بشكل مجرد (مستقل عن جدول قاعدة البيانات).</summary>
    public class RecognizedAnswer
    {
        public int QuestionNo { get; set; }
        public string MarkedOptions { get; set; } = string.Empty; // A,B أو فارغ
        public double Confidence { get; set; } = 1.0;
    }

    public class QuestionScore
    {
        public int QuestionNo { get; set; }
        public string MarkedOptions { get; set; }
        public string CorrectOptions { get; set; }
        public bool IsCorrect { get; set; }
        public bool IsBlank { get; set; }
        public bool IsMultiMark { get; set; }
        public bool IsCancelled { get; set; }
        public bool Flagged { get; set; }
        public double Confidence { get; set; }
        public double Points { get; set; }
    }

    public class SheetScoreResult
    {
        public double RawScore { get; set; }               // الدرجة المطلقة
        public double MaxScore { get; set; }               // الدرجة النهائية من الاختبار
        public double Percentage { get; set; }
        public string Grade { get; set; }
        public int CorrectCount { get; set; }
        public int WrongCount { get; set; }
        public int BlankCount { get; set; }
        public int MultiCount { get; set; }
        public bool NeedsReview { get; set; }
        public List<QuestionScore> Questions { get; set; } = new();
    }

    public class ScoringEngine
    {
        /// <summary>يحسب نتيجة ورقة واحدة وفق مفتاح الإجابة والسياسة.</summary>
        public SheetScoreResult Score(
            IReadOnlyList<RecognizedAnswer> answers,
            IReadOnlyList<AnswerKeyEntry> answerKey,
            ScoringPolicy policy)
        {
            if (answers == null) throw new ArgumentNullException(nameof(answers));
            if (answerKey == null) throw new ArgumentNullException(nameof(answerKey));
            if (policy == null) throw new ArgumentNullException(nameof(policy));

            var result = new SheetScoreResult();
            // When several answers share a question number, only the first is used.
            var answerByQuestion = answers
                .GroupBy(a => a.QuestionNo)
                .ToDictionary(g => g.Key, g => g.First());

            // Ordered by question number so the Questions list comes out sorted; duplicate key
            // entries are each scored separately.
            foreach (var key in answerKey.OrderBy(k => k.QuestionNo))
            {
                var q = new QuestionScore
                {
                    QuestionNo = key.QuestionNo,
                    CorrectOptions = Canonical(key.CorrectOptions)
                };

                // When no answer was recognised for a key question, rec stays null, so the
                // question is blank with confidence 0.
                answerByQuestion.TryGetValue(key.QuestionNo, out var rec);
                q.MarkedOptions = Canonical(rec?.MarkedOptions);
                q.Confidence = rec?.Confidence ?? 0;

                q.IsBlank = q.MarkedOptions.Length == 0;
                // سؤال «متعدد الإجابات» طبيعته أن المفتاح يحوي عدة خيارات —
                // ذلك ليس تظليلًا مزدوجًا.
                var keyIsMulti = q.CorrectOptions.Length > 1;
                // Only a single-answer key can produce a multi-mark. Key "A" marked "AC" is
                // multi-marked, while key "AB" marked "AB" goes on to the normal comparison.
                q.IsMultiMark = !keyIsMulti && q.MarkedOptions.Length > 1;

                // For example, Weight 0 with CorrectMark 1 gives a weight of 1.
                var weight = key.Weight > 0 ? key.Weight : policy.CorrectMark;
                // For example, with negative marking on, NegativeMark 0 and DefaultNegativeMark
                // 0.25, a wrong answer scores -0.25; with it off, wrong answers score 0.
                var negative = policy.EnableNegativeMarking
                    ? (key.NegativeMark > 0 ? key.NegativeMark : policy.DefaultNegativeMark)
                    : 0;

                if (key.IsCancelled)
                {
                    q.IsCancelled = true;
                    // Under FullMarkForAll every sheet gets the weight, whatever was marked. Any
                    // other policy adds nothing to RawScore or MaxScore. Either way, cancelled
                    // questions skip the confidence check below.
                    if (policy.Cancelled == CancelledQuestionPolicy.FullMarkForAll)
                    {
                        q.IsCorrect = true;
                        q.Points = weight;
                        result.MaxScore += weight;
                        result.CorrectCount++;
                    }
                    // الإلغاء: لا يُحتسب في الدرجة النهائية
                    result.RawScore += q.Points;
                    result.Questions.Add(q);
                    continue;
                }

                // Added before the branches so that the CancelQuestion case can take it back out.
                result.MaxScore += weight;

                if (q.IsMultiMark)
                {
                    result.MultiCount++;
                    switch (policy.MultiMark)
                    {
                        // A multi-mark cancelled this way scores 0, is not counted as wrong and is
                        // not flagged for review unless its confidence is low.
                        case MultiMarkPolicy.CancelQuestion:
                            q.IsCancelled = true;
                            result.MaxScore -= weight; // الإلغاء يُسقط السؤال من الدرجة النهائية
                            break;
                        // These two policies behave the same here: the question is flagged,
                        // counted as wrong and takes the negative mark.
                        case MultiMarkPolicy.SendToReview:
                        case MultiMarkPolicy.PickDarkest:
                            q.Flagged = true;
                            result.WrongCount++;
                            q.Points = -negative;
                            break;
                        default:
                            result.WrongCount++;
                            q.Points = -negative;
                            break;
                    }
                }
                else if (q.IsBlank)
                {
                    // The blank mark is added to RawScore but never to MaxScore.
                    result.BlankCount++;
                    q.Points = policy.BlankMark;
                }
                else if (q.MarkedOptions == q.CorrectOptions)
                {
                    q.IsCorrect = true;
                    result.CorrectCount++;
                    q.Points = weight;
                }
                else
                {
                    result.WrongCount++;
                    q.Points = -negative;
                }

                // أي إجابة غير فارغة ذات ثقة منخفضة تُرسَل للمراجعة
                // (الفراغ الحقيقي لا يحتاج مراجعة).
                if (!q.IsBlank && q.Confidence < policy.ReviewConfidenceThreshold)
                    q.Flagged = true;

                result.RawScore += q.Points;
                result.Questions.Add(q);
            }

            // Only the total is clamped; each question keeps its negative points.
            if (result.RawScore < 0) result.RawScore = 0;
            // For example, RawScore 17 over MaxScore 20 gives 85. A MaxScore of 0, as when every
            // question was cancelled, gives 0 instead of dividing by zero.
            result.Percentage = result.MaxScore > 0
                ? Math.Round(result.RawScore / result.MaxScore * 100.0, 2)
                : 0;
            result.Grade = ResolveGrade(result.Percentage, policy.GradeBoundaries);
            result.NeedsReview = result.Questions.Any(q => q.Flagged);
            return result;
        }

        /// <summary>
        /// Sorts descending and takes the first boundary at or below the percentage, so the input
        /// order does not matter. With the default table, 85 gets the grade at 80. Null, empty, or
        /// a percentage below every boundary gives an empty string.
        /// </summary>
        public static string ResolveGrade(double percentage, IReadOnlyList<GradeBoundary> boundaries)
        {
            if (boundaries == null || boundaries.Count == 0) return string.Empty;
            var ordered = boundaries.OrderByDescending(b => b.MinPercentage);
            return ordered.FirstOrDefault(b => percentage >= b.MinPercentage)?.Grade ?? string.Empty;
        }

        /// <summary>توحيد تمثيل الخيارات: أحرف كبيرة مرتبة بلا فواصل.</summary>
        private static string Canonical(string? options)
        {
            if (string.IsNullOrWhiteSpace(options)) return string.Empty;
            return new string(options.Trim().ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .Distinct()
                .OrderBy(c => c)
                .ToArray());
        }
    }
}
