/*
 * Loads the bills paid within a date range, optionally for one table, and appends one
 * CheckoutOrderNumbers row per bill to the caller's collection. It first counts the matching
 * Accumulates, then reads them in pages of 500 ordered by Id. For each page it parses every bill's
 * Id_Game text into game-order and product-order ids, fetches those orders, then fetches the
 * table, staff and customer names they reference. Each bill then goes through
 * ProcessAccumulateOptimized and ApplyRevenueFigures. When every page is done, the whole
 * collection is sorted newest Created_Date first and renumbered from 1, and errors or cancellation
 * are reported through progress instead of being thrown.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Start_Date is inclusive and End_Date exclusive, and Id_Table 0 means every table. The
        /// result is appended to without clearing, so earlier items are included in the final sort
        /// and renumbering. Everything, including the pauses between batches, runs on the calling
        /// thread.
        /// </summary>
        public void Get_Game_Orders_By_Date_SQLCE_Ultimate(
            DateTime Start_Date, DateTime End_Date, int Id_Table, System.Collections.ObjectModel.ObservableCollection<Models.CheckoutOrderNumbers> result,
            IProgress<(double percent, string message)> progress = null,
            CancellationToken cancellationToken = default)
        {
            // One context serves the count, every page and every lookup query, and it is disposed
            // when the method returns or an exception is caught.
            using (var db = new BilliardsDatabaseEntities())
            {
                // Every query is an untracked projection, so change detection, lazy loading and
                // proxies are switched off to skip that work; navigation properties will not load
                // on access.
                db.Configuration.AutoDetectChangesEnabled = false;
                db.Configuration.LazyLoadingEnabled = false;
                db.Configuration.ProxyCreationEnabled = false;

                try
                {
                    progress?.Report((0.05, "Đang đếm số lượng hóa đơn..."));

                    var query = db.Accumulates
                        .AsNoTracking()
                        .Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date);

                    if (Id_Table != 0)
                        query = query.Where(c => c.Id_Table == Id_Table);

                    // The count bounds the paging loop and is the denominator of every progress
                    // fraction, so an empty range reports completion and returns before any
                    // paging.
                    int totalRecords = query.Count();
                    if (totalRecords == 0)
                    {
                        progress?.Report((1.0, "Không có dữ liệu"));
                        return;
                    }

                    progress?.Report((0.10, $"Tìm thấy {totalRecords:N0} hóa đơn"));

                    // page is the Skip offset and grows by one per bill read, so it always equals
                    // the number of bills consumed so far.
                    int page = 0;
                    const int batchSize = 500;
                    int globalStt = 0;
                    int batchNumber = 1;

                    // With 1200 bills the loop runs three times at offsets 0, 500 and 1000, and
                    // the label shows "/3" because Math.Ceiling(1200 / 500.0) is 3.
                    while (page < totalRecords)
                    {
                        // Cancellation is checked only here, so a batch that has started always
                        // finishes before the token is honoured.
                        cancellationToken.ThrowIfCancellationRequested();

                        // Each batch spreads its four phases over the bands 0.10–0.40, 0.40–0.60,
                        // 0.60–0.80 and 0.80–1.00 by offset; at offset 500 of 1200 this step
                        // reports 0.10 + 0.4167 × 0.30 = 0.225.
                        var p0 = 0.10 + (page / (double)totalRecords * 0.30);
                        progress?.Report((p0, $"📦 Batch {batchNumber}/{Math.Ceiling(totalRecords / (double)batchSize)}: Đang tải..."));

                        // Sử dụng OrderBy trước Skip/Take để đảm bảo thứ tự ổn định
                        var accumulates = query
                            .OrderBy(c => c.Id)  // Critical: phải có OrderBy cho Skip/Take
                            .Skip(page)
                            .Take(batchSize)
                            .Select(c => new
                            {
                                c.Id,
                                c.Id_Game,
                                c.Id_Table,
                                c.Id_Staff,
                                c.Play_Paid,
                                c.Play_Date,
                                c.Total_Price,
                                c.Total_Game,
                                c.Total_Product,
                                c.A_Current,
                                c.A_Minus,
                                c.A_Plus,
                                c.Discount,
                                c.Discount_Product,
                                c.Taxt_Game,
                                c.Taxt_Product,
                                c.Up_Price_Game,
                                c.Up_Price_Product,
                                c.Note
                            })
                            .ToList();

                        // An empty page means fewer rows exist than were counted, so the loop
                        // stops early and the final check reports the shortfall.
                        if (accumulates.Count == 0)
                        {
                            break;
                        }

                        // ✅ Debug logging
                        System.Diagnostics.Debug.WriteLine($"[Batch {batchNumber}] Loaded {accumulates.Count} records, First ID: {accumulates.First().Id}, Last ID: {accumulates.Last().Id}");

                        progress?.Report((p0, $"📦 Batch {batchNumber}: Phân tích {accumulates.Count} records..."));

                        // Parse IDs
                        var allGameOrderIds = new HashSet<int>();
                        var allOutputOrderIds = new HashSet<int>();
                        // Maps each bill Id to its parsed game and product order ids, and
                        // ProcessAccumulateOptimized reads it for the same batch.
                        var parsedGameOrders = new Dictionary<int, (int[] gameIds, int[] outputIds)>();
                        var allStaffIds = new HashSet<int>();

                        foreach (var acc in accumulates)
                        {
                            // A bill with no Id_Game gets empty arrays and skips the staff step
                            // below, so its own Id_Staff is only in userDict if another row or
                            // order in the batch references it.
                            if (string.IsNullOrEmpty(acc.Id_Game))
                            {
                                parsedGameOrders[acc.Id] = (new int[0], new int[0]);
                                continue;
                            }

                            if (acc.Id_Staff.HasValue)
                                allStaffIds.Add(acc.Id_Staff.Value);

                            // Only the text before a colon is used, and a slash splits it into
                            // game ids and product ids; "5/9:x" gives game part "5" and product
                            // part "9". A colon or slash at index 0 is not treated as a separator.
                            int colonIndex = acc.Id_Game.IndexOf(':');
                            string mainPart = colonIndex > 0 ? acc.Id_Game.Substring(0, colonIndex) : acc.Id_Game;

                            int slashIndex = mainPart.IndexOf('/');
                            string gamePart = slashIndex > 0 ? mainPart.Substring(0, slashIndex) : mainPart;

                            var gameIds = ParseIntArray(gamePart);
                            foreach (var gid in gameIds)
                                allGameOrderIds.Add(gid);

                            int[] outputIds = new int[0];
                            if (slashIndex > 0)
                            {
                                string outputsPart = mainPart.Substring(slashIndex + 1);
                                // The product part is cut again at a colon, which only matters
                                // when the first colon sat at index 0 and so was kept in mainPart.
                                int dashIndex = outputsPart.IndexOf(':');
                                string outputAccumulatePart = dashIndex > 0 ? outputsPart.Substring(0, dashIndex) : outputsPart;

                                outputIds = ParseIntArray(outputAccumulatePart);
                                foreach (var oid in outputIds)
                                    allOutputOrderIds.Add(oid);
                            }

                            parsedGameOrders[acc.Id] = (gameIds, outputIds);
                        }

                        // The HashSets deduplicate ids across all bills of the batch, so each
                        // order is fetched once even when several bills share it.
                        var p1 = 0.40 + (page / (double)totalRecords * 0.20);
                        progress?.Report((p1, $"📦 Batch {batchNumber}: Tải {allGameOrderIds.Count} games, {allOutputOrderIds.Count} products..."));

                        // Load data
                        var gameOrdersDict = LoadInBatches(db, allGameOrderIds,
                            ids => db.Game_Orders.AsNoTracking().Where(g => ids.Contains(g.Id)).Select(g => new GameData
                            {
                                Id = g.Id,
                                Id_Table = g.Id_Table,
                                Id_Staff = g.Id_Staff,
                                Id_Customer = g.Id_Customer,
                                Price_Game = g.Price_Game
                            }).ToDictionary(g => g.Id));

                        // Product orders are fetched the same way as game orders, keyed by their
                        // Id.
                        var outputOrdersDict = LoadInBatches(db, allOutputOrderIds,
                            ids => db.Ouput_Orders.AsNoTracking().Where(o => ids.Contains(o.Id)).Select(o => new ProductData
                            {
                                Id = o.Id,
                                Id_Table = o.Id_Table,
                                Id_Staff = o.Id_Staff,
                                Id_Customer = o.Id_Customer,
                                Product_Price = o.Product_Price
                            }).ToDictionary(o => o.Id));

                        var tableIds = new HashSet<int>();
                        var customerIds = new HashSet<int>();

                        // Game orders store the customer id as text, so values that are not
                        // numeric are skipped rather than failing the batch.
                        foreach (var go in gameOrdersDict.Values)
                        {
                            if (go.Id_Table.HasValue) tableIds.Add(go.Id_Table.Value);
                            if (go.Id_Staff.HasValue) allStaffIds.Add(go.Id_Staff.Value);
                            if (!string.IsNullOrEmpty(go.Id_Customer) && int.TryParse(go.Id_Customer, out int cusId))
                                customerIds.Add(cusId);
                        }

                        // Product orders hold the customer id as a nullable int, so no parsing is
                        // needed here.
                        foreach (var oo in outputOrdersDict.Values)
                        {
                            if (oo.Id_Staff.HasValue) allStaffIds.Add(oo.Id_Staff.Value);
                            if (oo.Id_Table.HasValue) tableIds.Add(oo.Id_Table.Value);
                            if (oo.Id_Customer.HasValue) customerIds.Add(oo.Id_Customer.Value);
                        }

                        var p2 = 0.60 + (page / (double)totalRecords * 0.20);
                        progress?.Report((p2, $"📦 Batch {batchNumber}: Tải lookup data..."));

                        // The three lookups map ids to display names, for tables, staff and
                        // customers in turn, each limited to ids seen in this batch.
                        var tableDict = LoadInBatches(db, tableIds,
                            ids => db.Tables.AsNoTracking().Where(t => ids.Contains(t.Id)).Select(t => new { t.Id, t.Vn_Table_Name }).ToDictionary(t => t.Id, t => t.Vn_Table_Name));

                        var userDict = LoadInBatches(db, allStaffIds,
                            ids => db.Users.AsNoTracking().Where(u => ids.Contains(u.Id)).Select(u => new { u.Id, u.Real_Name }).ToDictionary(u => u.Id, u => u.Real_Name));

                        var customerDict = LoadInBatches(db, customerIds,
                            ids => db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).Select(c => new { c.Id, c.Real_Name }).ToDictionary(c => c.Id, c => c.Real_Name));

                        var p3 = 0.80 + (page / (double)totalRecords * 0.20);
                        progress?.Report((p3, $"📦 Batch {batchNumber}: Xử lý {accumulates.Count} hóa đơn..."));

                        int batchResultCount = 0;
                        foreach (var idx in accumulates)
                        {
                            // The Stt passed is only provisional, because every row is renumbered
                            // after sorting.
                            var accumulate = ProcessAccumulateOptimized(
                                idx.Id, idx.Id_Game, idx.Play_Paid, idx.Play_Date,
                                idx.Total_Price, idx.Total_Game, idx.Total_Product,
                                idx.A_Current, idx.A_Minus, idx.A_Plus,
                                idx.Discount, idx.Discount_Product,
                                globalStt + 1, parsedGameOrders, gameOrdersDict, outputOrdersDict,
                                tableDict, userDict, customerDict, idx.Id_Table, idx.Id_Staff, idx.Note);

                            // A null result is logged and left out of the collection and of
                            // globalStt, which then trails totalRecords.
                            if (accumulate != null)
                            {
                                accumulate.ApplyRevenueFigures(
                                    idx.Total_Game, idx.Total_Product,
                                    idx.Taxt_Game, idx.Taxt_Product,
                                    idx.Up_Price_Game, idx.Up_Price_Product,
                                    idx.Discount, idx.Discount_Product, idx.A_Minus);

                                result.Add(accumulate);
                                globalStt++;
                                batchResultCount++;
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"⚠️ WARNING: Null result for Accumulate ID {idx.Id}");
                            }

                            // The offset advances for null results too, so the next Skip never
                            // rereads or misses a bill.
                            page++;
                        }

                        // ✅ Debug: check if items were added
                        System.Diagnostics.Debug.WriteLine($"[Batch {batchNumber}] Processed: {accumulates.Count}, Added: {batchResultCount}, Total: {globalStt}/{page}");

                        batchNumber++;

                        // Small delay to prevent UI freeze
                        if (page < totalRecords)
                        {
                            // Blocks the calling thread for 50 ms between batches and skips the
                            // pause after the last one.
                            System.Threading.Thread.Sleep(50);
                        }
                    }

                    // Final verification
                    if (globalStt != totalRecords)
                    {
                        // globalStt falls short either when bills produced null or when pages came
                        // back empty, and either way the final progress carries this warning
                        // instead of the success message.
                        var warning = $"⚠️ WARNING: Expected {totalRecords} records but got {globalStt}";
                        System.Diagnostics.Debug.WriteLine(warning);
                        progress?.Report((1.0, warning));
                    }
                    else
                    {
                        progress?.Report((1.0, $"✅ Hoàn tất! Đã xử lý {totalRecords:N0} hóa đơn"));
                    }

                    // Sort
                    var sortedResult = new List<Models.CheckoutOrderNumbers>(result);
                    // Sorts newest first and puts rows without Created_Date last; List.Sort is not
                    // stable, so rows with equal dates may change order.
                    sortedResult.Sort((x, y) =>
                    {
                        if (!y.Created_Date.HasValue && !x.Created_Date.HasValue) return 0;
                        if (!y.Created_Date.HasValue) return -1;
                        if (!x.Created_Date.HasValue) return 1;
                        return y.Created_Date.Value.CompareTo(x.Created_Date.Value);
                    });

                    // The collection is cleared and refilled item by item rather than replaced, so
                    // the instance the caller holds keeps receiving updates.
                    result.Clear();
                    foreach (var item in sortedResult)
                    {
                        result.Add(item);
                    }

                    // Numbering follows the sorted order, so Stt runs from 1 to result.Count,
                    // including any items present before the call.
                    for (int i = 0; i < result.Count; i++)
                    {
                        result[i].Stt = i + 1;
                    }
                }
                catch (OperationCanceledException)
                {
                    // After cancellation, rows already added stay in the collection in load order,
                    // unsorted and with provisional Stt values, and progress drops to 0.
                    progress?.Report((0, "❌ Đã hủy bởi người dùng"));
                }
                catch (Exception ex)
                {
                    // Any other failure leaves partial results the same way, reports the message
                    // with progress 0 and logs the full exception.
                    progress?.Report((0, $"❌ Lỗi: {ex.Message}"));
                    System.Diagnostics.Debug.WriteLine($"Error in Get_Game_Orders_By_Date_SQLCE_Ultimate: {ex}");
                }
            }
        }
    }
}
