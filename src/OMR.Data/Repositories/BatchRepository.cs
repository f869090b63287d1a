/*
 * Reads and writes batch rows, joining each read to its exam to fill ExamTitle; every method opens
 * and closes its own connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class BatchRepository : IBatchRepository
    {
        private readonly IConnectionFactory _factory;
        public BatchRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// This is an inner join, so a batch row is returned only when its exam row exists.
        /// </summary>
        private const string BaseSelect = @"
            SELECT b.*, e.Title AS ExamTitle FROM Batches b
            JOIN Exams e ON e.Id = b.ExamId";

        public Batch GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Batch>(BaseSelect + " WHERE b.Id=@id", new { id });
        }

        public List<Batch> GetAll(int? examId = null)
        {
            var sql = BaseSelect;
            // With a null examId all batches are listed, newest CreatedAt first.
            if (examId.HasValue) sql += " WHERE b.ExamId=@examId";
            sql += " ORDER BY b.CreatedAt DESC";
            using (var conn = _factory.Open())
                return conn.Query<Batch>(sql, new { examId }).ToList();
        }

        public int Insert(Batch batch)
        {
            // The insert and last_insert_rowid run as one command on the same connection, so the
            // returned value is the new batch's Id.
            using (var conn = _factory.Open())
                return conn.ExecuteScalar<int>(@"INSERT INTO Batches (ExamId, Name, SourceFolder, SheetCount, Status, CreatedAt)
                      VALUES (@ExamId, @Name, @SourceFolder, @SheetCount, @Status, @CreatedAt);
                      SELECT last_insert_rowid();", batch);
        }

        public void Update(Batch batch)
        {
            // ExamId and CreatedAt are left unchanged; the other listed columns are overwritten
            // from the object.
            using (var conn = _factory.Open())
                conn.Execute(@"UPDATE Batches SET Name=@Name, SourceFolder=@SourceFolder,
                      SheetCount=@SheetCount, Status=@Status WHERE Id=@Id", batch);
        }

        public void Delete(int id)
        {
            // With foreign keys on, this also removes the batch's sheets and, through them, their
            // answers and scores.
            using (var conn = _factory.Open())
                conn.Execute("DELETE FROM Batches WHERE Id=@id", new { id });
        }

        public void UpdateStatus(int id, BatchStatus status)
        {
            using (var conn = _factory.Open())
                conn.Execute("UPDATE Batches SET Status=@status WHERE Id=@id", new { id, status });
        }
    }
}
