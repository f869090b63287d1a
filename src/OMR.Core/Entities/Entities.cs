/*
 * Plain records for the stored data of the program: templates, exams and their answer keys, scan
 * batches, sheets with per-question answers and scores, audit entries, users, students, teachers,
 * subjects and classes. They refer to each other only through integer id fields such as
 * TemplateId, ExamId, BatchId and SheetId. Fields commented as computed for display carry names
 * from related records and are not owned by the record. Timestamp defaults use local time taken
 * when the object is constructed.
 */
using System;

namespace OMR.Core.Entities
{
    public class Template
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public PaperSize PaperSize { get; set; }
        public PageOrientation Orientation { get; set; }
        /// <summary>المشروع التصميمي بصيغة JSON.</summary>
        public string? ProjectJson { get; set; }
        public string? OutputDir { get; set; }
        public bool IsGenerated { get; set; }
        /// <summary>
        /// New templates start at version 1.
        /// </summary>
        public int Version { get; set; } = 1;
        /// <summary>
        /// Set from the local clock at construction, so a record loaded from storage must overwrite
        /// it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? ModifiedAt { get; set; }
    }

    public class Exam
    {
        public int Id { get; set; }
        public string Title { get; set; }
        /// <summary>مرجع القالب المولَّد.</summary>
        public int TemplateId { get; set; }
        public int? SubjectId { get; set; }
        public int? ClassId { get; set; }
        public int? TeacherId { get; set; }
        /// <summary>
        /// DateTime.Today gives local midnight, with no time part.
        /// </summary>
        public DateTime ExamDate { get; set; } = DateTime.Today;
        /// <summary>الدرجة الكلية للاختبار.</summary>
        public double TotalMarks { get; set; } = 100;
        /// <summary>سياسة التصحيح بصيغة JSON.</summary>
        public string? ScoringPolicyJson { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // حقول عرض محسوبة
        public string? TemplateName { get; set; }
        public string? SubjectName { get; set; }
        public string? ClassName { get; set; }
        public string? TeacherName { get; set; }
    }

    public class AnswerKeyEntry
    {
        public int Id { get; set; }
        public int ExamId { get; set; }
        public int QuestionNo { get; set; }
        /// <summary>خيار واحد أو أكثر(متعدد الإجابات) بدون فواصل — مثال: A أو AB</summary>
        public string CorrectOptions { get; set; }
        /// <summary>
        /// ScoringEngine uses this only when it is above 0; 0 or a negative value falls back to the
        /// policy's CorrectMark.
        /// </summary>
        public double Weight { get; set; } = 1;
        /// <summary>
        /// Applied only when the policy enables negative marking; 0 then falls back to the policy's
        /// DefaultNegativeMark.
        /// </summary>
        public double NegativeMark { get; set; }
        public bool IsCancelled { get; set; }
    }

    public class Batch
    {
        public int Id { get; set; }
        public int ExamId { get; set; }
        public string Name { get; set; }
        public string? SourceFolder { get; set; }
        public int SheetCount { get; set; }
        public BatchStatus Status { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // محسوبة للعرض
        public string? ExamTitle { get; set; }
    }

    public class Sheet
    {
        public int Id { get; set; }
        public int BatchId { get; set; }
        /// <summary>
        /// The sheet stores its exam directly as well as its batch.
        /// </summary>
        public int ExamId { get; set; }
        public int? StudentId { get; set; }
        public string? ImageOriginal { get; set; }
        public string? ImageProcessed { get; set; }
        public string? Barcode { get; set; }
        public string? OcrName { get; set; }
        public SheetStatus Status { get; set; }
        public double ConfidenceAvg { get; set; }
        public string? RawJson { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime? RecognizedAt { get; set; }

        // محسوبة للعرض
        public string? StudentName { get; set; }
        public string? StudentCode { get; set; }
    }

    public class SheetAnswer
    {
        public int Id { get; set; }
        public int SheetId { get; set; }
        public int QuestionNo { get; set; }
        /// <summary>
        /// Null is read as blank by the scoring canonicaliser.
        /// </summary>
        public string? MarkedOptions { get; set; }
        /// <summary>
        /// Defaults to full confidence.
        /// </summary>
        public double Confidence { get; set; } = 1;
        public bool IsCorrect { get; set; }
        public bool Flagged { get; set; }
        public bool ManuallyEdited { get; set; }
    }

    public class Score
    {
        public int Id { get; set; }
        public int SheetId { get; set; }
        public int ExamId { get; set; }
        public double RawScore { get; set; }
        public double MaxScore { get; set; }
        /// <summary>
        /// Kept apart from RawScore; ScoringEngine computes RawScore from the answer key only.
        /// </summary>
        public double EssayScore { get; set; }
        public double Percentage { get; set; }
        public string? Grade { get; set; }
        public int CorrectCount { get; set; }
        public int WrongCount { get; set; }
        public int BlankCount { get; set; }
        public int MultiCount { get; set; }
        public DateTime FinalizedAt { get; set; } = DateTime.Now;
        public string? FinalizedBy { get; set; }

        // محسوبة للعرض
        public string? StudentName { get; set; }
        public string? StudentCode { get; set; }
    }

    public class AuditEntry
    {
        /// <summary>
        /// The only long key, because audit entries grow fastest.
        /// </summary>
        public long Id { get; set; }
        public int? UserId { get; set; }
        public string? Username { get; set; }
        public string Action { get; set; }
        public string? EntityType { get; set; }
        public long? EntityId { get; set; }
        public string? Details { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string? FullName { get; set; }
        /// <summary>
        /// UserSession reads this: Admin grants admin rights, and Reviewer is the one role that
        /// cannot operate.
        /// </summary>
        public UserRole Role { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public class Student
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string? Grade { get; set; }
        public string? Section { get; set; }
        public string? ClassName { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public class Teacher
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class Subject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Code { get; set; }
        public int? TeacherId { get; set; }
        public bool IsActive { get; set; } = true;

        // محسوبة للعرض
        public string? TeacherName { get; set; }
    }

    public class SchoolClass
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Grade { get; set; }
        public string? Section { get; set; }
        /// <summary>
        /// A stored number, not computed from student records here.
        /// </summary>
        public int StudentCount { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
