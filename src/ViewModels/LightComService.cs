/*
 * Serves web requests that read and change which serial ports the two table-light devices use,
 * type 1 and type 2, stored as rows of Setting_Coms. Execute checks the caller's permission and
 * routes by request name. Init reports each device's stored port, whether that port exists on this
 * machine, and whether the live connection is open. Save and delete change the row under a shared
 * lock, refresh the WPF cache, then queue a port reload on the WPF dispatcher. A successful save
 * or delete ends by returning the same result as init, so the caller gets the fresh state back.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Cài đặt cổng kết nối đèn bàn bi-da (Setting_Coms, Type_Com=1 dây / 2 không dây).
    /// Thay đổi cổng được áp dụng cho app WPF ngay lập tức - không cần khởi động lại.
    /// </summary>
    public static class LightComService
    {
        /// <summary>
        /// A null name returns false instead of throwing. Any name with this prefix is claimed
        /// here, even one Execute later rejects as unknown.
        /// </summary>
        public static bool Handles(string prop) => prop != null && prop.StartsWith("lightcom_");

        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // The permission check runs before routing, so a caller with no permission cannot
                // read the settings through init either.
                var perm = StockMath.PermissionFromName(webPermission);
                if (perm == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                bool isDirector = perm == StockPermission.Director;

                switch (prop)
                {
                    case "lightcom_init":
                        return Init();
                    // Only the director role may save or delete, and the request body is parsed
                    // only after that check passes.
                    case "lightcom_save":
                        return isDirector
                            ? Save(Parse<LightComRequest>(dataJson))
                            : DirectorOnly();
                    case "lightcom_delete":
                        return isDirector
                            ? Delete(Parse<LightComRequest>(dataJson))
                            : DirectorOnly();
                    default:
                        return Fail("Yêu cầu không hợp lệ: " + prop);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result instead of propagating, after being logged
                // with its stack trace; this includes a malformed JSON body from Parse and
                // database errors.
                Console.WriteLine("[LightComService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static T Parse<T>(string json) where T : new()
        {
            // Empty input and the JSON literal null both yield a fresh T, so Save and Delete never
            // receive a null request and rely on their own checks of Type_Com and Port.
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T result = JsonConvert.DeserializeObject<T>(json);
            return result == null ? new T() : result;
        }

        private static StockResult Fail(string message) =>
            new StockResult { Status = false, Err_Content = message };

        private static StockResult DirectorOnly() =>
            Fail("Chỉ Giám Đốc mới được thay đổi cài đặt đèn.");

        /// <summary>Danh sách cổng COM trên máy, sắp xếp COM1..COM256 đúng thứ tự số.</summary>
        private static List<string> Ports()
        {
            try
            {
                // Sorting by length first keeps numeric order for names with the same prefix: COM2
                // (4 chars) comes before COM10 (5 chars), which plain string order would reverse.
                // Duplicates are removed first. If the ports cannot be enumerated, the result is
                // an empty list, which makes every save fail validation.
                return SerialPort.GetPortNames().Distinct()
                    .OrderBy(p => p.Length).ThenBy(p => p).ToList();
            }
            catch { return new List<string>(); }
        }

        private static bool IsOpen(int typeCom)
        {
            try
            {
                var instance = HomePageMVVM2025.Instance;
                // Type 1 maps to the wired serial object and any other value to the wireless one.
                // Any exception while reading the instance counts as not open.
                var serial = typeCom == 1 ? instance.serialWire : instance.serialWireless;
                return serial != null && serial.IsOpen;
            }
            catch { return false; }
        }

        private static StockResult Init()
        {
            var ports = Ports();
            var devices = new List<LightComDto>();
            using (var db = new BilliardsDatabaseEntities())
            {
                var rows = db.Setting_Coms.ToList();
                // Exactly two devices are always reported, one per type, even when no row exists.
                // A missing row gives an empty port and Port_Present false. If several rows share
                // a type, the first one found is used.
                foreach (int type in new[] { 1, 2 })
                {
                    var rec = rows.FirstOrDefault(r => r.Type_Com == type);
                    string port = rec?.Setting_Com ?? "";
                    devices.Add(new LightComDto
                    {
                        Type_Com = type,
                        Port = port,
                        Port_Present = port.Length > 0 && ports.Contains(port),
                        Is_Open = IsOpen(type)
                    });
                }
            }
            return new StockResult
            {
                Status = true,
                Err_Content = "",
                Data = new { Devices = devices, Ports = ports }
            };
        }

        private static string Validate(LightComRequest req, List<string> ports, out string port)
        {
            // The port is trimmed before the checks, and the trimmed value is what Save stores.
            // Presence is an exact, case-sensitive match against the system port names.
            port = (req.Port ?? "").Trim();
            if (req.Type_Com != 1 && req.Type_Com != 2)
                return "Loại thiết bị không hợp lệ.";
            if (port.Length == 0)
                return "Cần chọn cổng COM.";
            if (!ports.Contains(port))
                return "Cổng " + port + " không có trên máy chạy phần mềm. Cắm lại thiết bị rồi tải lại danh sách.";
            return null;
        }

        /// <summary>
        /// Serializes Save and Delete, so that checking for a port clash and the write that follows
        /// cannot interleave with another change.
        /// </summary>
        private static readonly object WriteLock = new object();

        private static StockResult Save(LightComRequest req)
        {
            bool changed;
            lock (WriteLock)
            {
                var ports = Ports();
                string port;
                string error = Validate(req, ports, out port);
                if (error != null) return Fail(error);

                using (var db = new BilliardsDatabaseEntities())
                {
                    // A port already saved for the other device type is refused, compared
                    // case-insensitively.
                    int other = req.Type_Com == 1 ? 2 : 1;
                    var otherRec = db.Setting_Coms.FirstOrDefault(c => c.Type_Com == other);
                    if (otherRec != null &&
                        string.Equals(otherRec.Setting_Com, port, StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail("Cổng " + port + " đang được dùng cho thiết bị còn lại.");
                    }

                    var rec = db.Setting_Coms.FirstOrDefault(c => c.Type_Com == req.Type_Com);
                    if (rec == null)
                    {
                        db.Setting_Coms.Add(new Setting_Coms
                        {
                            Setting_Com = port,
                            Type_Com = req.Type_Com
                        });
                        changed = true;
                    }
                    else
                    {
                        // When the stored port differs only in letter case, changed is false. The
                        // new value is then not saved, and the WPF side is not touched.
                        changed = !string.Equals(rec.Setting_Com, port, StringComparison.OrdinalIgnoreCase);
                        rec.Setting_Com = port;
                    }
                    if (changed) db.SaveChanges();
                }

                if (changed)
                {
                    // The cache refresh comes before the dispatcher work is queued, because
                    // RefreshSettingCom reads from that cache.
                    WpfCacheRefresher.Refresh(false, typeof(Setting_Coms));
                    ApplyOnWpf(req.Type_Com, port);
                }
            }
            return Init();
        }

        private static StockResult Delete(LightComRequest req)
        {
            if (req.Type_Com != 1 && req.Type_Com != 2)
                return Fail("Loại thiết bị không hợp lệ.");

            lock (WriteLock)
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var rec = db.Setting_Coms.FirstOrDefault(c => c.Type_Com == req.Type_Com);
                    // Deleting a type that has no row is not an error; the cache refresh and WPF
                    // reload still run.
                    if (rec != null)
                    {
                        db.Setting_Coms.Remove(rec);
                        db.SaveChanges();
                    }
                }
                WpfCacheRefresher.Refresh(false, typeof(Setting_Coms));
                RefreshOnWpf();
            }
            return Init();
        }

        /// <summary>
        /// Nếu cổng đổi thì đóng kết nối đèn cũ trước, rồi để RefreshSettingCom nạp lại
        /// từ cache. Sau đó đợi khoảng 1,5 giây.
        /// </summary>
        private static void ApplyOnWpf(int typeCom, string newPort)
        {
            var app = Application.Current;
            if (app == null) return;
            // BeginInvoke only queues the work on the UI thread and returns at once. The old
            // connection is closed only when it is open on a different port; RefreshSettingCom
            // then loads the new port.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var instance = HomePageMVVM2025.Instance;
                    var serial = typeCom == 1 ? instance.serialWire : instance.serialWireless;
                    if (serial != null && serial.IsOpen &&
                        !string.Equals(serial.PortName, newPort, StringComparison.OrdinalIgnoreCase))
                    {
                        serial.Close();
                    }
                    instance.RefreshSettingCom();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[LightComService] Áp dụng cổng lỗi: " + ex.Message);
                }
            }));
            // The sleep blocks the calling thread while WriteLock is still held, delaying the Init
            // that Save returns. This gives the queued action time to run before Is_Open is read,
            // but it does not wait for that action to finish. With no WPF application the method
            // returns before queuing or sleeping.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>Nạp lại cổng từ cache.</summary>
        private static void RefreshOnWpf()
        {
            var app = Application.Current;
            if (app == null) return;
            // Unlike ApplyOnWpf, this closes no open connection and does not wait.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { HomePageMVVM2025.Instance.RefreshSettingCom(); }
                catch (Exception ex)
                {
                    Console.WriteLine("[LightComService] Làm mới cài đặt lỗi: " + ex.Message);
                }
            }));
        }
    }
}
