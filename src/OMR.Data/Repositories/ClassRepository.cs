/*
 * Reads and writes rows of the Classes table through Dapper, opening a connection from the
 * injected factory for every call and disposing it before returning. All reads share one select
 * that adds a StudentCount to each class, and Insert returns the new row id from SQLite's
 * last_insert_rowid on the same connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class ClassRepository : IClassRepository
    {
        private readonly IConnectionFactory _factory;
        public ClassRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// StudentCount is a correlated subquery that matches Students.ClassName against the class
        /// Name, not its Id, so the count follows whatever Name the row holds at read time.
        /// </summary>
        private const string BaseSelect = @"
            SELECT c.*, (SELECT COUNT(*) FROM Students st WHERE st.ClassName = c.Name) AS StudentCount
            FROM Classes c";

        public SchoolClass GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<SchoolClass>(BaseSelect + " WHERE c.Id=@id", new { id });
        }

        public List<SchoolClass> GetAll(string search = null)
        {
            string sql = BaseSelect;
            // A null or whitespace search adds no filter; otherwise one pattern is tried on Name,
            // Grade and Section, e.g. search "3" becomes "%3%".
            if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE c.Name LIKE @s OR c.Grade LIKE @s OR c.Section LIKE @s";
            sql += " ORDER BY c.Grade, c.Section, c.Name";
            using (var conn = _factory.Open()) return conn.Query<SchoolClass>(sql, new { s = "%" + search + "%" }).ToList();
        }

        public int Insert(SchoolClass cls)
        {
            const string sql = @"INSERT INTO Classes (Name, Grade, Section, IsActive)
                      VALUES (@Name, @Grade, @Section, @IsActive); SELECT last_insert_rowid();";
            using (var conn = _factory.Open()) return conn.ExecuteScalar<int>(sql, cls);
        }

        public void Update(SchoolClass cls)
        {
            const string sql = @"UPDATE Classes SET Name=@Name, Grade=@Grade, Section=@Section, IsActive=@IsActive WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, cls);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open()) conn.Execute("DELETE FROM Classes WHERE Id=@id", new { id });
        }
    }
}
