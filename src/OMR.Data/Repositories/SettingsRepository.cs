/*
 * A key–value store over the Settings table, offering lookup with a default, upsert and a bulk
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using OMR.Core.Interfaces;

namespace OMR.Data.Repositories
{
    public class SettingsRepository : ISettingsRepository
    {
        private readonly IConnectionFactory _factory;
        public SettingsRepository(IConnectionFactory factory) { _factory = factory; }

        public string Get(string key, string defaultValue = null)
        {
            using (var conn = _factory.Open())
            {
                // Falls back to defaultValue when the key is missing or its stored Value is NULL.
                return conn.ExecuteScalar<string>("SELECT Value FROM Settings WHERE [Key]=@key", new { key })
                       ?? defaultValue;
            }
        }

        public void Set(string key, string value)
        {
            // This upsert inserts a new key or replaces the value of an existing one, relying on
            // Key being the primary key.
            using (var conn = _factory.Open())
                conn.Execute(@"INSERT INTO Settings ([Key], Value) VALUES (@key, @value)
                      ON CONFLICT([Key]) DO UPDATE SET Value=excluded.Value",
                      new { key, value });
        }

        public Dictionary<string, string> GetAll()
        {
            using (var conn = _factory.Open())
                return conn.Query<(string Key, string Value)>("SELECT [Key], Value FROM Settings")
                            .ToDictionary(r => r.Key, r => r.Value);
        }
    }
}
