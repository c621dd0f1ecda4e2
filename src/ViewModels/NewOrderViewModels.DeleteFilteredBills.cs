/*
 * Deletes the revenue records that match the order screen's current filters: date range, table,
 * paying staff, event and status. It then refreshes the screen's totals. After a confirmation
 * dialog, it reads the matching accumulate IDs and their distinct order IDs once. It then deletes
 * in three batched phases, in a fixed order: games (together with the products attached to them),
 * then products tied to those orders, then the accumulates themselves. Each batch runs on a worker
 * task with its own SaveChanges, and the progress window is updated between batches. On success,
 * the progress window closes, counts are shown, and the header values and per-date totals are
 * recomputed with the same filter values.
 */
using System;
using System.Collections.Generic;
using Lorrovan.Models;
using System.Windows.Threading;
using System.Windows;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using OfficeOpenXml;
using System.Windows.Controls;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Data.Entity;
using System.Media;
using Google.Apis.Auth;

namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {
        #region 🔥 DELETE BILL BY FILTER - OPTIMIZED VERSION
        /// <summary>
        /// Xóa hóa đơn theo bộ lọc hiện tại - VERSION TỐI ƯU
        /// - Async không block UI
        /// - Batch delete (100 records/batch)
        /// - Optimized DB context
        /// - Progress tracking
        /// </summary>
        private async void Delete_Filtered_Bills(object p)
        {
            // Declared outside the try so the catch block can close the window if a failure
            // happens after it was opened; it stays null if the failure comes earlier.
            Window progressWindow = null;
            try
            {
                // Lấy giá trị lọc hiện tại
                DateTime startDate = TempDate.StartDate;
                DateTime endDate = TempDate.EndDate;
                // A null SelectedValue, or a missing combo box through ?., means "no filter" for
                // that field; the same rule holds for staff, event and status below.
                int? tableId = This_OrderUC.comboBoxTable?.SelectedValue != null
                    ? (int?)This_OrderUC.comboBoxTable.SelectedValue
                    : null;
                int? paidStaffId = This_OrderUC.comboBoxStaffAccumulates?.SelectedValue != null
                    ? (int?)This_OrderUC.comboBoxStaffAccumulates.SelectedValue
                    : null;
                int? eventId = This_OrderUC.comboBoxEvents?.SelectedValue != null
                    ? (int?)This_OrderUC.comboBoxEvents.SelectedValue
                    : null;
                int? statusId = This_OrderUC.comboBoxStatus?.SelectedValue != null
                    ? (int?)This_OrderUC.comboBoxStatus.SelectedValue
                    : null;

                // 🔥 Kiểm tra có lọc theo Event không
                bool isFilteringByEvent = (eventId != null);

                // Confirm với clarity cao hơn
                string confirmMessage = "" ;
                // The event filter changes only the wording of the prompt; table, staff and status
                // filters still narrow the query even though the event message does not list them.
                if (isFilteringByEvent)
                {
                    // Có lọc event - cảnh báo đặc biệt
                    confirmMessage = $"⚠️ CẢNH BÁO: XÓA DỮ LIỆU CÓ LỌC EVENT!\n\n" +
                                    $"📅 Khoảng thời gian: {startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy}\n" +
                                    $"🎁 Event: {This_OrderUC.comboBoxEvents?.Text}\n\n" +
                                    $"❗ Sẽ xóa cả GAMES/PRODUCTS và ACCUMULATES có lọc theo Event này!\n" +
                                    $"❗ Hãy chắc chắn bạn muốn xóa TẤT CẢ dữ liệu của event này?\n\n" +
                                    $"⚠️ KHÔNG THỂ HOÀN TÁC!\n\nBạn có chắc muốn tiếp tục?";
                }
                else
                {
                    confirmMessage = $"🔥 XÓA DỮ LIỆU THEO BỘ LỌC HIỆN TẠI?\n\n" +
                                    $"📅 Khoảng thời gian: {startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy}\n" +
                                    $"🏢 Bàn: {This_OrderUC.comboBoxTable?.Text}\n" +
                                    $"👤 Nhân viên: {This_OrderUC.comboBoxStaffAccumulates?.Text}\n" +
                                    $"📌 Trạng thái: {This_OrderUC.comboBoxStatus?.Text}\n\n" +
                                    $"❗ Dữ liệu sẽ KHÔNG thể khôi phục!\n\nBạn có chắc?";
                }

                MessageBoxResult okyn = MessageBox.Show(confirmMessage,
                    "⚠️ XÁC NHẬN XÓA - " + (isFilteringByEvent ? "CÓ LỌC EVENT" : "THƯỜNG"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                // Cancel, or closing the dialog, returns here before anything touches the database
                // or opens the progress window.
                if (okyn != MessageBoxResult.OK) return;

                // Show progress window
                progressWindow = This_OrderUC.Show_Progress_Time_Frame();
                // Both controls are looked up by name inside the progress window and used directly
                // for every later progress update.
                var progressBar = progressWindow.FindName("this_Progress_Bar_Window") as ProgressBar;
                var statusText = progressWindow.FindName("this_Status_textblock") as TextBlock;

                // The progress stages are 10 while loading IDs, 20 once IDs are known, 20–50 for
                // games, 50–80 for products, 80–95 for accumulates, and 95 while finishing.
                progressBar.Value = 10;
                statusText.Text = "Đang tải dữ liệu...";

                int deletedCount = 0;
                int deletedAccumulates = 0;
                int deletedGames = 0;
                int deletedProducts = 0;
                int deletedProductsInGames = 0;
                // Every phase splits its ID list into chunks of this size, so each SaveChanges
                // removes at most this many rows of one kind.
                int batchSize = 100;

                // STEP 1: Get infomation_accumulate IDs (chỉ cần ID, không load toàn bộ data)
                // 🔥 Disable tracking để tránh EF cache - QUAN TRỌNG!
                var accIds = db.Informations_Accumulate
                    .AsNoTracking()
                    .Where(x => x.This_Order.DateCreate >= startDate &&
                                x.This_Order.DateCreate <= endDate);

                // 🔥 FILTER QUAN TRỌNG: Kiểm tra có lọc theo Event không?
                if (eventId != null)
                {
                    // Có lọc event → CHỈ XÓA CÁC RECORDS CÓ EVENT_ID MATCH
                    accIds = accIds.Where(x => x.Event_Id == eventId);
                    System.Diagnostics.Debug.WriteLine($"[Delete_Bill_By_Filter] 🎁 Lọc theo Event_Id: {eventId}");
                }
                else
                {
                    // Không lọc event → XÓA TẤT CẢ (bao gồm cả null)
                    System.Diagnostics.Debug.WriteLine("[Delete_Bill_By_Filter] ⚠️ Không lọc Event - Xóa tất cả records");
                }

                // Each optional filter adds another Where on the related order, so all chosen
                // filters combine with AND.
                if (tableId != null)
                    accIds = accIds.Where(x => x.This_Order.This_TableId == tableId);

                if (paidStaffId != null)
                    accIds = accIds.Where(x => x.This_Order.PaidStaffId == paidStaffId);

                if (statusId != null)
                    accIds = accIds.Where(x => x.This_Order.StatusId == statusId);

                // The composed query runs here and again on the next line, both before any
                // deletion, so both lists describe the same set of rows.
                List<int> allAccIds = accIds.Select(x => x.Id).ToList();
                // Several accumulates can share one order, hence Distinct; games and products are
                // then selected by order only, so every game and product of a matched order goes,
                // not just rows tied to the event.
                List<int> orderIds = accIds.Select(x => x.This_Order.Id).Distinct().ToList();

                progressBar.Value = 20;
                statusText.Text = $"Đang xóa {allAccIds.Count} hóa đơn...";

                // STEP 2: Xóa games (kèm sản phẩm trong games) theo batch
                List<int> gameIds = db.Informations_Games
                    .AsNoTracking()
                    .Where(x => orderIds.Contains(x.This_Order.Id))
                    .Select(x => x.Id)
                    .ToList();

                if (gameIds.Count > 0)
                {
                    // Ceiling division: 250 IDs give (250 + 99) / 100 = 3 batches of 100, 100 and
                    // 50; an empty list never reaches this line because of the Count check.
                    int totalGameBatches = (gameIds.Count + batchSize - 1) / batchSize;
                    for (int i = 0; i < totalGameBatches; i++)
                    {
                        int currentBatch = i + 1;
                        // The batch is materialised into its own list so the lambda below captures
                        // a fixed set of IDs for this iteration.
                        List<int> batch = gameIds.Skip(i * batchSize).Take(batchSize).ToList();

                        // Each batch is awaited before the next starts, so batches never overlap
                        // and the counters below are updated by one task at a time.
                        await Task.Run(() => {
                            var productsInGames = db.Informations_Products
                                .Where(x => x.Informations_Games != null && batch.Contains(x.Informations_Games.Id))
                                .ToList();
                            // Products that point at a game in this batch are marked for removal
                            // before the games, and both go in one SaveChanges.
                            db.Informations_Products.RemoveRange(productsInGames);

                            var games = db.Informations_Games.Where(x => batch.Contains(x.Id)).ToList();
                            db.Informations_Games.RemoveRange(games);

                            db.SaveChanges();
                            // Counts come from the rows actually loaded, so IDs already gone from
                            // the database are not counted.
                            deletedProductsInGames += productsInGames.Count;
                            deletedGames += games.Count;
                        });

                        Dispatcher.CurrentDispatcher.Invoke(() => {
                            // Maps game progress onto 20–50: batch 2 of 4 gives 20 + 2/4 × 30 =
                            // 35.
                            progressBar.Value = 20 + (double)currentBatch / totalGameBatches * 30;
                            statusText.Text = $"Đang xóa games ({currentBatch}/{totalGameBatches})...";
                        });
                    }
                }

                // STEP 3: Xóa sản phẩm riêng lẻ theo batch
                List<int> productIds = db.Informations_Products
                    .AsNoTracking()
                    .Where(x => orderIds.Contains(x.This_Order.Id))
                    .Select(x => x.Id)
                    .ToList();

                // This list is read after the game phase has finished, so products already removed
                // with their games are no longer among these IDs.
                if (productIds.Count > 0)
                {
                    int totalProductBatches = (productIds.Count + batchSize - 1) / batchSize;
                    for (int i = 0; i < totalProductBatches; i++)
                    {
                        int currentBatch = i + 1;
                        List<int> batch = productIds.Skip(i * batchSize).Take(batchSize).ToList();

                        await Task.Run(() => {
                            var products = db.Informations_Products.Where(x => batch.Contains(x.Id)).ToList();
                            db.Informations_Products.RemoveRange(products);
                            db.SaveChanges();
                            deletedProducts += products.Count;
                        });

                        Dispatcher.CurrentDispatcher.Invoke(() => {
                            // Maps product progress onto 50–80, using the same formula as the
                            // games phase.
                            progressBar.Value = 50 + (double)currentBatch / totalProductBatches * 30;
                            statusText.Text = $"Đang xóa sản phẩm ({currentBatch}/{totalProductBatches})...";
                        });
                    }
                }

                // STEP 4: Xóa accumulates theo batch
                int totalAccBatches = (allAccIds.Count + batchSize - 1) / batchSize;
                // With no matching accumulates, the batch count is 0 and this loop is skipped; the
                // completion path still runs and reports zeros.
                for (int i = 0; i < totalAccBatches; i++)
                {
                    int currentBatch = i + 1;
                    List<int> batch = allAccIds.Skip(i * batchSize).Take(batchSize).ToList();

                    await Task.Run(() => {
                        var accumulates = db.Informations_Accumulate.Where(x => batch.Contains(x.Id)).ToList();
                        db.Informations_Accumulate.RemoveRange(accumulates);
                        db.SaveChanges();
                        deletedAccumulates += accumulates.Count;
                    });

                    Dispatcher.CurrentDispatcher.Invoke(() => {
                        // Accumulate progress fills 80–95, leaving the last step for the
                        // completion stage.
                        progressBar.Value = 80 + (double)currentBatch / totalAccBatches * 15;
                        statusText.Text = $"Đang xóa accumulates ({currentBatch}/{totalAccBatches})...";
                    });
                }

                progressBar.Value = 95;
                statusText.Text = "Đang hoàn thiện...";

                // The total is used only for debug output; the dialog lists the four counts
                // separately.
                deletedCount = deletedAccumulates + deletedGames + deletedProductsInGames + deletedProducts;

                System.Diagnostics.Debug.WriteLine($"[Delete_Bill_By_Filter] 🎯 TOTAL DELETED: {deletedCount} records");
                System.Diagnostics.Debug.WriteLine($"  - Accumulates: {deletedAccumulates}");
                System.Diagnostics.Debug.WriteLine($"  - Games: {deletedGames}");
                System.Diagnostics.Debug.WriteLine($"  - Products in games: {deletedProductsInGames}");
                System.Diagnostics.Debug.WriteLine($"  - Orphan products: {deletedProducts}");

                // 🔥 Show completion & Clear UI
                Dispatcher.CurrentDispatcher.InvokeAsync(() => {
                    // The window is closed before the result dialog so the modal message is not
                    // hidden behind it.
                    progressWindow.Close();

                    // Show result with detailed message
                    MessageBox.Show(
                        $"✅ XÓA THÀNH CÔNG!\n\n" +
                        $"📊 Thống kê:\n" +
                        $"  - Hóa đơn: {deletedAccumulates:N0}\n" +
                        $"  - Games: {deletedGames:N0}\n" +
                        $"  - Sản phẩm trong games: {deletedProductsInGames:N0}\n" +
                        $"  - Sản phẩm riêng lẻ: {deletedProducts:N0}\n\n" +
                        $"💡 Vào lại DOANH THU để làm mới dữ liệu!",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk
                    );

                    // Clear displayed data
                    Reset_Header_Value();
                    // The header values and the checkout order list are cleared so the screen
                    // shows no removed bills until the totals below are recomputed.
                    List_Checkout_OrderNumbers.Clear();

                    // 🔥 FORCE RELOAD DATA - Refresh current page from fresh database query
                    try
                    {
                        // Reset to page 1 và reload data
                        if (This_OrderUC != null)
                            This_OrderUC.Page = 1;

                        // Direct reload bằng calling Total functions (they're already optimized)
                        using (var freshDb = new Lorrovan.Models.BilliardsDatabaseEntities())
                        {
                            // All totals are rebuilt with the filter values captured before
                            // deletion, so they describe the same range that was just cleared.
                            long aggregateTotal = Get_Total_Money_From_Accumulates_By_Date(
                                startDate, endDate, tableId, paidStaffId, eventId, statusId);
                            List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(startDate, endDate);
                            List_Input_Orders = Get_Input_Orders_By_Date(startDate, endDate, paidStaffId);
                            Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Product_Money = Get_Total_Product_Money_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Discount_Games = Get_Total_Discount_Game_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Discount_Products = Get_Total_Discount_Product_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(startDate, endDate, tableId, paidStaffId, eventId);
                            Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(startDate, endDate, paidStaffId);
                            Total_Money = aggregateTotal;
                            // Total_Card_Money is not recomputed here; cash is the new total minus
                            // whatever card amount the view model currently holds.
                            Total_Cash_Money = Total_Money - Total_Card_Money;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reload errors are only written to debug output; the success dialog has
                        // already been shown and the deletions stay committed.
                        System.Diagnostics.Debug.WriteLine($"[Delete_Bill_By_Filter] Lỗi reload data: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Each batch was saved on its own, so any batches committed before the exception
                // remain deleted when this error is shown.
                Dispatcher.CurrentDispatcher.InvokeAsync(() => {
                    progressWindow?.Close();
                    // The stack trace is cut to at most 500 characters so the message box stays
                    // readable.
                    MessageBox.Show(
                        "❌ LỖI KHI XÓA DỮ LIỆU:\n\n" + ex.Message +
                        "\n\nChi tiết:\n" + ex.StackTrace?.Substring(0,
                            Math.Min(500, ex.StackTrace?.Length ?? 0)),
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand
                    );
                });
            }
        }
        #endregion
    }
}
