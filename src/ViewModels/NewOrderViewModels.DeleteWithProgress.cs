/*
 * Deletes bills (Accumulates rows) that match a date range and optional table, staff, event and
 * status filters, together with the games and products those bills reference. Each bill's Id_Game
 * text is parsed into sets of game ids and product ids. Those ids are then deleted in batches of
 * 500: finished, paid games with their products first, then paid products listed on their own, and
 * finally the bills. Every batch is saved with its own SaveChanges call. Progress and status text
 * are pushed to the given WPF controls through the dispatcher, and a notification plus a summary
 * or error box is shown at the end.
 */
using System;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorrovan.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using OfficeOpenXml;
using System.Diagnostics;


namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels: BaseViewModels
    {
        /// <summary>
        /// 🔥 HÀM XÓA HÓA ĐƠN THEO BỘ LỌC
        /// </summary>
        private void Delete_Bill_By_Filter_With_Progress(
        DateTime startDate,
        DateTime endDate,
        int tableId,
        int paidStaffId,
        int eventId,
        ProgressBar progressBar,
        TextBlock statusText,
        int statusId = -1)
        {
            // One context serves every query and every batch save, and the using block disposes it
            // whether the method succeeds or fails.
            using (var context = new BilliardsDatabaseEntities())
            {
                // Any exception is caught below and shown to the user but not rethrown, so the
                // caller cannot tell success from failure. Batches saved before the error stay
                // deleted.
                try
                {
                    // BƯỚC 1: LẤY DANH SÁCH HÓA ĐƠN
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Each UI update goes through Dispatcher.Invoke, which runs it on the UI
                        // thread and waits for it, so this method can run off the UI thread and
                        // still touch the ProgressBar and TextBlock.
                        progressBar.Value = 5;
                        statusText.Text = "Đang tải danh sách hóa đơn...";
                    });

                    // The date range is half-open: rows created exactly at endDate are excluded.
                    // For a single day, pass midnight and the next midnight.
                    var accumulatesQuery = context.Accumulates
                        .Where(c => c.Created_Date >= startDate && c.Created_Date < endDate);

                    // A value of 0 for table, staff or event means "no filter" on that column, so
                    // ids of 0 can never be targeted on their own.
                    if (tableId != 0)
                        accumulatesQuery = accumulatesQuery.Where(c => c.Id_Table == tableId);

                    if (paidStaffId != 0)
                        accumulatesQuery = accumulatesQuery.Where(c => c.Id_Staff == paidStaffId);

                    if (eventId != 0)
                        accumulatesQuery = accumulatesQuery.Where(c => c.Id_Event == eventId);

                    // statusId 1 matches bills whose Customer_Status is null or 0, and the default
                    // of -1 matches status -1. Any other value, for example 0, adds no status
                    // filter at all.
                    if (statusId == 1)
                        accumulatesQuery = accumulatesQuery.Where(c =>
                            c.Customer_Status == null || c.Customer_Status == 0);
                    else if (statusId == -1)
                        accumulatesQuery = accumulatesQuery.Where(c =>
                            c.Customer_Status == -1);

                    // All matching bills are loaded into memory at once. This list drives both the
                    // id parsing and the final bill deletion.
                    var deleteList = accumulatesQuery.ToList();

                    Debug.WriteLine($"[Delete_Bill_By_Filter] ✅ Loaded {deleteList.Count} accumulates");

                    // BƯỚC 2: PARSE CÁC ID GAME/PRODUCT CẦN XÓA
                    var allGameIdsToDelete = new HashSet<int>();
                    var allProductIdsToDelete = new HashSet<int>();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 10;
                        statusText.Text = "Đang phân tích hóa đơn...";
                    });

                    foreach (var acc in deleteList)
                    {
                        // Bills without an Id_Game string add nothing to the id sets but are still
                        // deleted in step 4.
                        if (string.IsNullOrEmpty(acc.Id_Game)) continue;

                        // Parse Id_Game: "85/535" (Games/Products)
                        if (acc.Id_Game.Contains(":"))
                        {
                            // With the colon form, only the text before the first ':' is used. It
                            // is read the same way as the old form, games before '/' and products
                            // after it.
                            string[] parts = acc.Id_Game.Split(':');

                            // An empty segment before ':' yields no ids for that bill.
                            if (parts[0].Length > 0)
                            {
                                // For example, "3,4/9" before the colon gives games {3, 4} and
                                // product {9}. Empty entries from doubled commas are dropped, and
                                // tokens that are not integers are skipped by TryParse.
                                string[] firstPart = parts[0].Split('/');
                                if (firstPart[0].Length > 0)
                                    foreach (string gameId in firstPart[0].Split(',').Where(o => o.Length > 0))
                                        if (int.TryParse(gameId, out int id))
                                            allGameIdsToDelete.Add(id);

                                if (firstPart.Length > 1 && firstPart[1].Length > 0)
                                    foreach (string productId in firstPart[1].Split(',').Where(o => o.Length > 0))
                                        if (int.TryParse(productId, out int id))
                                            allProductIdsToDelete.Add(id);
                            }
                        }
                        else // Old Format (Không có dấu :)
                        {
                            // Old form, for example "85,86/535": games 85 and 86, product 535.
                            // With no '/', parts has one element and only game ids are read.
                            string[] parts = acc.Id_Game.Split('/');
                            if (parts[0].Length > 0)
                                foreach (string gameId in parts[0].Split(',').Where(o => o.Length > 0))
                                    if (int.TryParse(gameId, out int id))
                                        allGameIdsToDelete.Add(id);

                            // The length check keeps a string like "85" (no '/') from indexing
                            // past the end of the array.
                            if (parts.Length > 1 && parts[1].Length > 0)
                                foreach (string productId in parts[1].Split(',').Where(o => o.Length > 0))
                                    if (int.TryParse(productId, out int id))
                                        allProductIdsToDelete.Add(id);
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 20;
                        statusText.Text = $"Tìm thấy {allGameIdsToDelete.Count:N0} game, {allProductIdsToDelete.Count:N0} sản phẩm";
                    });

                    Debug.WriteLine($"[Delete_Bill_By_Filter] Sẽ xóa:");
                    Debug.WriteLine($"  - {deleteList.Count:N0} Accumulates");
                    Debug.WriteLine($"  - {allGameIdsToDelete.Count:N0} Games");
                    Debug.WriteLine($"  - {allProductIdsToDelete.Count:N0} Products");

                    // BƯỚC 3: XÓA DỰA TRÊN DANH SÁCH ID CẦN XÓA (KO SỬ DỤNG RANGE)

                    int deletedGames = 0;
                    int deletedProductsInGames = 0;
                    int deletedProducts = 0;

                    // 📌 BATCH 1: XÓA GAMES
                    if (allGameIdsToDelete.Count > 0)
                    {
                        // The HashSet removes ids shared by several bills, so each game is looked
                        // up only once. The list fixes an order for Skip/Take paging.
                        var gameIdsList = allGameIdsToDelete.ToList();
                        // Batch count is a rounded-up division, for example 1,234 ids →
                        // ceil(2.468) = 3 batches, starting at i = 0, 500 and 1000.
                        int totalGameBatches = (int)Math.Ceiling(gameIdsList.Count / (double)500);

                        for (int i = 0; i < gameIdsList.Count; i += 500)
                        {
                            var batch = gameIdsList.Skip(i).Take(500).ToList();
                            int currentBatch = (i / 500) + 1;

                            // ✅ MAIN THREAD: Update progress
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // The game phase uses 30 points starting at 20, divided by batches
                                // + 2. With 3 batches the bar shows 26, 32 and 38 and so stays
                                // below 50.
                                progressBar.Value = 20 + ((currentBatch / (double)(totalGameBatches + 2)) * 30);
                                statusText.Text = $"Xóa game lô {currentBatch}/{totalGameBatches + 2}...";
                            });

                            // Products linked to a game in this batch are removed only when that
                            // game has both End_Time and Paid_Date set. This is the same condition
                            // used for the games themselves, so products of a kept game are kept
                            // too.
                            var productsInGames = context.Ouput_Orders
                                .Where(o => batch.Contains((int)o.Id_Game) &&
                                           context.Game_Orders.Any(g => g.Id == o.Id_Game &&
                                                                        g.End_Time != null &&
                                                                        g.Paid_Date != null)).ToList();

                            if (productsInGames.Count > 0)
                            {
                                // The products and their games are queued in the same context and
                                // saved together by the SaveChanges at the end of this iteration.
                                context.Ouput_Orders.RemoveRange(productsInGames);
                                deletedProductsInGames += productsInGames.Count;
                                Debug.WriteLine($"[Delete_Bill_By_Filter] Xóa {productsInGames.Count} products trong games (batch {currentBatch})");
                            }

                            // Only finished and paid games are removed. A game id that appears on
                            // a bill but is still running or unpaid is kept, together with its
                            // products above.
                            var gamesToDelete = context.Game_Orders
                                .Where(g => batch.Contains(g.Id) &&
                                           g.End_Time != null &&
                                           g.Paid_Date != null).ToList();

                            if (gamesToDelete.Count > 0)
                            {
                                context.Game_Orders.RemoveRange(gamesToDelete);
                                deletedGames += gamesToDelete.Count;
                            }

                            // Saving after every batch commits each group of up to 500 ids on its
                            // own, and keeps the ids passed to Contains to at most 500 per query.
                            context.SaveChanges();

                            Debug.WriteLine($"[Delete_Bill_By_Filter] Batch {currentBatch}: Deleted {gamesToDelete.Count} games");
                        }
                    }

                    // 📌 BATCH 2: XÓA PRODUCTS
                    if (allProductIdsToDelete.Count > 0)
                    {
                        var productIdsList = allProductIdsToDelete.ToList();
                        int totalProductBatches = (int)Math.Ceiling(productIdsList.Count / (double)500);

                        for (int i = 0; i < productIdsList.Count; i += 500)
                        {
                            var batch = productIdsList.Skip(i).Take(500).ToList();
                            int currentBatch = (i / 500) + 1;

                            // ✅ MAIN THREAD: Update progress
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // The product phase covers 50 up to below 80 in the same way, for
                                // example 2 batches give 50 + 1/4·30 = 57.5, then 65.
                                progressBar.Value = 50 + ((currentBatch / (double)(totalProductBatches + 2)) * 30);
                                statusText.Text = $"Xóa sản phẩm lô {currentBatch}/{totalProductBatches + 2}...";
                            });

                            // Directly listed products are deleted only when Paid_Date is set.
                            // Unpaid ones are kept even though their bill is deleted below.
                            var productsToDelete = context.Ouput_Orders
                                .Where(c => batch.Contains(c.Id) && c.Paid_Date != null)
                                .ToList();

                            if (productsToDelete.Count > 0)
                            {
                                // A product already removed in the game phase was saved then and
                                // no longer matches here, so it is not counted twice.
                                context.Ouput_Orders.RemoveRange(productsToDelete);
                                deletedProducts += productsToDelete.Count;
                            }
                            context.SaveChanges();

                            Debug.WriteLine($"[Delete_Bill_By_Filter] Batch {currentBatch}: Deleted {productsToDelete.Count} products");
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 80;
                        statusText.Text = "Đang xóa hóa đơn tổng hợp...";
                    });

                    // BƯỚC 4: XÓA ACCUMULATES
                    int deletedAccumulates = 0;
                    // Bills are deleted by the ids collected in step 1, not by running the filter
                    // again. Rows added after step 1 that would match are left alone.
                    var allAccIdsToDelete = deleteList.Select(a => a.Id).ToList();
                    int totalAccBatches = (int)Math.Ceiling(allAccIdsToDelete.Count / (double)500);

                    for (int i = 0; i < allAccIdsToDelete.Count; i += 500)
                    {
                        var batch = allAccIdsToDelete.Skip(i).Take(500).ToList();
                        int currentBatch = (i / 500) + 1;

                        // These ids were loaded in this same context, so the query is expected to
                        // return the entities already tracked. Any id whose row has since been
                        // removed is simply missing from the result.
                        var accToDelete = context.Accumulates
                            .Where(a => batch.Contains(a.Id)).ToList();

                        if (accToDelete.Count > 0)
                        {
                            context.Accumulates.RemoveRange(accToDelete);
                            deletedAccumulates += accToDelete.Count;
                        }
                        // Bills are saved only after all game and product batches have been
                        // committed.
                        context.SaveChanges();

                        Debug.WriteLine($"[Delete_Bill_By_Filter] Batch {currentBatch}: Deleted {accToDelete.Count} accumulates");
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 95;
                        statusText.Text = "Đang hoàn tất...";
                    });

                    context.SaveChanges();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 100;
                        statusText.Text = "✅ Hoàn tất!";
                    });

                    // ✅ REAL-TIME NOTIFICATION
                    System.Threading.Thread.Sleep(500);
                    // The count passed here is the number of bill rows actually removed, not the
                    // number loaded in step 1.
                    NotificationEvents.InvoicesBulkDeleted(deletedAccumulates, NotificationEvents.CurrentStaff(), false);
                    Application.Current.Dispatcher.Invoke(() =>
                     {
                         // The product total adds products removed with their games to products
                         // removed directly. The last two lines show the distinct ids parsed,
                         // which can be higher than the rows deleted because unfinished or unpaid
                         // items are kept.
                         MessageBox.Show(
                         $"✅ Xóa hóa đơn thành công!\n\n" +
                         $"- {deletedAccumulates:N0} hóa đơn tổng hợp\n" +
                         $"- {deletedGames:N0} game có thời gian\n" +
                         $"- {(deletedProductsInGames + deletedProducts):N0} sản phẩm\n\n" +
                         $"📊 Thống kê xóa thêm:\n" +
                         $"  • {allGameIdsToDelete.Count:N0} game ids tìm thấy\n" +
                         $"  • {allProductIdsToDelete.Count:N0} product ids tìm thấy",
                         "Hoàn tất",
                         MessageBoxButton.OK,
                         MessageBoxImage.Information
                         );
                     });

                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The error box includes the stack trace, and the same details are written
                        // to the debug output below.
                        MessageBox.Show(
                        $"❌ Lỗi xóa hóa đơn:\n{ex.Message}\n\n{ex.StackTrace}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                        );
                    });

                    Debug.WriteLine("════════════════════════════════════════");
                    Debug.WriteLine("[Delete_Bill_By_Filter] ❌ ERROR:");
                    Debug.WriteLine($"  Type: {ex.GetType().Name}");
                    Debug.WriteLine($"  Message: {ex.Message}");
                    Debug.WriteLine($"  StackTrace:\n{ex.StackTrace}");
                    Debug.WriteLine("════════════════════════════════════════");
                }
            }
        }

    }
}
