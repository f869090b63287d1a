/*
 * Reads and writes the Students table through Dapper. Each method opens its own connection from
 * the factory and disposes it before returning; inserts read the new key with SQLite's
 * last_insert_rowid on that same connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class StudentRepository : IStudentRepository
    {
        private readonly IConnectionFactory _factory;
        public StudentRepository(IConnectionFactory factory) { _factory = factory; }

        /// <summary>
        /// Shared column list so Insert and BulkInsert stay in step; it is prefixed with "INSERT "
        /// or "INSERT OR IGNORE ", and Id is left for the database to assign.
        /// </summary>
        private const string IntoSql = @"INTO Students (Code, Name, Grade, Section, ClassName, IsActive, CreatedAt)
                      VALUES (@Code, @Name, @Grade, @Section, @ClassName, @IsActive, @CreatedAt)";

        /// <summary>
        /// Returns null when no row matches.
        /// </summary>
        public Student GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Student>("SELECT * FROM Students WHERE Id=@id", new { id });
        }

        public Student GetByCode(string code)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Student>("SELECT * FROM Students WHERE Code=@code", new { code });
        }

        /// <summary>
        /// Filters combine with AND. A null filter is skipped but an empty string is matched
        /// literally; search is skipped when blank, otherwise "12" becomes LIKE '%12%' on code or
        /// name. Results are ordered by class, then name.
        /// </summary>
        public List<Student> GetAll(string search = null, string className = null, string grade = null, string section = null)
        {
            string sql = "SELECT * FROM Students WHERE 1=1";
            if (!string.IsNullOrWhiteSpace(search)) sql += " AND (Code LIKE @s OR Name LIKE @s)";
            if (className != null) sql += " AND ClassName=@className";
            if (grade != null) sql += " AND Grade=@grade";
            if (section != null) sql += " AND Section=@section";
            sql += " ORDER BY ClassName, Name";
            using (var conn = _factory.Open())
                return conn.Query<Student>(sql, new { s = "%" + search + "%", className, grade, section }).ToList();
        }

        /// <summary>
        /// Null and empty class names are left out.
        /// </summary>
        public List<string> GetClassNames()
        {
            using (var conn = _factory.Open())
                return conn.Query<string>("SELECT DISTINCT ClassName FROM Students WHERE IFNULL(ClassName, '') <> '' ORDER BY ClassName").ToList();
        }

        public int Insert(Student student)
        {
            using (var conn = _factory.Open())
                return conn.ExecuteScalar<int>("INSERT " + IntoSql + "; SELECT last_insert_rowid();", student);
        }

        public void Update(Student student)
        {
            const string sql = @"UPDATE Students SET Code=@Code, Name=@Name, Grade=@Grade, Section=@Section,
                      ClassName=@ClassName, IsActive=@IsActive WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, student);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open()) conn.Execute("DELETE FROM Students WHERE Id=@id", new { id });
        }

        /// <summary>يتجاهل الأكواد الموجودة مسبقاً ويعيد عدد المضاف فعلاً.</summary>
        public int BulkInsert(IEnumerable<Student> students)
        {
            // Dapper runs the statement once per student inside the transaction and sums the
            // affected rows; a row skipped by OR IGNORE adds 0. If any insert throws, Commit isn't
            // reached and disposing the transaction rolls everything back.
            using (var conn = _factory.Open())
            using (var tx = conn.BeginTransaction())
            {
                int added = conn.Execute("INSERT OR IGNORE " + IntoSql, students, tx);
                tx.Commit();
                return added;
            }
        }
    }
}
