/*
 * Pins down ScoringEngine's arithmetic with small answer keys: points per question, negative marks
 * and their floor at zero, blank marks, how multi-marked answers and cancelled questions change
 * raw and maximum scores, when a low-confidence mark is flagged for review, and where grade
 * boundaries fall.
 */
using OMR.Core.Entities;
using OMR.Core.Scoring;
using Xunit;

namespace OMR.Tests.Core
{
    public class ScoringEngineTests
    {
        private static readonly ScoringEngine Engine = new ScoringEngine();

        private static AnswerKeyEntry K(int q, string correct, double weight = 1, double negative = 0, bool cancelled = false)
            => new AnswerKeyEntry { QuestionNo = q, CorrectOptions = correct, Weight = weight, NegativeMark = negative, IsCancelled = cancelled };

        private static RecognizedAnswer A(int q, string marked, double confidence = 1)
            => new RecognizedAnswer { QuestionNo = q, MarkedOptions = marked, Confidence = confidence };

        [Fact]
        public void Negative_marking_blanks_weights_and_multi_answer_keys()
        {
            var key = new[] { K(1, "A"), K(2, "B", weight: 2), K(3, "C", negative: 1), K(4, "D"), K(5, "AC") };
            // Matching ignores letter case ("a" for key A) and the order and separator of a
            // multi-answer ("C,A" for key AC).
            var answers = new[] { A(1, "a"), A(2, "C"), A(3, "A"), A(5, "C,A") };   // 4 left blank
            var negative = new ScoringPolicy { EnableNegativeMarking = true, DefaultNegativeMark = 0.25 };

            var r = Engine.Score(answers, key, negative);
            Assert.Equal((2, 2, 1, 0), (r.CorrectCount, r.WrongCount, r.BlankCount, r.MultiCount));
            // Max 6 is the summed weights 1+2+1+1+1; raw 0.75 is 1 - 0.25 - 1 + 0 + 1, and 0.75 of
            // 6 is 12.5 percent.
            Assert.Equal((0.75, 6.0, 12.5, "راسب", false), (r.RawScore, r.MaxScore, r.Percentage, r.Grade, r.NeedsReview));
            // Q2 loses the policy's 0.25, not its weight of 2, because its own NegativeMark is 0;
            // Q3 loses its own mark of 1.
            Assert.Equal(new[] { 1, -0.25, -1, 0, 1 }, r.Questions.Select(q => q.Points));

            Assert.Equal(2, Engine.Score(answers, key, new ScoringPolicy()).RawScore);   // no negative marking
            Assert.Equal(0.5, Engine.Score(answers, key, new ScoringPolicy { BlankMark = 0.5 }).Questions[3].Points);
            Assert.Equal(0, Engine.Score(new[] { A(3, "B") }, new[] { K(3, "C", negative: 1) }, negative).RawScore);   // never below zero
        }

        [Theory]
        [InlineData(MultiMarkPolicy.CountAsWrong, 1.75, 3.0, false, false)]
        [InlineData(MultiMarkPolicy.CancelQuestion, 2.0, 2.0, false, true)]
        [InlineData(MultiMarkPolicy.SendToReview, 1.75, 3.0, true, false)]
        [InlineData(MultiMarkPolicy.PickDarkest, 1.75, 3.0, true, false)]
        public void Multi_marked_answer_follows_the_policy(MultiMarkPolicy policy, double raw, double max, bool review, bool cancelled)
        {
            // Question 3 is marked A and C against key C. The 1.75 rows are 2 minus the default
            // 0.25 negative, while cancelling drops question 3 from both raw and max. PickDarkest
            // gives the same result as SendToReview here.
            var r = Engine.Score(new[] { A(1, "A"), A(2, "B"), A(3, "AC") }, new[] { K(1, "A"), K(2, "B"), K(3, "C") },
                new ScoringPolicy { MultiMark = policy, EnableNegativeMarking = true });
            Assert.Equal(1, r.MultiCount);
            Assert.Equal((raw, max, review, cancelled), (r.RawScore, r.MaxScore, r.NeedsReview, r.Questions[2].IsCancelled));
        }

        [Theory]
        [InlineData(CancelledQuestionPolicy.ExcludeFromTotal, 1.0, 2.0, 1)]
        [InlineData(CancelledQuestionPolicy.FullMarkForAll, 3.0, 4.0, 2)]
        public void Cancelled_question_follows_the_policy(CancelledQuestionPolicy policy, double raw, double max, int correct)
        {
            // Question 2 (weight 2) is cancelled and answered wrong. Excluding it gives 1 of 2
            // from questions 1 and 3; full marks adds its weight to both for 3 of 4 and counts it
            // correct.
            var r = Engine.Score(new[] { A(1, "A"), A(2, "C"), A(3, "D") }, new[] { K(1, "A"), K(2, "B", weight: 2, cancelled: true), K(3, "C") },
                new ScoringPolicy { Cancelled = policy });
            Assert.Equal((raw, max, correct, 1), (r.RawScore, r.MaxScore, r.CorrectCount, r.WrongCount));
            Assert.True(r.Questions[1].IsCancelled);
        }

        [Fact]
        public void Low_confidence_marks_go_to_review_but_blanks_do_not()
        {
            // A confidence equal to the 0.6 threshold is not flagged but 0.59 is, and the empty
            // answer is not flagged despite 0.1. The flagged answer still counts as correct.
            var r = Engine.Score(new[] { A(1, "A", 0.59), A(2, "B", 0.6), A(3, "", 0.1) }, new[] { K(1, "A"), K(2, "B"), K(3, "C") },
                new ScoringPolicy { ReviewConfidenceThreshold = 0.6 });
            Assert.Equal(new[] { true, false, false }, r.Questions.Select(q => q.Flagged));
            Assert.True(r.NeedsReview);
            Assert.Equal(2, r.CorrectCount);
        }

        /// <summary>
        /// Boundaries are lower-inclusive: exactly 90 earns the top grade while 89.99 falls to the
        /// next one.
        /// </summary>
        [Theory]
        [InlineData(100, "ممتاز")]
        [InlineData(90, "ممتاز")]
        [InlineData(89.99, "جيد جداً")]
        [InlineData(60, "مقبول")]
        [InlineData(49.99, "راسب")]
        public void Grade_follows_the_boundaries(double percentage, string grade)
            => Assert.Equal(grade, ScoringEngine.ResolveGrade(percentage, ScoringPolicy.DefaultGrades()));
    }
}
