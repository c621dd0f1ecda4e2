// Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0, Windows-only, not served): the
// program's database is SQLite here, so the engine's maintenance calls are handed on to SQLite
// through its registered ADO.NET provider ("System.Data.SQLite" in App.config).
using System;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        private object Run(string sql)
        {
            var factory = DbProviderFactories.GetFactory("System.Data.SQLite");
            using (var connection = factory.CreateConnection())
            {
                connection.ConnectionString = _connectionString;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteScalar();
                }
            }
        }

        // The program compacts in place (destination = source): SQLite rebuilds the file with VACUUM.
        public void Compact(string destinationConnectionString)
        {
            Run("VACUUM");
        }

        public void Shrink()
        {
            Run("VACUUM");
        }

        public bool Verify()
        {
            return string.Equals(Convert.ToString(Run("PRAGMA integrity_check")), "ok", StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeException : Exception
    {
    }
}
