/*
 * Opens the program's own BilliardsDatabaseEntities against a test file. The tests check that a
 * new file stores and returns rows, that it answers the schema query the main window runs, that it
 * survives a SqlCeEngine compact and verify, and that DbCreator builds its SQLite tables. Most
 * tests call NewDatabaseFile first, so they start from an empty file with DataProvider's shared
 * contexts cleared.
 */
using System;
using System.Data.SQLite;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Lorrovan.Models;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>The program's database as the program opens it (tests/App.config names a test file).</summary>
    public class DataTests
    {
        /// <summary>
        /// Removes the test database file, so the next context finds a new file. The program's
        /// shared contexts still track rows of the old file by id, so they start again too.
        /// </summary>
        internal static string NewDatabaseFile()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Parses the context's connection string to read the file path from its data
                // source.
                string file = new SQLiteConnectionStringBuilder(db.Database.Connection.ConnectionString).DataSource;
                if (File.Exists(file)) File.Delete(file);
                DataProvider.Ins = null;
                DataProvider.Ins_Socket = null;
                return db.Database.Connection.ConnectionString;
            }
        }

        [Fact]
        public void Context_OnNewFile_SavesAndReadsBackAnEntity()
        {
            NewDatabaseFile();
            // A fixed start time keeps the DateTime comparison exact after the round trip.
            var start = new DateTime(2024, 5, 1, 9, 0, 0);
            int id;
            using (var db = new BilliardsDatabaseEntities())
            {
                var price = new Table_Detail_Prices { Id_Table = 3, Start_Time = start, End_Time = start.AddHours(8), Price = 45000, Apply_Days = "2,3,4", Table_Type_Name = "Lỗ" };
                db.Table_Detail_Prices.Add(price);
                db.SaveChanges();
                id = price.Id;
            }
            // A second context reads the row back from the file instead of from the first
            // context's tracked entity.
            using (var db = new BilliardsDatabaseEntities())
            {
                var price = db.Table_Detail_Prices.Single(c => c.Id == id);
                Assert.Equal(new object[] { 3, start, start.AddHours(8), 45000, "2,3,4", "Lỗ" },
                    new object[] { price.Id_Table, price.Start_Time, price.End_Time, price.Price, price.Apply_Days, price.Table_Type_Name });
            }
        }

        [Fact]
        public void InformationSchemaCheck_FindsTheIntPriceColumn()
        {
            NewDatabaseFile();
            using (var db = new BilliardsDatabaseEntities())
            {
                // The query of MainWindow.Check_Detail_Price_Int: a wrong answer there drops Price.
                int a = db.Database.SqlQuery<int>("\r\n                SELECT COUNT(*) \r\n                FROM INFORMATION_SCHEMA.COLUMNS \r\n                WHERE TABLE_NAME = 'Table_Detail_Prices' \r\n                AND COLUMN_NAME = 'Price' \r\n                AND DATA_TYPE = 'int'\r\n            ").FirstOrDefault();
                // A column that is not on the table must count 0, which shows the first query
                // filters by column and does not just count the table's columns.
                int missing = db.Database.SqlQuery<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Table_Detail_Prices' AND COLUMN_NAME = 'Club_Price'").FirstOrDefault();
                Assert.Equal(1, a);
                Assert.Equal(0, missing);
            }
        }

        [Fact]
        public void SqlCeEngine_CompactsAndVerifiesTheProgramsDatabase()
        {
            NewDatabaseFile();
            string connectionString;
            using (var db = new BilliardsDatabaseEntities())
            {
                // One row is written so that the read after compaction has something to find.
                db.Unit_Product.Add(new Unit_Product { Unit_Name = "Chai" });
                db.SaveChanges();
                connectionString = db.Database.Connection.ConnectionString;
            }
            using (var engine = new SqlCeEngine(connectionString))
            {
                // Compact is given the same connection string the engine was built with, and
                // Verify then checks the resulting file.
                engine.Compact(connectionString);
                Assert.True(engine.Verify());
            }
            // Reading the row back through a new context shows the data outlived the compaction.
            using (var db = new BilliardsDatabaseEntities())
                Assert.Equal("Chai", db.Unit_Product.Single().Unit_Name);
        }

        [Fact]
        public void DbCreator_CreatesItsTables()
        {
            // dbPath is set before the create calls that follow it, and a Guid in "N" form gives
            // each run a new temp folder name.
            DbCreator.dbPath = Path.Combine(Path.GetTempPath(), "lorrovan-dbcreator-" + Guid.NewGuid().ToString("N"));
            DbCreator.createDbFile();
            DbCreator.createDbConnection();
            try
            {
                DbCreator.createTables();
                DbCreator.createBankingAccountTable();
                DbCreator.createNotePrint();
                // One row is inserted so that checkIfTableContainsData has data to report.
                DbCreator.executeQuery("INSERT INTO NotePrint(name) VALUES ('Cảm ơn quý khách')");
                Assert.True(DbCreator.checkIfExist("ListBanking"));
                Assert.True(DbCreator.SqliteColumnExists("BankingAccount", "accountCode"));
                Assert.True(DbCreator.checkIfTableContainsData("NotePrint"));
            }
            finally
            {
                // The connection is closed before the file is deleted, and the file before its
                // folder, because Directory.Delete without recursion needs an empty folder.
                DbCreator.dbConnection.Close();
                File.Delete(DbCreator.dbFilePath);
                Directory.Delete(DbCreator.dbPath);
            }
        }
    }
}
