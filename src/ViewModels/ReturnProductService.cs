/*
 * Serves a log of returned stock. Execute accepts requests whose name starts with
 * "returnproduct_", checks permission, opens one database context and dispatches to Init or List.
 * Both read the club's opening and closing times, turn calendar dates into a business-day window,
 * and pass that window with staff, category and area filters to Query. Query builds numbered rows
 * with table names. Every outcome, including exceptions, comes back as a StockResult carrying
 * Status and a message rather than as a throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    public static class ReturnProductService
    {
        /// <summary>
        /// Execute recognises only two of the names this accepts; any other name with the prefix
        /// reaches the default case and fails.
        /// </summary>
        public static bool Handles(string prop) => prop != null && prop.StartsWith("returnproduct_");

        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // A permission that maps to None ends the request before any database work.
                if (StockMath.PermissionFromName(webPermission) == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                // The context lives for one call only; Init, List and Query all use it inside this
                // block.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        case "returnproduct_init": return Init(db);
                        // A missing body parses to a default request, whose null filters List
                        // turns into the "all" values.
                        case "returnproduct_list": return List(db, Parse<ReturnProductRequest>(dataJson));
                        default: return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is written to the console with its stack trace and returned as a
                // failed result, so callers never see a throw from here.
                Console.WriteLine("[ReturnProductService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static T Parse<T>(string json) where T : new()
        {
            // Blank input and a JSON literal null both yield a new T, so callers never receive
            // null.
            if (string.IsNullOrWhiteSpace(json)) return new T();
            var d = JsonConvert.DeserializeObject<T>(json);
            return d ?? new T();
        }

        private static StockResult Fail(string message) => new StockResult { Status = false, Err_Content = message };
        private static StockResult Ok(object data) => new StockResult { Status = true, Err_Content = "", Data = data };

        /// <summary>
        /// Only the first Club_Info row is read, and only the time-of-day part of its start and end
        /// is kept. It returns false if either is missing, leaving both outputs at zero.
        /// </summary>
        private static bool TryGetClubTimes(BilliardsDatabaseEntities db, out TimeSpan start, out TimeSpan end)
        {
            start = TimeSpan.Zero; end = TimeSpan.Zero;
            var club = db.Club_Info.FirstOrDefault();
            if (club == null || club.Start_Time == null || club.End_Time == null) return false;
            start = club.Start_Time.Value.TimeOfDay;
            end = club.End_Time.Value.TimeOfDay;
            return true;
        }

        private static StockResult Init(BilliardsDatabaseEntities db)
        {
            if (!TryGetClubTimes(db, out TimeSpan cStart, out TimeSpan cEnd))
                return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Before opening time the business day is still the previous date: with opening at
            // 10:00, a clock reading 02:00 on the 5th gives the 4th as today.
            var today = (now.TimeOfDay < cStart ? now.AddDays(-1) : now).Date;

            var staffs = db.Users.OrderBy(u => u.Real_Name).ToList()
                .Select(u => new { Id = u.Id, Name = u.Real_Name }).ToList();
            var categories = db.Menu_Categorys.OrderBy(c => c.Vn_Category_Name).ToList()
                .Select(c => new { Id = c.Id, Name = c.Vn_Category_Name }).ToList();
            var areas = new[] { new { Id = 0, Name = "BAR/Thu Ngân" }, new { Id = 1, Name = "Bếp" } };

            // The first load shows the current business day only, with all staff (0), all
            // categories (0) and both areas (2).
            var rows = Query(db, today + cStart, SupplierInputService.DayRangeEnd(today, cStart, cEnd), 0, 0, 2);

            return Ok(new
            {
                Today_Date = today.ToString("yyyy-MM-dd"),
                Default_Start_Date = today.ToString("yyyy-MM-dd"),
                Open_Time = cStart.ToString(@"hh\:mm"),
                Close_Time = cEnd.ToString(@"hh\:mm"),
                Staffs = staffs,
                Categories = categories,
                Areas = areas,
                Rows = rows
            });
        }

        private static StockResult List(BilliardsDatabaseEntities db, ReturnProductRequest req)
        {
            if (!TryGetClubTimes(db, out TimeSpan cStart, out TimeSpan cEnd))
                return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");
            if (!DateTime.TryParseExact(req.Start_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd)
                || !DateTime.TryParseExact(req.End_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ed))
                return Fail("Ngày lọc không hợp lệ.");
            // Equal dates are allowed and cover a single business day.
            if (ed < sd) return Fail("Đến ngày phải sau hoặc bằng từ ngày.");

            // The window runs from opening time on the start date to the end that DayRangeEnd
            // gives for the end date; absent filters fall back to 0, 0 and 2.
            return Ok(new { Rows = Query(db, sd.Date + cStart, SupplierInputService.DayRangeEnd(ed, cStart, cEnd),
                req.Id_Staff ?? 0, req.Id_Category ?? 0, req.Id_Area ?? 2) });
        }

        // Stock-return log over the date range (Created_Date). Staff (Id 0 = All) / category (0 = All) /
        // area (2 = All, 0 = BAR/Thu Ngân, 1 = Bếp — via Product_Categorys.Active) / table names.
        internal static List<ReturnProductDto> Query(BilliardsDatabaseEntities db, DateTime from, DateTime to,
            int idStaff, int idCategory, int idArea)
        {
            // Both bounds are inclusive.
            var q = db.Return_Products.Where(c => c.Created_Date >= from && c.Created_Date <= to);
            if (idStaff != 0) q = q.Where(c => c.Id_Staff == idStaff);

            if (idCategory != 0)
            {
                // Matching product ids are loaded into memory first, and the return rows are then
                // filtered against that list.
                var pids = db.Product_Categorys.Where(p => p.Category_Id == idCategory).Select(p => p.Id).ToList();
                q = q.Where(c => pids.Contains((int)c.Id_Product));
            }
            // Area 2 means no area filter; 0 and 1 are compared with Product_Categorys.Active.
            // When category and area filters both apply, a row must pass both.
            if (idArea != 2)
            {
                var pids = db.Product_Categorys.Where(p => p.Active == idArea).Select(p => p.Id).ToList();
                q = q.Where(c => pids.Contains((int)c.Id_Product));
            }

            // Newest first, so Stt 1 is the latest return.
            var list = q.OrderByDescending(c => c.Created_Date).ToList();

            var tableIds = list.Where(r => r.Id_Table.HasValue).Select(r => r.Id_Table.Value).Distinct().ToList();
            // Tables are queried only when some row references one, using a single query over the
            // distinct ids.
            var tableNames = tableIds.Count == 0 ? new Dictionary<int, string>()
                : db.Tables.Where(t => tableIds.Contains(t.Id)).ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);

            var result = new List<ReturnProductDto>(list.Count);
            int stt = 0;
            foreach (var r in list)
            {
                // Stt counts from 1 in the sorted order and is independent of Id.
                stt++;
                // Table_Name is "Unknown" when the row has no table or its id is not found, and
                // null quantities become 0.
                result.Add(new ReturnProductDto
                {
                    Id = r.Id,
                    Stt = stt,
                    Created_Date = r.Created_Date?.ToString("yyyy-MM-dd HH:mm:ss"),
                    Table_Name = (r.Id_Table.HasValue && tableNames.TryGetValue(r.Id_Table.Value, out var n)) ? n : "Unknown",
                    Name_Product = r.Name_Product,
                    Current_Quantity = r.Current_Quantity ?? 0,
                    Quantity_Product = r.Quantity_Product ?? 0,
                    Reason_Product = r.Reason_Product,
                    Name_Staff = r.Name_Staff
                });
            }
            return result;
        }
    }
}
