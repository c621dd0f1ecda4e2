/*
 * Runs the desktop side of a Socket.IO link for a club: one shared instance loads the account
 * nickname and room, the tables and the products from the local database, connects, and keeps the
 * link alive with a five-second timer that pings, reconnects and clears caches from time to time.
 * The constructor runs configuration before anything is emitted, because the emits shown here
 * carry the nickname and room it sets. Around this sit helpers that check a user against the
 * server with a short-lived success cache, compute report date ranges from the club's opening
 * hours, and turn table and product events into published notifications. Dispose tears down in a
 * fixed order: cancel, wait, stop the timer, drop the client, then release the locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Lorrovan.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SocketIOClient;
using SocketIOClient.Transport;
using System.Net.Http;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Globalization;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {


        #region Error handling
        /// <summary>
        /// Kiểm tra user tại clb_room.
        /// </summary>
        private bool Check_Existed_User(string user_name, string clb_room)
        {
            // The key joins user and room with a bar, so each pair is cached on its own; an entry
            // counts only while its stored expiry is still in the future.
            var key = user_name + "|" + clb_room;
            if (_userOkCache.TryGetValue(key, out var until) && until > DateTime.UtcNow)
                return true;

            // Reached on a miss or an expired entry. Failures are never cached, so a rejected user
            // is checked against the server again on every call.
            bool ok = Check_Existed_User_Remote(user_name, clb_room); // gọi lên server đúng 1 lần

            if (ok) _userOkCache[key] = DateTime.UtcNow.AddMinutes(5); // cache 5 phút
            return ok;
        }

        /// <summary>
        /// Implementation đầy đủ của luồng xác thực.
        /// </summary>
        private bool Check_Existed_User_Remote(string user_name, string clb_room)
        {
            // Starts false, so any path that does not reach a parsed reply with status 1 reports
            // the user as absent.
            bool kq = false;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("check-user-billiards"));
                req.Method = "POST";
                req.Timeout = 5000; // 5s timeout
                var userData = $"account_name={user_name}{"&clb_room="+clb_room}";
                byte[] data = Encoding.UTF8.GetBytes(userData);
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "application/json";
                req.ContentLength = data.Length;
                // The body must be written in full and the stream closed before GetResponse is
                // called, since ContentLength was already fixed to the byte count.
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                try
                {
                    // The reply is read whole and parsed as User_Check. A null or malformed body
                    // throws something other than WebException, which ends in the outer catch and
                    // returns false.
                    using (var resp = req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        var res = reader.ReadToEnd();
                        var kt = JsonConvert.DeserializeObject<User_Check>(res);
                        kq = (kt.status == 1);
                    }
                }

                catch (WebException ex)
                {
                    // Network or HTTP-status failures while reading the reply show a message box
                    // on the calling thread and leave the result false; failures while sending the
                    // body go to the outer catch with no message.
                    MessageBox.Show("Lỗi : " + ex.Message);
                }
            }
            catch (Exception) { return false; }
            return kq;
        }



        #endregion
        #region handle Date - Static Cache with TTL
        /// <summary>
        /// Returns the report window for a day, month or quarter. isMonth 2 passes the inputs
        /// through; any other value anchors a business day on the club's opening and closing times,
        /// shifted by countDays, and isMonth 1 or 3 then replaces it with a whole month or quarter
        /// offset by countMonths. The cache key holds only the arguments, so changes to club hours
        /// or the clock show up only after the entry is evicted or ClearDateCache runs.
        /// </summary>
        internal static (DateTime StartDate, DateTime EndDate) CalculateDateRange(DateTime inputStartDate, DateTime inputEndDate, int isMonth, int countDays, int countMonths)
        {
            // Create cache key from parameters
            string cacheKey = $"{inputStartDate:yyyyMMdd}_{inputEndDate:yyyyMMdd}_{isMonth}_{countDays}_{countMonths}";

            // Check cache with 5-minute TTL
            if (_dateRangeCache.TryGetValue(cacheKey, out var cached))
            {
                // An entry is reused only while the current local time is less than five minutes
                // past the cached StartDate; otherwise it is removed and the range is computed
                // again below.
                if ((DateTime.Now - cached.StartDate).TotalMinutes < 5)
                {
                    return cached;
                }
                // Remove expired cache
                _dateRangeCache.TryRemove(cacheKey, out _);
            }

            DateTime startDate = inputStartDate;
            DateTime endDate = inputEndDate;

            // Mode 2 skips the database entirely, and the input dates are cached unchanged.
            if (isMonth != 2)
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    var clubInfo = db.Club_Info.FirstOrDefault();
                    // Without a club row the inputs come back as they are, and this early return
                    // skips the cache.
                    if (clubInfo == null) return (startDate, endDate);
                    // Both club times are read through .Value, so Start_Time and End_Time must be
                    // set; only their time of day is used.
                    TimeSpan startTimeOfDay = (TimeSpan)clubInfo.Start_Time.Value.TimeOfDay;
                    TimeSpan endTimeOfDay = (TimeSpan)clubInfo.End_Time.Value.TimeOfDay;
                    DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                    // Before opening time, the current moment still belongs to the previous
                    // business day. Example: opening at 08:00 with the clock at 01:00 on the 10th
                    // makes now 01:00 on the 9th, todayStart the 9th and tomorrowStart the 10th.
                    if (now.TimeOfDay < startTimeOfDay) now = now.AddDays(-1);
                    DateTime todayStart = now.Date;
                    DateTime tomorrowStart = now.AddDays(1).Date;
                    TimeSpan s235959 = new TimeSpan(23, 59, 00);
                    // An end time of 23:59, or any end time later than the opening time, closes
                    // on the same calendar day, so the range ends today instead of tomorrow; any
                    // other end time is read as past midnight on the next day.
                    if (endTimeOfDay == s235959 || endTimeOfDay > startTimeOfDay)
                    {
                        tomorrowStart = tomorrowStart.AddDays(-1);
                    }
                    startDate = todayStart + startTimeOfDay;
                    // Continuing the example with a 02:00 closing, which is neither 23:59 nor
                    // later than 08:00, the range runs from 08:00 on the 9th to 02:00 on the 10th;
                    // a 22:00 closing would instead give 08:00 to 22:00 on the 9th.
                    endDate = tomorrowStart + endTimeOfDay;

                    // countDays moves the whole window by whole days; a negative value looks back.
                    startDate = startDate.AddDays(countDays);
                    endDate = endDate.AddDays(countDays);

                    // Month and quarter modes overwrite the day window, so countDays has no effect
                    // here, and they read the clock again without the before-opening shift.
                    if (isMonth == 1 || isMonth == 3)
                    {
                        DateTime now1 = PreciseClockService.Instance.CurrentTime.DateTime;
                        int year = now1.Year;
                        // Quarter mode rounds the month down to the first month of its quarter and
                        // moves three months per countMonths; month mode moves one month. Example:
                        // August with countMonths 1 gives ((8-1)/3)*3+1+3 = 10, October.
                        int month = isMonth == 3 ? ((now1.Month - 1) / 3) * 3 + 1 + (countMonths * 3) : now1.Month + countMonths;
                        // The loops fold any overflow or underflow into the year; a month of -1 in
                        // year Y becomes November of Y-1.
                        while (month > 12) { month -= 12; year++; }
                        while (month < 1) { month += 12; year--; }
                        DateTime firstDayOfMonth = new DateTime(year, month, 1);
                        // The last month of the period is the third month of the quarter, or the
                        // month itself. From October this gives 12, so the quarter ends on
                        // December 31.
                        int lastMonth = isMonth == 3 ? ((month - 1) / 3) * 3 + 3 : month;
                        int lastYear = year;
                        if (lastMonth > 12) { lastMonth -= 12; lastYear++; }
                        DateTime lastDayOfMonth = new DateTime(lastYear, lastMonth, DateTime.DaysInMonth(lastYear, lastMonth));

                        // The end first moves one day past the last calendar day, for closings
                        // after midnight, and the check below pulls it back when the club closes
                        // on the same day.
                        lastDayOfMonth = lastDayOfMonth.AddDays(1.0);
                        TimeSpan s2359592 = new TimeSpan(23, 59, 00);
                        // As for a single day, a 23:59 closing, or one later than the opening,
                        // keeps the end on the last calendar day of the period.
                        if (endTimeOfDay == s2359592 || endTimeOfDay > startTimeOfDay)
                        {
                            lastDayOfMonth = lastDayOfMonth.AddDays(-1);
                        }
                        startDate = firstDayOfMonth + startTimeOfDay;
                        endDate = lastDayOfMonth + endTimeOfDay;
                    }
                }
            }

            // TryAdd keeps any entry another caller stored first under the same key.
            var result = (startDate, endDate);

            // Cache the result
            _dateRangeCache.TryAdd(cacheKey, result);

            return result;
        }

        /// <summary>
        /// Force refresh of date range cache - call when needed
        /// </summary>
        public void ClearDateCache()
        {
            // The count is taken only for the log line. The heartbeat calls this every 120 ticks,
            // about every ten minutes.
            int clearedCount = _dateRangeCache.Count;
            _dateRangeCache.Clear();
            Console.WriteLine($"[ClearDateCache] Cleared {clearedCount} cached date ranges");
        }

        #region singleton
        /// <summary>
        /// Holds the single instance; Instance builds it on first access, which runs the
        /// constructor's database, Firebase and notification setup.
        /// </summary>
        private static SocketManager _instance;

        public static SocketManager Instance => _instance ?? (_instance = new SocketManager());

        /// <summary>
        /// The token source comes first because InitSocket and Dispose test it; configuration then
        /// sets the nickname and room that the push closure reads. Any exception is logged and
        /// rethrown, so the first access to Instance fails and _instance stays unset.
        /// </summary>
        private SocketManager()
        {
            try
            {
                _cancellationTokenSource = new CancellationTokenSource();
                Console.WriteLine($"[SocketManager] Constructor - CancellationTokenSource created: {_cancellationTokenSource != null}");
                Console.WriteLine($"[SocketManager] Constructor - _connectLock: {_connectLock != null}");
                Console.WriteLine($"[SocketManager] Constructor - _reconnectLock: {_reconnectLock != null}");
                InitializeConfiguration();
                InitializeFirebase();
                // Each pushed payload is emitted twice, addressed to the target nick: once in the
                // club room and once in the room name with a notif: prefix. The closure reads
                // _nickname and _room when it runs, not when it is built.
                NotificationService.SocketPush = async (nick, payload) =>
                {
                    await SafeEmitAsync("wpf-send-data", new ev<string, string, string, string, bool, object>(_nickname, nick, _room, "notification_push", true, payload));
                    await SafeEmitAsync("wpf-send-data", new ev<string, string, string, string, bool, object>(_nickname, nick, "notif:" + _room, "notification_push", true, payload));
                };
                NotificationService.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SocketManager] Constructor error: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Khởi tạo Firebase Service
        /// </summary>
        private void InitializeFirebase()
        {
            try
            {
                // Path to Firebase service account key
                var keyPath = Path.Combine(Environment.CurrentDirectory, "firebase-adminsdk.json");
                
                // The key file is looked up in the process's current directory. A false result or
                // an exception is only logged, and the manager goes on working without Firebase.
                bool success = FirebaseService.Instance.Initialize(keyPath);
                
                if (success)
                {
                    System.Console.WriteLine("[SocketManager] ✓ Firebase initialized");
                }
                else
                {
                    System.Console.WriteLine("[SocketManager] ⚠️ Firebase not initialized");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[SocketManager] Firebase init error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gửi thông báo Firebase cho các sự kiện quan trọng
        /// </summary>
        private async Task SendFirebaseNotification(
            NotificationType type,
            int tableId,
            string tableName,
            string staffName,
            Dictionary<string, object> extraData = null)
        {
            // Builds a title, a body and a string data map for the event, then publishes them
            // through NotificationService; payment events stop before publishing. Optional
            // extraData keys add detail only when present, and every error is logged and
            // swallowed, so callers never see a failure.
            try
            {
                string title = "";
                string body = "";
                
                // Every event carries its type as an integer, the table id and name, the staff
                // name and a local timestamp; a null name is stored as null.
                var data = new Dictionary<string, string>
                {
                    { "type", ((int)type).ToString() },
                    { "tableId", tableId.ToString() },
                    { "tableName", tableName },
                    { "staffName", staffName },
                    { "timestamp", PreciseClockService.Instance.CurrentTime.DateTime.ToString("yyyy-MM-dd HH:mm:ss") }
                };

                switch (type)
                {
                    case NotificationType.TableStarted:
                        title = "🟢 Bàn Đã Bật";
                        body = $"{tableName} Đã Bật";
                        break;

                    case NotificationType.TableStopped:
                        title = "🟡 Bàn Đã Tắt";
                        body = $"{tableName} Đã Tắt";
                        if (extraData?.ContainsKey("TotalMinutes") == true)
                        {
                            body += $" ({extraData["TotalMinutes"]} phút)";
                            data.Add("totalMinutes", extraData["TotalMinutes"].ToString());
                        }
                        break;

                    case NotificationType.TablePaid:
                        title = "💰 Thanh Toán";
                        body = $"{tableName} đã thanh toán";
                        if (extraData?.ContainsKey("TotalMoney") == true)
                        {
                            // The N0 format adds thousands separators only when the stored value
                            // is numeric; a string value is inserted as it is.
                            body += $" - {extraData["TotalMoney"]:N0}đ";
                            data.Add("totalMoney", extraData["TotalMoney"].ToString());
                        }
                        break;

                    case NotificationType.ProductOrdered:
                        title = "🍽️ Đặt Món";
                        body = $"{tableName} Đã Đặt Món";
                        if (extraData?.ContainsKey("ProductCount") == true)
                        {
                            body += $" ({extraData["ProductCount"]} món)";
                            data.Add("productCount", extraData["ProductCount"].ToString());
                        }
                        // Items are appended after a colon only when they are not blank, so an
                        // order body reads as the count followed by the list.
                        if (extraData?.ContainsKey("Items") == true && !string.IsNullOrWhiteSpace(extraData["Items"]?.ToString()))
                            body += $": {extraData["Items"]}";
                        break;

                    case NotificationType.ProductReturned:
                        title = "↩️ Trả Món";
                        body = $"{tableName} Đã Trả Món";
                        if (extraData?.ContainsKey("ProductName") == true)
                        {
                            body += $" - {extraData["ProductName"]}";
                            data.Add("productName", extraData["ProductName"].ToString());
                        }
                        break;
                }

                // Append " Bởi {staffName}"
                if (!string.IsNullOrWhiteSpace(staffName)) body += $" Bởi {staffName}";

                // The explicit table_paid signal is skipped outright.
                if (type == NotificationType.TablePaid)
                {
                    await Task.CompletedTask;
                    return;
                }

                // Level and page start at zero. The default branch, which covers returned products
                // and any other type, sets both.
                byte level = 0;
                int page = 0;
                string category;
                switch (type)
                {
                    case NotificationType.TableStarted:
                        category = "table_started"; break;
                    case NotificationType.TableStopped:
                        category = "table_stopped"; break;
                    case NotificationType.TablePaid:
                        category = "table_paid"; page = 50; break;
                    case NotificationType.ProductOrdered:
                        category = "product_ordered"; break;
                    default:
                        category = "product_returned"; level = 1; page = 68; break;
                }

                // Extra carries every field but the timestamp.
                var extra = data.Where(kv => kv.Key != "timestamp")
                                .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

                // Returned products publish un-deduped; other events key on their table.
                var dedupe = type == NotificationType.ProductReturned ? null
                    : type == NotificationType.TableStopped ? "stop:" + tableId
                    : (category == "table_paid" ? "paid:" : category == "table_started" ? "start:" : "order:") + tableId;

                // For table 5, a start publishes key start:5, an order order:5 and a stop stop:5,
                // so repeated events for one table share a key.
                NotificationService.Publish(new NotificationItem
                {
                    Category = category, Level = level, Title = title, Body = body,
                    Staff = staffName, Page = page, Extra = extra, DedupeKey = dedupe
                });

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Firebase] Error sending notification: {ex.Message}");
            }
        }
        #endregion


        #region Connection & UI Status
        /// <summary>
        /// The live Socket.IO client. InitSocket replaces it on each connect, and Dispose nulls it
        /// under _clientLock.
        /// </summary>
        private SocketIOClient.SocketIO client;
        /// <summary>
        /// Created once by StartHeartbeat; Dispose stops it and clears the field.
        /// </summary>
        private DispatcherTimer heartbeatTimer;
        /// <summary>
        /// The heartbeat reconnects when this is more than 30 seconds old. It starts at
        /// construction time, so the first connection gets that long before the check fires.
        /// </summary>
        private DateTime lastPong = DateTime.Now;
        /// <summary>
        /// Single permit; Dispose takes it for up to two seconds to test whether an emit is still
        /// in progress.
        /// </summary>
        private readonly SemaphoreSlim _emitLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts with no permits; Dispose waits while its count is above zero, for at most 30
        /// checks 100 ms apart.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(0);
        private readonly object _clientLock = new object();
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Single permit held for all of InitSocket, so two connect attempts never build clients at
        /// the same time.
        /// </summary>
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _reconnectLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// InitializeConfiguration sets this to the account name with -wpf appended, and _room to
        /// the bare account name; both stay null when no server account row exists.
        /// </summary>
        private string _nickname;
        private string _room;

        // Thread-safe caches for high-performance operations
        private readonly ConcurrentDictionary<int, Table> _tableCache = new ConcurrentDictionary<int, Table>();
        /// <summary>
        /// Both caches are keyed by Id and filled once at construction; the table cache holds the
        /// same Table objects as List_Table.
        /// </summary>
        private readonly ConcurrentDictionary<int, Product_Categorys> _productCache = new ConcurrentDictionary<int, Product_Categorys>();

        /// <summary>
        /// Ready means non-null and Connected and, when the client's private _socket field and its
        /// State property can be found by reflection, a state of Open. If either is missing,
        /// Connected alone decides; any reflection error gives false.
        /// </summary>
        private bool IsClientReadyToEmit(SocketIOClient.SocketIO socketClient)
        {
            if (socketClient == null) return false;
            if (!socketClient.Connected) return false;

            try
            {
                var socketField = socketClient.GetType().GetField("_socket", BindingFlags.Instance | BindingFlags.NonPublic);
                if (socketField != null)
                {
                    var socket = socketField.GetValue(socketClient);
                    if (socket != null)
                    {
                        var stateProperty = socket.GetType().GetProperty("State");
                        if (stateProperty != null)
                        {
                            string state = stateProperty.GetValue(socket)?.ToString() ?? "";
                            if (state != "Open")
                            {
                                Console.WriteLine($"[IsClientReadyToEmit] WebSocket state: {state} (not Open)");
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[IsClientReadyToEmit] Error checking state: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the first server account, all tables and all products through one context. A
        /// failure is logged and swallowed, leaving whatever had been set so far; TryAdd keeps the
        /// first row for a repeated Id.
        /// </summary>
        private void InitializeConfiguration()
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var server = db.Server_Accounts.FirstOrDefault();
                    var info = db.Club_Info.FirstOrDefault();
                    if (server != null)
                    {
                        _nickname = $"{server.Account_Name}-wpf";
                        _room = server.Account_Name;
                    }

                    List_Table = new ObservableCollection<Table>(db.Tables.ToList());

                    // Thread-safe cache population with ConcurrentDictionary
                    foreach (var table in List_Table)
                    {
                        _tableCache.TryAdd(table.Id, table);
                    }

                    // Cache products
                    var products = db.Product_Categorys.ToList();
                    foreach (var product in products)
                    {
                        _productCache.TryAdd(product.Id, product);
                    }

                    System.Console.WriteLine($"[SocketManager] Initialized - Cached {_tableCache.Count} tables, {_productCache.Count} products");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[SocketManager] Init error: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects first, then starts the heartbeat whether or not the connect worked; the
        /// reconnect path in the heartbeat is what retries a failed start.
        /// </summary>
        public async Task Start()
        {
            await InitSocket();
            StartHeartbeat();
        }

        /// <summary>
        /// Order matters here: cancelling first makes a waiting InitSocket give up, the waits let
        /// emits and counted operations finish, and the client and token source are cleared
        /// afterwards so later calls see a disposed manager. Each step catches its own errors, so
        /// one failure does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Console.WriteLine("[SocketManager] ═══════ DISPOSE START ═══════");

                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    Console.WriteLine("[SocketManager] Cancelling operations...");
                    _cancellationTokenSource.Cancel();
                }

                if (_operationSemaphore != null)
                {
                    int activeCount = _operationSemaphore.CurrentCount;
                    if (activeCount > 0)
                    {
                        Console.WriteLine($"[SocketManager] Waiting for {activeCount} active operations to complete...");
                        int waited = 0;
                        // Checks every 100 ms for at most 30 rounds, about three seconds, then
                        // moves on either way.
                        while (_operationSemaphore.CurrentCount > 0 && waited < 30)
                        {
                            Thread.Sleep(100);
                            waited++;
                        }

                        if (_operationSemaphore.CurrentCount > 0)
                        {
                            Console.WriteLine($"[SocketManager] WARNING: {_operationSemaphore.CurrentCount} operations still running after timeout");
                        }
                        else
                        {
                            Console.WriteLine("[SocketManager] All operations completed");
                        }
                    }
                }

                if (_emitLock != null)
                {
                    // The permit is taken only to test for an emit in progress and is handed back
                    // at once.
                    bool acquired = _emitLock.Wait(TimeSpan.FromSeconds(2));
                    if (acquired)
                    {
                        Console.WriteLine("[SocketManager] Emit lock acquired - no pending emits");
                        try { _emitLock.Release(); } catch { }
                    }
                    else
                    {
                        Console.WriteLine("[SocketManager] WARNING: Emit still in progress after timeout");
                    }
                }

                if (heartbeatTimer != null)
                {
                    Console.WriteLine("[SocketManager] Stopping heartbeat timer...");
                    heartbeatTimer.Stop();
                    heartbeatTimer = null;
                }

                if (client != null)
                {
                    Console.WriteLine("[SocketManager] Disposing SocketIO client...");
                    try
                    {
                        // The field is cleared before the old client is disposed, so code that
                        // reads it afterwards sees null rather than a disposed client.
                        lock (_clientLock)
                        {
                            var oldClient = client;
                            client = null;
                            oldClient?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[SocketManager] Error disposing client: " + ex.Message);
                    }
                }

                if (_cancellationTokenSource != null)
                {
                    Console.WriteLine("[SocketManager] Disposing CancellationTokenSource...");
                    try
                    {
                        _cancellationTokenSource.Dispose();
                        // With the field null, any later InitSocket call returns at its first
                        // check.
                        _cancellationTokenSource = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[SocketManager] Error disposing CancellationTokenSource: " + ex.Message);
                    }
                }

                Console.WriteLine("[SocketManager] Disposing semaphores...");
                if (_connectLock != null) { try { _connectLock.Dispose(); } catch { } }
                if (_reconnectLock != null) { try { _reconnectLock.Dispose(); } catch { } }
                if (_emitLock != null) { try { _emitLock.Dispose(); } catch { } }
                if (_operationSemaphore != null) { try { _operationSemaphore.Dispose(); } catch { } }

                try
                {
                    Console.WriteLine("[SocketManager] Disposing PaymentLockManager...");
                    PaymentLockManager.DisposeAll();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SocketManager] Error disposing PaymentLockManager: " + ex.Message);
                }

                Console.WriteLine("[SocketManager] ═══════ DISPOSE COMPLETED ═══════");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SocketManager] FATAL ERROR IN DISPOSE: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Ticks on the dispatcher every five seconds, and the guard makes repeat calls do nothing.
        /// The tick counter lives in this closure: 60 ticks is five minutes and 120 is ten, and at
        /// each multiple of 120 both caches are cleared.
        /// </summary>
        private void StartHeartbeat()
        {
            if (heartbeatTimer != null) return;

            heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            int heartbeatCount = 0;

            heartbeatTimer.Tick += async (s, e) =>
            {
                heartbeatCount++;

                if (heartbeatCount % 60 == 0)
                {
                    _ = Task.Run(() => ClearCache());
                }

                if (heartbeatCount % 120 == 0)
                {
                    _ = Task.Run(() => ClearDateCache());
                }

                try
                {
                    // While disconnected, a tick only asks for a reconnect and skips the ping and
                    // the pong check.
                    if (client == null || !client.Connected)
                    {
                        SafeReconnect();
                        return;
                    }

                    // A failed ping is only logged; staleness is judged by lastPong alone.
                    bool pingSuccess = await SafeEmitAsync("ping-check", new User_Data { NickName = _nickname, Room = _room });
                    if (!pingSuccess)
                    {
                        Console.WriteLine("[Heartbeat] Failed to send ping");
                    }

                    // After more than 30 seconds, six ticks, without a pong, the status shows a
                    // reconnect, waits two seconds and reconnects; the handler awaits the delay,
                    // so the UI thread is not blocked.
                    if ((DateTime.Now - lastPong).TotalSeconds > 30)
                    {
                        Console.WriteLine("[Heartbeat] No pong for 30s, attempting reconnect");
                        UpdateConnectionStatus("Đang Thử Kết Nối Lại....", Brushes.Black);
                        await Task.Delay(2000);
                        SafeReconnect();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Heartbeat] Error: " + ex.Message);
                }
            };

            heartbeatTimer.Start();
        }

        /// <summary>
        /// Builds a fresh client and connects once, under _connectLock. It returns early when the
        /// manager is disposed, the wait is cancelled or the connect takes over 15 seconds, and
        /// errors set the lost-connection status; the connected status appears only after the
        /// nickname is sent.
        /// </summary>
        private async Task InitSocket()
        {
            Console.WriteLine("[InitSocket] ═══════ START ═══════");

            if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
            {
                Console.WriteLine("[InitSocket] SocketManager disposed, aborting");
                return;
            }

            bool lockAcquired = false;
            try
            {
                try
                {
                    // The wait watches the manager's token, so a Dispose during the wait ends it
                    // with OperationCanceledException.
                    await _connectLock.WaitAsync(_cancellationTokenSource.Token);
                    lockAcquired = true;
                }
                catch (ObjectDisposedException)
                {
                    Console.WriteLine("[InitSocket] Connect lock disposed");
                    return;
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("[InitSocket] Operation cancelled");
                    return;
                }

                // Any previous client is disposed before the new one is built. The library's own
                // reconnection is off, so retries come only from the heartbeat.
                client?.Dispose();
                client = new SocketIOClient.SocketIO(ServerEndpoints.SocketUrl, new SocketIOOptions
                {
                    AutoUpgrade = true,
                    EIO = 4,
                    Path = null,
                    Reconnection = false,
                    ConnectionTimeout = TimeSpan.FromSeconds(10),
                    Transport = TransportProtocol.WebSocket
                });

                // Handlers are attached before connecting, so events that arrive right after the
                // handshake are not missed.
                RegisterEvents(client);

                Task connectTask = ConnectClientAsync(client);
                // The 15-second race is an outer bound above the 10-second ConnectionTimeout. On
                // timeout the connect task is left running, and the lock is still released in
                // finally.
                Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
                Task completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    Console.WriteLine("[InitSocket] ✗ Connect timeout");
                    UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
                    return;
                }

                // Awaiting the finished task again rethrows any connect failure into the catch
                // below.
                await connectTask;

                if (client.Connected)
                {
                    // The server learns this client's nickname and room here; if this emit fails,
                    // the connection status is left as it was.
                    bool nicknameSuccess = await SafeEmitAsync("send-nickname", new User_Data { NickName = _nickname, Room = _room });
                    if (nicknameSuccess)
                    {
                        UpdateConnectionStatus("Đã Kết Nối", Brushes.White);
                        Console.WriteLine("[InitSocket] ✓ Connected successfully");
                    }
                    else
                    {
                        Console.WriteLine("[InitSocket] ✗ Failed to send nickname");
                    }
                }

                Console.WriteLine("[InitSocket] ═══════ END ═══════");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[InitSocket] ✗ Error: " + ex.Message);
                UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
            }
            finally
            {
                // Releases only when this call took the lock, and ignores a semaphore that Dispose
                // has already disposed.
                if (lockAcquired)
                {
                    try
                    {
                        _connectLock?.Release();
                    }
                    catch (ObjectDisposedException) { }
                    catch (SemaphoreFullException) { }
                }
            }
        }
        #endregion

        #region Data Collections
        /// <summary>
        /// These four collections raise change notification when replaced, so bound views update
        /// when a whole new collection is assigned.
        /// </summary>
        public ObservableCollection<Cus_Check_List_Orders_App> List_Cust_Check_List_Orders
        {
            get => _List_Cust_Check_List_Orders;
            set { _List_Cust_Check_List_Orders = value; OnPropertyChanged(); }
        }

        public ObservableCollection<Menu_Categorys> List_Category
        {
            get => _List_Category;
            set { _List_Category = value; OnPropertyChanged(); }
        }

        public ObservableCollection<Ouput_Orders> List_Product_Draft
        {
            get => _List_Product_Draft;
            set { _List_Product_Draft = value; OnPropertyChanged(); }
        }

        public ObservableCollection<Cus_Product_Category> List_Menu
        {
            get => _List_Menu;
            set { _List_Menu = value; OnPropertyChanged(); }
        }
        #endregion

        #region Public Report Fields
        /// <summary>
        /// Unlike the properties above, the report totals and lists below are plain fields and
        /// raise no change notification.
        /// </summary>
        private DateTime Start_Date;
        private DateTime End_Date;
        public int Total_Count_Minutes;
        public long Total_Game_Money;
        public long Total_Product_Money;
        public int Total_Discount_Games;
        public int Total_Discount_Products;
        public int Total_Minus_Accumulates;
        public int Total_Plus_Accumulates;
        public int Total_Lost_Money;
        public int Total_Excess_Money;
        public int Total_Input_Product_Money;
        public long Total_Money;

        public ObservableCollection<Table> List_Table;
        public ObservableCollection<Table> List_Table_Running;
        public ObservableCollection<Cus_Checkout_Historys> List_CheckOut_Historys;
        public ObservableCollection<Cus_Accumulates> List_Accumulates;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders_Cafe;
        public ObservableCollection<Cus_Game_Orders> List_Game_Orders;
        public List<Report_Money> _List_Report_Money = new List<Report_Money>();

        public List<Report_Money> _List_Report_Money_Hours = new List<Report_Money>();
        public int Count_Days = 0;
        public int Count_Month= 0;


        /// <summary>
        /// Captured once when the instance is built, so later changes to the current culture are
        /// not seen.
        /// </summary>
        private CultureInfo Current_Culture = CultureInfo.CurrentCulture;
        private List<Cus_Check_List_Orders_App> List_Product_Best_Sale = new List<Cus_Check_List_Orders_App>();

        private ObservableCollection<Cus_Check_List_Orders_App> _List_Cust_Check_List_Orders;
        private ObservableCollection<Menu_Categorys> _List_Category;
        private ObservableCollection<Ouput_Orders> _List_Product_Draft;
        private ObservableCollection<Cus_Product_Category> _List_Menu;


        // ---------- Xác thực yêu cầu đọc ----------
        private readonly ConcurrentDictionary<string, RequestContext> _inflightReads = new ConcurrentDictionary<string, RequestContext>();

        // Giới hạn song song cho các lần đọc theo realtime request nếu cần
        private readonly SemaphoreSlim _readLimiter = new SemaphoreSlim(4, 4);

        // Cache nhỏ cho kết quả kiểm tra stock web user theo account
        private readonly Dictionary<string, StockWebUser> _stockUserCheckCache = new Dictionary<string, StockWebUser>();
        #endregion
        #endregion

    }
}
