/*
 * Persists scanned answer sheets, their per-question answers and their scores in SQLite through
 * Dapper. Single-row methods each open and dispose a connection from the factory, while
 * SaveRecognitionResults writes recognition output for many sheets inside one transaction, so the
 * whole set is saved or none of it. Review queries pick sheets in the NeedsReview status, and
 * GetCounters reduces a batch's status counts to four totals. Scores are keyed by SheetId and
 * written by upsert, so saving twice replaces rather than duplicates.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class SheetRepository : ISheetRepository
    {
        private readonly IConnectionFactory _factory;
        public SheetRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// The left join keeps sheets with no matched student; StudentName and StudentCode are then
        /// null.
        /// </summary>
        private const string BaseSelect = @"
            SELECT sh.*, st.Name AS StudentName, st.Code AS StudentCode
            FROM Sheets sh
            LEFT JOIN Students st ON st.Id = sh.StudentId";

        /// <summary>
        /// Insert appends a last_insert_rowid query to this statement to return the new Id.
        /// </summary>
        private const string InsertSheetSql = @"
            INSERT INTO Sheets (BatchId, ExamId, StudentId, ImageOriginal, ImageProcessed, Barcode, OcrName,
                                Status, ConfidenceAvg, RawJson, ErrorMessage, RecognizedAt)
            VALUES (@BatchId, @ExamId, @StudentId, @ImageOriginal, @ImageProcessed, @Barcode, @OcrName,
                    @Status, @ConfidenceAvg, @RawJson, @ErrorMessage, @RecognizedAt);";

        /// <summary>
        /// BatchId, ExamId and ImageOriginal are not in this list, so they keep the values written
        /// at insert.
        /// </summary>
        private const string UpdateSheetSql = @"
            UPDATE Sheets SET StudentId=@StudentId, ImageProcessed=@ImageProcessed, Barcode=@Barcode,
                              OcrName=@OcrName, Status=@Status, ConfidenceAvg=@ConfidenceAvg,
                              RawJson=@RawJson, ErrorMessage=@ErrorMessage, RecognizedAt=@RecognizedAt
            WHERE Id=@Id";

        /// <summary>
        /// ON CONFLICT(SheetId) relies on a unique constraint on Scores.SheetId; on a clash,
        /// excluded holds the incoming values, which overwrite every column except SheetId and
        /// ExamId.
        /// </summary>
        private const string UpsertScoreSql = @"
            INSERT INTO Scores (SheetId, ExamId, RawScore, MaxScore, EssayScore, Percentage, Grade,
                                CorrectCount, WrongCount, BlankCount, MultiCount, FinalizedBy, FinalizedAt)
            VALUES (@SheetId, @ExamId, @RawScore, @MaxScore, @EssayScore, @Percentage, @Grade,
                    @CorrectCount, @WrongCount, @BlankCount, @MultiCount, @FinalizedBy, @FinalizedAt)
            ON CONFLICT(SheetId) DO UPDATE SET
                RawScore=excluded.RawScore, MaxScore=excluded.MaxScore, EssayScore=excluded.EssayScore,
                Percentage=excluded.Percentage,
                Grade=excluded.Grade, CorrectCount=excluded.CorrectCount, WrongCount=excluded.WrongCount,
                BlankCount=excluded.BlankCount, MultiCount=excluded.MultiCount,
                FinalizedBy=excluded.FinalizedBy, FinalizedAt=excluded.FinalizedAt;";

        public Sheet GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Sheet>(BaseSelect + " WHERE sh.Id=@id", new { id });
        }

        public List<Sheet> GetByBatch(int batchId, SheetStatus? status = null)
        {
            string sql = BaseSelect + " WHERE sh.BatchId=@batchId";
            // Dapper sends the nullable enum as its integer value; when status is null the
            // parameter is still passed but unused.
            if (status.HasValue) sql += " AND sh.Status=@status";
            sql += " ORDER BY sh.Id";
            using (var conn = _factory.Open()) return conn.Query<Sheet>(sql, new { batchId, status }).ToList();
        }

        public List<Sheet> GetNeedingReview(int? examId = null)
        {
            string sql = BaseSelect + " WHERE sh.Status=@review";
            if (examId.HasValue) sql += " AND sh.ExamId=@examId";
            sql += " ORDER BY sh.Id";
            using (var conn = _factory.Open())
                return conn.Query<Sheet>(sql, new { review = SheetStatus.NeedsReview, examId }).ToList();
        }

        public List<int> GetIssueSheetIds()
        {
            // A sheet qualifies only while in NeedsReview and when it has no student, blank or
            // multi-marked answers counted in its score, or any flagged answer row. IFNULL turns a
            // missing score row into zero counts, so such a sheet can still qualify through the
            // student or flag tests.
            const string sql = @"
                    SELECT DISTINCT sh.Id FROM Sheets sh
                    LEFT JOIN Scores sc ON sc.SheetId = sh.Id
                    WHERE sh.Status = @review AND (
                        sh.StudentId IS NULL
                        OR IFNULL(sc.BlankCount, 0) > 0
                        OR IFNULL(sc.MultiCount, 0) > 0
                        OR EXISTS (SELECT 1 FROM SheetAnswers sa WHERE sa.SheetId = sh.Id AND sa.Flagged = 1))";
            using (var conn = _factory.Open())
                return conn.Query<int>(sql, new { review = SheetStatus.NeedsReview }).ToList();
        }

        public int Insert(Sheet sheet)
        {
            using (var conn = _factory.Open())
                return conn.ExecuteScalar<int>(InsertSheetSql + " SELECT last_insert_rowid();", sheet);
        }

        public void Update(Sheet sheet)
        {
            using (var conn = _factory.Open()) conn.Execute(UpdateSheetSql, sheet);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open()) conn.Execute("DELETE FROM Sheets WHERE Id=@id", new { id });
        }

        public List<SheetAnswer> GetAnswers(int sheetId)
        {
            using (var conn = _factory.Open())
                return conn.Query<SheetAnswer>(
                    "SELECT * FROM SheetAnswers WHERE SheetId=@sheetId ORDER BY QuestionNo",
                    new { sheetId }).ToList();
        }

        public void UpdateAnswer(SheetAnswer answer)
        {
            // Only marks, correctness, confidence and flags change; SheetId and QuestionNo stay as
            // inserted.
            const string sql = @"UPDATE SheetAnswers SET MarkedOptions=@MarkedOptions, IsCorrect=@IsCorrect,
                      Confidence=@Confidence, Flagged=@Flagged, ManuallyEdited=@ManuallyEdited
                      WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, answer);
        }

        public Score GetScore(int sheetId)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Score>("SELECT * FROM Scores WHERE SheetId=@sheetId", new { sheetId });
        }

        public List<Score> GetScoresByExam(int examId)
        {
            // The inner join to Sheets drops scores with no sheet row, the left join keeps sheets
            // without a student with null names, and the highest percentage comes first.
            const string sql = @"SELECT sc.*, st.Name AS StudentName, st.Code AS StudentCode
                      FROM Scores sc
                      JOIN Sheets sh ON sh.Id = sc.SheetId
                      LEFT JOIN Students st ON st.Id = sh.StudentId
                      WHERE sc.ExamId=@examId
                      ORDER BY sc.Percentage DESC";
            using (var conn = _factory.Open()) return conn.Query<Score>(sql, new { examId }).ToList();
        }

        public List<Score> GetScoresByBatch(int batchId)
        {
            // Filters by the sheet's BatchId rather than the score's ExamId.
            const string sql = @"SELECT sc.*, st.Name AS StudentName, st.Code AS StudentCode
                      FROM Scores sc
                      JOIN Sheets sh ON sh.Id = sc.SheetId
                      LEFT JOIN Students st ON st.Id = sh.StudentId
                      WHERE sh.BatchId=@batchId
                      ORDER BY sc.Percentage DESC";
            using (var conn = _factory.Open()) return conn.Query<Score>(sql, new { batchId }).ToList();
        }

        public void SaveScore(Score score)
        {
            using (var conn = _factory.Open()) conn.Execute(UpsertScoreSql, score);
        }

        /// <summary>نتائج التعرّف جملةً واحدة داخل Transaction مشترك.</summary>
        public void SaveRecognitionResults(IEnumerable<(Sheet sheet, List<SheetAnswer> answers, Score score)> results)
        {
            using (var conn = _factory.Open())
            using (var tx = conn.BeginTransaction())
            {
                // For each result the order is: update the sheet row, delete its old answers,
                // insert the new ones, then upsert the score. The delete runs even when answers is
                // null or empty, so such a sheet ends with no answer rows, and a null score leaves
                // any stored score untouched. An exception before Commit discards every sheet in
                // the call, not just the failing one.
                foreach (var r in results)
                {
                    conn.Execute(UpdateSheetSql, r.sheet, tx);

                    conn.Execute("DELETE FROM SheetAnswers WHERE SheetId=@Id", new { r.sheet.Id }, tx);
                    if (r.answers != null && r.answers.Count > 0)
                    {
                        // The answer and score objects are stamped with the sheet's Id, so callers
                        // see those SheetId values changed.
                        foreach (var a in r.answers) a.SheetId = r.sheet.Id;
                        // Passing the list makes Dapper run this insert once per answer, all on
                        // the shared transaction.
                        conn.Execute(@"INSERT INTO SheetAnswers (SheetId, QuestionNo, MarkedOptions, IsCorrect, Confidence, Flagged, ManuallyEdited)
                              VALUES (@SheetId, @QuestionNo, @MarkedOptions, @IsCorrect, @Confidence, @Flagged, @ManuallyEdited)",
                            r.answers, tx);
                    }

                    if (r.score != null)
                    {
                        r.score.SheetId = r.sheet.Id;
                        conn.Execute(UpsertScoreSql, r.score, tx);
                    }
                }
                tx.Commit();
            }
        }

        public (int total, int completed, int review, int error) GetCounters(int batchId)
        {
            using (var conn = _factory.Open())
            {
                // Dapper fills the value tuple by column position, so the unnamed COUNT(*) column
                // lands in Cnt.
                var rows = conn.Query<(int Status, int Cnt)>(
                    "SELECT Status, COUNT(*) FROM Sheets WHERE BatchId=@batchId GROUP BY Status", new { batchId }).ToList();
                // Example: counts Recognized 5, Reviewed 2, NeedsReview 3, Error 1 and 4 in some
                // other status give total 15, completed 7, review 3, error 1; statuses outside
                // these four add only to total.
                return (rows.Sum(r => r.Cnt),
                        Count(SheetStatus.Recognized) + Count(SheetStatus.Reviewed),
                        Count(SheetStatus.NeedsReview),
                        Count(SheetStatus.Error));

                // A local function over the rows already loaded, declared after the return yet
                // callable from it; a status with no rows yields 0.
                int Count(SheetStatus s) => rows.Where(r => r.Status == (int)s).Sum(r => r.Cnt);
            }
        }
    }
}
