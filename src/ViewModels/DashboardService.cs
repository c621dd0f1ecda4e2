/*
 * Builds the dashboard payload for the "dashboard_get" request. Execute rejects callers without
 * permission, opens a read-only context and hands it to Get. Get defines a "logic day" that begins
 * at the club's opening time and loads the last seven logic days of Accumulates into memory once.
 * It reuses those rows for today's and yesterday's totals and for a seven-day revenue series. It
 * then adds product and category rankings, open-table figures and lists from other services, all
 * bounded by today's window, and wraps everything in a StockResult.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>Trang TỔNG QUAN (Dashboard): số liệu ngày/tuần (logic-day), top sản phẩm/danh mục,
    /// top sự kiện, hoá đơn mới và chi phí nhập kho.
    /// Sự kiện/hoá đơn 0đ lấy qua <see cref="RevenueInsights"/>,
    /// chi phí nhập kho qua <see cref="SupplierInputService"/>.
    /// prop = <c>dashboard_get</c>.</summary>
    public static class DashboardService
    {
        public static bool Handles(string prop) => prop == "dashboard_get";

        /// <summary>
        /// Execute does not call Handles itself; prop is used only in the error log. Any exception
        /// becomes a failed result that carries its message.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // Chỉ Giám Đốc / Kế Toán — Nhân viên bị chối.
                if (StockMath.PermissionFromName(webPermission) == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The context only reads, so change detection, lazy loading and proxies are
                    // switched off; every value must come from explicit projections.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    db.Configuration.LazyLoadingEnabled = false;
                    db.Configuration.ProxyCreationEnabled = false;
                    return Get(db);
                }
            }
            catch (Exception e) { Console.WriteLine($"[DashboardService] {prop} lỗi: {e.Message}\n{e.StackTrace}"); return Fail("Lỗi xử lý: " + e.Message); }
        }

        private static StockResult Fail(string message) => new() { Status = false, Err_Content = message };
        private static StockResult Ok(object data) => new() { Status = true, Err_Content = "", Data = data };

        /// <summary>
        /// AccRow is an in-memory copy of one Accumulates row, with every null amount turned into 0
        /// so the sums below never meet null.
        /// </summary>
        private class AccRow
        {
            public DateTime At;
            public long Game, Product, Price, DiscGame, DiscProduct, TaxGame, TaxProduct, UpGame, UpProduct, AMinus;
        }
        private class Totals
        {
            public int Invoices; public long Collected, Game, Product, DiscGame, DiscProduct, Input, GrossGame, GrossProduct, AMinus;
            /// <summary>
            /// collected is Price minus the input-order cost of the same window, and discounts adds
            /// A_Minus to the game discount.
            /// </summary>
            public object ToDto() => new
            {
                invoices = Invoices,
                collected = Collected - Input,
                gross_game = GrossGame,
                gross_product = GrossProduct,
                discounts = DiscGame + AMinus,
                discount_products = DiscProduct,
                input = Input,
            };
        }

        private static StockResult Get(BilliardsDatabaseEntities db)
        {
            // Club_Info có thể chưa set (null) → nếu gọi .Value thẳng sẽ InvalidOperationException.
            var club = db.Club_Info.FirstOrDefault();
            // A missing Club_Info row or a null opening or closing time fails here, before any
            // .Value call.
            if (club?.Start_Time == null || club?.End_Time == null)
                return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");
            var start = club.Start_Time.Value.TimeOfDay;
            var end = club.End_Time.Value.TimeOfDay;
            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Before opening time the logic day is still the previous date. With opening at 10:00,
            // a clock reading of 02:00 on the 6th gives a logic day of the 5th.
            var logicToday = (now.TimeOfDay < start ? now.AddDays(-1) : now).Date;
            var logicYesterday = logicToday.AddDays(-1);
            // Six days before today at opening time, so the window covers seven logic days and
            // ends at the next day's opening time.
            var weekStart = logicToday.AddDays(-6) + start;
            var todayStart = logicToday + start;
            var todayEnd = logicToday.AddDays(1) + start;
            var yesterdayStart = logicYesterday + start;
            // Trần truy vấn + lọc logic-day trên kết quả rút gọn.
            var weekQueryEnd = todayEnd.AddSeconds(-1);

            // The time bounds run in SQL; null dates are dropped only after ToList, in memory.
            var rows = db.Accumulates.AsNoTracking().Where(a => a.Created_Date >= weekStart && a.Created_Date <= weekQueryEnd)
                .Select(a => new { a.Created_Date, a.Total_Game, a.Total_Product, a.Total_Price, a.Discount,
                    a.Discount_Product, a.Taxt_Game, a.Taxt_Product, a.Up_Price_Game, a.Up_Price_Product, a.A_Minus })
                .ToList().Where(a => a.Created_Date != null)
                .Select(a => new AccRow { At = a.Created_Date.Value, Game = a.Total_Game ?? 0, Product = a.Total_Product ?? 0, Price = a.Total_Price ?? 0, DiscGame = a.Discount ?? 0,
                    DiscProduct = a.Discount_Product ?? 0, TaxGame = a.Taxt_Game ?? 0, TaxProduct = a.Taxt_Product ?? 0, UpGame = a.Up_Price_Game ?? 0, UpProduct = a.Up_Price_Product ?? 0, AMinus = a.A_Minus ?? 0 }).ToList();
            // Subtracting the opening time maps a timestamp to its logic day. With opening at
            // 10:00, 01:30 on the 6th becomes 15:30 on the 5th, so the day is the 5th.
            DateTime LogicDay(AccRow r) => (r.At - start).Date;
            // Accumulate rows are picked by logic day only. from and toExclusive bound only the
            // Input_Orders query, whose end is made inclusive by taking one second off.
            Totals Compute(DateTime from, DateTime toExclusive, DateTime logic)
            {
                var queryEnd = toExclusive.AddSeconds(-1);
                var r = rows.Where(x => LogicDay(x) == logic).ToList();
                return new Totals
                {
                    Invoices = r.Count, Collected = r.Sum(x => x.Price), Game = r.Sum(x => x.Game - x.DiscGame),
                    Product = r.Sum(x => x.Product - x.DiscProduct), DiscGame = r.Sum(x => x.DiscGame), DiscProduct = r.Sum(x => x.DiscProduct),
                    GrossGame = r.Sum(x => x.Game + x.TaxGame + x.UpGame), GrossProduct = r.Sum(x => x.Product + x.TaxProduct + x.UpProduct),
                    AMinus = r.Sum(x => x.AMinus),
                    Input = db.Input_Orders.Where(o => o.Created_Date >= from && o.Created_Date <= queryEnd).Sum(o => (long?)o.Price_Order) ?? 0,
                };
            }

            // Offsets 0..6 give the days from six days ago through today, oldest first. A day with
            // no rows yields zero revenue.
            var weeklyRevenue = Enumerable.Range(0, 7).Select(offset => logicToday.AddDays(offset - 6)).Select(day =>
            {
                var dayRows = rows.Where(r => LogicDay(r) == day).ToList();
                return new { date = day.ToString("yyyy-MM-dd"), revenue = dayRows.Sum(r => r.Game - r.DiscGame), product = dayRows.Sum(r => r.Product - r.DiscProduct) };
            }).ToList();

            var today = Compute(todayStart, todayEnd, logicToday);
            // Yesterday's rows are already in memory because weekStart lies five days before
            // yesterday.
            var yesterday = Compute(yesterdayStart, todayStart, logicYesterday);

            // Only output orders paid inside today's window count. The two inner joins drop
            // products that have no category link.
            var oo = db.Ouput_Orders.AsNoTracking().Where(o => o.Paid_Date >= todayStart && o.Paid_Date <= weekQueryEnd);
            var ooCats = oo.Join(db.Product_Categorys, o => o.Id_Product, p => p.Id, (o, p) => new { o.Product_Price, o.Product_Quantity, o.Product_Name, o.Id_Product, p.Category_Id });
            var sold = ooCats.Join(db.Menu_Categorys, op => op.Category_Id, c => c.Id, (op, c) => new { op.Product_Price, op.Product_Quantity, op.Product_Name, op.Id_Product, CategoryName = c.Vn_Category_Name })
                .ToList();
            // A null category name groups under "Unknown", and categories are ordered by summed
            // Product_Price.
            var categoryRevenue = sold.GroupBy(s => s.CategoryName ?? "Unknown").Select(g => new { category = g.Key, revenue = g.Sum(s => s.Product_Price ?? 0) })
                .OrderByDescending(x => x.revenue).ToList();
            // Grouping is by product id and name together. The list is ordered by quantity, then
            // revenue, and keeps ten products.
            var topProducts = sold.GroupBy(s => new { s.Id_Product, s.Product_Name })
                .Select(g => new { product_name = g.Key.Product_Name ?? "Unknown", quantity = g.Sum(s => s.Product_Quantity ?? 0), revenue = g.Sum(s => (double)(s.Product_Price ?? 0)) })
                .OrderByDescending(x => x.quantity).ThenByDescending(x => x.revenue).Take(10).ToList();

            // Among unfinished game orders that are tied to a table, only the most recently
            // created one per table is kept.
            var game = db.Game_Orders.AsNoTracking().Where(g => (g.End_Time == null || g.Paid_Date == null) && g.Id_Table != null)
                .Select(g => new { g.Id_Table, g.Price_Game, g.Created_Date, g.Paid_Date }).ToList().GroupBy(g => g.Id_Table.Value).Select(g => g.OrderByDescending(x => x.Created_Date).First()).ToList();
            // Each table whose latest order is unpaid counts as one visit.
            var totalVisits = game.Count(g => g.Paid_Date == null);
            // total_hours sums Price_Game of those unpaid orders. The next line adds every unpaid
            // product price on a table.
            var totalHours = game.Where(g => g.Paid_Date == null).Sum(g => Convert.ToInt64(g.Price_Game));
            totalHours += db.Ouput_Orders.Where(o => o.Paid_Date == null && o.Id_Table != null && o.Product_Price != null).Sum(o => (long?)o.Product_Price) ?? 0;
            var totalTables = db.Tables.Count();

            // The closing time is used only here. Input previews and replacements end at rangeEnd,
            // while the other lists end at weekQueryEnd.
            var rangeEnd = SupplierInputService.DayRangeEnd(logicToday, start, end);
            return Ok(new { date = logicToday.ToString("yyyy-MM-dd"), start = start.ToString(@"hh\:mm"), total_hours = totalHours, total_visits = totalVisits, total_table = totalTables, today = today.ToDto(), yesterday = yesterday.ToDto(),
                game_revenue = today.Game, product_revenue = today.Product, weekly_revenue = weeklyRevenue,
                top_categories = categoryRevenue, top_products = topProducts,
                top_events = RevenueInsights.TopEvents(db, todayStart, weekQueryEnd, 10), zero_orders = RevenueInsights.ZeroInvoices(db, todayStart, weekQueryEnd, false),
                recent_orders = RevenueListService.RecentOrders(db, todayStart, weekQueryEnd, 10), input_previews = SupplierInputService.QueryOrders(db, todayStart, rangeEnd, null, null),
                backlog_replacements = ReturnProductService.Query(db, todayStart, rangeEnd, 0, 0, 2) });
        }
    }
}
