/*
 * Keeps at most one countdown timer per table id in a single shared manager, and closes billiards
 * games whose timed event has run out. StartTimer replaces any existing timer for a table,
 * attaches completion and tick handlers, and stores the timer in a concurrent dictionary.
 * StopTimer, IsTimerRunning and GetRemainingTime all read that dictionary, and a finished timer
 * removes itself through StopTimer. At startup, RestoreTimersOnStartup reads open games from the
 * database. Each game either gets a timer for the minutes still left, or is closed, priced and
 * refreshed on the UI thread after a serial command in a background task.
 */
using Lorrovan.Models;
using System;
using System.Collections.Concurrent;
using System.Data.Entity;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Quản lý TẤT CẢ các timer tắt đèn tự động
    /// ✅ CHỈ hỗ trợ Event Type 11 (Tắt/Bật đèn theo thời gian)
    /// </summary>
    public class AutoLightOffManager
    {
        #region Singleton
        /// <summary>
        /// Created on the first read of Instance; the constructor is private, so Instance is the
        /// only way to get one.
        /// </summary>
        private static AutoLightOffManager _instance;
        public static AutoLightOffManager Instance => _instance ?? (_instance = new AutoLightOffManager());
        #endregion

        #region Fields
        /// <summary>
        /// Keyed by table id and holds only timers that were started and not yet stopped, so a
        /// missing key means the table has no timer.
        /// </summary>
        private readonly ConcurrentDictionary<int, AutoLightOffTimer> _timers =
            new ConcurrentDictionary<int, AutoLightOffTimer>();
        #endregion

        #region Constructor
        private AutoLightOffManager()
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Bắt đầu timer tắt đèn cho bàn
        /// </summary>
        public void StartTimer(int tableId, int minutes, SerialPort serialPort)
        {
            // Any exception from building or starting the timer is only logged, and the caller
            // gets no sign that no timer is running.
            try
            {
                // ✅ Stop timer cũ nếu đang chạy
                StopTimer(tableId);

                // ✅ Khởi tạo timer mới
                var timer = new AutoLightOffTimer(serialPort, tableId, minutes);
                // The handlers are attached before Start, so a completion raised by this timer
                // reaches OnTimerCompleted, which removes the entry from _timers.
                timer.CountdownCompleted += OnTimerCompleted;
                timer.CountdownTick += OnTimerTick;

                // TryAdd can still fail if another call added a timer for this table after the
                // StopTimer above. The new timer is then disposed without being started, and the
                // one already stored is kept.
                if (_timers.TryAdd(tableId, timer))
                {
                    timer.Start();
                    Debug.WriteLine($"[AutoLightOffManager] ✅ Đã BẮT ĐẦU timer cho bàn {tableId}: {minutes} phút");
                }
                else
                {
                    Debug.WriteLine($"[AutoLightOffManager] ⚠️ Không thể thêm timer cho bàn {tableId}");
                    timer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AutoLightOffManager] ❌ Lỗi khởi tạo timer bàn {tableId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Dừng timer tắt đèn cho bàn
        /// </summary>
        public void StopTimer(int tableId)
        {
            // TryRemove is atomic, so when two callers stop the same table, only one of them gets
            // the timer and runs the stop, detach and dispose steps. The other does nothing.
            if (_timers.TryRemove(tableId, out var timer))
            {
                // ✅ CRITICAL: Stop và cleanup timer properly
                timer.Stop();

                // ✅ Đảm bảo timer không còn chạy
                Thread.Sleep(50); // Chờ 50ms để timer dừng hoàn toàn

                // The handlers are detached so that a late completion from this old timer cannot
                // reach OnTimerCompleted and remove a newer timer stored for the same table.
                timer.CountdownCompleted -= OnTimerCompleted;
                timer.CountdownTick -= OnTimerTick;
                timer.Dispose();
                Debug.WriteLine($"[AutoLightOffManager] ⏹️ Đã DỪNG timer cho bàn {tableId}");
            }
        }

        /// <summary>
        /// Kiểm tra bàn có timer đang chạy không
        /// </summary>
        public bool IsTimerRunning(int tableId)
        {
            // Returns false both when the table has no timer and when its timer is stored but
            // reports that it is not running.
            return _timers.TryGetValue(tableId, out var timer) && timer.IsRunning;
        }

        /// <summary>
        /// Lấy thời gian còn lại của timer
        /// </summary>
        public TimeSpan? GetRemainingTime(int tableId)
        {
            // Returns null only when no timer is stored. Otherwise the result is measured against
            // the local clock and turns negative once EndTime has passed. Example: with EndTime
            // 14:30 and the time now 14:10, it returns 20 minutes.
            if (_timers.TryGetValue(tableId, out var timer))
            {
                return timer.EndTime - DateTime.Now;
            }
            return null;
        }

        /// <summary>
        /// Dừng tất cả timers (dùng khi shutdown app)
        /// </summary>
        public void StopAllTimers()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so removing entries through StopTimer
            // inside the loop does not disturb the loop. Each stop sleeps 50 ms, so stopping n
            // timers takes at least n×50 ms.
            foreach (var tableId in _timers.Keys)
            {
                StopTimer(tableId);
            }
            Debug.WriteLine("[AutoLightOffManager] ⏹️ Đã dừng TẤT CẢ timer");
        }

        /// <summary>
        /// Khôi phục timers khi khởi động app
        /// </summary>
        public void RestoreTimersOnStartup(SerialPort serialPort)
        {
            try
            {
                // This context is used only to read open games and their events. The overdue
                // branch opens its own contexts inside the background task.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // ✅ Lấy tất cả game đang chạy (End_Time = NULL) có Id_Event
                    var runningGames = db.Game_Orders
                        .Where(g => g.End_Time == null && g.Id_Event.HasValue)
                        .ToList();

                    // With no open game linked to an event, nothing is restored and no timer is
                    // touched.
                    if (runningGames.Count == 0)
                    {
                        Debug.WriteLine("[AutoLightOffManager] Không có game nào cần khôi phục timer");
                        return;
                    }

                    Debug.WriteLine($"[AutoLightOffManager] ✅ Tìm thấy {runningGames.Count} game đang chạy có Event");

                    // ✅ Khôi phục timer cho từng game
                    foreach (var game in runningGames)
                    {
                        try
                        {
                            // When no event matches, eventInfo is null and the null-conditional
                            // comparison below is true, so the game is skipped like any event
                            // whose type is not 11.
                            var eventInfo = db.Event_Discounts.FirstOrDefault(e => e.Id == game.Id_Event);

                            // ✅ CHỈ xử lý Event Type = 11
                            if (eventInfo?.Event_Type != 11)
                            {
                                continue;
                            }

                            // For type 11 the countdown length in minutes comes from
                            // Discount_Product. A null value becomes 0, and the next check rejects
                            // it.
                            int minutesTotal = eventInfo.Discount_Product ?? 0;

                            if (minutesTotal <= 0)
                            {
                                Debug.WriteLine(
                                    $"[AutoLightOffManager] ⚠️ Event {eventInfo.Id} không có countdown");
                                continue;
                            }

                            // A game with no start time counts as starting now, so its elapsed
                            // time is zero and it gets the full countdown.
                            DateTime startTime = game.Start_Time ?? DateTime.Now;

                            TimeSpan elapsed = DateTime.Now - startTime;
                            // The cast drops partial minutes. Example: total 90, started 70.6
                            // minutes ago, gives elapsed 70 and remaining 20, so a 20-minute timer
                            // starts. Started 95.2 minutes ago gives -5, which takes the overdue
                            // branch and logs 5.
                            int minutesRemaining = minutesTotal - (int)elapsed.TotalMinutes;

                            // A null table id becomes 0, and the check below skips the game.
                            int tableId = game.Id_Table ?? 0;

                            if (tableId <= 0)
                            {
                                Debug.WriteLine(
                                    $"[AutoLightOffManager] ⚠️ Game {game.Id} không có tableId");
                                continue;
                            }

                            // Zero also counts as overdue, so a game started exactly minutesTotal
                            // minutes ago is closed instead of getting a zero-minute timer.
                            if (minutesRemaining <= 0)
                            {
                                // ✅ Đã quá giờ - tắt ngay
                                Debug.WriteLine(
                                    $"[AutoLightOffManager] ⏰ Bàn {tableId} đã quá giờ {Math.Abs(minutesRemaining)} phút");
                                // The task is not awaited, so the restore loop moves on to other
                                // games while this one is closed. Both tableId and game are
                                // captured for this loop pass.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // ✅ Gửi lệnh tắt đèn
                                        using (var db1 = new BilliardsDatabaseEntities())
                                        {
                                            var table = db1.Tables.FirstOrDefault(t => t.Id == tableId);
                                            // The command is sent only when the table row exists
                                            // and the port is open. Otherwise the game is still
                                            // closed below.
                                            if (table != null && serialPort?.IsOpen == true)
                                            {
                                                try
                                                {
                                                    // The third argument is maxRetries, and the text
                                                    // written to the port is the table's Table_Mac
                                                    // value.
                                                    SendSerialCommandSafe(serialPort, table.Table_Mac, 3);
                                                    Debug.WriteLine(
                                                        $"[AutoLightOffManager] ✅ Đã gửi lệnh tắt đèn cho bàn {tableId}");
                                                    Thread.Sleep(100);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Debug.WriteLine(
                                                        $"[AutoLightOffManager] ⚠️ Lỗi serial bàn {tableId}: {ex.Message}");
                                                }
                                            }
                                        }

                                        // ✅ Stop game và tính giá
                                        using (var db2 = new BilliardsDatabaseEntities())
                                        {
                                            // The game is read again in a fresh context and
                                            // End_Time is checked again, so a game closed
                                            // elsewhere after the first query is left as it is.
                                            var gameToStop = db2.Game_Orders.FirstOrDefault(g => g.Id == game.Id);
                                            if (gameToStop != null && gameToStop.End_Time == null)
                                            {
                                                // ✅ Sử dụng DateTime từ precise clock service
                                                DateTime endTimeLocal = PreciseClockService.Instance.CurrentTime.DateTime;

                                                // staffId holds the paused minutes from
                                                // PausedMinutes and stays 0 when no Event_Register
                                                // row matches. It goes into the price calculation
                                                // and is also taken off the counted time.
                                                int staffId = 0;
                                                // Matches Id_Customer against the game's Id and uses
                                                // the first row found.
                                                var ownerRegister = db2.Event_Register.Where(c => c.Id_Customer == gameToStop.Id).FirstOrDefault();

                                                if (ownerRegister != null)
                                                {
                                                    staffId = GamePriceCalculatorWithTransferHistory.PausedMinutes(ownerRegister, endTimeLocal);
                                                }

                                                // Without a table row nothing is saved: no end time,
                                                // no price and no deletion.
                                                var table = db2.Tables.FirstOrDefault(t => t.Id == tableId);
                                                if (table != null)
                                                {
                                                    // ✅ Tính giá cuối cùng (KHÔNG hoàn lại - đã tắt đèn tự động)
                                                    int finalPrice = GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(
                                                        gameToStop.Id,
                                                        endTimeLocal,
                                                        staffId,
                                                        table.Id_Table_Type.Value,
                                                        table.Table_Price.Value);

                                                    // ✅ Update timestamp từ local time
                                                    int count_minutes = (int)(endTimeLocal - gameToStop.Start_Time.Value.AddMinutes(staffId)).TotalMinutes;

                                                    // Example: start 10:00, end 11:30 and 15 paused
                                                    // minutes move the start to 10:15, so Count_Minutes
                                                    // is 75.
                                                    gameToStop.Count_Minutes = count_minutes;
                                                    gameToStop.Price_Game = finalPrice;
                                                    // A non-null End_Time means this game no longer
                                                    // matches the restore query on later startups.
                                                    gameToStop.End_Time = endTimeLocal; // ✅ LOCAL TIME ONLY

                                                    // ✅ Xóa game không có order
                                                    if (count_minutes <= 3)
                                                    {
                                                        // A game of 3 minutes or less is deleted only when
                                                        // it has no unpaid order lines with a quantity above
                                                        // zero.
                                                        var hasOrders = db2.Ouput_Orders
                                                            .Where(c => c.Id_Game == gameToStop.Id &&
                                                                       c.Paid_Date == null &&
                                                                       c.Product_Quantity > 0)
                                                            .Any();
                                                        if (!hasOrders)
                                                        {
                                                            // Remove marks the row as deleted, so SaveChanges
                                                            // below deletes it instead of storing the price and
                                                            // end time set above.
                                                            db2.Game_Orders.Remove(gameToStop);
                                                            Debug.WriteLine(
                                                                $"[AutoLightOffManager] 🗑️ Đã xóa game {gameToStop.Id} (< 3 phút, không có món)");
                                                        }
                                                    }

                                                    // One SaveChanges commits either the updated game or
                                                    // its deletion.
                                                    db2.SaveChanges();
                                                    Debug.WriteLine(
                                                        $"[AutoLightOffManager] ✅ Đã stop game bàn {tableId}: {count_minutes}min = {finalPrice:N0}đ");
                                                }
                                            }
                                        }

                                        // ✅ REFRESH UI
                                        Thread.Sleep(2000); // Đợi DB sync
                                        // List_Table_Item and each item's Timer belong to the UI,
                                        // so the refresh runs on the dispatcher at Background
                                        // priority. InvokeAsync does not wait, so errors in the
                                        // refresh are caught by the inner handler and not by the
                                        // task's outer catch.
                                        Application.Current.Dispatcher.InvokeAsync(() =>
                                        {
                                            try
                                            {
                                                if (HomePageMVVM2025.Instance?.List_Table_Item != null)
                                                {
                                                    var tableItem = HomePageMVVM2025.Instance.List_Table_Item
                                                        .FirstOrDefault(t => t.Id == tableId);
                                                    if (tableItem != null)
                                                    {
                                                        // The table item's own UI timer is stopped before
                                                        // its data is reloaded from the database.
                                                        tableItem.Timer?.Stop();
                                                        HomePageMVVM2025.Instance.RefreshTableDatabase(tableId);
                                                        Debug.WriteLine(
                                                            $"[AutoLightOffManager] ✅ Đã refresh UI bàn {tableId}");
                                                    }
                                                }
                                            }
                                            catch (Exception refreshEx)
                                            {
                                                Debug.WriteLine(
                                                    $"[AutoLightOffManager] ⚠️ Lỗi refresh UI bàn {tableId}: {refreshEx.Message}");
                                            }
                                        }, DispatcherPriority.Background);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catches failures anywhere in the overdue handling and
                                        // only logs them, so the unawaited task does not end with
                                        // an exception.
                                        Debug.WriteLine(
                                            $"[AutoLightOffManager] ❌ Lỗi xử lý quá giờ bàn {tableId}: {ex.Message}");
                                    }
                                });
                            }
                            else
                            {
                                // ✅ Còn thời gian - khởi động lại timer với thời gian còn lại
                                Debug.WriteLine(
                                    $"[AutoLightOffManager] ⏱️ Bàn {tableId}: Còn {minutesRemaining} phút → Khởi động lại timer");
                                // StartTimer replaces any timer already stored for this table.
                                StartTimer(tableId, minutesRemaining, serialPort);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Each game has its own catch, so one failing game does not stop the
                            // others from being restored.
                            Debug.WriteLine(
                                $"[AutoLightOffManager] ❌ Lỗi xử lý game {game.Id}: {ex.Message}");
                        }
                    }

                    Debug.WriteLine("[AutoLightOffManager] ✅ Hoàn thành khôi phục timer");
                }
            }
            catch (Exception ex)
            {
                // Catches failures in opening the context or running the first query, which end
                // the whole restore.
                Debug.WriteLine(
                    $"[AutoLightOffManager] ❌ Lỗi FATAL khôi phục timer: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// ✅ HELPER: Gửi lệnh serial với retry và safe exception handling
        /// </summary>
        private bool SendSerialCommandSafe(SerialPort serialPort, string command, int maxRetries = 3)
        {
            // With no port or a closed port, nothing is written and false is returned at once.
            if (serialPort == null || !serialPort.IsOpen)
            {
                Debug.WriteLine("[AutoLightOffManager] ⚠️ SerialPort không sẵn sàng");
                return false;
            }

            // Example with maxRetries 3: up to three writes, with a 100 ms pause after each
            // IOException. With 0 or less, the loop body never runs and the method returns false.
            for (int retry = 0; retry < maxRetries; retry++)
            {
                try
                {
                    // WriteLine adds the port's NewLine after the command text.
                    serialPort.WriteLine(command);
                    Debug.WriteLine("[AutoLightOffManager] ✅ Đã gửi: " + command);
                    return true;
                }
                catch (System.IO.IOException ioEx)
                {
                    Debug.WriteLine($"[AutoLightOffManager] ⚠️ Retry {retry + 1}/{maxRetries}: {ioEx.Message}");
                    Thread.Sleep(100);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any exception other than IOException, such as InvalidOperationException when
                    // the port closed after the check above, stops the attempts without retrying.
                    Debug.WriteLine($"[AutoLightOffManager] ❌ Lỗi serial: {ex.Message}");
                    return false;
                }
            }

            Debug.WriteLine($"[AutoLightOffManager] ❌ Gửi lệnh thất bại sau {maxRetries} lần thử");
            return false;
        }

        #endregion

        #region Private Event Handlers

        /// <summary>
        /// Runs when a timer raises CountdownCompleted. StopTimer removes and disposes the entry,
        /// so IsTimerRunning and GetRemainingTime no longer report it.
        /// </summary>
        private void OnTimerCompleted(object sender, int tableId)
        {
            Debug.WriteLine($"[AutoLightOffManager] ⏰ Timer hoàn thành cho bàn {tableId}");
            StopTimer(tableId);
        }

        private void OnTimerTick(object sender, TimeSpan remaining)
        {
        }

        #endregion
    }
}
