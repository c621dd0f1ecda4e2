/*
 * Counts down a per-table timer on the thread pool and, when it runs out, turns off that table's
 * light and closes its running game. Start records the time window and launches CountdownAsync.
 * Stop cancels the shared token source, which the loop checks on every pass and which also cuts
 * its delays short. On expiry, TurnOffLightAndStopTableAsync hands the work to the home page view
 * model; TurnOffLightDirectly is the fallback that sends the table's MAC over the first working
 * serial transport, finalises the open game in the database and refreshes the table in the UI.
 * Dispose stops the countdown and waits a bounded time for it to end.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Each instance serves one table id and one countdown. IsRunning blocks a second run of the
    /// same instance while one is active, and the serial port passed in is used here but never
    /// closed or disposed.
    /// </summary>
    public class AutoLightOffTimer : IDisposable
    {
        /// <summary>
        /// Replaced on every Start, cancelled by Stop and disposed by Dispose, so it is the one
        /// signal that links those calls to the running loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly SerialPort _serialPort;
        private readonly int _tableId;
        /// <summary>
        /// Holds the countdown length actually used, which is one less than the minutes given: 60
        /// becomes 59, and 1 becomes 0, which expires on the loop's first pass.
        /// </summary>
        private readonly int _minutes;
        /// <summary>
        /// Kept only so that Dispose can wait for the loop to finish.
        /// </summary>
        private Task _countdownTask;

        /// <summary>
        /// Raised once, after the light-off step, with the table id as its argument; handlers run
        /// on a thread-pool thread, not the UI thread.
        /// </summary>
        public event EventHandler<int> CountdownCompleted;
        /// <summary>
        /// Raised about once a second, or twice a second in the last ten seconds, with the time
        /// left; handlers run on a thread-pool thread and must move to the UI thread themselves.
        /// </summary>
        public event EventHandler<TimeSpan> CountdownTick;

        public DateTime StartTime { get; private set; }
        /// <summary>
        /// Example: minutes 60 and a start at 19:00:00 give 19:59:00. CountdownAsync measures from
        /// the moment it starts, so its own target can land slightly after this value.
        /// </summary>
        public DateTime EndTime { get; private set; }
        public bool IsRunning { get; private set; }

        public AutoLightOffTimer(SerialPort serialPort, int tableId, int minutes)
        {
            _serialPort = serialPort;
            _tableId = tableId;
            _minutes = minutes - 1; // Trừ 1 phút
        }

        /// <summary>
        /// A second call while a countdown is running only logs and returns, so the first countdown
        /// keeps its times.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] Timer cho bàn {_tableId} đã chạy rồi!");
                return;
            }

            // A fresh source for each run means a token cancelled by an earlier Stop cannot end
            // this run.
            _cancellationTokenSource = new CancellationTokenSource();
            StartTime = DateTime.Now;
            EndTime = StartTime.AddMinutes(_minutes);
            IsRunning = true;

            // The loop is started and not awaited, so Start returns at once; only Dispose ever
            // waits on this task.
            _countdownTask = Task.Run(async () => await CountdownAsync(_cancellationTokenSource.Token));

            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Bắt đầu countdown cho bàn {_tableId}: {_minutes} phút");
            System.Diagnostics.Debug.WriteLine($"[AutoLightOff]   Start: {StartTime:HH:mm:ss}");
            System.Diagnostics.Debug.WriteLine($"[AutoLightOff]   End: {EndTime:HH:mm:ss}");
        }

        /// <summary>
        /// Stop only requests cancellation and does not wait. The loop exits at its next check, or
        /// when its pending delay throws.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning) return;

            _cancellationTokenSource?.Cancel();
            // Cleared here rather than in the loop, so Start can be called again straight after
            // Stop.
            IsRunning = false;
            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏹️ Đã dừng countdown cho bàn {_tableId}");
        }

        /// <summary>
        /// Polls the clock in short steps instead of one long delay, so ticks can be raised and a
        /// Stop is noticed within one step. Only expiry leads on to the light-off step; each cancel
        /// path returns before it, and an unexpected exception goes to the fallback in the catch
        /// below.
        /// </summary>
        private async Task CountdownAsync(CancellationToken cancellationToken)
        {
            try
            {
                var totalDuration = TimeSpan.FromMinutes(_minutes);
                // Measured against DateTime.Now, so a change to the system clock moves the
                // remaining time along with it.
                var targetTime = DateTime.Now.Add(totalDuration);

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🕐 Countdown bàn {_tableId}:");
                System.Diagnostics.Debug.WriteLine($"  - Start: {DateTime.Now:HH:mm:ss}");
                System.Diagnostics.Debug.WriteLine($"  - Target: {targetTime:HH:mm:ss}");
                System.Diagnostics.Debug.WriteLine($"  - Duration: {_minutes} phút");

                // ✅ WHILE LOOP: Chạy liên tục cho đến khi hết giờ HOẶC bị cancel
                while (true)
                {
                    // Checked before each step, so a Stop that arrives during a handler or a log
                    // line ends the run without another tick.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏸️ Countdown bị hủy cho bàn {_tableId}");
                        return;
                    }

                    var remaining = targetTime - DateTime.Now;

                    // Zero or less means the time is up; when _minutes is 0 or below, this is true
                    // on the first pass.
                    if (remaining.TotalSeconds <= 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏰ HẾT GIỜ cho bàn {_tableId}!");
                        System.Diagnostics.Debug.WriteLine($"  - Target: {targetTime:HH:mm:ss}");
                        System.Diagnostics.Debug.WriteLine($"  - Current: {DateTime.Now:HH:mm:ss}");
                        System.Diagnostics.Debug.WriteLine($"  - Chênh lệch: {Math.Abs(remaining.TotalSeconds):F1}s");
                        System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                        break;
                    }

                    try
                    {
                        // A throwing handler is caught and logged, so one bad subscriber cannot
                        // end the countdown.
                        CountdownTick?.Invoke(this, remaining);
                    }
                    catch (Exception tickEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Lỗi CountdownTick: {tickEx.Message}");
                    }

                    // Seconds is only the seconds part of the time left, not the total. Example:
                    // 00:04:00.3 left gives Seconds 0 and logs; 00:00:40.7 is under a minute with
                    // Seconds 40, so it logs too; 00:02:17 does not log.
                    if (remaining.Seconds == 0 || (remaining.TotalMinutes < 1 && remaining.Seconds % 10 == 0))
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏱️ Bàn {_tableId} - Còn lại: {remaining.TotalMinutes:F1} phút");
                    }

                    // Example: 9.5 s left waits 500 ms and 12 s left waits 1000 ms, so the loop
                    // passes the target by at most about half a second.
                    int delayMs = remaining.TotalSeconds < 10 ? 500 : 1000;
                    try
                    {
                        // Passing the token lets Stop end a wait early instead of waiting out the
                        // full step.
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏸️ Delay bị hủy cho bàn {_tableId}");
                        return;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🔄 Đã thoát while loop → Bắt đầu tắt đèn bàn {_tableId}");

                // Covers a Stop that lands between the expiry check and this point; the light is
                // then left as it is.
                if (cancellationToken.IsCancellationRequested)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Cancel sau khi hết giờ → KHÔNG tắt đèn bàn {_tableId}");
                    return;
                }

                // This call catches its own errors and runs the fallback itself, so
                // CountdownCompleted below is raised even when both routes failed.
                await TurnOffLightAndStopTableAsync();

                try
                {
                    // Raised only after the light-off step has returned, so subscribers see the
                    // table already stopped whenever that step succeeded.
                    CountdownCompleted?.Invoke(this, _tableId);
                }
                catch (Exception completedEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Lỗi CountdownCompleted: {completedEx.Message}");
                }

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅✅✅ Countdown hoàn thành cho bàn {_tableId}");
            }
            catch (OperationCanceledException)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏸️ Countdown bị hủy (OperationCanceledException) cho bàn {_tableId}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌❌❌ LỖI FATAL countdown bàn {_tableId}:");
                System.Diagnostics.Debug.WriteLine($"  Exception: {ex.GetType().Name}");
                System.Diagnostics.Debug.WriteLine($"  Message: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"  StackTrace: {ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");

                // Tries the direct path once more after an unexpected error; if that also fails,
                // only the debug output records it.
                try
                {
                    await TurnOffLightDirectly();
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ Fallback cũng lỗi: {fallbackEx.Message}");
                }
            }
            finally
            {
                // Reached on every exit path. A cancelled run leaves IsRunning to Stop, which has
                // already cleared it, so a newer run started after Stop keeps its own flag.
                if (!cancellationToken.IsCancellationRequested)
                {
                    IsRunning = false;
                }
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🏁 Finally: IsRunning = false cho bàn {_tableId}");
            }
        }

        /// <summary>
        /// Prefers the home page view model's own stop routine and passes it the table id and this
        /// timer's port. The direct fallback is used when that instance is missing, the port is not
        /// open, or the call throws. Every fallback call in the catch blocks is wrapped, so errors
        /// from them stay inside this method.
        /// </summary>
        private async Task TurnOffLightAndStopTableAsync()
        {
            System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🔧 TurnOffLightAndStopTableAsync - Bàn {_tableId}");
            System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");

            try
            {
                // With no home page instance, the direct path is the only route, since it needs no
                // view model for the database part.
                if (HomePageMVVM2025.Instance == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ HomePage.Instance = NULL → Dùng fallback");
                    await TurnOffLightDirectly();
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ HomePage.Instance OK");

                // Checks for null first, so the later checks never touch a missing port.
                bool serialPortValid = _serialPort != null &&
                                      !_serialPort.IsDisposed() &&
                                      _serialPort.IsOpen;

                if (!serialPortValid)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ SerialPort không khả dụng:");
                    System.Diagnostics.Debug.WriteLine($"  - Null? {_serialPort == null}");
                    System.Diagnostics.Debug.WriteLine($"  - Disposed? {_serialPort?.IsDisposed()}");
                    System.Diagnostics.Debug.WriteLine($"  - IsOpen? {_serialPort?.IsOpen}");
                    System.Diagnostics.Debug.WriteLine($"  → Dùng fallback");
                    await TurnOffLightDirectly();
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ SerialPort OK");
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 📞 Gọi AutoStopTableAsync...");

                // Awaited so that CountdownCompleted is raised only after this stop routine has
                // finished.
                await HomePageMVVM2025.Instance.AutoStopTableAsync(_tableId, _serialPort);

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅✅✅ Đã hoàn thành tắt đèn + stop bàn {_tableId}");
            }
            catch (NullReferenceException nullEx)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ NullReferenceException → Dùng fallback");
                System.Diagnostics.Debug.WriteLine($"  Message: {nullEx.Message}");

                try
                {
                    await TurnOffLightDirectly();
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ Fallback lỗi: {fallbackEx.Message}");
                }
            }
            catch (ObjectDisposedException disposeEx)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ ObjectDisposedException → Dùng fallback");
                System.Diagnostics.Debug.WriteLine($"  Object: {disposeEx.ObjectName}");

                try
                {
                    await TurnOffLightDirectly();
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ Fallback lỗi: {fallbackEx.Message}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌❌❌ LỖI KHÔNG MONG ĐỢI:");
                System.Diagnostics.Debug.WriteLine($"  Type: {ex.GetType().Name}");
                System.Diagnostics.Debug.WriteLine($"  Message: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"  StackTrace:\n{ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");

                try
                {
                    await TurnOffLightDirectly();
                }
                catch (Exception fallbackEx)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ Fallback cũng lỗi: {fallbackEx.Message}");
                    // Writes the first error and the fallback's error together in one entry.
                    // TurnOffLightDirectly has already written its own entry before rethrowing, so
                    // this failure leaves two entries in the file.
                    WriteErrorLog(ex, fallbackEx);
                }
            }
        }

        /// <summary>
        /// Does the stop without the view model: finds the table, sends its MAC once over the first
        /// transport that accepts it, closes the table's open game, then refreshes that table in
        /// the UI. Any exception is written to the log file and rethrown, so callers can react.
        /// </summary>
        private async Task TurnOffLightDirectly()
        {
            System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🔧 TurnOffLightDirectly - Bàn {_tableId}");
            System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");

            try
            {
                // The context lives for the whole method, so the game changes are saved through
                // the same context that loaded them.
                using (var db = new BilliardsDatabaseEntities())
                {
                    var table = db.Tables.FirstOrDefault(t => t.Id == _tableId);

                    // With no table row, nothing is sent and no game is touched.
                    if (table == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ KHÔNG TÌM THẤY bàn {_tableId} trong database!");
                        return;
                    }

                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Tìm thấy bàn: {table.Vn_Table_Name}");
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff]   MAC: {table.Table_Mac}");

                    // Set by the first transport that writes without throwing. Each later
                    // transport is tried only while this is still false, so the MAC is sent at
                    // most once.
                    bool lightSent = false;

                    if (_serialPort != null && !_serialPort.IsDisposed() && _serialPort.IsOpen)
                    {
                        try
                        {
                            // WriteLine adds the port's NewLine after the MAC; the 100 ms pause
                            // gives the write time before the next step.
                            _serialPort.WriteLine(table.Table_Mac);
                            await Task.Delay(100);
                            lightSent = true;
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ [CÁCH 1] Đã gửi lệnh tắt đèn qua _serialPort: {table.Table_Mac}");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ [CÁCH 1] Lỗi _serialPort: {ex.Message}");
                        }
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ [CÁCH 1] _serialPort không khả dụng");
                    }

                    // The shared instance's ports are read at this moment, so a port the view
                    // model has opened since this timer was created can still be used.
                    if (!lightSent && HomePageMVVM2025.Instance?.serialWire != null)
                    {
                        var serialWire = HomePageMVVM2025.Instance.serialWire;
                        if (!serialWire.IsDisposed() && serialWire.IsOpen)
                        {
                            try
                            {
                                serialWire.WriteLine(table.Table_Mac);
                                await Task.Delay(100);
                                lightSent = true;
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ [CÁCH 2] Đã gửi lệnh tắt đèn qua serialWire: {table.Table_Mac}");
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ [CÁCH 2] Lỗi serialWire: {ex.Message}");
                            }
                        }
                        // Clears only the local reference; the port stays open on the shared
                        // instance.
                        serialWire = null;
                    }

                    if (!lightSent && HomePageMVVM2025.Instance?._serialWiredSender != null)
                    {
                        try
                        {
                            // No pause follows this send, unlike the direct port writes above.
                            HomePageMVVM2025.Instance._serialWiredSender.SendCommand(table.Table_Mac);
                            lightSent = true;
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ [CÁCH 3] Đã gửi lệnh tắt đèn qua _serialWiredSender: {table.Table_Mac}");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ [CÁCH 3] Lỗi _serialWiredSender: {ex.Message}");
                        }
                    }

                    if (!lightSent && HomePageMVVM2025.Instance?.serialWireless != null)
                    {
                        var serialWireless = HomePageMVVM2025.Instance.serialWireless;
                        if (!serialWireless.IsDisposed() && serialWireless.IsOpen)
                        {
                            try
                            {
                                serialWireless.WriteLine(table.Table_Mac);
                                await Task.Delay(100);
                                lightSent = true;
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ [CÁCH 4] Đã gửi lệnh tắt đèn qua serialWireless: {table.Table_Mac}");
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ [CÁCH 4] Lỗi serialWireless: {ex.Message}");
                            }
                        }
                        serialWireless = null;
                    }

                    // The game below is still closed even when no light command got through.
                    if (!lightSent)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌❌❌ KHÔNG THỂ gửi lệnh tắt đèn cho bàn {_tableId} qua BẤT KỲ CÁCH NÀO!");
                    }

                    // Only the first open game for this table, the one with no End_Time, is
                    // closed; the light command has already gone out whether or not such a game
                    // exists.
                    var game = db.Game_Orders.FirstOrDefault(g => g.Id_Table == _tableId && g.End_Time == null);

                    if (game != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🎮 Tìm thấy game #{game.Id} đang chạy");

                        // One time value feeds the pause minutes, the price, the run length and
                        // End_Time, so all four agree.
                        DateTime systemTime = PreciseClockService.Instance.CurrentTime.DateTime;
                        int pauseMinutes = 0;

                        // The row is matched where its Id_Customer equals the game id, and its
                        // paused minutes (closed and still open) are read. A missing row gives 0.
                        var customer = db.Event_Register.FirstOrDefault(c => c.Id_Customer == game.Id);
                        if (customer != null)
                        {
                            pauseMinutes = GamePriceCalculatorWithTransferHistory.PausedMinutes(customer, systemTime);
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff]   Pause: {pauseMinutes} phút");
                        }

                        // Id_Table_Type and Table_Price are read with .Value, so a null in either
                        // throws InvalidOperationException, which the catch below logs and
                        // rethrows before anything is saved.
                        int finalPrice = GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(
                            game.Id,
                            systemTime,
                            pauseMinutes,
                            table.Id_Table_Type.Value,
                            table.Table_Price.Value
                        );

                        // Adding the pause minutes to the start time leaves paused time out of the
                        // count. Example: start 14:00, 5 paused minutes, now 14:47:40 gives 42.67,
                        // truncated to 42.
                        int runMinutes = (int)(systemTime - game.Start_Time.Value.AddMinutes(pauseMinutes)).TotalMinutes;

                        game.Count_Minutes = runMinutes;
                        game.Price_Game = finalPrice;
                        game.End_Time = systemTime;

                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff]   Final: {runMinutes}min = {finalPrice:N0}đ");

                        // A game of 3 minutes or less with no unpaid item of positive quantity is
                        // deleted instead of being saved as finished; with any such item, it is
                        // kept with its price.
                        if (runMinutes <= 3)
                        {
                            var outputOrders = db.Ouput_Orders
                                .Where(c => c.Id_Game == game.Id &&
                                           c.Paid_Date == null &&
                                           c.Product_Quantity > 0);

                            if (!outputOrders.Any())
                            {
                                db.Game_Orders.Remove(game);
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🗑️ Đã xóa game {game.Id} (< 3 phút, không có món)");
                            }
                        }

                        // One save stores either the finished game or its deletion.
                        db.SaveChanges();
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Đã lưu DB - Stop game bàn {_tableId}");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ℹ️ Không tìm thấy game đang chạy cho bàn {_tableId}");
                    }

                    if (HomePageMVVM2025.Instance != null)
                    {
                        // The refresh runs on the UI thread through the dispatcher at Background
                        // priority and is awaited; an error inside it is logged and does not fail
                        // the stop.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                HomePageMVVM2025.Instance.RefreshTableDatabase(_tableId);
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Đã refresh UI bàn {_tableId}");
                            }
                            catch (Exception uiEx)
                            {
                                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Lỗi refresh UI: {uiEx.Message}");
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }

                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ HOÀN THÀNH TurnOffLightDirectly - Bàn {_tableId}");
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌❌❌ LỖI TurnOffLightDirectly - Bàn {_tableId}:");
                System.Diagnostics.Debug.WriteLine($"  Type: {ex.GetType().Name}");
                System.Diagnostics.Debug.WriteLine($"  Message: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"  StackTrace:\n{ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                WriteErrorLog(ex, null);
                // Rethrown after logging, so the caller's catch runs its own fallback or logging.
                throw;
            }
        }

        /// <summary>
        /// Appends one entry per call to a file under Logs beside the application; fallbackEx may
        /// be null, and then only the main error is written. Any failure to write is swallowed, so
        /// logging never throws into its caller.
        /// </summary>
        private void WriteErrorLog(Exception mainEx, Exception fallbackEx)
        {
            try
            {
                // The local date in the file name starts a new file each day.
                string logPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Logs",
                    $"AutoLightOff_{DateTime.Now:yyyyMMdd}.log"
                );

                // Creates the Logs folder when it is missing and does nothing when it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));

                string logContent = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ❌ AUTO LIGHT OFF ERROR - Bàn {_tableId}\n";
                logContent += $"Main Exception: {mainEx.GetType().Name}\n";
                logContent += $"Message: {mainEx.Message}\n";
                logContent += $"StackTrace:\n{mainEx.StackTrace}\n";

                if (fallbackEx != null)
                {
                    logContent += $"\nFallback Exception: {fallbackEx.GetType().Name}\n";
                    logContent += $"Message: {fallbackEx.Message}\n";
                    logContent += $"StackTrace:\n{fallbackEx.StackTrace}\n";
                }

                // A line of 80 '=' characters separates one entry from the next.
                logContent += $"\n{new string('=', 80)}\n\n";

                File.AppendAllText(logPath, logContent);
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 📝 Đã ghi log vào: {logPath}");
            }
            catch (Exception logEx)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Không thể ghi log: {logEx.Message}");
            }
        }

        /// <summary>
        /// A second call finds nothing left to stop, wait for or dispose. Exceptions are logged and
        /// never thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] 🔄 Bắt đầu Dispose bàn {_tableId}");

                Stop();

                if (_countdownTask != null && !_countdownTask.IsCompleted)
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⏳ Đợi task cleanup bàn {_tableId}...");
                        // Blocks the calling thread for up to five seconds; a timeout only logs,
                        // and disposal carries on.
                        bool completed = _countdownTask.Wait(TimeSpan.FromSeconds(5));

                        if (!completed)
                        {
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Task không hoàn thành sau 5s - Bàn {_tableId}");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Task đã cleanup xong bàn {_tableId}");
                        }
                    }
                    catch (AggregateException ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutoLightOff] Task exception: {ex.InnerException?.Message}");
                    }
                }

                try
                {
                    // Disposed after the wait, so a loop that finished in time never touches a
                    // disposed source.
                    _cancellationTokenSource?.Dispose();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ⚠️ Lỗi dispose token: {ex.Message}");
                }
                finally
                {
                    // Cleared even if disposal threw, so a repeated Dispose skips the wait and the
                    // disposal.
                    _countdownTask = null;
                    _cancellationTokenSource = null;
                }

                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ✅ Đã Dispose xong bàn {_tableId}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AutoLightOff] ❌ Lỗi Dispose bàn {_tableId}: {ex.Message}");
            }
        }
    }
}

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Each caller above checks for null before calling this, since the method reads IsOpen on the
    /// port directly.
    /// </summary>
    internal static class SerialPortExtensions
    {
        /// <summary>
        /// SerialPort keeps no disposed flag: disposing closes and drops its stream, so a port
        /// with no open stream counts as disposed.
        /// </summary>
        public static bool IsDisposed(this SerialPort port) => !port.IsOpen;
    }
}
