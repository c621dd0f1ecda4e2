/*
 * Builds a revenue report for a requested period and returns it as one response object. The
 * requested start and end are turned into a local time window aligned to the club's opening and
 * closing hours. Invoice totals (Accumulates), table and table-type lookups, and paid product
 * orders with their menu categories are then loaded for that window. These rows are grouped in
 * memory by business day, clock hour, table type, product category and product, and totals are
 * summed. The same window goes to the RevenueInsights calls for the summary and ranked lists, all
 * of which run before the database context is disposed at the end of the using block.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using QRCoder;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        /// <summary>
        /// Returns Status false with no data only when no Club_Info row exists; every other path
        /// loads and groups data for the computed window. rs.Data must hold JSON for a
        /// RevenueAnalysisRequest.
        /// </summary>
        public async Task<RevenueAnalysisResponse> GetRevenueAnalysis(Received_Data rs)
        {
            // One context serves every query and every RevenueInsights call below, so all of them
            // must finish before the response leaves this block.
            using (var data = new BilliardsDatabaseEntities())
            {
                // Parse request
                var request = JsonConvert.DeserializeObject<RevenueAnalysisRequest>(rs.Data.ToString());
                // Convert.ToDateTime parses the request strings with the current culture's date
                // format.
                DateTime startDate = Convert.ToDateTime(request.Start_Date);
                DateTime endDate = Convert.ToDateTime(request.End_Date);

                // Get Club_Info for club time
                var clubInfo = await data.Club_Info.FirstOrDefaultAsync();

                // Only the first Club_Info row is read; with no row the method stops here before
                // any revenue query runs.
                if (clubInfo == null)
                {
                    Console.WriteLine("[HandleGetRevenueAnalysis] ⚠️ Club_Info not found, using default date range");
                    // Fallback: use full days
                    if (endDate.TimeOfDay == TimeSpan.Zero)
                    {
                        endDate = endDate.Date.AddDays(1).AddSeconds(-1);
                    }
                    return new RevenueAnalysisResponse { Status = false, Err_Content = "Club_Info not configured" };
                }

                // Xác định khung giờ câu lạc bộ
                TimeSpan clubStart = clubInfo.Start_Time.Value.TimeOfDay;
                // Only the time-of-day parts are used, and .Value throws InvalidOperationException
                // if either time is null.
                TimeSpan clubEndTime = clubInfo.End_Time.Value.TimeOfDay;

                // Business day of the start date: a time before the club opening hour belongs to the previous day
                var startBusinessDay = startDate;
                // With opening at 08:00, a start of 01:30 on day D belongs to business day D-1,
                // because the club has not yet opened that morning.
                if (startBusinessDay.TimeOfDay < clubStart)
                {
                    startBusinessDay = startBusinessDay.AddDays(-1);
                }
                var queryStartDay = startBusinessDay.Date;
                var queryEndDay = startBusinessDay.AddDays(1).Date;

                // Closing at 23:59 ends the business day on the same calendar day
                var sameDayClose = new TimeSpan(23, 59, 0);
                // 23:59, or any closing time later than the opening time, is treated as a close on
                // the same calendar day. Any other closing time is taken to fall on the following
                // day. With start 08:00 and close 02:00, the window runs from 08:00 to 02:00 the
                // next morning. With close 23:59, it runs from 08:00 to 23:59 on the same date.
                if (clubEndTime == sameDayClose || clubEndTime > clubStart)
                {
                    queryEndDay = queryEndDay.AddDays(-1);
                }

                // Default window is the single business day of the start date. For example, with
                // start at 01:30 on day D, opening 08:00 and close 02:00, it runs from 08:00 on
                // D-1 to 02:00 on D.
                var startDate_Local = queryStartDay + clubStart;
                var endDate_Local = queryEndDay + clubEndTime;

                // Only club-time mode sets this; it decides whether one second is taken off the
                // end before querying.
                bool endIsExclusive = false;
                // The gap uses calendar dates, not business days, so a gap of zero or less keeps
                // the single-business-day window from above.
                int calendarDayGap = (endDate.Date - startDate.Date).Days;

                // Club-time mode spans the start date's opening hour to the end date's opening
                // hour, with the end excluded. Start D and end D+2 at 08:00 give D 08:00 through
                // D+2 07:59:59; equal dates give an end before the start, so no rows match.
                if (request.Use_Club_Time)
                {
                    // Dùng Club_Info time
                    startDate_Local = startDate.Date.Add(clubStart);
                    endDate_Local = endDate.Date.Add(clubStart);
                    endIsExclusive = true;
                }
                else if (calendarDayGap > 0)
                {
                    // Several days: the range ends with the business day of the end date
                    var endBusinessDay = endDate;
                    // Same rule as for the start: an end time before opening counts toward the
                    // previous business day.
                    if (endBusinessDay.TimeOfDay < clubStart)
                    {
                        endBusinessDay = endBusinessDay.AddDays(-1);
                    }
                    var endCutoff = endBusinessDay.AddDays(1).Date;
                    if (clubEndTime == sameDayClose || clubEndTime > clubStart)
                    {
                        endCutoff = endCutoff.AddDays(-1);
                    }
                    // With opening 08:00 and close 02:00, an end of 01:00 on D+3 falls in business
                    // day D+2, so endCutoff is D+3 and the window ends at 02:00 on D+3.
                    endDate_Local = endCutoff + clubEndTime;
                }

                Console.WriteLine($"[HandleGetRevenueAnalysis] ══════════════════════════════");
                Console.WriteLine($"  Input Range:  {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");
                Console.WriteLine($"  Club Time:    {clubStart} to {clubEndTime}");
                Console.WriteLine($"  Actual Range: {startDate_Local:yyyy-MM-dd HH:mm} to {endDate_Local:yyyy-MM-dd HH:mm}");
                Console.WriteLine($"  Days:         {calendarDayGap + 1} days");
                Console.WriteLine($"[HandleGetRevenueAnalysis] ══════════════════════════════");

                // Every query below treats queryEnd as an inclusive bound, so the exclusive
                // club-time end is pulled back one second.
                var queryEnd = endIsExclusive ? endDate_Local.AddSeconds(-1) : endDate_Local;

                // Query Accumulates in the date range
                var accumulates = await data.Accumulates
                    .AsNoTracking()
                    .Where(a => a.Created_Date >= startDate_Local && a.Created_Date <= queryEnd)
                    .Select(a => new
                    {
                        a.Created_Date,
                        a.Total_Game,
                        a.Total_Product,
                        a.Total_Price,
                        a.Id_Table,
                        a.Discount,
                        a.Discount_Product
                    })
                    .ToListAsync();

                Console.WriteLine($"[HandleGetRevenueAnalysis] Loaded {accumulates.Count} accumulates");

                // Query tables và table types
                var tables = await data.Tables
                    .AsNoTracking()
                    .Select(t => new { t.Id, t.Id_Table_Type, t.Vn_Table_Name })
                    .ToDictionaryAsync(t => t.Id);

                // Both lookups load whole tables keyed by Id, with no date filter, and are used
                // only to name the table type of each invoice.
                var tableTypes = await data.TableTypes
                    .AsNoTracking()
                    .Select(tt => new { tt.Id, tt.Vn_Table_Name })
                    .ToDictionaryAsync(tt => tt.Id);

                // Query product orders
                var productOrders = await data.Ouput_Orders
                    .AsNoTracking()
                    .Where(o => o.Paid_Date >= startDate_Local && o.Paid_Date <= queryEnd)
                    .Join(
                        data.Product_Categorys,
                        o => o.Id_Product,
                        p => p.Id,
                        (o, p) => new
                        {
                            o.Paid_Date,
                            o.Product_Price,
                            o.Product_Quantity,
                            o.Product_Name,
                            o.Id_Product,
                            CategoryId = p.Category_Id
                        }
                    )
                    .Join(
                        data.Menu_Categorys,
                        op => op.CategoryId,
                        c => c.Id,
                        (op, c) => new
                        {
                            op.Paid_Date,
                            op.Product_Price,
                            op.Product_Quantity,
                            op.Product_Name,
                            op.Id_Product,
                            CategoryName = c.Vn_Category_Name
                        }
                    )
                    .ToListAsync();

                // The two joins above are inner joins, so an order whose product or category has
                // no matching row is dropped from category and top-product figures.
                Console.WriteLine($"[HandleGetRevenueAnalysis] Loaded {productOrders.Count} product orders");

                // ══════════════════════════════════════════════════════════════
                // PROCESS DATA: Group by DAY
                // ══════════════════════════════════════════════════════════════

                // A time before the club opening hour belongs to the previous business day
                var gameAccumulatesByDay = new Dictionary<DateTime, (int game, int product, int total)>();

                // Rows are bucketed by business day, the same opening-hour rule used for the
                // window, so late-night invoices count toward the day the club opened.
                foreach (var acc in accumulates)
                {
                    // An invoice with no Created_Date is bucketed by the current time instead.
                    var createdDate = acc.Created_Date ?? DateTime.Now;
                    DateTime businessDay;
                    // With opening 08:00, an invoice at 01:30 on D goes to D-1 and one at 09:00 on
                    // D goes to D.
                    businessDay = createdDate.TimeOfDay >= clubStart ? createdDate.Date : createdDate.Date.AddDays(-1);

                    if (!gameAccumulatesByDay.ContainsKey(businessDay))
                    {
                        // Seeds the bucket with zeros so the read below always finds an entry.
                        gameAccumulatesByDay[businessDay] = (0, 0, 0);
                    }

                    var current = gameAccumulatesByDay[businessDay];
                    var discountGame = acc.Discount ?? 0;
                    var discountProduct = acc.Discount_Product ?? 0;
                    // Game and product amounts are net of their own discounts: Total_Game 100000
                    // with Discount 10000 adds 90000.
                    var totalGame = (acc.Total_Game ?? 0) - discountGame;
                    var totalProduct = (acc.Total_Product ?? 0) - discountProduct;
                    // Total_Price is summed as stored, with no discount taken off.
                    var totalPrice = acc.Total_Price ?? 0;

                    gameAccumulatesByDay[businessDay] = (
                        current.game + totalGame,
                        current.product + totalProduct,
                        current.total + totalPrice
                    );
                }

                // Only business days that have at least one invoice appear, sorted oldest first.
                var revenueByDay = gameAccumulatesByDay
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp => new RevenueByDayDto
                    {
                        date = kvp.Key.ToString("yyyy-MM-dd"),
                        gameRevenue = kvp.Value.game,
                        productRevenue = kvp.Value.product,
                        totalRevenue = kvp.Value.total
                    })
                    .ToList();

                // Group accumulates by hour
                var revenueByHour = accumulates
                    .GroupBy(a => (a.Created_Date ?? DateTime.Now).Hour)
                    .Select(g => new RevenueByHourDto
                    {
                        hour = g.Key,
                        gameRevenue = g.Sum(a => a.Total_Game ?? 0) - g.Sum(a => a.Discount ?? 0),
                        productRevenue = g.Sum(a => a.Total_Product ?? 0) - g.Sum(a => a.Discount_Product ?? 0),
                        totalRevenue = g.Sum(a => a.Total_Price ?? 0)
                    })
                    .OrderBy(h => h.hour)
                    .ToList();

                // Group by table type
                var tableTypeRevenue = accumulates
                    .Where(a => a.Id_Table != null && tables.ContainsKey(a.Id_Table.Value))
                    .GroupBy(a =>
                    {
                        // The preceding Where already checks that the key is present, so this
                        // index lookup finds the table.
                        var table = tables[a.Id_Table.Value];
                        if (table.Id_Table_Type != null && tableTypes.ContainsKey(table.Id_Table_Type.Value))
                        {
                            return tableTypes[table.Id_Table_Type.Value].Vn_Table_Name;
                        }
                        // Invoices whose table has no type, or a type id missing from TableTypes,
                        // are pooled under this label.
                        return "Khác";
                    })
                    .Select(g => new
                    {
                        TableType = g.Key,
                        GameRevenue = g.Sum(a => (a.Total_Game ?? 0) - (a.Discount ?? 0))
                    })
                    .ToList();

                var totalTableTypeRevenue = tableTypeRevenue.Sum(t => t.GameRevenue);

                // Sorted from highest net game revenue to lowest.
                var revenueByTableType = tableTypeRevenue
                    .Select(t => new RevenueByTableTypeDto
                    {
                        tableTypeName = t.TableType,
                        revenue = t.GameRevenue
                    })
                    .OrderByDescending(t => t.revenue)
                    .ToList();

                // Group product orders by category
                var totalGameRevenueForCategoryCalc = accumulates.Sum(a => (a.Total_Game ?? 0) - (a.Discount ?? 0));

                // Grouping is by category name, so categories sharing a name merge into one entry.
                // Revenue is price times quantity per order line, with a missing value counted as
                // zero.
                var productCategoryRevenue = productOrders
                    .GroupBy(p => p.CategoryName)
                    .Select(g => new
                    {
                        CategoryName = g.Key,
                        TotalRevenue = g.Sum(p => (p.Product_Price ?? 0) * (p.Product_Quantity ?? 0))
                    })
                    .ToList();

                // Category revenue = Product-only revenue (NOT including Game revenue)
                var totalProductCategoryRevenue = productCategoryRevenue.Sum(p => p.TotalRevenue);

                // Percentage is of product-order revenue only: 30000 out of a 120000 total gives
                // 25.0. It is 0 when the total is zero or negative.
                var revenueByProductCategory = productCategoryRevenue
                    .Select(p => new RevenueByProductCategoryDto
                    {
                        categoryName = p.CategoryName,
                        revenue = p.TotalRevenue,
                        percentage = totalProductCategoryRevenue > 0 ? (double)p.TotalRevenue * 100.0 / totalProductCategoryRevenue : 0
                    })
                    .OrderByDescending(p => p.revenue)
                    .ToList();

                // Group top selling products
                var topSellingProducts = productOrders
                    .GroupBy(p => new { p.Id_Product, p.Product_Name })
                    .Select(g => new TopSellingProductDto
                    {
                        productName = g.Key.Product_Name,
                        quantity = g.Sum(p => p.Product_Quantity ?? 0),
                        revenue = g.Sum(p => (p.Product_Price ?? 0) * (p.Product_Quantity ?? 0))
                    })
                    .OrderByDescending(p => p.quantity)
                    .ThenByDescending(p => p.revenue)
                    .Take(50) // Top 50 sản phẩm
                    .ToList();

                // Top products are grouped by id and name together, so one id under two names
                // yields two rows. They are ranked by quantity, ties broken by revenue, and at
                // most 50 are kept.
                Console.WriteLine($"[HandleGetRevenueAnalysis] Top 50 products - Total: {topSellingProducts.Count}");

                // Calculate totals
                var totalRevenue = accumulates.Sum(a => a.Total_Price ?? 0);
                // These totals are gross sums without discounts taken off, unlike the per-day,
                // per-hour and per-table-type figures above.
                var totalGameRevenue = accumulates.Sum(a => a.Total_Game ?? 0);
                var totalProductRevenue = accumulates.Sum(a => a.Total_Product ?? 0);

                Console.WriteLine($"[HandleGetRevenueAnalysis] Summary - Total: {totalRevenue:N0}đ, Game: {totalGameRevenue:N0}đ, Product: {totalProductRevenue:N0}đ");
                Console.WriteLine($"[HandleGetRevenueAnalysis] Days: {revenueByDay.Count}, Hours: {revenueByHour.Count}, TableTypes: {revenueByTableType.Count}, Categories: {revenueByProductCategory.Count}");

                // ══════════════════════════════════════════════════════════════
                // INSIGHTS
                // ══════════════════════════════════════════════════════════════
                var summary = RevenueInsights.Summary(data, startDate_Local, queryEnd);
                // Overwrites the invoice count with the number of Accumulates rows loaded for the
                // same window.
                summary.TotalInvoices = accumulates.Count;          // số hóa đơn trong khoảng thời gian truy vấn

                RevenueSummaryDto prevSummary = null;
                // A previous-period summary is built only in club-time mode and only when both
                // previous dates are given; otherwise it stays null.
                if (request.Use_Club_Time && !string.IsNullOrEmpty(request.Prev_Start_Date) && !string.IsNullOrEmpty(request.Prev_End_Date))
                {
                    var prevS = Convert.ToDateTime(request.Prev_Start_Date).Date.Add(clubStart);
                    var prevE = Convert.ToDateTime(request.Prev_End_Date).Date.Add(clubStart);
                    // The previous window follows the club-time rule, from the opening hour of the
                    // first date to one second before the opening hour of the second. If the
                    // second date is not later, no summary is built.
                    if (prevE > prevS) prevSummary = RevenueInsights.Summary(data, prevS, prevE.AddSeconds(-1));
                }

                // End_Date reports endDate_Local, so in club-time mode it shows the excluded
                // boundary rather than queryEnd. Every RevenueInsights call gets the same
                // inclusive start and queryEnd as the queries above.
                return new RevenueAnalysisResponse
                {
                    Status = true,
                    Summary = summary,
                    Previous_Summary = prevSummary,
                    Top_Events = RevenueInsights.TopEvents(data, startDate_Local, queryEnd, 10),
                    Top_Discount_Events = RevenueInsights.TopEventsByDiscount(data, startDate_Local, queryEnd, 10),
                    Top_Customers = RevenueInsights.TopCustomers(data, startDate_Local, queryEnd, 10),
                    Zero_Invoices = RevenueInsights.ZeroInvoices(data, startDate_Local, queryEnd, false),
                    Start_Date = startDate_Local.ToString("yyyy-MM-dd HH:mm:ss"),
                    End_Date = endDate_Local.ToString("yyyy-MM-dd HH:mm:ss"),
                    Day_Start_Time = clubStart.ToString(@"hh\:mm"),
                    RevenueByDay = revenueByDay,
                    RevenueByHour = revenueByHour,
                    RevenueByTableType = revenueByTableType,
                    RevenueByProductCategory = revenueByProductCategory,
                    TopSellingProducts = topSellingProducts,
                    TotalRevenue = totalRevenue,
                    TotalGameRevenue = totalGameRevenue,
                    TotalProductRevenue = totalProductRevenue
                };
            }
        }
    }
}
