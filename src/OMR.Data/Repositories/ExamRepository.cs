/*
 * Stores exams and their answer keys in SQLite through Dapper, with each call opening and
 * disposing its own connection from the factory. Exam reads join the template, subject, class and
 * teacher tables to add display names. Deleting an exam is refused while any batch row references
 * it. An exam's answer key is replaced as a whole inside one transaction rather than edited row by
 * row.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class ExamRepository : IExamRepository
    {
        private readonly IConnectionFactory _factory;
        public ExamRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// The inner join on Templates drops any exam whose TemplateId has no matching template,
        /// while the left joins leave SubjectName, ClassName or TeacherName null when those ids are
        /// unset or unmatched.
        /// </summary>
        private const string BaseSelect = @"
            SELECT e.*, t.Name AS TemplateName, s.Name AS SubjectName,
                   c.Name AS ClassName, te.Name AS TeacherName
            FROM Exams e
            JOIN Templates t  ON t.Id = e.TemplateId
            LEFT JOIN Subjects s  ON s.Id = e.SubjectId
            LEFT JOIN Classes  c  ON c.Id = e.ClassId
            LEFT JOIN Teachers te ON te.Id = e.TeacherId";

        public Exam GetById(int id)
        {
            using (var conn = _factory.Open())
            {
                return conn.QueryFirstOrDefault<Exam>(BaseSelect + " WHERE e.Id=@id", new { id });
            }
        }

        public List<Exam> GetAll(string search = null)
        {
            string sql = BaseSelect;
            if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE e.Title LIKE @s";
            // Newest ExamDate comes first, and the higher Id breaks ties so exams on the same date
            // still list in a fixed order.
            sql += " ORDER BY e.ExamDate DESC, e.Id DESC";
            using (var conn = _factory.Open())
            {
                return conn.Query<Exam>(sql, new { s = "%" + search + "%" }).ToList();
            }
        }

        public int Insert(Exam exam)
        {
            const string sql = @"INSERT INTO Exams (TemplateId, Title, SubjectId, ClassId, TeacherId, ExamDate, ScoringPolicyJson, TotalMarks, CreatedAt)
                      VALUES (@TemplateId, @Title, @SubjectId, @ClassId, @TeacherId, @ExamDate, @ScoringPolicyJson, @TotalMarks, @CreatedAt);
                      SELECT last_insert_rowid();";
            using (var conn = _factory.Open())
            {
                return conn.ExecuteScalar<int>(sql, exam);
            }
        }

        public void Update(Exam exam)
        {
            // CreatedAt is not in this list, so the value written by Insert survives every update.
            const string sql = @"UPDATE Exams SET TemplateId=@TemplateId, Title=@Title, SubjectId=@SubjectId,
                      ClassId=@ClassId, TeacherId=@TeacherId, ExamDate=@ExamDate,
                      ScoringPolicyJson=@ScoringPolicyJson, TotalMarks=@TotalMarks WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, exam);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open())
            {
                // If any batch still points at this exam, InvalidOperationException is thrown and
                // the exam row is left in place.
                int used = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Batches WHERE ExamId=@id", new { id });
                if (used > 0) throw new System.InvalidOperationException("لا يمكن حذف الاختبار لوجود دفعات تصحيح مرتبطة به.");
                conn.Execute("DELETE FROM Exams WHERE Id=@id", new { id });
            }
        }

        public List<AnswerKeyEntry> GetAnswerKey(int examId)
        {
            using (var conn = _factory.Open())
            {
                return conn.Query<AnswerKeyEntry>(
                    "SELECT * FROM AnswerKeys WHERE ExamId=@examId ORDER BY QuestionNo",
                    new { examId }).ToList();
            }
        }

        public void SaveAnswerKey(int examId, IEnumerable<AnswerKeyEntry> entries)
        {
            using (var conn = _factory.Open())
            using (var tx = conn.BeginTransaction())
            {
                // Clearing old rows first makes the save a full replacement: an empty entries
                // sequence leaves the exam with no key, and a failure before Commit keeps the
                // previous key because disposing an uncommitted transaction rolls it back.
                conn.Execute("DELETE FROM AnswerKeys WHERE ExamId=@examId", new { examId }, tx);
                foreach (var e in entries)
                {
                    // Each entry object passed in is stamped with examId, so callers see their
                    // ExamId changed.
                    e.ExamId = examId;
                    conn.Execute(@"INSERT INTO AnswerKeys (ExamId, QuestionNo, CorrectOptions, Weight, NegativeMark, IsCancelled)
                          VALUES (@ExamId, @QuestionNo, @CorrectOptions, @Weight, @NegativeMark, @IsCancelled)", e, tx);
                }
                tx.Commit();
            }
        }
    }
}
