/*
 * Settings that ScoringEngine reads: the default mark per question, the blank mark, the
 * negative-marking switch and its default, the multi-mark and cancelled-question policies, the
 * review confidence threshold and the grade table. GradeBoundary pairs a minimum percentage with a
 * grade name.
 */
using System.Collections.Generic;
using OMR.Core.Entities;

namespace OMR.Core.Scoring
{
    public class GradeBoundary
    {
        public double MinPercentage { get; set; }
        public string Grade { get; set; }

        public GradeBoundary() { }
        public GradeBoundary(double min, string grade) { MinPercentage = min; Grade = grade; }
    }

    /// <summary>سياسة تصحيح عامة (Global).</summary>
    public class ScoringPolicy
    {
        public double CorrectMark { get; set; } = 1.0;
        public double BlankMark { get; set; } = 0.0;
        public bool EnableNegativeMarking { get; set; } = false;
        public double DefaultNegativeMark { get; set; } = 0.25;
        public MultiMarkPolicy MultiMark { get; set; }
        public CancelledQuestionPolicy Cancelled { get; set; }
        public double ReviewConfidenceThreshold { get; set; } = 0.6;

        /// <summary>
        /// Each policy gets its own new list, so editing one policy's grades leaves the others
        /// unchanged.
        /// </summary>
        public List<GradeBoundary> GradeBoundaries { get; set; } = DefaultGrades();

        /// <summary>
        /// The boundary at 0 means every non-negative percentage gets a grade.
        /// </summary>
        public static List<GradeBoundary> DefaultGrades() => new()
        {
            new GradeBoundary(90, "ممتاز"),
            new GradeBoundary(80, "جيد جداً"),
            new GradeBoundary(70, "جيد"),
            new GradeBoundary(60, "مقبول"),
            new GradeBoundary(50, "ضعيف"),
            new GradeBoundary(0, "راسب"),
        };
    }
}
