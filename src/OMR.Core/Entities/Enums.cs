/*
 * Enumerations shared across the core. They cover user roles, the lifecycles of batches and
 * sheets, scoring policies for multiple marks and cancelled questions, and scan colour, paper size
 * and orientation options used by the designer and scanner contracts.
 */
namespace OMR.Core.Entities
{
    public enum UserRole { Admin, Operator, Reviewer }

    public enum BatchStatus
    {
        New, Processing, Completed, CompletedWithErrors, Cancelled
    }

    public enum SheetStatus
    {
        Pending, Recognized, NeedsReview, Reviewed, Error
    }

    public enum MultiMarkPolicy
    {
        /// <summary>يُحتسب إجابة خاطئة.</summary>
        CountAsWrong,
        /// <summary>السؤال ملغى.</summary>
        CancelQuestion,
        /// <summary>يُرسل للمراجعة.</summary>
        SendToReview,
        /// <summary>يُختار الأغمق (تنبيه).</summary>
        PickDarkest
    }

    public enum CancelledQuestionPolicy
    {
        ExcludeFromTotal,
        FullMarkForAll
    }

    public enum ScanColorMode { BlackWhite, Grayscale, Color }
    public enum PaperSize { A4, A5, Letter }
    public enum PageOrientation { Portrait, Landscape }
}
