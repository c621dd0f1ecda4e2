/*
 * Keeps each table's displayed game price, timer and hardware state in step with its game orders
 * in the database. ConfigureBilliardTables attaches a timer to each matching List_Table_Item
 * entry, and each tick reprices the open order and raises a change for List_Table. AutoStopTable
 * closes a table's open order: it stops the timer, saves the final price, minutes and end time,
 * drops very short orders that have no products, sends the table's off command and then resets the
 * table view. RefreshTable rebuilds one entry from its latest unpaid order, either restarting the
 * timer, showing it stopped at the counted minutes, or resetting the table. Each method opens its
 * own short-lived database context and catches and logs its own exceptions.
 */
using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;
using System.Timers;

namespace Lorrovan.ViewModels
{
    partial class HomePageMVVM2025 : BaseViewModels
    {
        /// <summary>
        /// Tính giá theo số phút (Bàn Bi-a).
        /// </summary>
        private void ConfigureBilliardTables()
        {
            // Wires a TableTimer to every table that exists both in the database and in
            // List_Table_Item; tables missing from either side get no timer. Each tick
            // prices the open session from its start time to the clock's current time.
            using (var db = new BilliardsDatabaseEntities())
            {
                foreach (var dbTable in db.Tables)
                {
                    var tableItem = List_Table_Item.FirstOrDefault(t => t.Id == dbTable.Id);
                    if (tableItem != null)
                    {
                        tableItem.Current_Table = dbTable;
                        var tableTimer = new TableTimer(tableItem.Id)
                        {
                            MinuteThreshold = 20, // Ngưỡng 20 phút cho bàn Bida
                        };
                        tableItem.Timer = tableTimer;

                        // The handler captures dbTable, so every tick prices with the table type
                        // and price loaded when this method ran, not with values changed in the
                        // database later.
                        tableTimer.ElapsedTimeUpdated += elapsed =>
                        {
                            try
                            {
                                using (var dbTimer = new BilliardsDatabaseEntities())
                                {
                                    var gameOrder = dbTimer.Game_Orders
                                        .FirstOrDefault(c => c.End_Time == null && c.Id_Table == tableItem.Id);

                                    if (gameOrder?.Start_Time != null)
                                    {
                                        var now = PreciseClockService.Instance.CurrentTime.DateTime;
                                        int staffId = 0;

                                        // Takes the newest Event_Register row whose Id_Customer
                                        // equals the order's Id, skipping rows with Id_Event 1.
                                        // Its Id_Staff, or 0 when null, is passed as the staffId
                                        // argument to the pricing call.
                                        var eventRegister = dbTimer.Event_Register
                                            .Where(c => c.Id_Customer == gameOrder.Id && c.Id_Event != 1)
                                            .OrderByDescending(c => c.Created_Date)
                                            .FirstOrDefault();
                                        if (eventRegister != null) staffId = eventRegister.Id_Staff ?? 0;

                                        // Only the display value is repriced on each tick.
                                        // Table_Game_Money is written here only by the free-order
                                        // branch below.
                                        tableItem.Table_Game_Money_Display = CalculateFinalPriceOptimized(
                                            gameOrder.Start_Time.Value,
                                            now,
                                            staffId,
                                            dbTable.Id_Table_Type.Value,
                                            dbTable.Table_Price.Value);

                                        // Cờ Miễn Phí
                                        if (gameOrder.IsFree == 1)
                                        {
                                            tableItem.Table_Game_Money = 0;
                                            tableItem.Table_Game_Money_Display = 0;
                                        }
                                    }
                                }
                                // Raised on every tick, even when the table has no open order.
                                this.OnPropertyChanged("List_Table");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[Timer Event] Error for table {tableItem.Id}: {ex.Message}");
                            }
                        };
                    }
                }
            }
        }
        #region ==========  ==========
        public async Task AutoStopTable(int tableId, SerialPort serialPort)
        {
            try
            {

                var tableItem = List_Table_Item.FirstOrDefault(t => t.Id == tableId);
                if (tableItem != null)
                {
                    tableItem.Timer.Stop();
                    // Set only when the order is removed below. It decides whether the final price
                    // is shown and whether the table is reset at the end.
                    bool isDelete = false;
                    using (var dbCtx = new BilliardsDatabaseEntities())
                    {
                        var gameOrder = dbCtx.Game_Orders.FirstOrDefault(c => c.End_Time == null && c.Id_Table == tableItem.Id);
                        if (gameOrder != null)
                        {
                            var now = PreciseClockService.Instance.CurrentTime.DateTime;
                            int staffId = 0;

                            var eventRegister = dbCtx.Event_Register
                                .FirstOrDefault(c => c.Id_Customer == gameOrder.Id);

                            // staffId here holds the result of PausedMinutes, not a staff id. That
                            // value is passed as totalPausedMinutes and also moves the start time
                            // forward for the minute count.
                            if (eventRegister != null) staffId = GamePriceCalculatorWithTransferHistory.PausedMinutes(eventRegister, now);
                            var sw = Stopwatch.StartNew();
                            int finalPrice = GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(
                                  gameId: gameOrder.Id,
                                  endTime: now,
                                  totalPausedMinutes: staffId,
                                  currentTableType: tableItem.Current_Table.Id_Table_Type.Value,
                                  currentTablePrice: tableItem.Current_Table.Table_Price.Value);
                            sw.Stop();
                            // Example: start 10:00, 5 paused minutes, now 10:40.
                            // CalculateTotalMinutes then measures from 10:05 to 10:40.
                            int Count_Minutes = CalculateTotalMinutes(gameOrder.Start_Time.Value.AddMinutes(staffId), now);
                            gameOrder.Count_Minutes = Count_Minutes;
                            gameOrder.Price_Game = finalPrice;
                            gameOrder.End_Time = now;
                            // Nếu phiên chơi còn dưới 3, tìm các bản ghi Orders
                            if (Count_Minutes <= 3)
                            {
                                var orders = dbCtx.Ouput_Orders
                                    .Where(c => c.Id_Game == gameOrder.Id && c.Product_Quantity != 0);

                                // Example: a 2-minute session with no product lines is deleted.
                                // The same session with one drink of quantity 1 is kept and
                                // priced.
                                if (orders.Count() == 0)
                                {
                                    // Xóa Game_Orders (xóa bàn)
                                    dbCtx.Game_Orders.Remove(gameOrder);
                                    isDelete = true;
                                }
                            }
                            // One SaveChanges writes either the end time, price and minutes, or
                            // the removal.
                            dbCtx.SaveChanges();
                            // A deleted order leaves the money fields as they are, and
                            // TableDefaultAsync resets the table at the end instead.
                            if (!isDelete)
                            {
                                tableItem.Table_Game_Money = finalPrice;
                                tableItem.Table_Game_Money_Display = finalPrice;
                            }

                        }
                    }
                    // A second context is opened only to read the table's Table_Mac, which is sent
                    // as the off command.
                    using (var dbCtx = new BilliardsDatabaseEntities())
                    {
                        var table = dbCtx.Tables.FirstOrDefault(c => c.Id == tableItem.Id);
                        if (table != null)
                        {
                            // With an open port, the off command goes on that port only.
                            // Otherwise both senders are tried, and either may be null.
                            if (serialPort?.IsOpen ?? false)
                            {

                                // WriteLine appends the port's NewLine string after Table_Mac.
                                serialPort.WriteLine(table.Table_Mac);

                            }
                            else
                            {
                                _serialWiredSender?.SendCommand(table.Table_Mac);
                                _serialWireLessSender?.SendCommand(table.Table_Mac);
                            }

                        }
                    }
                    // The view is marked stopped first and then Stop_GameAsync runs. The default
                    // reset follows only for a deleted order.
                    TableIsStop(tableItem);
                    await Stop_GameAsync(tableItem, null);
                    if (isDelete)
                        await TableDefaultAsync(tableItem);
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to debug output, so a failure partway through can leave
                // the timer stopped without the order closed.
                Debug.WriteLine("[AutoStop] ❌ Lỗi: " + ex.Message);
            }
        }
        #endregion
        #region ==========  TIMERING  ==========
        public async Task RefreshTable(int tableId)
        {
            try
            {
                using (var dbCtx = new BilliardsDatabaseEntities())
                {
                    var table = await dbCtx.Tables.FindAsync(tableId);
                    if (table == null)
                        return;

                    // Among unpaid orders, open ones (End_Time null) sort first, then ended ones
                    // by latest End_Time. Example: an open order and an ended unpaid order select
                    // the open one.
                    var gameOrder = dbCtx.Game_Orders
                        .Where(x => x.Id_Table == tableId && x.Paid_Date == null)
                        .OrderBy(c => c.End_Time == null ? 0 : 1)
                        .ThenByDescending(c => c.End_Time)
                        .FirstOrDefault();

                    var tableItem = List_Table_Item.FirstOrDefault(t => t.Id == tableId);
                    if (tableItem != null)
                    {
                        // Any culture other than vi-VN shows the Korean name.
                        if (CultureInfo.CurrentCulture.ToString() == "vi-VN")
                            tableItem.Table_Name = table.Vn_Table_Name;
                        else
                            tableItem.Table_Name = table.Kr_Table_Name;

                        // An open order restarts the timer, restored from its Start_Time. An unpaid
                        // order that has already ended is shown stopped at its counted minutes.
                        if (gameOrder != null && gameOrder.Start_Time != null && gameOrder.End_Time == null)
                        {
                            // This code sets no MinuteThreshold and attaches no ElapsedTimeUpdated
                            // handler to a timer created here, unlike those created in
                            // ConfigureBilliardTables.
                            if (tableItem.Timer == null)
                            {
                                tableItem.Timer = new TableTimer(tableId);
                            }
                            TableIsStart(tableItem);
                            TableTimer tableTimer = tableItem.Timer;
                            // The timer gets the stored Start_Time after TableIsStart has run.
                            tableTimer.Restore(gameOrder.Start_Time.Value);

                        }
                        else if (gameOrder?.End_Time != null)
                        {
                            tableItem.Timer?.Stop();
                            // Example: Count_Minutes 45 shows 45:00. A null Count_Minutes shows
                            // zero.
                            if (tableItem.Timer != null) tableItem.Timer.ElapsedTime = TimeSpan.FromMinutes(gameOrder.Count_Minutes ?? 0);
                            TableIsStop(tableItem);
                        }
                        else
                        {
                            // Reached when there is no unpaid order, and also for an open order
                            // whose Start_Time is null.
                            await TableDefaultAsync(tableItem);
                            tableItem.Timer?.Stop();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those from FindAsync, are logged to debug output and not
                // rethrown.
                Debug.WriteLine("RefreshTable Error: " + ex.Message);
            }
        }

        #endregion
    }
}
