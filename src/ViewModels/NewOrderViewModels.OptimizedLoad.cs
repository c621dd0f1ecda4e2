/*
 * Builds checkout order rows for a date range, optionally for one table, from paid Accumulate
 * records. Each record's Id_Game text is parsed into game and product order IDs. The matching
 * Game_Orders and Ouput_Orders rows are loaded in bulk, then the tables, users and customers they
 * reference, and each Accumulate plus these keyed lookups goes to ProcessAccumulate to become one
 * CheckoutOrderNumbers. Get_Game_Orders_By_Date_SQLCE_Ultimate does this on a worker thread with
 * its own context, LoadDataWithProgress_SQLCE wraps it and hands the outcome to the WPF
 * dispatcher, and Get_Game_Orders_By_Date_All_Optimized repeats the same steps synchronously.
 * ProcessAccumulateOptimized, LoadInBatches and ParseIntArray are standalone helpers that work on
 * already parsed IDs and name lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {

        // ==================== OPTIMIZED HELPER METHODS ====================

        /// <summary>
        /// Process 1 accumulate - optimized for in-memory lookups
        /// </summary>
        private CheckoutOrderNumbers ProcessAccumulateOptimized(
            int accumulateId,
            string idGameString,
            DateTime? playPaid,
            DateTime? playDate,
            decimal? totalPrice,
            decimal? totalGame,
            decimal? totalProduct,
            decimal? aCurrent,
            decimal? aMinus,
            decimal? aPlus,
            decimal? discount,
            decimal? discountProduct,
            int stt,
            // Pre-parsed data
            Dictionary<int, (int[] games, int[] products)> idGameCache,
            // Lookup dictionaries
            Dictionary<int, GameData> games,
            Dictionary<int, ProductData> products,
            Dictionary<int, string> tables,
            Dictionary<int, string> users,
            Dictionary<int, string> customers,
            int? accumulateTableId = null,
            int? accumulateStaffId = null,
            string accumulateNote = null)
        {
            // Get parsed IDs from cache or return null
            if (string.IsNullOrEmpty(idGameString) || !idGameCache.TryGetValue(accumulateId, out var ids))
                return null;

            // Table and staff start as null so each fallback stage below can test whether an
            // earlier stage already filled them. Customer starts as "-" and is only replaced when
            // a lookup hits, so a row with no resolvable customer shows "-".
            string tableName = null;
            string staffName = null;
            string customerName = "-";

            // Counters for debug
            int gamesFound = 0;
            // These four counters only feed the diagnostic dump written when no table name can be
            // found.
            int productsFound = 0;
            int gamesMissing = 0;
            int productsMissing = 0;

            // Staff priority is the Accumulate's own Id_Staff, then the first found game whose
            // staff is in users, then the first such product, then "Unknown". For example,
            // accumulateStaffId 9 missing from users, game staff 4 found, product staff 6 found
            // gives the name for 4.
            try
            {
                // ========== PRIORITY 1: Use Accumulate.Id_Staff directly ==========
                if (accumulateStaffId.HasValue && users.TryGetValue(accumulateStaffId.Value, out var directStaffName))
                {
                    staffName = directStaffName;
                    System.Diagnostics.Debug.WriteLine($"✅ [STAFF] Accumulate #{accumulateId}: Using Accumulate.Id_Staff ({accumulateStaffId.Value}) → '{directStaffName}'");
                }
                else if (accumulateStaffId.HasValue)
                {
                    System.Diagnostics.Debug.WriteLine($"⚠️ [STAFF] Accumulate #{accumulateId}: Staff #{accumulateStaffId.Value} NOT FOUND in lookup");
                }

                // ========== Lookup GAMES from cached IDs with detailed logging ==========
                foreach (var gameId in ids.games)
                {
                    // A game ID listed in Id_Game but absent from the lookup is counted as missing
                    // and skipped, so the remaining games and products can still supply names.
                    if (!games.TryGetValue(gameId, out var game))
                    {
                        gamesMissing++;
                        System.Diagnostics.Debug.WriteLine($"⚠️ Accumulate #{accumulateId}: Game #{gameId} NOT FOUND (might be deleted)");
                        continue;
                    }

                    gamesFound++;

                    // Get table name
                    if (tableName == null && game.Id_Table.HasValue)
                    {
                        // Among games, only the first one whose table resolves sets the table,
                        // because the outer test requires tableName to still be null.
                        if (tables.TryGetValue(game.Id_Table.Value, out var tblName))
                        {
                            tableName = tblName;
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"⚠️ Accumulate #{accumulateId}: Game #{gameId} references Table #{game.Id_Table.Value} which NOT FOUND");
                        }
                    }

                    // Only use game staff if we don't already have staff from Accumulate
                    if (staffName == null && game.Id_Staff.HasValue)
                    {
                        // Staff is taken from a game only while none has been chosen, so the
                        // Accumulate's own staff and any earlier game keep precedence.
                        if (users.TryGetValue(game.Id_Staff.Value, out var usrName))
                        {
                            staffName = usrName;
                            System.Diagnostics.Debug.WriteLine($"ℹ️ [STAFF FALLBACK] Accumulate #{accumulateId}: Using Game #{gameId} staff ({game.Id_Staff.Value}) → '{usrName}'");
                        }
                    }

                    // Get customer
                    if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int custIdGame))
                    {
                        // Each game with a numeric customer ID found in customers overwrites the
                        // customer, so the last such game wins. A non-numeric Id_Customer string
                        // is ignored.
                        if (customers.TryGetValue(custIdGame, out var custName))
                        {
                            customerName = custName;
                        }
                    }
                }

                // ========== Lookup PRODUCTS from cached IDs with detailed logging ==========
                foreach (var productId in ids.products)
                {
                    // Missing products are counted and skipped the same way as missing games.
                    if (!products.TryGetValue(productId, out var product))
                    {
                        productsMissing++;
                        System.Diagnostics.Debug.WriteLine($"⚠️ Accumulate #{accumulateId}: Product #{productId} NOT FOUND");
                        continue;
                    }

                    productsFound++;

                    // Prefer product table if available
                    if (product.Id_Table.HasValue)
                    {
                        // Unlike games, a product's table overwrites any table already chosen,
                        // with no null check. The last product whose table resolves wins over
                        // every game table; a product table not in the lookup leaves the current
                        // value.
                        if (tables.TryGetValue(product.Id_Table.Value, out var tblName))
                        {
                            tableName = tblName;
                        }
                    }

                    // Get staff (lower priority)
                    if (staffName == null && product.Id_Staff.HasValue)
                    {
                        // Product staff is the lowest-priority source and is used only when
                        // neither the Accumulate nor any game supplied a staff name.
                        if (users.TryGetValue(product.Id_Staff.Value, out var usrName))
                        {
                            staffName = usrName;
                            System.Diagnostics.Debug.WriteLine($"ℹ️ [STAFF FALLBACK] Accumulate #{accumulateId}: Using Product #{productId} staff ({product.Id_Staff.Value}) → '{usrName}'");
                        }
                    }

                    // Get customer (override if exists)
                    if (product.Id_Customer.HasValue)
                    {
                        // Product customers run after all games, so any product whose customer
                        // resolves replaces a customer taken from a game.
                        if (customers.TryGetValue(product.Id_Customer.Value, out var custName))
                        {
                            customerName = custName;
                        }
                    }
                }

                // ========== FALLBACK: Use Accumulate.Id_Table ==========
                if (tableName == null && accumulateTableId.HasValue)
                {
                    // The Accumulate's own Id_Table is used only when no game or product supplied
                    // a table, the reverse of the staff order, where the Accumulate's value comes
                    // first.
                    if (tables.TryGetValue(accumulateTableId.Value, out var accTableName))
                    {
                        tableName = accTableName;
                        System.Diagnostics.Debug.WriteLine($"ℹ️ [FALLBACK SUCCESS] Accumulate #{accumulateId}: Using Accumulate.Id_Table ({accumulateTableId.Value}) → '{accTableName}'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"⚠️ [FALLBACK FAILED] Accumulate #{accumulateId}: Table #{accumulateTableId.Value} NOT FOUND in lookup");
                    }
                }

                // ========== FINAL FALLBACK: Unknown Table ==========
                if (tableName == null)
                {
                    // "Unknown" stops the row from carrying a null table name. The dump below
                    // lists found and missing counts and the exact missing IDs, recomputed against
                    // the lookups.
                    tableName = "Unknown";

                    // Log detailed debug info
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine($"⚠️ [UNKNOWN TABLE] Accumulate #{accumulateId}:");
                    System.Diagnostics.Debug.WriteLine($"  📝 Id_Game String: {idGameString}");
                    System.Diagnostics.Debug.WriteLine($"  🎮 Games in Id_Game: {ids.games.Length}");
                    System.Diagnostics.Debug.WriteLine($"     - Found: {gamesFound}");
                    System.Diagnostics.Debug.WriteLine($"     - Missing: {gamesMissing}");
                    if (gamesMissing > 0)
                    {
                        // The missing IDs are recomputed with ContainsKey instead of being
                        // collected during the loop. A duplicated ID in the list therefore appears
                        // once per occurrence here and in the count.
                        System.Diagnostics.Debug.WriteLine($"     - Missing IDs: {string.Join(", ", ids.games.Where(id => !games.ContainsKey(id)))}");
                    }
                    System.Diagnostics.Debug.WriteLine($"  🍔 Products in Id_Game: {ids.products.Length}");
                    System.Diagnostics.Debug.WriteLine($"     - Found: {productsFound}");
                    System.Diagnostics.Debug.WriteLine($"     - Missing: {productsMissing}");
                    if (productsMissing > 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"     - Missing IDs: {string.Join(", ", ids.products.Where(id => !products.ContainsKey(id)))}");
                    }
                    System.Diagnostics.Debug.WriteLine($"  🏓 Accumulate.Id_Table: {(accumulateTableId?.ToString() ?? "NULL")}");
                    System.Diagnostics.Debug.WriteLine($"  📅 Play_Paid: {playPaid:yyyy-MM-dd HH:mm:ss}");

                    if (!string.IsNullOrEmpty(accumulateNote))
                    {
                        System.Diagnostics.Debug.WriteLine($"  📋 Note: {accumulateNote}");
                    }
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                }

                // ========== FINAL FALLBACK: Unknown Staff ==========
                if (staffName == null)
                {
                    // Staff gets the same "Unknown" placeholder, followed by a per-game and
                    // per-product dump of each Id_Staff, or NOT FOUND when the row is absent from
                    // the lookup.
                    staffName = "Unknown";

                    // Log detailed debug info for staff
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine($"⚠️ [UNKNOWN STAFF] Accumulate #{accumulateId}:");
                    System.Diagnostics.Debug.WriteLine($"  👤 Accumulate.Id_Staff: {(accumulateStaffId?.ToString() ?? "NULL")}");
                    System.Diagnostics.Debug.WriteLine($"  🎮 Games: {ids.games.Length}");

                    // Log which games have staff
                    foreach (var gameId in ids.games)
                    {
                        // This pass only reads the dictionaries again for logging. It never
                        // changes the staff name chosen earlier.
                        if (games.TryGetValue(gameId, out var game))
                        {
                            System.Diagnostics.Debug.WriteLine($"     - Game #{gameId}: Id_Staff = {game.Id_Staff?.ToString() ?? "NULL"}");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"     - Game #{gameId}: NOT FOUND (deleted)");
                        }
                    }

                    System.Diagnostics.Debug.WriteLine($"  🍔 Products: {ids.products.Length}");

                    // Log which products have staff
                    foreach (var productId in ids.products)
                    {
                        if (products.TryGetValue(productId, out var product))
                        {
                            System.Diagnostics.Debug.WriteLine($"     - Product #{productId}: Id_Staff = {product.Id_Staff?.ToString() ?? "NULL"}");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"     - Product #{productId}: NOT FOUND (deleted)");
                        }
                    }

                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                }

                // Build result
                return new CheckoutOrderNumbers
                {
                    Id_No = accumulateId,
                    Type_Paid = playDate.HasValue,
                    Stt = stt,
                    A_Current = (int?)aCurrent ?? 0,
                    A_Minus = (int?)aMinus ?? 0,
                    A_Plus = (int?)aPlus ?? 0,
                    Created_Date = playPaid,
                    Customer_Name = customerName,
                    Discount_Game = DetailTableNewVersionViewModel.RoundUpToThousand((int?)discount ?? 0),
                    Discount_Product = DetailTableNewVersionViewModel.RoundUpToThousand((int?)discountProduct ?? 0),
                    Game_Money = (int?)totalGame ?? 0,
                    Product_Money = (int?)totalProduct ?? 0,
                    Total_Money = (int?)totalPrice ?? 0,
                    Table_Name = tableName,
                    Staff_Name = staffName
                };
            }
            catch (Exception ex)
            {
                // Any exception, including the OverflowException raised when a decimal amount is
                // outside int range during the (int?) casts, drops this Accumulate by returning
                // null. Those casts truncate toward zero, so 12345.9 becomes 12345, and a null
                // amount becomes 0.
                System.Diagnostics.Debug.WriteLine($"❌ Error processing accumulate {accumulateId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Calls the loader once per chunk of up to 500 IDs and merges every chunk's dictionary
        /// into one. For example, 1200 IDs give chunks of 500, 500 and 200.
        /// </summary>
        private Dictionary<int, T> LoadInBatches<T>(
            BilliardsDatabaseEntities db,
            HashSet<int> ids,
            Func<HashSet<int>, Dictionary<int, T>> loader)
        {
            // An empty ID set returns an empty dictionary without calling the loader.
            if (!ids.Any())
                return new Dictionary<int, T>();

            var result = new Dictionary<int, T>();
            var idsList = ids.ToList();

            // Load in batches of 500 IDs
            for (int i = 0; i < idsList.Count; i += 500)
            {
                // The chunk is cut from a list snapshot of the set, so every ID lands in exactly
                // one chunk. HashSet order is unspecified, so which IDs share a chunk is not
                // fixed.
                var batch = new HashSet<int>(idsList.Skip(i).Take(500));
                var batchResult = loader(batch);

                foreach (var item in batchResult)
                {
                    // Indexer assignment instead of Add: if two chunks return the same key, the
                    // later one overwrites it instead of throwing.
                    result[item.Key] = item.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Start_Date is inclusive and End_Date exclusive, and Id_Table 0 means every table. The
        /// returned collection is filled on a thread-pool thread and is complete only once the
        /// awaited task ends; on no data it comes back empty.
        /// </summary>
        public async Task<ObservableCollection<CheckoutOrderNumbers>> Get_Game_Orders_By_Date_SQLCE_Ultimate(DateTime Start_Date, DateTime End_Date, int Id_Table, IProgress<(double progress, string message)> progress = null, CancellationToken cancellationToken = default)
        {
            // The collection is created outside the task so the lambda can add to it and the
            // method can return it after the await.
            var result = new ObservableCollection<CheckoutOrderNumbers>();

            // The token is only passed to Task.Run. It can keep the work from starting, but
            // nothing inside the lambda checks it once loading has begun.
            await Task.Run(() =>
            {
                // ⚠️ CRITICAL: Create NEW DbContext inside Task.Run()
                using (var DB = new BilliardsDatabaseEntities())
                {
                    // Nothing is saved through this context, so change detection and save
                    // validation are switched off to avoid their overhead.
                    DB.Configuration.AutoDetectChangesEnabled = false;
                    DB.Configuration.ValidateOnSaveEnabled = false;

                    // Progress moves in fixed steps (0.05, 0.2, 0.3, 0.5, 0.7) through the loading
                    // stages. The last 30% is spread over the processing loop.
                    progress?.Report((0.05, "Đang tải danh sách hóa đơn..."));

                    // ========== STEP 1: Load Accumulates with optional Table filter ==========
                    var query = DB.Accumulates
                        .Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date);

                    // Apply Table filter only if Id_Table is not 0
                    if (Id_Table != 0)
                    {
                        // The table filter is composed onto the same query before ToList, so it
                        // runs in the database together with the date range.
                        query = query.Where(c => c.Id_Table == Id_Table);
                    }

                    // Newest Play_Paid comes first, so the row number i + 1 given below is 1 for
                    // the most recent payment.
                    var accumulates = query
                        .OrderByDescending(c => c.Play_Paid)
                        .ToList();

                    // With no records, the method reports completion and returns early, and the
                    // caller gets an empty collection.
                    if (accumulates.Count == 0)
                    {
                        progress?.Report((1.0, "Không có dữ liệu"));
                        return;
                    }

                    progress?.Report((0.2, $"Đã tải {accumulates.Count} hóa đơn"));

                    // Collect all IDs
                    var gameIds = new HashSet<int>();
                    var productIds = new HashSet<int>();
                    var tableIds = new HashSet<int>();
                    var userIds = new HashSet<int>();
                    var customerIds = new HashSet<int>();

                    // Id_Game has the form games/products, optionally followed by ':' and more
                    // text. For "12,15/7,8:x", everything from ':' on is dropped, then "12,15"
                    // gives game IDs 12 and 15 and "7,8" gives product IDs 7 and 8. Non-numeric
                    // items are skipped.
                    foreach (var acc in accumulates)
                    {
                        if (!string.IsNullOrEmpty(acc.Id_Game))
                        {
                            var parts = acc.Id_Game.Split(':')[0].Split('/');
                            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                            {
                                foreach (var idStr in parts[0].Split(',').Where(x => !string.IsNullOrEmpty(x)))
                                    if (int.TryParse(idStr, out int gId)) gameIds.Add(gId);
                            }

                            // Products exist only when there is a '/' with text after it, so
                            // "12,15" alone yields games and no products.
                            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                            {
                                var productPart = parts[1].Split(':')[0];
                                foreach (var idStr in productPart.Split(',').Where(x => !string.IsNullOrEmpty(x)))
                                    if (int.TryParse(idStr, out int pId)) productIds.Add(pId);
                            }
                        }
                    }

                    progress?.Report((0.3, "Đang tải dữ liệu game và sản phẩm..."));

                    // ========== STEP 2: Load Game_Orders and Ouput_Orders ==========
                    var games = gameIds.Any()
                        ? DB.Game_Orders.Where(g => gameIds.Contains(g.Id)).ToDictionary(g => g.Id)
                        : new Dictionary<int, Game_Orders>();

                    // Each ID set becomes one Contains query, translated to a SQL IN list. An
                    // empty set skips the query and uses an empty dictionary.
                    var products = productIds.Any()
                        ? DB.Ouput_Orders.Where(o => productIds.Contains(o.Id)).ToDictionary(o => o.Id)
                        : new Dictionary<int, Ouput_Orders>();

                    progress?.Report((0.5, "Đang tải thông tin bàn, nhân viên, khách hàng..."));

                    // Collect related IDs
                    foreach (var game in games.Values)
                    {
                        // The table, user and customer IDs come only from game and product rows
                        // that were actually found, so lookups are fetched just for rows that
                        // exist.
                        if (game.Id_Table.HasValue) tableIds.Add(game.Id_Table.Value);
                        if (game.Id_Staff.HasValue) userIds.Add(game.Id_Staff.Value);
                        if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int cId))
                            customerIds.Add(cId);
                    }

                    foreach (var product in products.Values)
                    {
                        if (product.Id_Table.HasValue) tableIds.Add(product.Id_Table.Value);
                        if (product.Id_Staff.HasValue) userIds.Add(product.Id_Staff.Value);
                        // A null int? Id_Customer turns into an empty string under ToString, so
                        // the empty check also skips products without a customer.
                        if (!string.IsNullOrEmpty(product.Id_Customer.ToString()) &&
                            int.TryParse(product.Id_Customer.ToString(), out int cId))
                            customerIds.Add(cId);
                    }

                    // Load lookups
                    var tablesDict = tableIds.Any()
                        ? DB.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id)
                        : new Dictionary<int, Table>();

                    // Users and customers are loaded the same way as tables: one IN query per set,
                    // or an empty dictionary when the set is empty.
                    var usersDict = userIds.Any()
                        ? DB.Users.Where(u => userIds.Contains(u.Id)).ToDictionary(u => u.Id)
                        : new Dictionary<int, User>();

                    var customersDict = customerIds.Any()
                        ? DB.Customers.Where(c => customerIds.Contains(c.Id)).ToDictionary(c => c.Id)
                        : new Dictionary<int, Customer>();

                    progress?.Report((0.7, "Đang xử lý dữ liệu..."));

                    // ========== STEP 3: PROCESS DATA (vẫn chạy serial vì cần progress reporting) ==========
                    int total = accumulates.Count;

                    // Rows are processed one by one so progress can be reported in order. A null
                    // from ProcessAccumulate skips the record, so row numbers can have gaps.
                    for (int i = 0; i < total; i++)
                    {
                        var accumulate = accumulates[i];

                        // Report progress every 100 items để không spam UI
                        if (i % 100 == 0)
                        {
                            // Reporting only when i is a multiple of 100 limits UI updates. With
                            // 250 rows it reports 0.7 at i=0, 0.82 at i=100 and 0.94 at i=200,
                            // before the final 1.0.
                            double currentProgress = 0.7 + ((double)i / total * 0.3); // 70% -> 100%
                            progress?.Report((currentProgress, $"Đang xử lý {i}/{total}..."));
                        }

                        // The full Accumulate entity and the keyed entity dictionaries go in
                        // together. i + 1 is the row number, which starts at 1.
                        var order = ProcessAccumulate(
                            accumulate, i + 1,
                            games, products,
                            tablesDict, usersDict, customersDict);

                        if (order != null)
                            result.Add(order);
                    }

                    // The final 1.0 is reported only after every row has been processed, and still
                    // inside the using block.
                    progress?.Report((1.0, "Hoàn tất!"));
                }
            }, cancellationToken);

            // Reached only after the awaited task finishes, so the collection is fully populated.
            // An exception in the task propagates from the await instead.
            return result;
        }

        /// <summary>
        /// Parse a comma-separated list of positive int IDs
        /// </summary>
        private int[] ParseIntArray(string str)
        {
            // Null, empty or whitespace-only input returns an empty array instead of throwing.
            if (string.IsNullOrWhiteSpace(str))
                return Array.Empty<int>();

            var results = new List<int>();
            int start = 0;

            // The loop runs one past the end so that i == str.Length closes the last segment,
            // which has no trailing comma.
            for (int i = 0; i <= str.Length; i++)
            {
                if (i == str.Length || str[i] == ',')
                {
                    // Empty segments from ",," or a leading or trailing comma are skipped.
                    if (i > start)
                    {
                        // Segments that fail int.TryParse, or that parse to zero or less, are
                        // dropped. For example, "5,,x,-2,0,7" gives [5, 7].
                        string id = str.Substring(start, i - start);
                        // Only add valid IDs > 0
                        if (int.TryParse(id, out int parsedId) && parsedId > 0)
                            results.Add(parsedId);
                    }
                    // The next segment starts just after the comma or end just handled.
                    start = i + 1;
                }
            }

            // Input order and duplicates are kept, since no sorting or de-duplication is done.
            return results.ToArray();
        }


        /// <summary>
        /// Entry point with progress reporting
        /// </summary>
        public CancellationTokenSource LoadDataWithProgress_SQLCE(
            DateTime startDate,
            DateTime endDate,
            int idTable,
            Action<double, string> onProgress,
            Action<ObservableCollection<CheckoutOrderNumbers>> onCompleted,
            Action<Exception> onError = null)
        {
            // The caller gets this source back right away and can cancel it. The work itself runs
            // on in the background.
            var cts = new CancellationTokenSource();

            // Progress<T> captures the synchronization context present at construction. When this
            // method is called on the UI thread, onProgress therefore runs on the UI thread.
            var progress = new Progress<(double progress, string message)>(p =>
            {
                onProgress?.Invoke(p.progress, p.message);
            });

            // The load is started without being awaited, so this method returns before any data is
            // read. Results and errors arrive only through the callbacks.
            Task.Run(async () =>
            {
                try
                {
                    // Cancellation, database failures and exceptions thrown by the loader all land
                    // in the catch below.
                    var result = await Get_Game_Orders_By_Date_SQLCE_Ultimate(startDate, endDate, idTable, progress, cts.Token);

                    // Dispatcher.Invoke blocks this worker until onCompleted has run on the UI
                    // thread, so the callback can bind the collection directly.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        onCompleted?.Invoke(result);
                    });
                }
                catch (Exception ex)
                {
                    // Errors are also delivered on the UI thread. If onError is null, the
                    // exception is caught and nothing else is reported.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        onError?.Invoke(ex);
                    });
                }
            }, cts.Token);

            // Cancelling this source only matters before the inner Task.Run starts, because the
            // loading loop itself never reads the token.
            return cts;
        }

        /// <summary>
        /// Does the same work as Get_Game_Orders_By_Date_SQLCE_Ultimate, but synchronously on the
        /// calling thread and with a context that keeps the default change-tracking settings.
        /// progressCallback is called directly on that thread.
        /// </summary>
        public ObservableCollection<CheckoutOrderNumbers> Get_Game_Orders_By_Date_All_Optimized(
            DateTime Start_Date,
            DateTime End_Date,
            int Id_Table,
            Action<double, string> progressCallback = null)
        {
            // An empty collection is returned as is when the date range has no records.
            ObservableCollection<CheckoutOrderNumbers> Results = new ObservableCollection<CheckoutOrderNumbers>();

            // The context is disposed when this block ends, after all lookups have been read into
            // dictionaries and every row has been built.
            using (var DB = new BilliardsDatabaseEntities())
            {
                progressCallback?.Invoke(0.1, "Đang tải danh sách hóa đơn...");

                // Step 1: Load tất cả Accumulates (nhanh)
                var query = DB.Accumulates
                    .Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date);

                // Id_Table 0 leaves the table filter off, so every table's records in the range
                // are returned.
                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);

                var accumulates = query
                    .OrderByDescending(c => c.Play_Paid)
                    .ToList();

                // The early return inside the using block still disposes the context.
                if (accumulates.Count == 0)
                {
                    progressCallback?.Invoke(1, "Không có dữ liệu");
                    return Results;
                }

                progressCallback?.Invoke(0.2, $"Đã tải {accumulates.Count} hóa đơn");

                // Step 2: Collect tất cả Game_Orders IDs từ Accumulates
                HashSet<int> gameIds = new HashSet<int>();
                HashSet<int> productIds = new HashSet<int>();

                foreach (var acc in accumulates)
                {
                    // Records without an Id_Game contribute no IDs, but they still reach
                    // ProcessAccumulate later.
                    if (string.IsNullOrEmpty(acc.Id_Game))
                        continue;

                    // The same parsing as in the async version: text before ':', then '/'
                    // separates the game list from the product list, both comma-separated.
                    var parts = acc.Id_Game.Split(':')[0].Split('/');

                    // Parse Games
                    if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                    {
                        foreach (var idStr in parts[0].Split(',').Where(x => !string.IsNullOrEmpty(x)))
                        {
                            if (int.TryParse(idStr, out int gId))
                                gameIds.Add(gId);
                        }
                    }

                    // Parse Products
                    if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                    {
                        var productPart = parts[1].Split(':')[0];
                        foreach (var idStr in productPart.Split(',').Where(x => !string.IsNullOrEmpty(x)))
                        {
                            if (int.TryParse(idStr, out int pId))
                                productIds.Add(pId);
                        }
                    }
                }

                progressCallback?.Invoke(0.3, "Đang tải dữ liệu game và sản phẩm...");

                // Step 3: Batch load Game_Orders và Ouput_Orders
                var games = gameIds.Any()
                    ? DB.Game_Orders.Where(g => gameIds.Contains(g.Id)).ToDictionary(g => g.Id)
                    : new Dictionary<int, Game_Orders>();

                // Products are loaded in one IN query, or not at all when no product IDs were
                // found.
                var products = productIds.Any()
                    ? DB.Ouput_Orders.Where(o => productIds.Contains(o.Id)).ToDictionary(o => o.Id)
                    : new Dictionary<int, Ouput_Orders>();

                progressCallback?.Invoke(0.5, "Đang tải thông tin bàn, nhân viên, khách hàng...");

                // Step 4: Collect và batch load các lookup
                HashSet<int> tableIds = new HashSet<int>();
                HashSet<int> userIds = new HashSet<int>();
                HashSet<int> customerIds = new HashSet<int>();

                foreach (var game in games.Values)
                {
                    if (game.Id_Table.HasValue) tableIds.Add(game.Id_Table.Value);
                    if (game.Id_Staff.HasValue) userIds.Add(game.Id_Staff.Value);
                    if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int cId))
                        customerIds.Add(cId);
                }

                foreach (var product in products.Values)
                {
                    if (product.Id_Table.HasValue) tableIds.Add(product.Id_Table.Value);
                    if (product.Id_Staff.HasValue) userIds.Add(product.Id_Staff.Value);
                    // The ToString check skips products whose nullable Id_Customer has no value,
                    // because that gives an empty string.
                    if (!string.IsNullOrEmpty(product.Id_Customer.ToString()) && int.TryParse(product.Id_Customer.ToString(), out int cId))
                        customerIds.Add(cId);
                }

                // Batch load lookups
                var tables = tableIds.Any() ? DB.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Table>();
                // All lookup sets are resolved before the loop, so ProcessAccumulate never has to
                // query the database itself.
                var users = userIds.Any() ? DB.Users.Where(u => userIds.Contains(u.Id)).ToDictionary(u => u.Id) : new Dictionary<int, User>();
                var customers = customerIds.Any() ? DB.Customers.Where(c => customerIds.Contains(c.Id)).ToDictionary(c => c.Id) : new Dictionary<int, Customer>();

                progressCallback?.Invoke(0.7, "Đang xử lý dữ liệu...");

                // The same 70%-to-100% scale as the async version, reported every 100 rows.
                int totalRows = accumulates.Count;
                for (int i = 0; i < totalRows; i++)
                {
                    var Accumulate = accumulates[i];

                    if (i % 100 == 0)
                    {
                        double currentProgress = 0.7 + ((double)i / totalRows * 0.3);
                        progressCallback?.Invoke(currentProgress, $"Đang xử lý {i}/{totalRows}...");
                    }

                    // Row numbers count from 1 in newest-first order. Records for which
                    // ProcessAccumulate returns null are left out.
                    CheckoutOrderNumbers Order = ProcessAccumulate(Accumulate, i + 1, games, products, tables, users, customers);
                    if (Order != null)
                        Results.Add(Order);
                }

                // Completion is reported before the context is disposed and the collection is
                // returned.
                progressCallback?.Invoke(1, "Hoàn tất!");
            }

            // The collection is built and returned on the caller's thread, with no dispatcher hop.
            return Results;
        }

    }
}
