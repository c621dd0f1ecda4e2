/*
 * Delivers notifications to staff devices without blocking the caller. Publish drops an item if
 * its DedupeKey was seen within the last 20 seconds, then puts it on a queue that holds at most
 * 2000 items. After Start, one long-running worker takes items in order. For each item it writes a
 * Notification_Logs row, picks active devices by permission and level, pushes over the socket to
 * every known nick of each account, and sends FCM in batches of 500, turning off tokens that FCM
 * reports as invalid. Logs older than 120 days are deleted at most once a day.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal static class NotificationService
    {
        private static readonly TimeSpan DedupeWindow = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Bounded at 2000 items; Publish uses TryAdd, so items are dropped rather than blocking
        /// once the worker falls that far behind or has not been started.
        /// </summary>
        private static readonly BlockingCollection<NotificationItem> Queue = new BlockingCollection<NotificationItem>(2000);
        /// <summary>
        /// Maps DedupeKey to the UTC time it was last accepted; Publish reads and writes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> RecentKeys = new ConcurrentDictionary<string, DateTime>();
        // App Flutter gửi User_Account kèm đuôi "-app-flutter"; một user có thể dùng nhiều nick,
        // nên ghi nhớ mọi nick đã thấy theo nick gốc để đẩy socket tới tất cả.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> KnownNicks
            = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();

        /// <summary>
        /// Records the raw nick under its base nick. For example, "an-app-flutter" is stored as the
        /// key "an-app-flutter" in the set for "an". The byte value is unused; the inner dictionary
        /// serves as a concurrent set, so repeats are harmless.
        /// </summary>
        public static void RememberNick(string rawNick)
        {
            if (string.IsNullOrWhiteSpace(rawNick)) return;
            string baseNick = rawNick.Replace("-app-flutter", "");
            // A nick that is only the suffix would give an empty base key, so it is ignored.
            if (baseNick.Length == 0) return;
            KnownNicks.GetOrAdd(baseNick, _ => new ConcurrentDictionary<string, byte>())[rawNick] = 0;
        }

        /// <summary>
        /// Set from outside; while it is null, the socket stage is skipped and only FCM runs.
        /// </summary>
        public static Func<string, object, Task> SocketPush { get; set; }

        private static readonly object StartLock = new object();
        private static DateTime _lastPurge = DateTime.MinValue;
        private static string _roomName;

        /// <summary>
        /// Caches the first non-empty Account_Name. If the query fails or finds nothing, "" is
        /// returned and the next call queries again.
        /// </summary>
        private static string RoomName(BilliardsDatabaseEntities db)
        {
            if (!string.IsNullOrEmpty(_roomName)) return _roomName;
            try
            {
                _roomName = db.Server_Accounts.AsNoTracking()
                              .Select(s => s.Account_Name).FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Notification] Không đọc được tên cơ sở: " + ex.Message);
            }
            return _roomName ?? "";
        }

        /// <summary>
        /// Prefers the trimmed Club_Name; if it is missing, blank or unreadable, the room name is
        /// used instead.
        /// </summary>
        private static string ClubDisplayName(BilliardsDatabaseEntities db, string room)
        {
            try
            {
                string name = db.Club_Info.AsNoTracking()
                    .Select(c => c.Club_Name)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Notification] Không đọc được Club_Name: " + ex.Message);
            }

            return room ?? "";
        }

        /// <summary>
        /// Returns the suffixed and plain forms plus every nick remembered for the account. For
        /// "an" that is "an-app-flutter", "an" and any other stored variant. The HashSet removes
        /// duplicates.
        /// </summary>
        private static IEnumerable<string> PushAddresses(string account)
        {
            var addresses = new HashSet<string> { account + "-app-flutter", account };
            if (KnownNicks.TryGetValue(account, out var nicks))
            {
                foreach (string n in nicks.Keys) addresses.Add(n);
            }
            return addresses;
        }

        /// <summary>Idempotent — chỉ khởi động worker một lần.</summary>
        public static void Start()
        {
            lock (StartLock)
            {
                // The flag is checked and set under the lock, so concurrent Start calls launch
                // only one worker and one watcher.
                if (_started) return;
                _started = true;
            }
            Task.Factory.StartNew(WorkerLoop, TaskCreationOptions.LongRunning);
            NotificationWatcher.Start();
        }
        private static bool _started;

        private static DateTime Now()
        {
            // Falls back to the local clock on any exception, so delivery and purge still get a
            // timestamp.
            try { return PreciseClockService.Instance.CurrentTime.DateTime; }
            catch { return DateTime.Now; }
        }

        /// <summary>
        /// Đẩy một thông báo. Fire-and-forget: KHÔNG được làm block thao tác thu ngân,
        /// lỗi thì chỉ ghi Console.WriteLine chứ không throw.
        /// </summary>
        public static void Publish(NotificationItem item)
        {
            try
            {
                if (item == null) return;
                if (!string.IsNullOrEmpty(item.DedupeKey))
                {
                    DateTime now = DateTime.UtcNow;
                    // An example with a 20-second window: the same key accepted at t=0 causes
                    // drops at t=15, and is accepted again at t=25.
                    if (RecentKeys.TryGetValue(item.DedupeKey, out DateTime last) && now - last < DedupeWindow) return;
                    RecentKeys[item.DedupeKey] = now;
                    // Stale keys are swept only after the map passes 500 entries. Keys seen within
                    // the window stay, so the map can remain above 500.
                    if (RecentKeys.Count > 500)
                    {
                        foreach (var k in RecentKeys.Where(p => now - p.Value > DedupeWindow).Select(p => p.Key).ToList())
                            RecentKeys.TryRemove(k, out DateTime v);
                    }
                }
                if (!Queue.TryAdd(item)) Console.WriteLine("[Notification] Hàng đợi đầy, bỏ thông báo: " + item.Title);
            }
            catch (Exception ex) { Console.WriteLine("[Notification] Publish lỗi: " + ex.Message); }
        }

        private static void WorkerLoop()
        {
            // Blocks while the queue is empty, and processes items one at a time in the order they
            // were added.
            foreach (NotificationItem item in Queue.GetConsumingEnumerable())
            {
                // Waits synchronously for the async Deliver so the next item does not start first.
                // An exception only costs this item.
                try { Deliver(item).GetAwaiter().GetResult(); }
                catch (Exception ex) { Console.WriteLine("[Notification] Gửi lỗi: " + ex.Message); }
                // Runs after every item; the 24-hour gate inside makes most calls return at once.
                PurgeOldLogs();
            }
        }

        private static async Task Deliver(NotificationItem item)
        {
            DateTime created = Now();
            // Copies Extra, so adding "page" here leaves the caller's dictionary unchanged. Page
            // overwrites any "page" key that Extra already has.
            Dictionary<string, object> data = item.Extra != null ? new Dictionary<string, object>(item.Extra) : new Dictionary<string, object>();
            if (item.Page.HasValue) data["page"] = item.Page.Value;
            string dataJson = data.Count > 0 ? JsonConvert.SerializeObject(data) : null;
            int logId;
            List<Device_Tokens> targets;
            string room, clubName;
            // The context is disposed before any socket or FCM await, so no database connection is
            // held during network sends.
            using (var db = new BilliardsDatabaseEntities())
            {
                room = RoomName(db);
                clubName = ClubDisplayName(db, room);
                var log = new Notification_Logs
                {
                    Category = item.Category,
                    Level = item.Level,
                    Title = Cut(item.Title, 200),
                    Body = Cut(item.Body, 1000),
                    Data_Json = dataJson,
                    Staff_Name = Cut(item.Staff, 100),
                    Created_Date = created
                };
                db.Notification_Logs.Add(log);
                db.SaveChanges();
                // The saved log's Id goes into the console lines, the socket payload and the FCM
                // data.
                logId = log.Id;
                // Chẩn đoán: tách riêng "token đang bật" / "đủ quyền" / "đủ mức" để biết rớt ở đâu.
                var active     = db.Device_Tokens.Where(d => d.Is_Active == true).ToList();
                // Keeps only devices whose permission name maps to something other than the
                // default StockPermission value.
                var privileged = active.Where(d => StockMath.PermissionFromName(d.Permission) != default(StockPermission)).ToList();
                // Target chỉ theo mức thông báo so với Min_Level của thiết bị (mặc định 1).
                targets = privileged.Where(d => item.Level >= (d.Min_Level ?? 1)).ToList();
                // Breaks down where the devices dropped out: active tokens, then permission, then
                // each device's level threshold.
                if (targets.Count == 0)
                    Console.WriteLine($"[Notification] #{logId} không có thiết bị nhận: token đang bật {active.Count}, đủ quyền {privileged.Count}, "
                        + $"đủ mức (thông báo mức {item.Level}; thiết bị chỉ nhận từ mức: "
                        + string.Join("/", privileged.Select(d => $"{d.Device_Type}={(d.Min_Level ?? 1)}")) + ")");
            }
            // Shows only the last six characters of each token. Math.Max keeps Substring valid for
            // tokens shorter than six.
            Console.WriteLine($"[Notification] #{logId} '{item.Title}' (mức {item.Level}) → {targets.Count} thiết bị: "
                + string.Join("; ", targets.Select(t => $"{t.User_Account}/{t.Device_Type}/{t.Device_Name} cập nhật {t.Last_Updated:dd/MM HH:mm} ...{(t.Device_Token ?? "").Substring(Math.Max(0, (t.Device_Token ?? "").Length - 6))}")));
            if (targets.Count == 0) return;

            // Read once into a local, so a concurrent change to SocketPush cannot switch handlers
            // partway through the loop.
            Func<string, object, Task> push = SocketPush;
            if (push != null)
            {
                var payload = new
                {
                    logId, category = item.Category, level = item.Level, title = item.Title, body = item.Body,
                    data = dataJson, staff = item.Staff, room, clubName, createdDate = created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
                // Strips the suffix, drops empty accounts and removes duplicates, so an account
                // with several devices gets one round of pushes per address.
                foreach (string account in targets.Select(t => (t.User_Account ?? "").Replace("-app-flutter", "")).Where(a => a.Length > 0).Distinct())
                {
                    var addresses = PushAddresses(account).ToList();
                    Console.WriteLine($"[Notification] #{logId} socket → {string.Join(", ", addresses)}");
                    foreach (string address in addresses)
                    {
                        // Pushes run one after another. A failure is logged and the remaining
                        // addresses still get the payload.
                        try { await push(address, payload); }
                        catch (Exception ex) { Console.WriteLine("[Notification] Socket push lỗi: " + ex.Message); }
                    }
                }
            }

            // Tokens with the "socket:" prefix are socket-only devices and are left out of FCM.
            // Duplicate tokens are sent once.
            List<string> fcmTokens = targets.Select(t => t.Device_Token)
                .Where(t => !string.IsNullOrEmpty(t) && !t.StartsWith("socket:")).Distinct().ToList();
            if (fcmTokens.Count == 0) return;

            var fcmData = new Dictionary<string, string>
            {
                { "logId", logId.ToString(CultureInfo.InvariantCulture) },
                { "category", item.Category ?? "" },
                { "level", item.Level.ToString(CultureInfo.InvariantCulture) },
                { "room", room ?? "" },
                { "timestamp", created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }
            };
            if (item.Page.HasValue) fcmData["page"] = item.Page.Value.ToString(CultureInfo.InvariantCulture);
            // Extra values are added only if they are strings or primitive types, such as a
            // decimal or DateTime, are left out, and they never overwrite the fixed keys set
            // above.
            foreach (var kv in item.Extra ?? new Dictionary<string, object>())
                if (kv.Value != null && !fcmData.ContainsKey(kv.Key)
                    && (kv.Value is string || kv.Value.GetType().IsPrimitive))
                    fcmData[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);

            var invalid = new List<string>();
            // Sends in batches of FcmChunk. For example, 1200 tokens go as 500, 500 and 200.
            for (int i = 0; i < fcmTokens.Count; i += FcmChunk)
            {
                var chunk = fcmTokens.Skip(i).Take(FcmChunk).ToList();
                // When a club name is known, the title gets a bracketed prefix, as in "[Club]
                // Title". Invalid tokens from every batch are collected for one deactivation pass.
                invalid.AddRange(await FirebaseService.Instance.SendNotificationDetailed(
                    chunk,
                    string.IsNullOrEmpty(clubName) ? item.Title : $"[{clubName}] {item.Title}",
                    item.Body,
                    fcmData));
            }
            if (invalid.Count > 0) DeactivateTokens(invalid);
        }

        private const int FcmChunk = 500;

        public static void DeactivateTokens(List<string> tokens)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Marks every row whose token is in the list as inactive and stamps it with
                    // the current time. Everything is saved in one SaveChanges call.
                    foreach (var d in db.Device_Tokens.Where(d => tokens.Contains(d.Device_Token)).ToList())
                    {
                        d.Is_Active = false;
                        d.Last_Updated = Now();
                    }
                    db.SaveChanges();
                }
                Console.WriteLine($"[Notification] Đã vô hiệu hóa {tokens.Count} token lỗi");
            }
            catch (Exception ex) { Console.WriteLine("[Notification] DeactivateTokens lỗi: " + ex.Message); }
        }

        private const int RetentionDays = 120;

        private static void PurgeOldLogs()
        {
            try
            {
                // _lastPurge starts at MinValue, so the first processed item triggers a purge. The
                // timestamp is set before the delete, so a purge that fails is not retried until
                // 24 hours later.
                if (DateTime.UtcNow - _lastPurge < TimeSpan.FromHours(24)) return;
                _lastPurge = DateTime.UtcNow;
                // Uses the same clock as Created_Date, so the 120-day cutoff compares like with
                // like.
                DateTime cutoff = Now().AddDays(-RetentionDays);
                using (var db = new BilliardsDatabaseEntities())
                {
                    int n = db.Database.ExecuteSqlCommand(
                        "DELETE FROM [Notification_Logs] WHERE [Created_Date] < @p0", cutoff);
                    if (n > 0) Console.WriteLine($"[Notification] Đã xóa {n} log cũ hơn {RetentionDays} ngày");
                }
            }
            catch (Exception ex) { Console.WriteLine("[Notification] Purge lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Truncates to max characters to fit the log columns, so a 250-character title is stored
        /// as its first 200 characters. Null stays null.
        /// </summary>
        private static string Cut(string s, int max) => s == null ? null : (s.Length <= max ? s : s.Substring(0, max));
    }
}
