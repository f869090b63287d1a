/*
 * Reads and writes the Teachers table through Dapper, with each call opening a connection from the
 * injected factory and disposing it before returning; rows map straight from SELECT * with no
 * joined columns.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class TeacherRepository : ITeacherRepository
    {
        private readonly IConnectionFactory _factory;
        public TeacherRepository(IConnectionFactory factory) { _factory = factory; }

        public Teacher GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Teacher>("SELECT * FROM Teachers WHERE Id=@id", new { id });
        }

        public List<Teacher> GetAll(string search = null)
        {
            string sql = "SELECT * FROM Teachers";
            // Only Name is searched; a null or whitespace search lists all teachers, and the "%%"
            // pattern still sent is then unused.
            if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE Name LIKE @s";
            sql += " ORDER BY Name";
            using (var conn = _factory.Open()) return conn.Query<Teacher>(sql, new { s = "%" + search + "%" }).ToList();
        }

        public int Insert(Teacher teacher)
        {
            // The trailing last_insert_rowid query runs on the same connection, so ExecuteScalar
            // returns the Id SQLite assigned to this insert.
            const string sql = @"INSERT INTO Teachers (Name, Phone, Email, IsActive)
                      VALUES (@Name, @Phone, @Email, @IsActive); SELECT last_insert_rowid();";
            using (var conn = _factory.Open()) return conn.ExecuteScalar<int>(sql, teacher);
        }

        public void Update(Teacher teacher)
        {
            const string sql = @"UPDATE Teachers SET Name=@Name, Phone=@Phone, Email=@Email, IsActive=@IsActive WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, teacher);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open()) conn.Execute("DELETE FROM Teachers WHERE Id=@id", new { id });
        }
    }
}
