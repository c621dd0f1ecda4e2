/*
 * Starts and stops billiard-table games in the SQL Server CE database, and repairs and compacts
 * that database. Starting a game is serialized by _startGameLock: it either resumes the table's
 * newest unpaid Game_Orders row or creates a new one together with its Event_Register pause
 * record. It then publishes "gameId_tableName" through MainWindow.GlobalNameTable and sends the
 * table's MAC to the wired and wireless serial senders. Stopping writes the Timer's paused minutes
 * into that pause record and sends the same MAC command. The repair methods delete rows with a
 * null table, fold duplicate running games into the newest one, and CompactDatabase compacts,
 * shrinks and verifies the file in place.
 */
using System;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        /// <summary>
        /// A null StartTimeFromTimer means the call came from the user rather than the screensaver
        /// timer. That choice decides whether an existing unpaid game is reused or a new one is
        /// created.
        /// </summary>
        public async Task Start_GameAsync(Cus_Table_Home Current_Table, int? Id_Staff, DateTime? StartTimeFromTimer = null)
        {
            // Lock để tránh tạo duplicate games khi spam button
            lock (_startGameLock)
            {
                // The context is created and disposed inside the lock, so the check for an
                // existing game and the insert of a new one happen as one step per caller.
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    // CHECK 1: Bàn này có game đang chạy không? (chưa paid)
                    var existingGame = db.Game_Orders
                        .Where(c => c.Id_Table == Current_Table.Id
                            && c.Paid_Date == null)
                        .OrderByDescending(c => c.Created_Date)
                        .FirstOrDefault();

                    // Only the newest unpaid game is considered. Older unpaid games for the same
                    // table are left as they are here, which is what CleanupDuplicateGames later
                    // folds together.
                    if (existingGame != null)
                    {
                        // PHÂN BIỆT: Timer từ Screensaver vs User bấm chuông
                        bool isFromUserClick = (StartTimeFromTimer == null);

                        if (isFromUserClick)
                        {
                            // User bấm chuông MỚI + Game cũ chạy → Pause game cũ + Tạo game mới

                            // PAUSE GAME CŨ
                            var oldPauseRecord = db.Event_Register
                                .FirstOrDefault(c => c.Id_Customer == existingGame.Id);

                            if (oldPauseRecord != null)
                            {
                                // The cast truncates toward zero. For example, 7.9 paused minutes
                                // are stored as 7, while 0.5 minutes become 0 and keep the
                                // record's previous value, or 0 if that value was null.
                                int totalPausedMinutes = (int)Current_Table.Timer.TotalPausedDuration.TotalMinutes;
                                oldPauseRecord.Id_Staff = totalPausedMinutes > 0 ? totalPausedMinutes : oldPauseRecord.Id_Staff ?? 0;
                                oldPauseRecord.Id_Event = 0; // Mark as completed
                                db.SaveChanges();
                            }

                            // TẠO GAME MỚI (tiếp tục xuống dưới logic tạo game)
                            // Không return, không gán nameTable
                        }
                        else
                        {
                            // Timer từ Screensaver → Resume game cũ (không tạo mới)
                            MainWindow.GlobalNameTable = $"{existingGame.Id}_{Current_Table.Table_Name}";
                            // Returning here leaves both the lock and the using block, and it also
                            // skips the serial command further down. A resumed game therefore
                            // sends nothing to the table hardware.
                            return; // Dùng game cũ, không tạo mới
                        }
                    }

                    // TẠO GAME MỚI
                    Game_Orders tb = new Game_Orders
                    {
                        Id_Table = Current_Table.Id,
                        Created_Date = StartTimeFromTimer ?? DateTime.Now, // Dùng StartTimeFromTimer nếu có
                        isMC = 1,
                        Name = Current_Table.Table_Name,
                        Staff_Id = Id_Staff,

                    };
                    db.Game_Orders.Add(tb);
                    // This save has to come first so that tb.Id is generated. The Event_Register
                    // row below stores that Id in Id_Customer, and GlobalNameTable uses it too.
                    db.SaveChanges();

                    // Each new game gets one pause record. Id_Customer links it to the game, and
                    // Id_Staff starts at 0 and later holds the total paused minutes.
                    Event_Register eventRegister = new Event_Register
                    {
                        Id_Customer = tb.Id,
                        Id_Staff = 0
                    };
                    db.Event_Register.Add(eventRegister);
                    db.SaveChanges();

                    // For example, game 42 on "Table 3" publishes "42_Table 3".
                    MainWindow.GlobalNameTable = $"{tb.Id}_{Current_Table.Table_Name}";

                }
            } // END lock

            // This lookup runs after the lock is released and uses a separate, undisposed context.
            // It runs only when a new game was created.
            var table = new BilliardsDatabaseEntities().Tables.FirstOrDefault(c => c.Id == Current_Table.Id);
            if (table != null)
            {
                _serialWiredSender.SendCommand(table.Table_Mac);    // ← Dùng instance từ MainWindow
                _serialWireLessSender.SendCommand(table.Table_Mac); // ← Dùng instance từ MainWindow
            }
        }

        /// <summary>
        /// Groups games whose End_Time is null by table and, for each table with more than one,
        /// keeps the newest game and removes the rest. Merged and removed counts are reported to
        /// GlobalMessageQueue and the console.
        /// </summary>
        public void CleanupDuplicateGames()
        {
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {
                // Tìm tất cả bàn có nhiều hơn 1 game đang chạy
                var duplicateGames = db.Game_Orders
                    .Where(g => g.End_Time == null) // Chỉ game đang chạy
                    .GroupBy(g => g.Id_Table)
                    .Where(g => g.Count() > 1)
                    .ToList();

                int deletedCount = 0;
                int mergedOrders = 0;

                foreach (var group in duplicateGames)
                {
                    // For example, running games created at 10:00, 10:05 and 10:20 keep the 10:20
                    // game and remove the other two.
                    var games = group.OrderByDescending(g => g.Created_Date).ToList();
                    var gameToKeep = games.First(); // Game mới nhất
                    var gamesToDelete = games.Skip(1).ToList(); // Các game cũ

                    Console.WriteLine($"[CLEANUP] Table {group.Key} has {games.Count} duplicate games");

                    foreach (var dup in gamesToDelete)
                    {
                        // Check có orders không
                        bool hasOrders = db.Ouput_Orders.Any(o => o.Id_Game == dup.Id && o.Product_Quantity != null && o.Product_Quantity > 0);

                        if (hasOrders)
                        {
                            // Merge orders from duplicate game to the game to keep
                            Console.WriteLine($"[CLEANUP] Game {dup.Id} has orders → Merging to latest game {gameToKeep.Id}");

                            var ordersToMerge = db.Ouput_Orders.Where(o => o.Id_Game == dup.Id).ToList();
                            foreach (var order in ordersToMerge)
                            {
                                Console.WriteLine($"  - Merging Product #{order.Id} ({order.Product_Name}) from Game {dup.Id} to Game {gameToKeep.Id}");
                                order.Id_Game = gameToKeep.Id;
                                db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                mergedOrders++;
                            }
                            // The re-pointed orders are saved for each duplicate before that game
                            // is removed. The removals themselves are saved in one batch further
                            // down.
                            db.SaveChanges();
                        }

                        // Xóa game trùng lặp
                        Console.WriteLine($"[CLEANUP] Removing duplicate game {dup.Id} for table {group.Key}");
                        db.Game_Orders.Remove(dup);
                        deletedCount++;
                    }
                }

                // Every duplicate group holds at least two games, so deletedCount is positive
                // exactly when at least one group was found.
                if (deletedCount > 0)
                {
                    db.SaveChanges();

                    // Thông báo ngắn gọn
                    string message = $"Đã xóa {deletedCount} game trùng lặp!";
                    if (mergedOrders > 0)
                    {
                        message += $"\nĐã merge {mergedOrders} món vào game mới nhất.";
                    }
                    MainWindow.GlobalMessageQueue?.Enqueue(message);

                    Console.WriteLine($"[CLEANUP] ✅ Summary: Fixed {deletedCount} games, Merged {mergedOrders} orders");
                }
                else
                {
                    Console.WriteLine("[CLEANUP] ✅ No duplicate games found");
                }
            }
        }

        /// <summary>
        /// Uses the same newest-unpaid-game lookup as Start_GameAsync. This method does not set
        /// End_Time or Paid_Date; it only records the paused minutes and sends the table command.
        /// </summary>
        public async Task Stop_GameAsync(Cus_Table_Home Current_Table, int? Id_Staff)
        {

            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {

                var gameOrder = db.Game_Orders
                    .Where(c => c.Id_Table == Current_Table.Id && c.Paid_Date == null)
                    .OrderByDescending(c => c.Created_Date)
                    .FirstOrDefault();

                if (gameOrder != null)
                {
                    var pauseRecord = db.Event_Register
                        .FirstOrDefault(c => c.Id_Customer == gameOrder.Id);

                    // Lưu tổng phút pause
                    if (pauseRecord != null)
                    {
                        // Tính tổng phút pause từ Timer
                        int totalPausedMinutes = (int)Current_Table.Timer.TotalPausedDuration.TotalMinutes;

                        // Lưu tổng phút pause vào Id_Staff
                        pauseRecord.Id_Staff = totalPausedMinutes != 0 ? totalPausedMinutes : pauseRecord.Id_Staff ?? 0;
                        // Unlike the start path, any nonzero truncated value replaces the stored
                        // minutes. The cast truncates toward zero, so negative fractions above -1
                        // also become 0 and keep the old value.
                        pauseRecord.Id_Event = 0; // Mark as completed
                        db.SaveChanges();
                    }

                    var tableDb = db.Tables.FirstOrDefault(c => c.Id == Current_Table.Id);
                    if (tableDb != null)
                    {
                        // The serial command is sent only when an unpaid game exists and the table
                        // row is found.
                        if (_serialWiredSender != null) _serialWiredSender.SendCommand(tableDb.Table_Mac);    // Từ MainWindow
                        if (_serialWireLessSender != null) _serialWireLessSender.SendCommand(tableDb.Table_Mac); // Từ MainWindow
                    }
                }
            }
        }
        /// <summary>
        /// Runs three independent repair passes, each in its own try block, so a failure in one
        /// pass is logged and the next pass still runs. It returns true when any game or order row
        /// was removed.
        /// </summary>
        public static bool CheckAndRepairSilent()
        {
            try
            {
                int fixedCount = 0;

                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    // Issue #1: Game có Id_Table bị NULL
                    try
                    {
                        var gamesWithNullTable = db.Game_Orders
                            .Where(g => g.Id_Table == null)
                            .ToList();

                        // The check skips SaveChanges when nothing matched.
                        if (gamesWithNullTable.Any())
                        {
                            foreach (var game in gamesWithNullTable)
                            {
                                db.Game_Orders.Remove(game);
                                fixedCount++;
                            }
                            db.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"  ⚠️ Error fixing NULL games: {ex.Message}");
                    }

                    // Issue #2: Orders có Id_Table bị NULL
                    try
                    {
                        // Only unpaid orders with a null Id_Table are deleted. Paid orders with a
                        // null table are kept.
                        var ordersWithNullTable = db.Ouput_Orders
                            .Where(o => o.Id_Table == null && o.Paid_Date == null)
                            .ToList();

                        if (ordersWithNullTable.Any())
                        {
                            foreach (var order in ordersWithNullTable)
                            {
                                db.Ouput_Orders.Remove(order);
                                fixedCount++;
                            }
                            db.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"  ⚠️ Error fixing NULL products: {ex.Message}");
                    }

                    // Issue #3: Game trùng lặp (2+ game cùng bàn đang chạy)
                    try
                    {
                        var duplicateGames = db.Game_Orders
                            .Where(g => g.End_Time == null)
                            .GroupBy(g => g.Id_Table)
                            .Where(g => g.Count() > 1)
                            .ToList();

                        if (duplicateGames.Any())
                        {

                            // Uses the same newest-wins rule as CleanupDuplicateGames, but it
                            // moves every order of a duplicate regardless of quantity and does not
                            // save per duplicate.
                            foreach (var group in duplicateGames)
                            {
                                var games = group.OrderByDescending(g => g.Created_Date).ToList();
                                var gameToKeep = games.First();
                                var gamesToDelete = games.Skip(1).ToList();


                                foreach (var dup in gamesToDelete)
                                {
                                    var ordersToMerge = db.Ouput_Orders.Where(o => o.Id_Game == dup.Id).ToList();
                                    foreach (var order in ordersToMerge)
                                    {
                                        order.Id_Game = gameToKeep.Id;
                                    }
                                    db.Game_Orders.Remove(dup);
                                    fixedCount++;
                                }
                            }
                            // A single save commits both the re-pointed orders and the removed
                            // games for all groups.
                            db.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"  ⚠️ Error fixing duplicates: {ex.Message}");
                    }
                }

                // fixedCount counts removed games and orders, but not merged orders. For example,
                // one null-table game plus two duplicate games gives 3, so the method returns
                // true.
                return fixedCount > 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[HealthCheck] ❌ SILENT CHECK ERROR: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs three SqlCeEngine operations in order on the same connection string: Compact, then
        /// Shrink, then Verify. Errors are logged and rethrown to the caller.
        /// </summary>
        public static void CompactDatabase()
        {
            try
            {
                // Lấy connection string từ App.config (Data Source)
                string appConfigConnString = null;
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    appConfigConnString = db.Database.Connection.ConnectionString;
                    // SqlCeEngine needs the database file to be free of open connections, so the
                    // context's connection is closed before the engine operations run.
                    db.Database.Connection.Close();
                }

                // Đợi connections close hoàn toàn
                System.Threading.Thread.Sleep(1000);

                // Dùng connection string gốc từ App.config
                using (var engine = new SqlCeEngine(appConfigConnString))
                {
                    // Passing null as the destination compacts the database in place.
                    engine.Compact(null);
                }

                // Shrink để giảm dung lượng
                using (var engine = new SqlCeEngine(appConfigConnString))
                {
                    // Shrink runs on a fresh engine after compaction has finished, and it reclaims
                    // the remaining free pages in the file.
                    engine.Shrink();
                }

                // Verify database integrity sau compact
                using (var engine = new SqlCeEngine(appConfigConnString))
                {
                    bool isValid = engine.Verify();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Compact] ❌ Error: {ex.Message}");
                throw;
            }
        }

    }
}
