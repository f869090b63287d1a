/*
 * Reads and writes the Users table through Dapper, one connection per call.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class UserRepository : IUserRepository
    {
        private readonly IConnectionFactory _factory;
        public UserRepository(IConnectionFactory factory) { _factory = factory; }

        public User GetById(int id)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<User>("SELECT * FROM Users WHERE Id=@id", new { id });
        }

        public User GetByUsername(string username)
        {
            using (var conn = _factory.Open())
                return conn.QueryFirstOrDefault<User>("SELECT * FROM Users WHERE Username=@username", new { username });
        }

        public List<User> GetAll()
        {
            using (var conn = _factory.Open()) return conn.Query<User>("SELECT * FROM Users ORDER BY Username").ToList();
        }

        public int Insert(User user)
        {
            // PasswordHash is stored exactly as given; nothing here hashes it, and Update writes
            // it back the same way.
            const string sql = @"INSERT INTO Users (Username, PasswordHash, FullName, Role, IsActive, CreatedAt)
                      VALUES (@Username, @PasswordHash, @FullName, @Role, @IsActive, @CreatedAt); SELECT last_insert_rowid();";
            using (var conn = _factory.Open()) return conn.ExecuteScalar<int>(sql, user);
        }

        public void Update(User user)
        {
            const string sql = @"UPDATE Users SET Username=@Username, PasswordHash=@PasswordHash, FullName=@FullName,
                      Role=@Role, IsActive=@IsActive WHERE Id=@Id";
            using (var conn = _factory.Open()) conn.Execute(sql, user);
        }

        /// <summary>
        /// Changes only IsActive and leaves the rest of the row as it is.
        /// </summary>
        public void SetActive(int id, bool active)
        {
            using (var conn = _factory.Open()) conn.Execute("UPDATE Users SET IsActive=@active WHERE Id=@id", new { id, active });
        }

        /// <summary>
        /// Dapper sends the enum as its underlying integer. Only active admins count, so one active
        /// and one deactivated admin give 1.
        /// </summary>
        public int CountAdmins()
        {
            using (var conn = _factory.Open())
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Users WHERE Role=@admin AND IsActive=1", new { admin = UserRole.Admin });
        }
    }
}
