/*
 * Manages one employee promotion kept as the first entry of the config file's eventForEmp list.
 * Execute takes requests whose prop starts with "emppromo_", maps the web permission name, and
 * rejects a None permission for every action; only a director may save or delete. Save validates
 * the request and checks category ids against the database before it takes FileLock. Under the
 * lock it reloads the config, replaces the list with a single entry, writes it, and builds the
 * reply from the file. Get and Delete hold the same lock, and every reply pairs the current
 * promotion (or null) with the full category list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Khuyến mãi nhân viên trả về cho web. Dạng JSON:
    /// { "Event_Name": "...", "Product_Percent":5, "Game_Percent":5,
    ///   "Category_Ids": [1,2,3], "Start_Date":"2026-07-01", "End_Date":"2026-08-01", "Is_Running":true }
    /// </summary>
    public class EmpPromoDto
    {
        public string Event_Name { get; set; }
        public int Product_Percent { get; set; }
        public int Game_Percent { get; set; }
        public List<int> Category_Ids { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        /// <summary>
        /// Current computes this from the stored start and end times against the precise clock on
        /// every read; it is not saved.
        /// </summary>
        public bool Is_Running { get; set; }
    }

    /// <summary>
    /// The percents are nullable so that Save can reject a value that was left out instead of
    /// reading it as 0; the dates are strings that Save parses exactly as yyyy-MM-dd.
    /// </summary>
    public class EmpPromoRequest
    {
        public string Event_Name { get; set; }
        public int? Product_Percent { get; set; }
        public int? Game_Percent { get; set; }
        public List<int> Category_Ids { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
    }

    /// <summary>
    /// Quản lý khuyến mãi nhân viên (1 khuyến mãi duy nhất, lưu ở cấu hình "eventForEmp"):
    /// - Lưu qua ConfigManager mỗi lần thay đổi, luôn đọc lại từ file.
    ///   KHÔNG dùng giá trị cache trong bộ nhớ.
    /// - KẾ TOÁN / GIÁM ĐỐC được xem; chỉ GIÁM ĐỐC được chỉnh sửa hoặc xóa.
    /// - Chỉ kiểm tra theo quyền, KHÔNG truyền PC_Info.
    /// </summary>
    public static class EmpPromoService
    {
        public static bool Handles(string prop)
        {
            // A null prop is never handled, so it never reaches Execute's default branch from
            // here.
            return prop != null && prop.StartsWith("emppromo_");
        }

        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                var perm = StockMath.PermissionFromName(webPermission);
                // A None permission stops reads as well as writes, before the switch runs.
                if (perm == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                bool isDirector = perm == StockPermission.Director;

                switch (prop)
                {
                    case "emppromo_get":
                        return Get();
                    case "emppromo_save":
                        // The role check runs before Parse, so a non-director's payload is never
                        // deserialized.
                        if (!isDirector) return Fail("Chỉ Giám Đốc mới được thay đổi khuyến mãi nhân viên (ảnh hưởng trực tiếp tiền thanh toán).");
                        // Parse never returns null, so Save can read req's fields without a check.
                        return Save(Parse(dataJson));
                    case "emppromo_delete":
                        if (!isDirector) return Fail("Chỉ Giám Đốc mới được xóa khuyến mãi nhân viên.");
                        return Delete();
                    default:
                        return Fail("Yêu cầu không hợp lệ: " + prop);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including bad JSON or a database error, becomes a failed result
                // carrying its message; the stack trace only goes to the console.
                Console.WriteLine("[EmpPromoService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static EmpPromoRequest Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new EmpPromoRequest();
            // A JSON body of "null" deserializes to null and is also replaced, so an empty request
            // reaches Save and fails on the missing name.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<EmpPromoRequest>(json) ?? new EmpPromoRequest();
        }

        /// <summary>
        /// Serializes each load-modify-save of the config here; being internal, other code in the
        /// assembly can take the same lock.
        /// </summary>
        internal static readonly object FileLock = new object();

        private static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult Ok(object data)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        private static StockResult Current()
        {
            // The config is reloaded on each call, so the reply shows what is on disk after a save
            // or delete.
            var cfg = ConfigManager.LoadConfig();                              // FRESH từ file
            // A null list counts as empty, and only the first entry is ever read.
            var ev = (cfg.eventForEmp ?? new List<Lorrovan.Models.EventForEmp>()).FirstOrDefault();

            List<object> categories;
            // Categories are sorted by Id and materialized before the projection, so the anonymous
            // objects are built in memory.
            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
                categories = db.Menu_Categorys.OrderBy(c => c.Id).ToList()
                    .Select(c => (object)new { id = c.Id, name = c.Vn_Category_Name }).ToList();

            EmpPromoDto current = null;
            if (ev != null)
            {
                DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                current = new EmpPromoDto
                {
                    Event_Name = ev.eventName,
                    Product_Percent = ev.eventProductPercent,
                    Game_Percent = ev.eventGamePercent,
                    Category_Ids = ev.eventCategory ?? new List<int>(),
                    Start_Date = ev.eventStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    End_Date = ev.eventEndDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    Is_Running = ev.eventStartDate <= now && now <= ev.eventEndDate
                };
            }

            // When no promotion exists, current is null but the client still receives the
            // categories.
            return Ok(new { current = current, categories = categories });
        }

        private static StockResult Get()
        {
            lock (FileLock)
            {
                return Current();
            }
        }

        private static StockResult Save(EmpPromoRequest req)
        {
            StockResult outcome = null;
            // Checks run in order and the first failure wins; each branch sets outcome, so it is
            // never null at the return.
            if (string.IsNullOrWhiteSpace(req.Event_Name))
                outcome = Fail("Cần nhập tên khuyến mãi cho nhân viên.");
            else if (req.Product_Percent == null || req.Game_Percent == null
                     || req.Product_Percent < 0 || req.Product_Percent > 100
                     || req.Game_Percent < 0 || req.Game_Percent > 100)
                outcome = Fail("% giảm đồ và % giảm giờ phải từ 0 đến 100.");
            else
            {
                // A null date becomes "", which fails the exact parse; the invariant culture keeps
                // parsing the same on any machine locale.
                DateTime start, end;
                if (!DateTime.TryParseExact(req.Start_Date ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out start)
                    || !DateTime.TryParseExact(req.End_Date ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out end))
                    outcome = Fail("Ngày bắt đầu / kết thúc không hợp lệ.");
                else if (start > end)
                    outcome = Fail("Ngày bắt đầu phải trước hoặc cùng ngày kết thúc.");
                else
                {
                    // Duplicates are dropped first. Each remaining id is then checked with its own
                    // query, and any unknown id returns before the config is touched.
                    var categoryIds = (req.Category_Ids ?? new List<int>()).Distinct().ToList();
                    if (categoryIds.Count > 0)
                    {
                        using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
                            if (categoryIds.Any(id => !db.Menu_Categorys.Any(c => c.Id == id)))
                                return Fail("Danh mục không hợp lệ.");
                    }

                    // The lock covers reload, replace, save and re-read, so a concurrent Get or
                    // Delete cannot see or overwrite a half-finished change.
                    lock (FileLock)
                    {
                        var cfg = ConfigManager.LoadConfig();
                        // prev is read only to carry over its creation time; a default value
                        // counts as unset and is replaced with the clock's current time.
                        var prev = (cfg.eventForEmp ?? new List<Lorrovan.Models.EventForEmp>()).FirstOrDefault();
                        // The whole list is replaced by one entry. Its end is stored as the last
                        // second of the end day (day D becomes D 23:59:59), so the inclusive check
                        // in Current keeps the promotion running through that day.
                        cfg.eventForEmp = new List<Lorrovan.Models.EventForEmp>
                        {
                            new Lorrovan.Models.EventForEmp
                            {
                                // Trimming is safe here because names that are only whitespace
                                // were rejected above.
                                eventName = req.Event_Name.Trim(),
                                eventProductPercent = req.Product_Percent.Value,
                                eventGamePercent = req.Game_Percent.Value,
                                eventCategory = categoryIds,
                                eventStartDate = start.Date,
                                eventEndDate = end.Date.AddDays(1).AddSeconds(-1),
                                eventCreatedDate = (prev != null && prev.eventCreatedDate != default(DateTime))
                                    ? prev.eventCreatedDate
                                    : PreciseClockService.Instance.CurrentTime.DateTime
                            }
                        };
                        ConfigManager.SaveConfig(cfg);                          // LƯU NGAY XUỐNG ĐĨA
                        // Current takes FileLock again on the same thread; lock is re-entrant, so
                        // this does not deadlock.
                        outcome = Current();                                   // từ file vừa lưu
                    }
                }
            }
            return outcome;
        }

        private static StockResult Delete()
        {
            lock (FileLock)
            {
                var cfg = ConfigManager.LoadConfig();
                // An empty list rather than null is stored, and Current then returns current as
                // null.
                cfg.eventForEmp = new List<Lorrovan.Models.EventForEmp>();
                ConfigManager.SaveConfig(cfg);                                 // LƯU NGAY XUỐNG ĐĨA
                return Current();
            }
        }
    }

    /// <summary>
    /// Every field is nullable or a string, so a value missing from the JSON stays null instead of
    /// becoming 0.
    /// </summary>
    public class CustomerRequest
    {
        public int? Id { get; set; }
        public string Key { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public int? Page { get; set; }
        public int? Page_Size { get; set; }
        public string Real_Name { get; set; }
        public string Display_Name { get; set; }
        public string Number_Phone { get; set; }
        public string Date_Of_Birth { get; set; }
        public int? Discount { get; set; }
        public int? Discount_Product { get; set; }
        public int? Accumulate { get; set; }
        public int? Card_Id { get; set; }
        public int? Training_Card_Id { get; set; }
        public string Exp_Date { get; set; }
    }
}
