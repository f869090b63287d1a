/*
 * Stores templates through Dapper, one connection per call, and refuses to delete a template that
 * exams still reference.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class TemplateRepository : ITemplateRepository
    {
        private readonly IConnectionFactory _factory;
        public TemplateRepository(IConnectionFactory factory) { _factory = factory; }

        public Template GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<Template>("SELECT * FROM Templates WHERE Id=@id", new { id });
        }

        public List<Template> GetAll(string search = null)
        {
            string sql = "SELECT * FROM Templates";
            // Only the name is searched; results are always ordered by name.
            if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE Name LIKE @s";
            sql += " ORDER BY Name";
            using (var conn = _factory.Open()) return conn.Query<Template>(sql, new { s = "%" + search + "%" }).ToList();
        }

        public int Insert(Template template)
        {
            // CreatedAt comes from the object; ModifiedAt is not set on insert.
            const string sql = @"INSERT INTO Templates (Name, PaperSize, Orientation, ProjectJson, OutputDir, IsGenerated, Version, CreatedAt)
                      VALUES (@Name, @PaperSize, @Orientation, @ProjectJson, @OutputDir, @IsGenerated, @Version, @CreatedAt);
                      SELECT last_insert_rowid();";
            using (var conn = _factory.Open()) return conn.ExecuteScalar<int>(sql, template);
        }

        public void Update(Template template)
        {
            const string sql = @"UPDATE Templates SET Name=@Name, PaperSize=@PaperSize, Orientation=@Orientation,
                      ProjectJson=@ProjectJson, OutputDir=@OutputDir, IsGenerated=@IsGenerated, Version=@Version,
                      ModifiedAt=@ModifiedAt WHERE Id=@Id";
            // ModifiedAt is stamped in local time on the passed object before the write, so the
            // caller sees the new value; CreatedAt is never changed here.
            template.ModifiedAt = System.DateTime.Now;
            using (var conn = _factory.Open()) conn.Execute(sql, template);
        }

        public void Delete(int id)
        {
            using (var conn = _factory.Open())
            {
                // Any exam with this TemplateId makes Delete throw InvalidOperationException, so
                // callers must be ready to catch it.
                int used = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Exams WHERE TemplateId=@id", new { id });
                if (used > 0) throw new System.InvalidOperationException("لا يمكن حذف القالب لوجود اختبارات مرتبطة به.");
                conn.Execute("DELETE FROM Templates WHERE Id=@id", new { id });
            }
        }
    }
}
