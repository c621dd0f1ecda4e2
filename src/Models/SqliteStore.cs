using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;

namespace Lorrovan.Models
{
    /// <summary>
    /// The program's SQLite database file: its folder is made, a new (empty) file gets the schema
    /// (Models/BilliardsModel.sqlite.sql, generated with the mapping from the entity classes), and
    /// every opened connection gets an in-memory INFORMATION_SCHEMA whose COLUMNS table lists the
    /// columns of the tables (TABLE_NAME, COLUMN_NAME, DATA_TYPE), for the start-up schema checks.
    /// </summary>
    internal static class SqliteStore
    {
        internal static void Hook(DbConnection connection)
        {
            string folder = Path.GetDirectoryName(new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource);
            if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            connection.StateChange += (s, e) => { if (e.CurrentState == ConnectionState.Open) Opened((DbConnection)s); };
        }

        private static readonly object NewFileLock = new object();

        private static void Opened(DbConnection connection)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT count(*) FROM sqlite_master";
                // The program's threads (timers, socket, web server) open connections at once: one
                // at a time looks at a new file, so the schema is made only once.
                lock (NewFileLock)
                {
                    if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                    {
                        using (var schema = new StreamReader(typeof(SqliteStore).Assembly.GetManifestResourceStream("Models.BilliardsModel.sqlite.sql")))
                            command.CommandText = schema.ReadToEnd();
                        command.ExecuteNonQuery();
                        using (var seed = new StreamReader(typeof(SqliteStore).Assembly.GetManifestResourceStream("Models.BilliardsModel.seed.sql")))
                            command.CommandText = seed.ReadToEnd();
                        command.ExecuteNonQuery();
                    }
                }
                command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; "
                    + "CREATE TABLE INFORMATION_SCHEMA.COLUMNS AS SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, "
                    + "lower(CASE WHEN instr(p.type, '(') > 0 THEN trim(substr(p.type, 1, instr(p.type, '(') - 1)) ELSE p.type END) AS DATA_TYPE "
                    + "FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'";
                command.ExecuteNonQuery();
            }
        }

        static SqliteStore() { DbInterception.Add(new IdentityReset()); }

        /// <summary>
        /// SQL Server Compact's identity reset, ALTER TABLE [name] ALTER COLUMN [Id] IDENTITY (1,1),
        /// is run as SQLite's: the table's row in sqlite_sequence goes, so its next Id is 1 once it is empty.
        /// </summary>
        private class IdentityReset : DbCommandInterceptor
        {
            public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
            {
                Match reset = Regex.Match(command.CommandText, @"^ALTER TABLE \[(\w+)\] ALTER COLUMN \[Id\] IDENTITY \(1,1\)$");
                if (!reset.Success) return;
                command.CommandText = "DELETE FROM sqlite_sequence WHERE name = @table";
                DbParameter table = command.CreateParameter();
                table.ParameterName = "@table";
                table.Value = reset.Groups[1].Value;
                command.Parameters.Add(table);
            }
        }
    }
}
