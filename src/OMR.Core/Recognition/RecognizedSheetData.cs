/*
 * Everything recognition extracted from one sheet image: identity readings, confidence, raw
 * output, absence, essay score and per-question answers. Its Answers list is in the
 * RecognizedAnswer shape that ScoringEngine.Score accepts.
 */
using System.Collections.Generic;
using OMR.Core.Scoring;

namespace OMR.Core.Recognition
{
    /// <summary>
    /// نتيجة التعرّف على ورقة واحدة (كل ما استخرجه المحرّك من الصورة).
    /// </summary>
    public class RecognizedSheetData
    {
        public string ImagePath { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        public string? Barcode { get; set; }
        public string? OcrName { get; set; }
        public double AverageConfidence { get; set; }
        public string RawJson { get; set; }

        public bool IsAbsent { get; set; }

        public double EssayScore { get; set; }
        public double EssayMax { get; set; }

        /// <summary>
        /// Starts empty so callers can add answers without a null check.
        /// </summary>
        public List<RecognizedAnswer> Answers { get; set; } = new();

        /// <summary>الحقول الباينارية: مفتاح الحقل → مظلّلة/لا.</summary>
        public Dictionary<string, bool> BooleanValues { get; } = new();

        /// <summary>
        /// Sets only the path, the error and Success false. The answers stay empty and RawJson
        /// stays null.
        /// </summary>
        public static RecognizedSheetData Failed(string imagePath, string error) => new()
        {
            ImagePath = imagePath,
            Success = false,
            ErrorMessage = error,
        };
    }
}
