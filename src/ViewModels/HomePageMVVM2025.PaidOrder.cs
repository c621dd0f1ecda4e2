/*
 * Closes a table's running game when it is paid. After checking that the shared clock is reliable,
 * it stops the tile's timer and its auto-light-off timer, then closes the table's open Game_Orders
 * row in one database context. The price comes from GamePriceCalculatorWithTransferHistory, which
 * reloads the game and its transfer history in its own context and prices each table span; this
 * method stores that price, a minute count and the end time. A game of three minutes or fewer with
 * no ordered products is deleted instead. After saving, it sends the table's Table_Mac to the
 * serial senders, marks the table stopped, awaits Stop_GameAsync, and resets the tile only when
 * the game was deleted.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025
    {
        public async void PaidOrder(StartStopParameter p)
        {
            // Payment is refused before anything is stopped when the clock is not reliable,
            // because both End_Time and the price are taken from this clock.
            if (!PreciseClockService.Instance.IsTimeReliable)
            {
                MessageBox.Show(
                    "🚨 KHÔNG THỂ THANH TOÁN!\n\nGiờ hệ thống không tin cậy. Vui lòng:\n1. Kết nối internet\n2. Đợi đồng bộ NTP thành công\n3. Hoặc liên hệ quản trị viên",
                    "Lỗi thời gian",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            // The tile is matched by its Id against the parameter's Id_Table; with no matching
            // tile nothing is stopped or saved.
            Cus_Table_Home tableItem = List_Table_Item.FirstOrDefault(t => t.Id == p.Id_Table);

            if (tableItem == null)
            {
                return;
            }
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

            bool isDeleted = false;

            using (var _context = new BilliardsDatabaseEntities())
            {
                // Only the table's game with no End_Time is closed; if there is none, the database
                // is left unchanged, but the hardware command, TableIsStop and Stop_GameAsync
                // below still run.
                var gameOrder = _context.Game_Orders.FirstOrDefault(c => c.End_Time == null && c.Id_Table == tableItem.Id);

                if (gameOrder != null)
                {
                    var currentTime = PreciseClockService.Instance.CurrentTime.DateTime;

                    int staff1 = 0;
                    // The registration is looked up by Id_Customer equal to the game's Id; its
                    // Id_Staff, or 0 when it is absent or null, becomes the minute offset staff1.
                    var event_Register = _context.Event_Register.FirstOrDefault(c => c.Id_Customer == gameOrder.Id);
                    if (event_Register != null)
                    {
                        staff1 = event_Register.Id_Staff ?? 0;
                    }

                    // ⏱️ [PERFORMANCE] MEASURE: Price calculation time
                    var priceStopwatch = Stopwatch.StartNew();

                    int totalPrice = GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(
                        gameOrder.Id,
                        currentTime,
                        staff1,
                        tableItem.Current_Table.Id_Table_Type.Value,
                        tableItem.Current_Table.Table_Price.Value
                    );

                    priceStopwatch.Stop();
                    Console.WriteLine($"[PERFORMANCE POS] Price calculation: {priceStopwatch.ElapsedMilliseconds}ms");

                    // Minutes are counted from Start_Time moved forward by staff1 minutes: start
                    // 10:00, staff1 5 and now 10:40 give the span 10:05 to 10:40. This count is
                    // stored and drives the deletion rule, while totalPrice above is computed
                    // separately.
                    int minutes = CalculateTotalMinutes(gameOrder.Start_Time.Value.AddMinutes(staff1), currentTime);
                    gameOrder.Count_Minutes = minutes;
                    gameOrder.Price_Game = totalPrice;
                    gameOrder.End_Time = currentTime;

                    // A game of three minutes or fewer is removed only when it has no Ouput_Orders
                    // row with a nonzero Product_Quantity; with such an order it is kept and
                    // priced.
                    if (minutes <= 3)
                    {
                        var orderList = _context.Ouput_Orders.Where(c =>
                            c.Id_Game == gameOrder.Id && c.Product_Quantity != 0);

                        if (orderList.Count() == 0)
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

                    // One SaveChanges writes either the removal or the new Count_Minutes,
                    // Price_Game and End_Time.
                    _context.SaveChanges();

                    // A deleted game leaves the tile's money untouched here; TableDefaultAsync
                    // clears it later.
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

            // Both serial senders, when present, receive the table's Table_Mac only after the
            // database has been saved.
            _serialWiredSender?.SendCommand(tableItem.Current_Table.Table_Mac);
            _serialWireLessSender?.SendCommand(tableItem.Current_Table.Table_Mac);
            TableIsStop(tableItem);

            await Stop_GameAsync(tableItem, p.Id_Staff);

            // The tile is reset only after Stop_GameAsync has finished, and only for a deleted
            // game.
            if (isDeleted)
            {
                await TableDefaultAsync(tableItem);
            }
        }

    }
}
