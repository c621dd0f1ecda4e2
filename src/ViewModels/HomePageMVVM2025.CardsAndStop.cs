/*
 * Keeps the home page's table cards in step with the billiards database: what each table owes for
 * products, how far its game has run, and what that game costs. RefreshTableProductMoney re-sums
 * unpaid product orders for all cards, and CreateTableItem builds one card from a table row and
 * preloaded order lists. CreateTableItem also subscribes to the card timer's ElapsedTimeUpdated
 * event, so the running price is written back to the open game order each time the timer raises
 * it. Table_IsStop closes the open game: it prices it, saves or deletes it, switches the table's
 * power off over the serial senders, and resets the card. Both the event handler and the stop path
 * read the latest Event_Register row for the game to decide whether it is paused and how many
 * minutes to leave out.
 */
using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Net.WebRequestMethods;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        /// <summary>
        /// Groups a list of tables with their game and product orders, each keyed by the nullable
        /// table id that the order rows carry.
        /// </summary>
        private class TableDataBundle
        {
            public ObservableCollection<Table> List_Table_Database { get; set; }
            public Dictionary<int?, List<Game_Orders>> GameOrdersByTable { get; set; }
            public Dictionary<int?, List<Ouput_Orders>> OutputOrdersByTable { get; set; }
        }

        /// <summary>
        /// Recomputes the product total for every card in List_Table_Item. The database read runs
        /// on the calling thread, and the card updates are queued to the UI dispatcher at
        /// Background priority without being awaited. The method therefore returns before any card
        /// has changed.
        /// </summary>
        private void RefreshTableProductMoney()
        {
            using (var context = new BilliardsDatabaseEntities())
            {
                // Only unpaid rows with a nonzero quantity count. Orders with no table are left
                // out, as they match no card.
                var tableOrders = context.Ouput_Orders
                    .Where(o => o.Paid_Date == null && o.Product_Quantity != 0 && o.Id_Table != null)
                    .GroupBy(o => o.Id_Table)
                    .Select(g => new
                    {
                        TableId = g.Key,
                        TotalMoney = g.Sum(o => o.Product_Price)
                    })
                    .ToDictionary(x => x.TableId, x => x.TotalMoney.Value);

                // tableOrders is already a materialized dictionary, so the queued delegate can
                // still read it after the using block disposes the context.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A card with no entry in the dictionary has no unpaid products, so it is
                    // reset to zero with the default text brush and a faded cart.
                    foreach (var tableVM in List_Table_Item)
                    {
                        // The dictionary key is a nullable int. A card's id matches it by value,
                        // for example card 7 finds the group whose Id_Table is 7.
                        if (tableOrders.TryGetValue(tableVM.Id, out int money))
                        {
                            tableVM.Table_Product_Money = money;
                            tableVM.Text_Foreground_Money = Started_Foreground;
                            tableVM.Cart_Foreground = 1f;
                        }
                        else
                        {
                            tableVM.Table_Product_Money = 0;
                            tableVM.Text_Foreground_Money = Default_Foreground;
                            tableVM.Cart_Foreground = 0.3f;
                        }
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Builds one card for a table. Check_Game_Order and Check_Output_Order are supplied by the
        /// caller, and the method treats the first game order in the list as the table's current
        /// one, so the caller's ordering decides which game is shown. The card starts in the idle
        /// look: Start opaque, Pause and Stop faded to 0.3, and white text. Game state is then
        /// restored from the database. A game order that has vanished returns the card early, and
        /// that early return also skips the ElapsedTimeUpdated subscription at the end.
        /// </summary>
        public Cus_Table_Home CreateTableItem(
            Table Item,
            Brush Default_Background,
            List<Game_Orders> Check_Game_Order,
            List<Ouput_Orders> Check_Output_Order)
        {
            var Table_Item = new Cus_Table_Home
            {
                Id = Item.Id,
                Current_Table = Item,
                Table_Name = CultureInfo.CurrentCulture.ToString() == "vi-VN"
                    ? Item.Vn_Table_Name
                    : Item.Kr_Table_Name,
                Table_Product_Money = 0,
                Text_Foreground_Money = (Brush)new BrushConverter().ConvertFrom("#FFFFFF"),
                Start_Disabled = true,
                Start_Opacity = 1.0f,
                Pause_Disabled = false,
                Pause_Opacity = 0.3f,
                Stop_Disabled = false,
                Stop_Opacity = 0.3f,
                Timer = new TableTimer(Item.Id),
                Text_Foreground = (Brush)new BrushConverter().ConvertFrom("#FFFFFF"),
                IsFree_Foreground = 0.3f,
                IsFree_Background = (Brush)new BrushConverter().ConvertFrom("#FFFFFF"),
                Cus_Background = Item.Background_Color,
                Active = Item.Active
            };

            // The initial product money is the sum of the prices in the passed list.
            // RefreshTableProductMoney later replaces it with a database total.
            if (Check_Output_Order.Count != 0)
            {
                Table_Item.Cart_Foreground = 1.0f;
                Table_Item.Table_Product_Money = Check_Output_Order.Sum(c => c.Product_Price.Value);
                Table_Item.Text_Foreground_Money = Started_Foreground;
            }
            else
            {
                Table_Item.Cart_Foreground = 0.3f;
                Table_Item.Text_Foreground_Money = Default_Foreground;
            }

            // A missing colour and the stored value "#2F8F9D" both use the caller's default brush.
            // Any other string is parsed by BrushConverter.
            if (Item.Background_Color == null || Item.Background_Color == "#2F8F9D")
            {
                Table_Item.Backgorund_Color = Default_Background;
            }
            else
            {
                Table_Item.Backgorund_Color =
                    (Brush)new BrushConverter().ConvertFrom(Item.Background_Color);
            }

            if (Check_Game_Order.Count != 0)
            {
                // First() is safe here because the list is known to be non-empty.
                var Last_Game_Order = Check_Game_Order.First();

                if (Last_Game_Order.Id_Event != null)
                {
                    using (var Check_Event = new BilliardsDatabaseEntities())
                    {
                        var Event_Display = Check_Event.Event_Discounts
                            .Where(c => c.Id == Last_Game_Order.Id_Event)
                            .FirstOrDefault();

                        // Show_Combo is true only for event types 11 and 12.
                        Table_Item.Show_Combo = (bool)(Event_Display.Event_Type == 11
                                                    || Event_Display.Event_Type == 12);
                    }
                }

                // An open game, meaning one with no End_Time, is either running or paused. The row
                // is re-read by Id so that the latest Start_Time and Price_Game are used rather
                // than the caller's copy.
                if (Last_Game_Order.End_Time == null)
                {
                    try
                    {
                        using (var M = new BilliardsDatabaseEntities())
                        {
                            Last_Game_Order = M.Game_Orders
                                .Where(c => c.Id == Last_Game_Order.Id)
                                .FirstOrDefault();

                            if (Last_Game_Order == null)
                            {
                                System.Console.WriteLine(
                                    $"[CreateTableItem] Game order not found for table {Item.Id}");
                                return Table_Item;
                            }

                            // The newest Event_Register row whose Id_Customer equals the game id
                            // decides the state. Id_Event 1 means paused, and any other value or
                            // no row means running. Its Id_Staff is passed to the price
                            // calculation as the minutes to leave out.
                            var DTB_Staff_Out = M.Event_Register
                                .Where(c => c.Id_Customer == Last_Game_Order.Id)
                                .OrderByDescending(c => c.Created_Date)
                                .FirstOrDefault();

                            DateTime Now = PreciseClockService.Instance.CurrentTime.DateTime;
                            int Out_Time_Staff = DTB_Staff_Out?.Id_Staff ?? 0;

                            if (DTB_Staff_Out == null || DTB_Staff_Out.Id_Event != 1)
                            {
                                // The running elapsed time counts one minute past now. For
                                // example, a start at 10:00 and a current time of 10:30 give an
                                // elapsed time of 31 minutes.
                                Table_Item.Timer.ElapsedTime =
                                    Now.AddMinutes(+1) - Last_Game_Order.Start_Time.Value;

                                TableIsStart(Table_Item);

                                Table_Item.Table_Game_Money_Display =
                                    CalculateFinalPriceOptimized(
                                        Last_Game_Order.Start_Time.Value,
                                        Now,
                                        Out_Time_Staff,
                                        Item.Id_Table_Type.Value,
                                        Item.Table_Price.Value);

                                // The stored Price_Game is shown as the charged amount. The
                                // display price is recalculated up to now.
                                Table_Item.Table_Game_Money =
                                    Last_Game_Order.Price_Game.Value;

                                Table_Item.Timer.Restore(Last_Game_Order.Start_Time.Value);
                            }
                            else
                            {
                                // For a paused game, the pause point is taken as Created_Date
                                // minus Id_Staff minutes. For example, a row created at 10:50 with
                                // Id_Staff 5 gives 10:45, so a game started at 10:00 shows 45
                                // minutes, and pricing stops at 10:45.
                                int pausedStaff = DTB_Staff_Out.Id_Staff.Value;
                                DateTime CurrentTime =
                                    DTB_Staff_Out.Created_Date.Value.AddMinutes(-pausedStaff);

                                Table_Item.Timer.IsPaused = true;
                                Table_Item.Timer.ElapsedTime =
                                    CurrentTime - Last_Game_Order.Start_Time.Value;

                                Table_Item.Table_Game_Money_Display =
                                    CalculateFinalPriceOptimized(
                                        Last_Game_Order.Start_Time.Value,
                                        CurrentTime,
                                        pausedStaff,
                                        Item.Id_Table_Type.Value,
                                        Item.Table_Price.Value);

                                Table_Item.Table_Game_Money =
                                    Last_Game_Order.Price_Game.Value;

                                TableIsPaused(Table_Item);
                                // The pause start is set after TableIsPaused, so it holds the
                                // computed pause point whatever that call does to the timer.
                                Table_Item.Timer._pauseStartTime = CurrentTime;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a load error the card is still returned with whatever was set before
                        // the failure, and the timer handler below is still attached.
                        System.Console.WriteLine(
                            $"[CreateTableItem] Error loading game for table {Item.Id}: {ex.Message}");
                        MessageBox.Show(
                            $"Lỗi tải thông tin bàn {Table_Item.Table_Name}: {ex.Message}",
                            "Lỗi",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }
                else
                {
                    // A finished game that is not free shows its saved minutes and price with the
                    // card in the stopped look. A finished free game shows zero.
                    if (Last_Game_Order.IsFree != 1)
                    {
                        Table_Item.Timer.ElapsedTime =
                            TimeSpan.FromMinutes(Last_Game_Order.Count_Minutes.Value);

                        TableIsStop(Table_Item);

                        Table_Item.Table_Game_Money =
                            Last_Game_Order.Price_Game.Value;
                        Table_Item.Table_Game_Money_Display =
                            Last_Game_Order.Price_Game.Value;
                    }
                    else
                    {
                        Table_Item.Table_Game_Money = 0;
                        Table_Item.Table_Game_Money_Display = 0;
                    }
                }

                // This check runs for running, paused and finished games alike, so a free game
                // always displays zero money.
                if (Last_Game_Order.IsFree == 1)
                {
                    Table_Item.Table_Game_Money = 0;
                    Table_Item.Table_Game_Money_Display = 0;
                }
            }
            else
            {
                Table_Item.Table_Game_Money_Display = 0;
                Table_Item.Show_Combo = false;
            }

            // Each time the timer raises this event, the handler opens a new context, finds the
            // newest open game on this table (the highest Id), and saves a price to it. The table
            // type and price come from the Item captured when the card was built.
            Table_Item.Timer.ElapsedTimeUpdated += elapsed =>
            {
                try
                {
                    using (var save_M = new BilliardsDatabaseEntities())
                    {
                        var game = save_M.Game_Orders
                            .Where(c => c.End_Time == null && c.Id_Table == Table_Item.Id)
                            .OrderByDescending(c => c.Id)
                            .FirstOrDefault();

                        if (game == null)
                            return;

                        var outStaff = save_M.Event_Register
                            .Where(c => c.Id_Customer == game.Id)
                            .OrderByDescending(c => c.Created_Date)
                            .FirstOrDefault();

                        DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;

                        // While the game is paused, either on the timer or by an Event_Register
                        // row with Id_Event 1, the displayed price is frozen. That value is
                        // written to both Table_Game_Money and Price_Game through a chained
                        // assignment.
                        if (Table_Item.Timer.IsPaused || (outStaff?.Id_Event == 1))
                        {
                            game.Price_Game =
                                Table_Item.Table_Game_Money = Table_Item.Table_Game_Money_Display;
                            save_M.SaveChanges();
                        }
                        else
                        {
                            // The saved price is measured from one minute after the start, which
                            // offsets the extra minute added to the restored elapsed time.
                            int Price_Game_Second = (game.IsFree == 1) ? 0 : CalculateFinalPriceOptimized(
                                game.Start_Time.Value.AddMinutes(+1),
                                now,
                                outStaff?.Id_Staff ?? 0,
                                Item.Id_Table_Type.Value,
                                Item.Table_Price.Value);

                            game.Price_Game = Price_Game_Second;
                            Table_Item.Table_Game_Money = Price_Game_Second;
                            // The card shows what a reload shows (priced from the game's start, not
                            // start + 1, which shows 0 a minute after Start); a free game shows zero.
                            Table_Item.Table_Game_Money_Display = game.IsFree == 1 ? 0 : CalculateFinalPriceOptimized(
                                game.Start_Time.Value, now, outStaff?.Id_Staff ?? 0, Item.Id_Table_Type.Value, Item.Table_Price.Value);
                            save_M.SaveChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so a failed save leaves the previous Price_Game in
                    // the database until the next tick.
                    System.Console.WriteLine(
                        $"[ElapsedTimeUpdated] Error for table {Table_Item.Id}: {ex}");
                }
            };

            return Table_Item;
        }

        /// <summary>
        /// Ends the table's open game. The check on time reliability comes first, so an unreliable
        /// clock leaves the timer, the database and the card untouched. After that the timer is
        /// stopped before any database work. If that work throws, the timer is restored and the
        /// method returns before power-off.
        /// </summary>
        private async void Table_IsStop(Cus_Table_Home p)
        {
            if (!PreciseClockService.Instance.IsTimeReliable)
            {
                MessageBox.Show(
                    "🚨 KHÔNG THỂ THANH TOÁN!\n\nGiờ hệ thống không tin cậy. Vui lòng:\n1. Kết nối internet\n2. Đợi đồng bộ NTP thành công\n3. Hoặc liên hệ quản trị viên",
                    "Lỗi thời gian",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // The running state is captured before Stop so that the catch block knows whether to
            // resume the timer.
            bool wasRunning = p.Timer.IsRunning;
            p.Timer.Stop();

            try
            {
                // A failure to stop the auto light-off timer is only logged and does not block the
                // stop.
                AutoLightOffManager.Instance.StopTimer(p.Id);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(
                    $"[AutoLightOffManager] ❌ Lỗi khi dừng timer bàn {p.Id}: {ex.Message}");
            }

            bool Check_Delete = false;

            try
            {
            using (var M = new BilliardsDatabaseEntities())
            {
                // The first open game for the table is taken, with no ordering. If none exists,
                // nothing is written, but power-off and the card reset still run.
                var gameOrder = M.Game_Orders
                    .Where(c => c.End_Time == null && c.Id_Table == p.Id)
                    .FirstOrDefault();

                if (gameOrder != null)
                {
                    DateTime Now = PreciseClockService.Instance.CurrentTime.DateTime;
                    int Out_Time_Staff = 0;
                    var DTB_Staff_Out = M.Event_Register
                        .Where(c => c.Id_Customer == gameOrder.Id)
                        .OrderByDescending(c => c.Created_Date)
                        .FirstOrDefault();

                    if (DTB_Staff_Out != null)
                    {
                        // The minutes to leave out come from PausedMinutes for the latest
                        // Event_Register row, evaluated at the stop time.
                        Out_Time_Staff = GamePriceCalculatorWithTransferHistory.PausedMinutes(DTB_Staff_Out, Now);
                    }

                    var stopwatch = Stopwatch.StartNew();

                    // The price is calculated from the game's id with its transfer history, not
                    // from Start_Time alone.
                    int fullPrice = GamePriceCalculatorWithTransferHistory
                        .CalculateFinalPriceWithTransfers(
                            gameOrder.Id,
                            Now,
                            Out_Time_Staff,
                            p.Current_Table.Id_Table_Type.Value,
                            p.Current_Table.Table_Price.Value);

                    stopwatch.Stop();
                    Console.WriteLine(
                        $"[PERFORMANCE] Price calculation: {stopwatch.ElapsedMilliseconds}ms");

                    // Counted minutes start after the left-out minutes. For example, a start at
                    // 10:00 with 5 minutes left out and a stop at 10:40 counts the span from 10:05
                    // to 10:40.
                    int Count_Min = CalculateTotalMinutes(
                        gameOrder.Start_Time.Value.AddMinutes(+Out_Time_Staff),
                        Now);

                    gameOrder.Count_Minutes = Count_Min;
                    gameOrder.Price_Game = (gameOrder.IsFree == 1) ? 0 : fullPrice;
                    gameOrder.End_Time = Now;

                    // A game of three minutes or fewer is removed only when no product order with
                    // a nonzero quantity is linked to it through Id_Game. Otherwise it is kept
                    // even though it is short.
                    if (Count_Min <= 3)
                    {
                        var checkProducts = M.Ouput_Orders
                            .Where(c => c.Id_Game == gameOrder.Id && c.Product_Quantity != 0);

                        if (checkProducts.Count() == 0)
                        {
                            p.Show_Combo = false;
                            M.Game_Orders.Remove(gameOrder);
                            Check_Delete = true;
                            Console.WriteLine(
                                $"[DELETE] Game {gameOrder.Id} deleted (< 3 minutes, no orders)");
                        }
                        else
                        {
                            Console.WriteLine(
                                $"[KEEP] Game {gameOrder.Id} kept (< 3 minutes but has orders)");
                        }
                    }

                    // A single SaveChanges commits either the closing fields or the removal.
                    M.SaveChanges();

                    // A removed game leaves the card money as it was. TableDefaultAsync resets the
                    // card after Stop_GameAsync.
                    if (!Check_Delete)
                    {
                        p.Table_Game_Money = fullPrice;
                        p.Table_Game_Money_Display = fullPrice;
                    }

                    if (gameOrder.IsFree == 1)
                    {
                        p.Table_Game_Money = 0;
                        p.Table_Game_Money_Display = 0;
                    }

                    Console.WriteLine("========================================");
                    Console.WriteLine(
                        $"[STOP] Table {p.Id}: {Count_Min}min = {fullPrice:N0}đ");
                    Console.WriteLine("========================================");
                }
            }
            }
            catch (Exception ex)
            {
                // Resuming from the timer's original StartTime makes the card keep counting as
                // though it had never been stopped, which matches the game left open in the
                // database.
                if (wasRunning) p.Timer.Restore(p.Timer.StartTime.Value);
                MessageBox.Show(ex.Message);
                return;
            }

            // TẮT ĐIỆN
            using (var offM = new BilliardsDatabaseEntities())
            {
                // The table's Table_Mac is sent to whichever serial senders exist, wired and
                // wireless, to switch its power off.
                var Check_Table_Address = offM.Tables
                    .Where(c => c.Id == p.Id)
                    .SingleOrDefault();

                if (Check_Table_Address != null)
                {
                    if (_serialWiredSender != null)
                        _serialWiredSender.SendCommand(Check_Table_Address.Table_Mac);
                    if (_serialWireLessSender != null)
                        _serialWireLessSender.SendCommand(Check_Table_Address.Table_Mac);
                }
            }

            // The card is put in the stopped look before Stop_GameAsync runs. A removed game then
            // falls back to the default card.
            TableIsStop(p);
            await Stop_GameAsync(p, null);

            if (Check_Delete)
            {
                await TableDefaultAsync(p);
            }
        }
    }
}
