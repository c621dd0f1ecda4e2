using Lorrovan.Helpers;
using Lorrovan.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Google.Apis.Logging;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        public async Task TableIsPlayMoney(Cus_Table_Home Current_Table, int? Id_Staff = null, DateTime? StartTimeFromTimer = null)
        {
            // === INIT VARIABLES ===
            var context = new BilliardsDatabaseEntities();

            try
            {
                string staffId;

                if (!Id_Staff.HasValue)
                {
                    // === LẤY ID_STAFF AN TOÀN (KHÔNG ĐÓNG GÓI) ===
                    var loginWindow = new LoginWindow();
                    var loginViewModel = loginWindow.DataContext as LoginWindowViewModels;

                    // Logic gán: Ưu tiên Sale, nếu không có thì lấy Login
                    staffId = !string.IsNullOrEmpty(loginViewModel.Id_Sale.ToString())
                        ? loginViewModel.Id_Sale.ToString()
                        : loginViewModel.Id_Login.ToString();

                    try
                    {
                        // Chuyển đổi an toàn
                        Id_Staff = Convert.ToInt32(staffId);
                    }
                    catch (Exception ex)
                    {
                        // A staff id that does not parse is stored as 0 instead of stopping the
                        // start.
                        Id_Staff = 0; // Mặc định về 0 nếu lỗi
                    }
                }

                // Re-validate game order to prevent duplicates
                // Fetch game fresh from database (don't trust stale data from table)
                var activeGames = context.Game_Orders
                    .Where(c => c.End_Time == null && c.Id_Table == Current_Table.Id)
                    .ToList();

                // ✅ CLEANUP: If multiple games exist for same table, keep latest and delete others
                if (activeGames.Count > 1)
                {
                    System.Console.WriteLine($"[CRITICAL] Table {Current_Table.Id} has {activeGames.Count} active games! Fixing...");

                    // Find latest game
                    var latestGame = activeGames.OrderByDescending(g => g.Created_Date).First();

                    // Merge and delete duplicates with pending_orders check
                    var duplicateGames = activeGames.Where(g => g.Id != latestGame.Id).ToList();
                    foreach (var dup in duplicateGames)
                    {
                        // Check if this duplicate game has pending_orders
                        bool hasOrders = context.Ouput_Orders.Any(o =>
                            o.Id_Game == dup.Id &&
                            o.Product_Quantity != null &&
                            o.Product_Quantity > 0);

                        if (hasOrders)
                        {
                            // Game này có hàng! MERGE vào game gốc thay vì xóa
                            System.Console.WriteLine($"[MERGE] Game {dup.Id} has orders → Merging to latest game {latestGame.Id}");

                            // Move tất cả orders từ game này sang game gốc
                            var ordersToMove = context.Ouput_Orders
                                .Where(o => o.Id_Game == dup.Id)
                                .ToList();

                            foreach (var order in ordersToMove)
                            {
                                order.Id_Game = latestGame.Id;
                            }

                            // The moved orders are saved before the duplicate is removed, so the
                            // database never holds orders that point at a game row already being
                            // deleted in the same save.
                            context.SaveChanges(); // Save orders trước khi xóa

                            // Bây giờ mới xóa game trùng
                            context.Game_Orders.Remove(dup);

                            System.Console.WriteLine($"[DELETE] Removed duplicate game {dup.Id} after merging orders");
                        }
                        else
                        {
                            System.Console.WriteLine($"[DELETE] Removing duplicate game {dup.Id} (no orders)");
                            // Không có hàng → xóa bình thường
                            context.Game_Orders.Remove(dup);
                        }
                    }

                    // One save commits every removal in the loop. Later steps only see latestGame,
                    // so the duplicates are gone before a price or timer is worked out.
                    context.SaveChanges();

                    // Use latest game
                    activeGames = new List<Game_Orders> { latestGame };
                }

                // This is null when the table has no open game, which leads to a new Game_Orders
                // row being created below.
                Game_Orders Check_Table_Start = activeGames.FirstOrDefault();

                // === TÍNH GIÁ CHƠI ===

                var aaa = PreciseClockService.Instance.CurrentTime.DateTime;

                // 2. Lấy giá hiện tại (Tối ưu hóa)
                int pricePlay = GetPriceAt(
                    aaa.TimeOfDay,
                    (int)Current_Table.Current_Table.Id_Table_Type,
                    (int)Current_Table.Current_Table.Table_Price
                );

                // 3. Gán giá và thời gian
                Current_Table.Table_Game_Money = pricePlay;
                int timePlayInMinutes = 0;

                // === XỬ LÝ THỜI GIAN ===
                // Nếu có StartTimeFromTimer (bàn đang timer hoặc restart)
                if (StartTimeFromTimer.HasValue)
                {
                    // Tính phút từ StartTimeFromTimer đến hiện tại
                    timePlayInMinutes = (int)Math.Round((aaa - StartTimeFromTimer.Value).TotalMinutes, MidpointRounding.AwayFromZero);
                }

                // === BẮT ĐẦU TIẾP ===
                if (Check_Table_Start == null)
                {
                    // Double-check in database before creating (race condition protection)
                    var doubleCheck = context.Game_Orders
                    .Where(c => c.End_Time == null && c.Id_Table == Current_Table.Id)
                    .FirstOrDefault();

                    // Another caller may have opened a game after the first query ran. In that
                    // case the existing row is reused and falls through to the resume path, so no
                    // second order is created.
                    if (doubleCheck != null)
                    {
                        System.Console.WriteLine($"[RACE CONDITION] Game already created for table {Current_Table.Id}");
                        Check_Table_Start = doubleCheck;
                    }
                    else
                    {
                        // Tạo Game Order MỚI
                        var newGameOrder = new Game_Orders
                        {
                            Id_Table = Current_Table.Id,
                            Start_Time = PreciseClockService.Instance.CurrentTime.DateTime,
                            Count_Minutes = 1,
                            Price_Unit = pricePlay,
                            Price_Game = pricePlay,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Id_Staff = Id_Staff
                        };

                        // Nếu có StartTimeFromTimer (restart), cập nhật lại thời gian và giá
                        if (StartTimeFromTimer.HasValue)
                        {
                            newGameOrder.Start_Time = StartTimeFromTimer;
                            newGameOrder.Count_Minutes = timePlayInMinutes;
                            // On restart the order is billed for whole rounded minutes since the
                            // timer start, so 7.5 minutes at 500 a minute saves 8 minutes and
                            // 4000.
                            newGameOrder.Price_Game = pricePlay * timePlayInMinutes;
                        }

                        context.Game_Orders.Add(newGameOrder);
                        // The new order is saved before TableIsStart and before any hardware
                        // command, so the open game exists even if signalling fails.
                        context.SaveChanges();

                        if (!StartTimeFromTimer.HasValue)
                        {
                            TableIsStart(Current_Table);
                            // The card's clock runs from the game's start, as a reload restores it.
                            Current_Table.Timer.Restore(newGameOrder.Start_Time.Value);

                            // === HIỂN THỊ DỰ KIẾN TIỀN CHƠI VÀO CUS_TABLE_HOME (NGẮN GỌN) ===
                            Current_Table.Table_Game_Money_Display = pricePlay; // Hiển thị giá hiện tại

                            // The command goes only on a fresh start. A restart or resume restores
                            // the timer without signalling the device again.
                            var device_Table_Order = context.Tables.SingleOrDefault(c => c.Id == Current_Table.Id);
                            if (device_Table_Order != null)
                            {
                                // Each sender is optional, and the table's Mobile_Mac is sent to
                                // whichever of the two is set.
                                if (_serialWiredSender != null)
                                    _serialWiredSender.SendCommand(device_Table_Order.Mobile_Mac);
                                if (_serialWireLessSender != null)
                                    _serialWireLessSender.SendCommand(device_Table_Order.Mobile_Mac);
                            }
                        }
                        else // Restart giữa calcul
                        {
                            TableIsStart(Current_Table);

                            // This sets the stored money to one minute less than Count_Minutes: 10
                            // minutes at 500 gives 4500 here, while the saved Price_Game is 5000.
                            Current_Table.Table_Game_Money = pricePlay * (timePlayInMinutes - 1);
                            Current_Table.Table_Game_Money_Display = CalculateFinalPriceOptimized(
                                StartTimeFromTimer.Value,
                                aaa,
                                0,
                                (int)Current_Table.Current_Table.Id_Table_Type,
                                (int)Current_Table.Current_Table.Table_Price
                            );

                            // 2. RESTORE TIMER
                            Current_Table.Timer.Restore(StartTimeFromTimer.Value);
                        }
                    }
                }

                // === TIẾP NỐI GIỜ ĐANG CHƠI (WITH EVENTS SUPPORT) ===
                if (Check_Table_Start != null)
                {
                    // QUERY DB: Check for latest event of this game
                    var run = context.Event_Register
                        .Where(c => c.Id_Customer == Check_Table_Start.Id)
                        .OrderByDescending(c => c.Created_Date)
                        .FirstOrDefault();

                    // Without an event register row the open game is resumed from its Start_Time
                    // with no event minutes.
                    if (run == null)
                    {
                        // Không có event, không cần check lại
                        TableIsStart(Current_Table);
                        Current_Table.Timer.Restore(Check_Table_Start.Start_Time.Value);
                        Current_Table.Table_Game_Money_Display = CalculateFinalPriceOptimized(
                            Check_Table_Start.Start_Time.Value,
                            aaa,
                            0,
                            (int)Current_Table.Current_Table.Id_Table_Type,
                            (int)Current_Table.Current_Table.Table_Price
                        );
                        return;
                    }

                    // Only update Start_Time if this event has NOT been finished yet (Id_Event = 1)
                    if (run.Id_Event == 1)
                    {
                        // Clearing Id_Event before saving means a later call finds 0, skips this
                        // block, and does not add the same minutes to Id_Staff again.
                        run.Id_Event = 0;

                        // TotalMinutes is truncated, so any pause shorter than one minute gives 0
                        // and falls into the branch that counts from Created_Date.
                        var timeInMinutes = (int)Current_Table.Timer.TotalPausedDuration.TotalMinutes;

                        // If paused duration is 0, calculate from event Created_Date to now
                        if (timeInMinutes == 0)
                        {
                            // With no paused time recorded, the minutes since the event's
                            // Created_Date are used; the cast truncates, so 2.9 minutes counts as
                            // 2.
                            timeInMinutes = (int)((PreciseClockService.Instance.CurrentTime.DateTime) - run.Created_Date.Value).TotalMinutes;
                            var Id_StaffEvent = run.Id_Staff.Value;

                            // Push Start_Time forward for elapsed minutes
                            Current_Table.Timer.Restore(Check_Table_Start.Start_Time.Value.AddMinutes(Id_StaffEvent + timeInMinutes));
                        }

                        // Update Event Selling Time only
                        run.Id_Staff += timeInMinutes;

                        // Reset Created_Date to now for next calculation cycle
                        run.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    }

                    // Save Event_Register changes (independent of Start_Time)
                    context.SaveChanges();

                    // TableIsStart runs after the event changes are saved, for every open game
                    // that has an event row.
                    TableIsStart(Current_Table);

                    // Recalculate display with event
                    var Id_StaffDisplay = run.Id_Staff.GetValueOrDefault();
                    // The minutes kept in Id_Staff go into the price as the third argument, where
                    // the restart path above passes 0.
                    Current_Table.Table_Game_Money_Display = CalculateFinalPriceOptimized(
                        Check_Table_Start.Start_Time.Value,
                        aaa,
                        Id_StaffDisplay,
                        (int)Current_Table.Current_Table.Id_Table_Type,
                        (int)Current_Table.Current_Table.Table_Price
                    );
                    return;
                }
            }
            finally
            {
                // The context is disposed on every return and on exceptions, so each call works on
                // its own fresh context.
                context.Dispose();
            }
        }

    }
}
