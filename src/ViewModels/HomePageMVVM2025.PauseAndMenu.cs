/*
 * Holds three table actions of the home view model. Pause_Table follows the same close-out path as
 * payment: clock check, timer stop, pricing through GamePriceCalculatorWithTransferHistory, then
 * saving minutes, price and end time, or deleting a game of three minutes or fewer with no ordered
 * products. It differs in taking its minute offset from PausedMinutes and, when the database step
 * throws, restarting the timer and returning before any hardware command. TableDefault returns a
 * tile's money, times and flags to the idle state. OrderGet finds the table's open or unpaid game
 * and opens the product window for it.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static Lorrovan.Models.SerialWireless;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        public async void Pause_Table(StartStopParameter p)
        {
            // As with payment, the clock gate comes first, so nothing is stopped when End_Time
            // could not be trusted.
            if (!PreciseClockService.Instance.IsTimeReliable)
            {
                MessageBox.Show(
                    "🚨 KHÔNG THỂ THANH TOÁN!\n\nGiờ hệ thống không tin cậy. Vui lòng:\n1. Kết nối internet\n2. Đợi đồng bộ NTP thành công\n3. Hoặc liên hệ quản trị viên",
                    "Lỗi thời gian",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            var tableItem = List_Table_Item.FirstOrDefault(t => t.Id == p.Id_Table);
            if (tableItem == null) return;

            // Stop timer
            bool wasRunning = tableItem.Timer.IsRunning;
            // wasRunning is read before this Stop so the catch block restarts the timer only if it
            // was running when the pause began.
            tableItem.Timer.Stop();
            try
            {
                // ✅ Dừng Auto Light Off timer PER-TABLE
                AutoLightOffManager.Instance.StopTimer(tableItem.Id);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AutoLightOffManager] ❌ Lỗi khi dừng timer bàn {tableItem.Id}: {ex.Message}");
            }
            // ✅ FIXED: Dùng PreciseClockService thay DateTime.Now
            var currentTime = PreciseClockService.Instance.CurrentTime.DateTime;

            bool isDeleted = false;
            // Cập nhật Game_Storage nếu có Order_Id
            try
            {
            // Every database step sits inside the try. A failure in lookup, pricing or SaveChanges
            // restores the timer, shows the message and returns before any hardware command,
            // TableIsStop or Stop_GameAsync.
            using (var _context = new BilliardsDatabaseEntities())
            {
                var gameOrder = _context.Game_Orders.FirstOrDefault(c => c.End_Time == null && c.Id_Table == tableItem.Id);

                if (gameOrder != null)
                {
                    // ⏱️ [PERFORMANCE] MEASURE: Price calculation time
                    var priceStopwatch = Stopwatch.StartNew();

                    int staff1 = 0;
                    var event_Register = _context.Event_Register.FirstOrDefault(c => c.Id_Customer == gameOrder.Id);
                    if (event_Register != null)
                    {
                        // Unlike payment, the offset comes from PausedMinutes for this
                        // registration at currentTime rather than from Id_Staff; it moves the
                        // start used for the minute count below.
                        staff1 = GamePriceCalculatorWithTransferHistory.PausedMinutes(event_Register, currentTime);
                    }

                    int totalPrice = GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(
                        gameOrder.Id,
                        currentTime,
                        staff1,
                        tableItem.Current_Table.Id_Table_Type.Value,
                        tableItem.Current_Table.Table_Price.Value
                    );

                    priceStopwatch.Stop();
                    Console.WriteLine($"[PERFORMANCE POS] Price calculation: {priceStopwatch.ElapsedMilliseconds}ms");

                    // The same currentTime, read once before the try, feeds the price, this minute
                    // count and End_Time, so all three refer to one instant.
                    int minutes = CalculateTotalMinutes(gameOrder.Start_Time.Value.AddMinutes(staff1), currentTime);
                    gameOrder.Count_Minutes = minutes;
                    gameOrder.Price_Game = totalPrice;
                    gameOrder.End_Time = currentTime;

                    // Same short-game rule as payment: three minutes or fewer and no ordered
                    // product with nonzero quantity removes the row instead of closing it.
                    if (minutes <= 3)
                    {
                        var orderList = _context.Ouput_Orders.Where(c =>
                            c.Id_Game == gameOrder.Id && c.Product_Quantity != 0).ToList();
                        if (orderList.Count == 0)
                        {
                            _context.Game_Orders.Remove(gameOrder);
                            isDeleted = true;
                            tableItem.Show_Combo = false;
                            Console.WriteLine($"[DELETE POS] Game {gameOrder.Id} deleted (< 3 minutes, no orders)");

                        }
                        else
                        {
                            Console.WriteLine($"[KEEP POS] Game {gameOrder.Id} kept (< 3 minutes but has orders)");

                        }
                    }

                    _context.SaveChanges();

                    // Cập nhật UI luôn theo tiền giờ thật sự
                    if (!isDeleted)
                    {
                        tableItem.Table_Game_Money = totalPrice;
                        tableItem.Table_Game_Money_Display = totalPrice;
                    }

                    Console.WriteLine($"========================================");
                    Console.WriteLine($"[STOP POS] Table {tableItem.Id}: {minutes}min = {totalPrice:N0}đ");
                    Console.WriteLine($"========================================");
                            
                }
            }
            }
            catch (Exception ex)
            {
                // The timer is restored with its own StartTime, and only when it had been running
                // before this pause.
                if (wasRunning) tableItem.Timer.Restore(tableItem.Timer.StartTime.Value);
                MessageBox.Show(ex.Message);
                return;
            }

            _serialWiredSender?.SendCommand(tableItem.Current_Table.Table_Mac);
            _serialWireLessSender?.SendCommand(tableItem.Current_Table.Table_Mac);

            TableIsStop(tableItem);

            // ✅ FIXED: Dịch chuyển việc gọi API sau cập nhật UI
            await Stop_GameAsync(tableItem, p.Id_Staff);

            // A deleted game's tile is reset only after Stop_GameAsync completes.
            if (isDeleted) await TableDefaultAsync(tableItem);
        }

        /// <summary>
        /// Puts a free table's money and times back to zero; TableDefaultAsync adds the controls.
        /// Nothing awaits inside, so it completes synchronously.
        /// </summary>
        private async void TableDefault(Cus_Table_Home Current_Table)
        {
            Current_Table.Table_Game_Money = 0;
            Current_Table.Table_Game_Money_Display = 0;
            // "Active" is the idle status, as opposed to "Playing" set in LoadOrderPlaying;
            // check-in, combo and working flags are cleared with it.
            Current_Table.Status = "Active";
            Current_Table.Time_Start = "00:00";
            Current_Table.Time_End = "00:00";
            Current_Table.IsCheckin = false;
            Current_Table.Show_Combo = false;
            Current_Table.Is_Working = false;

        }
        /// <summary>
        /// Opens the product window for the table's current game. Rows that are open or not yet
        /// paid are sorted open games first, then latest End_Time first. Example: an open game 12
        /// beats a closed unpaid game 9; with only closed unpaid games ending at 10:00 and 11:00,
        /// the 11:00 one is chosen.
        /// </summary>
        public async void OrderGet(Cus_Table_Home p)
        {
            try
            {
                using (var _context = new BilliardsDatabaseEntities())
                {
                    // Get the list of orders once and store it in a variable
                    var storageList = _context.Game_Orders
                        .Where(g => g.Id_Table == p.Current_Table.Id && (g.End_Time == null || g.Paid_Date == null))
                        .OrderBy(c => c.End_Time == null ? 0 : 1)
                        .ThenByDescending(c => c.End_Time)
                        .ToList();

                    // Check if the list has items (at least 1)
                    if (storageList.Count > 0)
                    {
                        // Get the first item in the list
                        var us = storageList.First();
                        
                            // order_List is reset to "0" in both branches before the window opens,
                            // and the chosen game's Id is passed to ShowWindow.
                            order_List = "0";
                        Add_Product_To_Game.ShowWindow(p, null, us.Id, null);
                    }
                    else
                    {
                        order_List = "0";
                        // With no open or unpaid game on the table, the window opens with a null
                        // game id.
                        Add_Product_To_Game.ShowWindow(p, null, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Database or window errors are shown to the user instead of leaving this async
                // void method.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
