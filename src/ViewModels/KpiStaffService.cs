/*
 * Serves two "kpi_" requests against the database: a first load that returns filter choices plus a
 * summary for the current business day, and a filtered, paged listing of order rows. Execute
 * checks the permission, opens a context with change tracking, lazy loading and proxies off, then
 * picks the handler by prop. Both handlers read the club's opening and closing times and turn
 * dates into a time window for Query. Query filters rows by paid date and optional ids, totals the
 * whole match, then pages it and resolves table, user and customer names in batched lookups. Any
 * exception becomes a failed result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Lorrovan.Models;
using Lorrovan.ViewModels;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Dates are "yyyy-MM-dd" strings and null ids mean no filter; a null Id_Area becomes 2, which
    /// skips the area filter. A Limit of zero or less uses 100, larger values are capped at 500,
    /// and a negative Offset counts as 0.
    /// </summary>
    public class KpiRequest
    {
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Id_Staff { get; set; }
        public int? Id_Product { get; set; }
        public int? Id_Category { get; set; }
        public int? Id_Area { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
    }
}

namespace Lorrovan.ViewModels
{
    /// <summary>KPI nhân viên: một round trip khởi tạo, truy vấn lọc ghi nhận tại Ouput_Orders.</summary>
    public static class KpiStaffService
    {
        private const int DefaultPage = 100;
        private const int MaxPage = 500;

        /// <summary>
        /// Any prop with the prefix returns true, even one that Execute then rejects in its default
        /// branch with an invalid-request failure.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop != null && prop.StartsWith("kpi_");
        }

        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // The permission is checked before any database work, so a caller without
                // permission never opens a context.
                if (StockMath.PermissionFromName(webPermission) == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    // Both handlers only read data, so change detection, lazy loading and proxies
                    // are turned off for this short-lived context.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    db.Configuration.LazyLoadingEnabled = false;
                    db.Configuration.ProxyCreationEnabled = false;
                    switch (prop)
                    {
                        case "kpi_init": return Init(db);
                        case "kpi_list": return List(db, Parse<KpiRequest>(dataJson));
                        default: return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from JSON parsing and from the queries both end here and come back as
                // a failed result, not a throw.
                Console.WriteLine("[KpiStaffService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Empty or whitespace JSON, or JSON that deserializes to null such as "null", gives a
        /// default object. For KpiRequest, its null dates then make List fail date parsing.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T parsed = JsonConvert.DeserializeObject<T>(json);
            return parsed == null ? new T() : parsed;
        }

        private static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult Ok(object data)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        /// <summary>
        /// Reads the first Club_Info row and keeps only the time-of-day part of its stored times.
        /// It returns false when the row or either time is missing.
        /// </summary>
        private static bool TryGetClubTimes(BilliardsDatabaseEntities db, out TimeSpan start, out TimeSpan end)
        {
            start = TimeSpan.Zero;
            end = TimeSpan.Zero;
            Club_Info info = db.Club_Info.FirstOrDefault();
            if (info == null || info.Start_Time == null || info.End_Time == null) return false;
            start = info.Start_Time.Value.TimeOfDay;
            end = info.End_Time.Value.TimeOfDay;
            return true;
        }

        private static StockResult Init(BilliardsDatabaseEntities db)
        {
            TimeSpan start, end;
            if (!TryGetClubTimes(db, out start, out end)) return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");
            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Before opening time the business day is still the previous date. With opening at
            // 08:00 and the clock at 02:30, day becomes yesterday's date.
            DateTime day = (now.TimeOfDay < start ? now.AddDays(-1) : now).Date;
            // Only the dates are set, so the summary covers every staff member and product and
            // returns the first page of 100 rows.
            KpiRequest req = new KpiRequest
            {
                Start_Date = day.ToString("yyyy-MM-dd"),
                End_Date = day.ToString("yyyy-MM-dd")
            };
            return Ok(new
            {
                start_date = day.ToString("yyyy-MM-dd"),
                end_date = day.ToString("yyyy-MM-dd"),
                club_open_time = start.ToString("hh\\:mm"),
                club_close_time = end.ToString("hh\\:mm"),
                staffs = db.Users.OrderBy(u => u.Real_Name).ToList().Select(u => new { id = u.Id, name = u.Real_Name }).ToList(),
                categories = db.Menu_Categorys.OrderBy(c => c.Vn_Category_Name).ToList().Select(c => new { id = c.Id, name = c.Vn_Category_Name }).ToList(),
                apps = new[] { new { id = 0, name = "BAR/Thu Ngân" }, new { id = 1, name = "Bếp" } },
                products = db.Product_Categorys.OrderBy(p => p.Vn_Product_Name).ToList().Select(p => new { id = p.Id, name = p.Vn_Product_Name }).ToList(),
                summary = Query(db, req, day + start, SupplierInputService.DayRangeEnd(day, start, end))
            });
        }

        private static StockResult List(BilliardsDatabaseEntities db, KpiRequest req)
        {
            TimeSpan start, end;
            if (!TryGetClubTimes(db, out start, out end)) return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");

            DateTime from;
            DateTime to;
            // Both strings must match the format exactly, so a month or day without zero padding
            // fails, as does a null date.
            if (!DateTime.TryParseExact(req.Start_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact(req.End_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
                return Fail("Ngày lọc không hợp lệ.");
            // Equal dates are allowed and cover a single business day.
            if (to < from) return Fail("Đến ngày phải sau hoặc bằng từ ngày.");
            return Ok(Query(db, req, from.Date + start, SupplierInputService.DayRangeEnd(to, start, end)));
        }

        private static object Query(BilliardsDatabaseEntities db, KpiRequest req, DateTime from, DateTime to)
        {
            int idStaff = req.Id_Staff ?? 0;
            int idProduct = req.Id_Product ?? 0;
            int idCategory = req.Id_Category ?? 0;
            int idArea = req.Id_Area ?? 2;
            // The window is inclusive at both ends, and rows with a null Paid_Date never match.
            IQueryable<Ouput_Orders> query = db.Ouput_Orders.AsNoTracking().Where(c => c.Paid_Date >= @from && c.Paid_Date <= to);
            // The staff filter compares against Status, the same field later shown as staff_name.
            if (idStaff != 0) query = query.Where(c => c.Status == idStaff);
            if (idProduct != 0) query = query.Where(c => c.Id_Product == idProduct);
            if (idCategory != 0)
            {
                // The category filter and the area filter each fetch matching product ids first
                // and then apply them with Contains. When both are set, a row must pass both, and
                // an empty id list matches no rows.
                List<int> ids = db.Product_Categorys.Where(p => p.Category_Id == idCategory).Select(p => p.Id).ToList();
                query = query.Where(c => ids.Contains((int)c.Id_Product));
            }
            if (idArea != 2)
            {
                List<int> ids = db.Product_Categorys.Where(p => p.Active == idArea).Select(p => p.Id).ToList();
                query = query.Where(c => ids.Contains((int)c.Id_Product));
            }
            // The count and sums cover the full filtered set before paging, so they stay the same
            // whatever Offset and Limit are.
            int total = query.Count();
            // The cast to long? makes Sum over no rows return null, which then becomes 0 instead
            // of throwing.
            long amount = query.Sum(c => (long?)c.Product_Price) ?? 0L;
            long quantity = query.Sum(c => (long?)c.Product_Quantity) ?? 0L;
            // A Limit of 0 gives 100, 1000 gives 500, and 50 stays 50.
            int limit = req.Limit <= 0 ? DefaultPage : Math.Min(req.Limit, MaxPage);
            int offset = Math.Max(0, req.Offset);
            List<Ouput_Orders> rows = query
                .OrderByDescending(c => c.Paid_Date).ThenByDescending(c => c.Id)
                .Skip(offset).Take(limit).ToList();
            List<int> tableIds = rows.Where(o => o.Id_Table.HasValue).Select(o => o.Id_Table.Value).Distinct().ToList();
            // The ids from Status and Id_Staff are merged, so one Users query resolves both
            // staff_name and user_app.
            List<int> userIds = rows
                .Where(o => o.Status.HasValue).Select(o => o.Status.Value)
                .Union(rows.Where(o => o.Id_Staff.HasValue).Select(o => o.Id_Staff.Value)).Distinct().ToList();
            List<int> customerIds = rows.Where(o => o.Id_Customer.HasValue).Select(o => o.Id_Customer.Value).Distinct().ToList();
            // An empty id list skips the query and uses an empty dictionary.
            Dictionary<int, string> tables = tableIds.Count == 0
                ? new Dictionary<int, string>() : db.Tables.Where(t => tableIds.Contains(t.Id)).ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            Dictionary<int, string> users = userIds.Count == 0
                ? new Dictionary<int, string>() : db.Users.Where(u => userIds.Contains(u.Id)).ToList().ToDictionary(u => u.Id, u => u.Real_Name);
            Dictionary<int, string> customers = customerIds.Count == 0
                ? new Dictionary<int, string>() : db.Customers.Where(c => customerIds.Contains(c.Id)).ToList().ToDictionary(c => c.Id, c => c.Real_Name);
            List<object> data = new List<object>(rows.Count);
            // Numbering continues from the offset: with offset 100, the rows are numbered 101, 102
            // and so on.
            int order = offset;
            foreach (Ouput_Orders c in rows)
            {
                order = order + 1;
                data.Add(new
                {
                    id = c.Id,
                    order_number = order,
                    create_date = c.Created_Date.HasValue ? c.Created_Date.Value.ToString("yyyy-MM-dd HH:mm:ss") : null,
                    pay_date = c.Paid_Date.HasValue ? c.Paid_Date.Value.ToString("yyyy-MM-dd HH:mm:ss") : null,
                    table_name = CachedName(tables, c.Id_Table),
                    customer_name = CachedName(customers, c.Id_Customer),
                    staff_name = CachedName(users, c.Status),
                    user_app = CachedName(users, c.Id_Staff),
                    product_name = c.Product_Name,
                    product_quantity_count = c.Product_Quantity ?? 0,
                    product_base_price = c.Price_Unit ?? 0,
                    product_price_count = c.Product_Price ?? 0
                });
            }
            return new
            {
                total_rows = total,
                total_quantity = quantity,
                total_amount = amount,
                offset = offset,
                has_more = offset + rows.Count < total,
                data = data
            };
        }

        /// <summary>
        /// Returns "Unknown" when the id is null, missing from the dictionary, or mapped to a null
        /// name.
        /// </summary>
        internal static string CachedName(Dictionary<int, string> d, int? id)
        {
            string name;
            return id.HasValue && d.TryGetValue(id.Value, out name) && name != null ? name : "Unknown";
        }
    }
}
