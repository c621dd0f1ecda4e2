/*
 * Keeps an application clock that starts from network time when it can and advances it with the
 * high-resolution Stopwatch counter, so later changes to the Windows clock do not move it. Start
 * runs one synchronization: NTP servers in turn, then an HTTP time API, and if all fail a fallback
 * that rebuilds the time from the machine clock plus the offset and checkpoint saved in the Data
 * folder. The fallback can refuse startup when the machine clock has moved behind the last
 * checkpoint or too far past it, which leaves CanStartApp false. Only after an allowed start do
 * timers publish the time every second and resynchronize every six hours.
 */
using GuerrillaNtp;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Lorrovan.ViewModels
{
    public class PreciseClockService
    {
        // Singleton instance
        private static PreciseClockService _instance;
        /// <summary>
        /// Lazily creates the one shared instance on first get; creating it also creates the Data
        /// folder.
        /// </summary>
        public static PreciseClockService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PreciseClockService();
                return _instance;
            }
            // Assigning replaces the shared instance for every later get; assigning null makes the
            // next get build a new one.
            set { _instance = value; }
        }

        // Core timing variables
        private DateTimeOffset _timeStart;
        /// <summary>
        /// Stopwatch timestamp taken at the same moment _timeStart was set; CurrentTime measures
        /// elapsed ticks from this pair, so the two must always be assigned together.
        /// </summary>
        private long _tickStart;
        /// <summary>
        /// Converts raw Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
        /// second one tick is 0.0001 ms.
        /// </summary>
        private readonly double _tickToMilliseconds = 1000.0 / Stopwatch.Frequency;
        private System.Threading.Timer _uiTimer;
        private System.Threading.Timer _syncTimer;

        // State management
        private bool _hasStarted = false;

        // File paths - nằm trong thư mục Data của ứng dụng
        private readonly string _appDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        /// <summary>
        /// Each path is rebuilt from the Data folder on every access.
        /// </summary>
        private string _offsetFilePath => Path.Combine(_appDataFolder, "time_offset.dat");
        private string _checkpointFilePath => Path.Combine(_appDataFolder, "time_checkpoint.dat");
        private string _lastSyncFilePath => Path.Combine(_appDataFolder, "last_sync.dat");

        // Time reliability flags
        public bool IsUsingFallback { get; private set; } = false;
        /// <summary>
        /// Network time minus machine time; positive when the machine clock is behind, and the
        /// value persisted for fallback runs.
        /// </summary>
        public TimeSpan LastOffsetFromSystemTime { get; private set; } = TimeSpan.Zero;
        /// <summary>
        /// Becomes false only through BlockAppStartup.
        /// </summary>
        public bool IsTimeReliable { get; private set; } = true;
        public string TimeSourceInfo { get; private set; } = "Unknown";

        // Startup control - QUAN TRỌNG
        public bool CanStartApp { get; private set; } = false;
        /// <summary>
        /// Holds the message passed to the last BlockAppStartup call, and stays empty while startup
        /// has not been blocked.
        /// </summary>
        public string StartupBlockReason { get; private set; } = "";

        // Ngưỡng cảnh báo
        private readonly TimeSpan _maxAllowedDrift = TimeSpan.FromMinutes(5);
        /// <summary>
        /// These two limits apply only when no saved offset exists: drift above five minutes
        /// blocks, drift above two minutes starts with a warning.
        /// </summary>
        private readonly TimeSpan _warningDrift = TimeSpan.FromMinutes(2);

        // Events
        public event Action<DateTimeOffset> TimeUpdated;
        /// <summary>
        /// Raised with true at the end of an allowed fallback and with false after a network sync.
        /// </summary>
        public event Action<bool> SyncStatusChanged;
        public event Action<TimeSpan> OffsetCalculated;
        /// <summary>
        /// Raised by fallback outcomes that still allow startup, so the user is told the time is
        /// not network-confirmed.
        /// </summary>
        public event Action<string> TimeReliabilityWarning;
        /// <summary>
        /// Raised with the same text stored in StartupBlockReason.
        /// </summary>
        public event Action<string> StartupBlocked; // Khi bị chặn không cho vào app

        private PreciseClockService()
        {
            // Đảm bảo tạo thư mục Data nếu chưa có
            if (!Directory.Exists(_appDataFolder))
            {
                Directory.CreateDirectory(_appDataFolder);
            }
        }

        /// <summary>
        /// Returns whether the app may start; only the first call synchronizes, later calls return
        /// the cached CanStartApp even after Stop.
        /// </summary>
        public bool Start()
        {
            if (_hasStarted) return CanStartApp;

            _hasStarted = true;
            // Must finish before the timers start, since it decides CanStartApp and sets the start
            // point CurrentTime counts from.
            SyncWithNtpOrFallback();

            // Chỉ khởi động timer nếu được phép chạy app
            if (!CanStartApp)
            {
                // A blocked start creates no timers, so no TimeUpdated or periodic resync follows.
                return false;
            }

            // UI Timer - cập nhật mỗi giây
            _uiTimer = new System.Threading.Timer(_ =>
            {
                // System.Threading.Timer runs this on thread-pool threads, so TimeUpdated handlers
                // are not on the UI thread; a due time of 0 fires once immediately.
                TimeUpdated?.Invoke(CurrentTime);
            }, null, 0, 1000);

            // Sync Timer - đồng bộ lại sau 6 giờ
            _syncTimer = new System.Threading.Timer(_ => SyncWithNtpOrFallback(), null,
                TimeSpan.FromHours(6), TimeSpan.FromHours(6));

            return true;
        }

        /// <summary>
        /// Blocks the calling thread for up to three seconds per NTP server and five seconds for
        /// the HTTP request before falling back.
        /// </summary>
        private void SyncWithNtpOrFallback()
        {
            DateTimeOffset? ntpTime = null;
            string sourceUsed = "Unknown";

            Debug.WriteLine("════════════════════════════════════════");
            Debug.WriteLine("[PreciseClockService] Bắt đầu đồng bộ thời gian...");

            // Thử NTP với server đa dạng (Google Public NTP, Windows time)
            string[] ntpServers = new[] {
                "pool.ntp.org", // Global pool - tự động chọn server gần nhất
                "time.google.com", // Google Public NTP
                "time.windows.com" // Microsoft NTP
            };

            // Servers are tried in array order and the loop stops at the first answer; a timeout
            // or exception just moves on to the next server.
            foreach (var server in ntpServers)
            {
                try
                {
                    var client = new NtpClient(server);
                    var ntpTask = Task.Run(() => client.Query());

                    // Only waits three seconds; a query still running after that is left behind
                    // and the next server is tried.
                    if (ntpTask.Wait(TimeSpan.FromSeconds(3)))
                    {
                        var ntpClock = ntpTask.Result;
                        ntpTime = ntpClock.Now;
                        sourceUsed = $"NTP ({server})";

                        Debug.WriteLine($"[NTP] ✅ Lấy giờ thành công từ {server}: {ntpTime:O}");
                        break;
                    }
                    else
                    {
                        Debug.WriteLine($"[NTP] ⏱️ Timeout khi kết nối {server}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[NTP] ❌ Lỗi với {server}: {ex.Message}");
                }
            }

            // Nếu NTP fail, thử API backup
            if (!ntpTime.HasValue)
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(5);
                        var apiUrl = "http://worldtimeapi.org/api/timezone/Asia/Ho_Chi_Minh";
                        var jsonString = client.GetStringAsync(apiUrl).Result;
                        dynamic data = JsonConvert.DeserializeObject(jsonString);
                        // The API value is converted to UTC here and then shifted to +07:00 like
                        // the NTP result, so both sources end up in the same form.
                        ntpTime = DateTimeOffset.Parse((string)data.datetime).ToUniversalTime();
                        sourceUsed = "HTTP API (worldtimeapi.org)";

                        Debug.WriteLine($"[HTTP] ✅ Lấy giờ từ API thành công: {ntpTime:O}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[HTTP] ❌ Lỗi: {ex.Message}");
                }
            }

            // Xử lý kết quả
            if (ntpTime.HasValue)
            {
                // ========== SYNC THÀNH CÔNG ==========
                var vietnamTime = ntpTime.Value.ToOffset(VietnamOffset);
                _timeStart = vietnamTime;
                _tickStart = Stopwatch.GetTimestamp();

                // DateTimeOffset subtraction compares instants, so the result is the clock error
                // regardless of local offsets; a network time 5 s ahead of the machine gives +5 s.
                LastOffsetFromSystemTime = vietnamTime - DateTimeOffset.Now;
                OffsetCalculated?.Invoke(LastOffsetFromSystemTime);

                // Lưu offset, checkpoint và thời gian sync
                SaveOffset(LastOffsetFromSystemTime);
                // The checkpoint written here is the reference later fallback runs measure drift
                // against.
                SaveCheckpoint(vietnamTime);
                SaveLastSyncTime(vietnamTime);

                // Cập nhật trạng thái
                IsUsingFallback = false;
                IsTimeReliable = true;
                // A network result always allows startup, even if an earlier run had been blocked.
                CanStartApp = true; // ✅ CHO PHÉP VÀO APP
                TimeSourceInfo = sourceUsed;

                SyncStatusChanged?.Invoke(false);

                Debug.WriteLine($"[SYNC] ✅ Đồng bộ thành công");
                Debug.WriteLine($"  Nguồn: {sourceUsed}");
                Debug.WriteLine($"  Giờ hiện tại: {vietnamTime:dd/MM/yyyy HH:mm:ss}");
                Debug.WriteLine($"  Offset so với giờ máy: {LastOffsetFromSystemTime.TotalSeconds:F2}s");
            }
            else
            {
                // ========== FALLBACK MODE ==========
                Debug.WriteLine("[FALLBACK] ⚠️ Không lấy được giờ từ bất kỳ nguồn nào");
                // Runs only when both the NTP loop and the HTTP request produced no time.
                HandleFallbackMode();
            }

            Debug.WriteLine("════════════════════════════════════════");
        }

        /// <summary>
        /// Xử lý khi không kết nối được internet/NTP
        /// </summary>
        private void HandleFallbackMode()
        {
            var systemNow = DateTimeOffset.Now;
            var savedOffset = LoadOffset();
            var savedCheckpoint = LoadCheckpoint();
            // The last sync time is read only for the debug log below; decisions use the offset
            // and checkpoint.
            var lastSyncTime = LoadLastSyncTime();

            Debug.WriteLine($"[FALLBACK] Giờ máy: {systemNow:dd/MM/yyyy HH:mm:ss}");
            Debug.WriteLine($"[FALLBACK] Offset đã lưu: {savedOffset.TotalSeconds:F2}s");
            Debug.WriteLine($"[FALLBACK] Checkpoint: {(savedCheckpoint.HasValue ? savedCheckpoint.Value.ToString("O") : "NULL")}");
            Debug.WriteLine($"[FALLBACK] Last sync: {(lastSyncTime.HasValue ? lastSyncTime.Value.ToString("O") : "NULL")}");

            // ========== KIỂM TRA 1: CÓ OFFSET ĐÃ LƯU KHÔNG? ==========
            if (savedOffset != TimeSpan.Zero && savedCheckpoint.HasValue)
            {
                var adjustedTime = systemNow.Add(savedOffset);
                // Time elapsed since the checkpoint by the machine clock; negative means the clock
                // now reads earlier than the last recorded moment.
                var drift = systemNow - savedCheckpoint.Value;

                Debug.WriteLine($"[FALLBACK] Giờ hiệu chỉnh: {adjustedTime:dd/MM/yyyy HH:mm:ss}");
                Debug.WriteLine($"[FALLBACK] Thời gian kể từ sync cuối: {drift.TotalHours:F1} giờ");

                // Kiểm tra giờ máy bị thay đổi về quá khứ nghiêm trọng
                if (drift < TimeSpan.Zero)
                {
                    BlockAppStartup(
                        $"🚨 CẢNH BÁO NGHIÊM TRỌNG\n\n" +
                        $"Giờ máy tính đã bị thay đổi về quá khứ!\n\n" +
                        $"Giờ máy hiện tại: {systemNow:dd/MM/yyyy HH:mm:ss}\n" +
                        $"Lần đồng bộ cuối: {savedCheckpoint.Value:dd/MM/yyyy HH:mm:ss}\n" +
                        $"Chênh lệch: {-drift.TotalMinutes:F0} phút\n\n" +
                        $"VUI LÒNG:\n" +
                        $"1. Kết nối internet để đồng bộ NTP\n" +
                        $"2. Hoặc chỉnh giờ Windows về thời gian hiện tại\n" +
                        $"3. Khởi động lại ứng dụng\n\n" +
                        $"❌ ỨNG DỤNG SẼ ĐÓNG!");
                    // Each blocking path returns before SyncStatusChanged, so a blocked run raises
                    // only StartupBlocked.
                    return;
                }

                // Nếu quá 7 ngày không sync NTP → CHẶN APP
                if (drift > TimeSpan.FromDays(7))
                {
                    BlockAppStartup(
                        $"⚠️ CẢNH BÁO\n\n" +
                        $"Lần đồng bộ NTP cuối cách đây {drift.TotalDays:F0} ngày.\n" +
                        $"Offset có thể không còn chính xác.\n\n" +
                        $"VUI LÒNG:\n" +
                        $"1. Kết nối internet\n" +
                        $"2. Đợi đồng bộ NTP thành công\n" +
                        $"3. Khởi động lại ứng dụng\n\n" +
                        $"❌ ỨNG DỤNG SẼ ĐÓNG!");
                    return;
                }

                // OK - Sử dụng offset đã lưu
                _timeStart = adjustedTime;
                _tickStart = Stopwatch.GetTimestamp();

                LastOffsetFromSystemTime = savedOffset;
                IsUsingFallback = true;
                IsTimeReliable = true; // Vẫn đáng tin cậy nhờ offset đã lưu
                CanStartApp = true;
                TimeSourceInfo = $"System Time + Saved Offset ({drift.TotalHours:F1}h ago)";

                Debug.WriteLine($"[FALLBACK] ✅ Sử dụng giờ hiệu chỉnh");

                TimeReliabilityWarning?.Invoke(
                    $"ℹ️ Đang sử dụng giờ máy đã hiệu chỉnh\n\n" +
                    $"Lần đồng bộ cuối: {savedCheckpoint.Value:dd/MM/yyyy HH:mm}\n" +
                    $"({drift.TotalHours:F1} giờ trước)\n\n" +
                    $"Vui lòng kết nối internet để đồng bộ lại.");
            }
            else
            {
                // ========== KIỂM TRA 2: KHÔNG CÓ OFFSET, DÙNG CHECKPOINT ==========
                Debug.WriteLine($"[FALLBACK] ⚠️ Không có offset đã lưu");

                // Without a checkpoint this falls straight through to the first-run case.
                if (savedCheckpoint.HasValue)
                {
                    var drift = systemNow - savedCheckpoint.Value;
                    Debug.WriteLine($"[FALLBACK] Drift so với checkpoint: {drift.TotalMinutes:F2} phút");

                    // Giờ máy bị lùi về quá khứ
                    if (drift < TimeSpan.Zero)
                    {
                        BlockAppStartup(
                            $"🚨 GIỜ MÁY BỊ THAY ĐỔI VỀ QUÁ KHỨ\n\n" +
                            $"Giờ máy: {systemNow:dd/MM/yyyy HH:mm:ss}\n" +
                            $"Giờ checkpoint: {savedCheckpoint.Value:dd/MM/yyyy HH:mm:ss}\n" +
                            $"Chênh lệch: {-drift.TotalMinutes:F0} phút\n\n" +
                            $"VUI LÒNG:\n" +
                            $"1. Kết nối internet để đồng bộ NTP\n" +
                            $"2. Hoặc chỉnh giờ Windows về thời gian hiện tại\n\n" +
                            $"❌ ỨNG DỤNG SẼ ĐÓNG!");
                        return;
                    }
                    else if (drift > _maxAllowedDrift)
                    {
                        // Drift quá 5 phút → CHẶN APP
                        BlockAppStartup(
                            $"⚠️ GIỜ MÁY KHÔNG CHÍNH XÁC\n\n" +
                            $"Giờ máy: {systemNow:dd/MM/yyyy HH:mm:ss}\n" +
                            $"Giờ mong đợi: {savedCheckpoint.Value:dd/MM/yyyy HH:mm:ss}\n" +
                            $"Chênh lệch: {drift.TotalMinutes:F0} phút\n\n" +
                            $"VUI LÒNG:\n" +
                            $"1. Kết nối internet để đồng bộ NTP\n" +
                            $"2. Hoặc chỉnh giờ Windows cho chính xác\n\n" +
                            $"❌ ỨNG DỤNG SẼ ĐÓNG!");
                        return;
                    }
                    else if (drift > _warningDrift)
                    {
                        // Drift 2-5 phút → Cho phép nhưng cảnh báo
                        _timeStart = systemNow;
                        _tickStart = Stopwatch.GetTimestamp();

                        IsUsingFallback = true;
                        IsTimeReliable = true;
                        CanStartApp = true;
                        TimeSourceInfo = $"System Time (Drift: {drift.TotalMinutes:F1}m)";

                        TimeReliabilityWarning?.Invoke(
                            $"⚠️ CẢNH BÁO\n\n" +
                            $"Giờ máy chênh lệch {drift.TotalMinutes:F0} phút.\n" +
                            $"Vui lòng kết nối internet để đồng bộ NTP.");

                        // Moving the checkpoint forward means the next run measures drift from
                        // now, not from the older checkpoint.
                        SaveCheckpoint(systemNow);
                        return;
                    }
                }

                // ========== KIỂM TRA 3: LẦN ĐẦU KHỞI ĐỘNG HOẶC DRIFT DƯỚI 2 PHÚT ==========
                _timeStart = systemNow;
                _tickStart = Stopwatch.GetTimestamp();

                IsUsingFallback = true;
                IsTimeReliable = true;
                CanStartApp = true;
                TimeSourceInfo = "System Time (First run)";

                // Lưu checkpoint
                SaveCheckpoint(systemNow);

                TimeReliabilityWarning?.Invoke(
                    $"ℹ️ Lần đầu khởi động\n\n" +
                    $"Vui lòng kết nối internet để đồng bộ giờ chính xác.");
            }

            // Reached only by fallback outcomes that allowed startup.
            SyncStatusChanged?.Invoke(true);
        }

        /// <summary>
        /// Chặn app không cho khởi động
        /// </summary>
        private void BlockAppStartup(string reason)
        {
            // Only sets flags and raises the event; it neither stops timers nor closes the app,
            // which is left to StartupBlocked handlers or the Start result.
            CanStartApp = false;
            IsTimeReliable = false;
            StartupBlockReason = reason;

            Debug.WriteLine($"[BLOCK] ❌ Chặn app khởi động");
            Debug.WriteLine($"[BLOCK] Lý do: {reason}");

            StartupBlocked?.Invoke(reason);
        }

        // ========== PERSISTENCE METHODS ==========

        private void SaveOffset(TimeSpan offset)
        {
            try
            {
                // Stored as plain seconds text using the current culture, which LoadOffset parses
                // back with the same culture.
                File.WriteAllText(_offsetFilePath, offset.TotalSeconds.ToString());
                Debug.WriteLine($"[SAVE] Offset: {offset.TotalSeconds:F2}s");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SAVE] Lỗi lưu offset: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns TimeSpan.Zero for a missing, unreadable or unparsable file, the same value
        /// HandleFallbackMode treats as no offset.
        /// </summary>
        private TimeSpan LoadOffset()
        {
            try
            {
                if (File.Exists(_offsetFilePath))
                {
                    var content = File.ReadAllText(_offsetFilePath);
                    if (double.TryParse(content, out double seconds))
                    {
                        return TimeSpan.FromSeconds(seconds);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[LOAD] Lỗi đọc offset: {ex.Message}");
            }
            return TimeSpan.Zero;
        }

        private void SaveCheckpoint(DateTimeOffset time)
        {
            try
            {
                // The round-trip "O" format keeps the +07:00 offset so LoadCheckpoint restores the
                // exact instant.
                File.WriteAllText(_checkpointFilePath, time.ToString("O"));
                Debug.WriteLine($"[SAVE] Checkpoint: {time:O}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SAVE] Lỗi lưu checkpoint: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null for a missing, unreadable or unparsable file, which HandleFallbackMode
        /// treats as first run.
        /// </summary>
        private DateTimeOffset? LoadCheckpoint()
        {
            try
            {
                if (File.Exists(_checkpointFilePath))
                {
                    var content = File.ReadAllText(_checkpointFilePath);
                    if (DateTimeOffset.TryParse(content, out DateTimeOffset time))
                    {
                        return time;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[LOAD] Lỗi đọc checkpoint: {ex.Message}");
            }
            return null;
        }

        private void SaveLastSyncTime(DateTimeOffset time)
        {
            try
            {
                // Write errors are ignored without logging.
                File.WriteAllText(_lastSyncFilePath, time.ToString("O"));
            }
            catch { }
        }

        private DateTimeOffset? LoadLastSyncTime()
        {
            try
            {
                if (File.Exists(_lastSyncFilePath))
                {
                    var content = File.ReadAllText(_lastSyncFilePath);
                    if (DateTimeOffset.TryParse(content, out DateTimeOffset time))
                    {
                        return time;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Disposes the timers but does not reset _hasStarted, so a later Start call will not
        /// recreate them.
        /// </summary>
        public void Stop()
        {
            _uiTimer?.Dispose();
            _syncTimer?.Dispose();
        }

        // Computed properties
        public DateTimeOffset CurrentTime => _timeStart.AddMilliseconds(
            (Stopwatch.GetTimestamp() - _tickStart) * _tickToMilliseconds);

        /// <summary>
        /// A fixed +07:00 with no daylight saving, applied to every network result.
        /// </summary>
        private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);
    }
}
