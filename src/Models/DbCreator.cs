/*
 * Creates a local SQLite database file under the process's current directory, builds its tables on
 * demand and reads banking accounts and a note record from it. The caller must run createDbFile
 * first, because it sets dbFilePath. createDbConnection comes next: it opens dbConnection and the
 * shared command that the existence checks and select methods reuse, and both fields stay null
 * until then. Schema methods check sqlite_master or the table's column list before each CREATE or
 * ALTER, so they can run on every start. Statements that return no rows go through executeQuery on
 * a fresh command.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Windows;
using System.Collections.ObjectModel;

namespace Lorrovan.Models
{
    public static class DbCreator
    {
        /// <summary>
        /// Evaluated once, when the class is first used, so the folder follows the working
        /// directory at that moment.
        /// </summary>
        public static string dbPath = Environment.CurrentDirectory + "\\" + "Database";

        /// <summary>
        /// Makes sure the Database folder exists, then sets dbFilePath and creates an empty SQLite
        /// file only when none is there, so an existing database file is kept as is.
        /// </summary>
        public static void createDbFile()
        {

            if (!String.IsNullOrEmpty(dbPath) && !System.IO.Directory.Exists(dbPath))
            {
                System.IO.Directory.CreateDirectory(dbPath);
            }
            // Assigned on every call, even when the file already exists; createDbConnection reads
            // it, so this method has to run first.
            dbFilePath = dbPath + "\\" + "BilliardsAdvanceDB.db";
            if (!File.Exists(dbFilePath))
            {
                SQLiteConnection.CreateFile(dbFilePath);
                return;
            }
        }

        /// <summary>
        /// Set by createDbConnection; every query method goes through these static fields.
        /// </summary>
        public static SQLiteConnection dbConnection;
        public static SQLiteCommand command;
        public static string sqlCommand;
        public static string dbFilePath;

        /// <summary>
        /// Builds the connection string from dbFilePath, opens the connection and prepares the
        /// shared command; e.g. dbFilePath D:\app\Database\BilliardsAdvanceDB.db gives "Data
        /// Source=D:\app\Database\BilliardsAdvanceDB.db;", which is returned.
        /// </summary>
        public static string createDbConnection()
        {
            string conString = string.Format("Data Source={0};"
                , dbFilePath

            );
            dbConnection = new SQLiteConnection(conString);
            dbConnection.Open();
            command = dbConnection.CreateCommand();
            return conString;
        }

        public static void createTables()
        {
            // ListBanking is created only when sqlite_master has no object of that name, so
            // repeated calls do nothing.
            if(!checkIfExist("ListBanking"))
            {
                sqlCommand = "CREATE TABLE ListBanking(id INTEGER PRIMARY KEY AUTOINCREMENT,name NVARCHAR(200), code varchar(10), bin varchar(10), shortName varchar(30), logo varchar(300),transferSupported INTEGER, lookupSupported INTEGER,short_name varchar(30), support INTEGER, isTransfer INTEGER,swift_code varchar(30) )";
                executeQuery(sqlCommand);
            }
        }

        public static void createBankingAccountTable()
        {
            if (!checkIfExist("BankingAccount"))
            {
                sqlCommand = "CREATE TABLE BankingAccount(id INTEGER PRIMARY KEY AUTOINCREMENT,name NVARCHAR(200),accountName NVARCHAR(200), accountNum varchar(20), accId varchar(20) )";
                executeQuery(sqlCommand);
            }   
            // The CREATE above has no accountCode column, so on a fresh database this ALTER also
            // runs once; after that, table_info lists the column and the step is skipped.
            // selectBankingAccount reads accountCode, so this has to complete before it.
            if(!SqliteColumnExists("BankingAccount", "accountCode"))
            {
                sqlCommand = "ALTER TABLE BankingAccount ADD COLUMN accountCode NVARCHAR(200)";
                executeQuery(sqlCommand);
            }
        }

        public static void createNotePrint()
        {
            if (!checkIfExist("NotePrint"))
            {
                sqlCommand = "CREATE TABLE NotePrint(id INTEGER PRIMARY KEY AUTOINCREMENT,name NTEXT(1000) )";
                executeQuery(sqlCommand);
            }
        }

        /// <summary>
        /// Looks the name up in sqlite_master, which lists tables, indexes, views and triggers
        /// alike, and returns true only when a row comes back whose name equals tableName;
        /// ExecuteScalar yields null when nothing matches.
        /// </summary>
        public static bool checkIfExist(string tableName)
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE name=@tableName";
            // Cleared before and after because command is shared, so no @tableName stays attached
            // to the next statement run on it.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@tableName", tableName);
            Object returnValue = command.ExecuteScalar();
            command.Parameters.Clear();
            return returnValue != null && returnValue.ToString() == tableName ? true : false;
        }

        public static bool SqliteColumnExists(string table, string column)
        {
            // The name is inlined as a single-quoted literal with each quote doubled, e.g. o'x
            // becomes 'o''x'.
            command.CommandText = "PRAGMA table_info('" + (table ?? "").Replace("'", "''") + "');";
            SQLiteDataReader dr = command.ExecuteReader();
            bool columnExists = false;
            while (dr.Read())
            {
                var index = dr.GetString(1);
                if (index.Equals(column))
                {
                    columnExists = true;
                    // The reader is closed on both exit paths, so the shared command is free for
                    // the next query.
                    dr.Close();
                    return columnExists;
                }
            }
            dr.Close();
            return false;
        }

        /// <summary>
        /// Runs its statement on a new command, leaving the shared command's text and parameters
        /// untouched.
        /// </summary>
        public static void executeQuery(string sqlCommand)
        {
            SQLiteCommand sqLite3CommandBuilder = dbConnection.CreateCommand();
            sqLite3CommandBuilder.CommandText = sqlCommand;
            sqLite3CommandBuilder.ExecuteNonQuery();
        }

        

        public static bool checkIfTableContainsData(string tableName)
        {
            // The table name is quoted as an identifier with any embedded double quote doubled; a
            // count of 3 returns true, a count of 0 returns false.
            command.CommandText = "SELECT count(*) FROM \"" + tableName.Replace("\"", "\"\"") + "\"";
            Object result = command.ExecuteScalar();
            return Convert.ToInt32(result) > 0 ? true : false;
        }

        /// <summary>
        /// Maps every row of the named table to a BankingAccount; the table needs all six columns
        /// read below, or the reader's indexer throws and the catch path runs.
        /// </summary>
        public static ObservableCollection<BankingAccount> selectBankingAccount(string tableName)
        {
            try
            {
                command.CommandText = "SELECT * FROM \"" + tableName.Replace("\"", "\"\"") + "\"";
                SQLiteDataReader sqLite3DataReader = command.ExecuteReader();
                ObservableCollection<BankingAccount> ListBanking = new ObservableCollection<BankingAccount>();
                while (sqLite3DataReader.Read())
                {

                    // NULL text columns arrive as DBNull, whose ToString is an empty string, so
                    // those properties become "" rather than null.
                    BankingAccount banking = new BankingAccount()
                    {
                        id = Convert.ToInt64(sqLite3DataReader["id"]),
                        name = sqLite3DataReader["name"].ToString(),
                        accountName = sqLite3DataReader["accountName"].ToString(),
                        accountNum = sqLite3DataReader["accountNum"].ToString(),
                        accId = sqLite3DataReader["accId"].ToString(),
                        accountCode = sqLite3DataReader["accountCode"].ToString()
                    };

                    ListBanking.Add(banking);
                }
                sqLite3DataReader.Close();
                return ListBanking;
            }
            catch (Exception ex)
            {
                // Any failure shows its message and returns null, while an empty table returns an
                // empty collection, so callers can tell the two apart.
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        public static NotePrint selectNotePrint(string tableName)
        {
            try
            {
                // Only the row with id 1 is read; when there is none, the new NotePrint comes back
                // with its fields untouched.
                command.CommandText = "SELECT * FROM NotePrint WHERE id=1" ;
                SQLiteDataReader sqLite3DataReader = command.ExecuteReader();
                NotePrint notePrint = new NotePrint();
                while (sqLite3DataReader.Read())
                {

                     notePrint.id = Convert.ToInt32(sqLite3DataReader["id"]);
                     notePrint.name = sqLite3DataReader["name"].ToString();
                    
                }
                sqLite3DataReader.Close();
                return notePrint;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        public static void fillTable()
        {
            // Inserts a seed row only while the table reports no rows, so later calls add nothing.
            if (!checkIfTableContainsData("MY_TABLE"))
            {
                sqlCommand = "insert into MY_TABLE (code_test_type) values (999)";
                executeQuery(sqlCommand);
            }
        }

    }
}
