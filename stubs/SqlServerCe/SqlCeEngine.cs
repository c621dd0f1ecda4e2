// Stand-in for System.Data.SqlServerCe (SQL Server Compact, Windows-only, not served): the program's
// database is a SQLite file, so SqlCeEngine hands its maintenance calls on to SQLite on the file the
// connection string names. Only the members the program calls.
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Rewrites the database file without free pages (SQLite VACUUM, in place).</summary>
        public void Compact(string connectionString) => Run("VACUUM");

        /// <summary>Gives the free pages back to the file system (SQLite VACUUM).</summary>
        public void Shrink() => Run("VACUUM");

        /// <summary>True when SQLite's integrity check finds the file sound.</summary>
        public bool Verify() => "ok".Equals(Run("PRAGMA integrity_check"));

        private object Run(string sql)
        {
            try
            {
                using (var connection = new SQLiteConnection(connectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = sql;
                    return command.ExecuteScalar();
                }
            }
            catch (SQLiteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
