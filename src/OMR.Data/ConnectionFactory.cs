/*
 * Opens SQLite connections to a single database file and applies per-connection settings on each
 * open; the repositories and services here get their connections from it.
 */
using System.Data;
using System.Data.SQLite;

namespace OMR.Data
{
    public class ConnectionFactory : IConnectionFactory
    {
        public string DatabaseFile { get; }

        public ConnectionFactory(string databaseFile)
        {
            DatabaseFile = databaseFile;
        }

        public IDbConnection Open()
        {
            var conn = new SQLiteConnection($"Data Source={DatabaseFile};Version=3;");
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }
    }
}
