/*
 * Reads and writes the Subjects table through Dapper, opening and disposing a connection from the
 * injected factory on every call. Reads attach the assigned teacher's name, and Insert returns the
 * new row id taken from SQLite's last_insert_rowid on the same connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class SubjectRepository : ISubjectRepository
    {
        private readonly IConnectionFactory _factory;
        public SubjectRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// The left join keeps subjects with no teacher or an unmatched TeacherId, with TeacherName
        /// null.
        /// </summary>
        private const string BaseSelect = @"
            SELECT s.*, t.Name AS TeacherName FROM Subjects s
            LEFT JOIN Teachers t ON t.Id = s.TeacherId";

        public Subject GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Subject>(BaseSelect + " WHERE s.Id=@id", new { id });
        }

        public List<Subject> GetAll(string search = null)
        {
            string sql = BaseSelect;
            // A null or whitespace search applies no filter; otherwise the wrapped pattern, e.g.
            // "ma" as "%ma%", is tried on both Name and Code.
            if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE s.Name LIKE @s OR s.Code LIKE @s";
            sql += " ORDER BY s.Name";
            using (var conn = _factory.Open()) return conn.Query<Subject>(sql, new { s = "%" + search + "%" }).ToList();
        }

        public int Insert(Subject subject)
        {
            const string sql = @"INSERT INTO Subjects (Name, Code, TeacherId, IsActive)
                      VALUES (@Name, @Code, @TeacherId, @IsActive); SELECT last_insert_rowid();";
            using (var conn = _factory.Open()) return conn.ExecuteScalar<int>(sql, subject);
        }

        public void Update(Subject subject)
        {
            const string sql = @"UPDATE Subjects SET Name=@Name, Code=@Code, TeacherId=@TeacherId, IsActive=@IsActive WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, subject);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open()) conn.Execute("DELETE FROM Subjects WHERE Id=@id", new { id });
        }
    }
}
