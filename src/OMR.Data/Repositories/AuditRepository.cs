/*
 * Stores and reads audit rows, with each call opening its own connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class AuditRepository : IAuditRepository
    {
        private readonly IConnectionFactory _factory;
        public AuditRepository(IConnectionFactory factory) { _factory = factory; }

        public void Add(AuditEntry entry)
        {
            using (var conn = _factory.Open())
                conn.Execute(@"INSERT INTO AuditLog (UserId, Username, Action, EntityType, EntityId, Timestamp, Details)
                      VALUES (@UserId, @Username, @Action, @EntityType, @EntityId, @Timestamp, @Details)", entry);
        }

        public List<AuditEntry> GetRecent(int limit = 500, string search = null)
        {
            string sql = "SELECT * FROM AuditLog";
            // Without search text no WHERE clause is added, so the pattern parameter is bound but
            // never referenced. With text, the term matches anywhere in Action, Username or
            // Details.
            if (!string.IsNullOrWhiteSpace(search))
                sql += " WHERE Action LIKE @s OR Username LIKE @s OR Details LIKE @s";
            // Newest first by Id, capped at limit rows (500 by default).
            sql += " ORDER BY Id DESC LIMIT @limit";
            using (var conn = _factory.Open())
                return conn.Query<AuditEntry>(sql, new { s = "%" + search + "%", limit }).ToList();
        }

        public int Clear()
        {
            // Returns the number of rows deleted.
            using (var conn = _factory.Open())
                return conn.Execute("DELETE FROM AuditLog");
        }
    }
}
