/*
 * Answers three revenue requests for a date range: a totals summary, a list of shift checkouts,
 * and a page of orders. Execute checks the permission and parses the JSON range request. It turns
 * the request's dates into start and end bounds through the shared date-range helper. It then
 * opens one database context with change detection, lazy loading and proxies off, and dispatches
 * by request name. The order page and RecentOrders both pass their selected Accumulate rows to
 * BuildOrders, which loads every referenced game, product, table, staff, customer, event and
 * voucher in batches before building one CheckoutOrderNumbers per row.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Backs the Revenue screen: the range summary, the shift list and the paged order list.
    /// Reads only; change tracking is turned off. The order list is paged with Skip/Take.
    /// </summary>
    public static class RevenueListService
    {
        /// <summary>
        /// Page size used when the request's Limit is zero or negative.
        /// </summary>
        private const int DefaultPage = 50;

        /// <summary>Hard cap on a page size.</summary>
        private const int MaxPage = 200;

        /// <summary>
        /// Lets a caller check whether a request name belongs here before calling Execute. The
        /// match is exact and case-sensitive.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop == "revenue_summary" || prop == "revenue_orders" || prop == "revenue_shift_list";
        }

        /// <summary>
        /// Returns a StockResult whose Data is an anonymous object shaped per request. Failures
        /// come back with Status false and a message in Err_Content rather than as an exception.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // The permission check runs before any parsing, so a caller whose permission maps
                // to None gets the refusal even when the JSON is malformed.
                if (StockMath.PermissionFromName(webPermission) == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                // Blank JSON yields a request with default values. Its null date strings then fail
                // TryParse below, so in practice a date range is always required.
                var req = string.IsNullOrWhiteSpace(dataJson) ? new RevenueRangeRequest() : JsonConvert.DeserializeObject<RevenueRangeRequest>(dataJson);
                // Newtonsoft returns null for the JSON literal null, so this keeps req non-null
                // for Orders.
                if (req == null) req = new RevenueRangeRequest();

                // Both dates must parse, and DateTime.TryParse reads them with the current
                // culture's formats.
                if (!DateTime.TryParse(req.Start_Date, out var sbStart) || !DateTime.TryParse(req.End_Date, out var sbEnd))
                    return Fail("Khoảng thời gian không hợp lệ.");

                // The parsed dates are only inputs to the helper, which also takes the month flag
                // and day and month counts. Every query below treats the returned start and end as
                // inclusive bounds.
                var range = SocketManager.CalculateDateRange(sbStart, sbEnd, req.Is_Month, req.Count_Days, req.Count_Month);
                var start = range.Item1;
                var end = range.Item2;

                // One context serves the whole request and is disposed once the handler returns.
                // The shift and order handlers load their rows with ToList inside this block.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Read-only screen: skip change tracking + lazy-load proxies for speed
                    db.Configuration.AutoDetectChangesEnabled = false;
                    db.Configuration.LazyLoadingEnabled = false;
                    db.Configuration.ProxyCreationEnabled = false;

                    // Execute does not recheck the name, so anything other than the summary or
                    // shift-list names reaches Orders.
                    if (prop == "revenue_summary") return Summary(db, start, end);
                    if (prop == "revenue_shift_list") return Shifts(db, start, end);
                    return Orders(db, start, end, req);
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace to the console; the caller receives only the
                // message.
                Console.WriteLine($"[RevenueListService] {prop} lỗi: {ex.Message}\n{ex.StackTrace}");
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static StockResult Fail(string message)
        {
            // Data stays unset on failure.
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult Ok(object data)
        {
            // On success Err_Content is an empty string, not null.
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        /// <summary>
        /// Total stored after the ':' of a games-invoice Id_Game; 0 when missing or not a number.
        /// </summary>
        private static long InvoiceTotal(string idGame)
        {
            if (string.IsNullOrEmpty(idGame) || !idGame.Contains(":")) return 0;
            var parts = idGame.Split(':');
            return parts.Length > 1 && parts[1].Length > 0 && long.TryParse(parts[1], out var t) ? t : 0;
        }

        /// <summary>Range totals: invoice figures plus two scalar sums and the zero-value invoices.</summary>
        private static StockResult Summary(BilliardsDatabaseEntities db, DateTime start, DateTime end)
        {
            // accRange is an unexecuted query handed to Figures. Orders filters Accumulates by
            // these same inclusive Created_Date bounds.
            var accRange = db.Accumulates.Where(c => c.Created_Date >= start && c.Created_Date <= end);

            var fig = RevenueInsights.Figures(accRange);
            long collected = fig.Collected;

            // Casting to long? makes Sum return null on an empty range instead of throwing, and ??
            // 0 turns that into zero. Input orders are filtered by Created_Date, while game
            // minutes below use Paid_Date.
            var productNet = db.Input_Orders.Where(c => c.Created_Date >= start && c.Created_Date <= end).Sum(c => (long?)c.Price_Order) ?? 0;
            var minutes = db.Game_Orders.Where(c => c.Paid_Date >= start && c.Paid_Date <= end).Sum(c => (long?)c.Count_Minutes) ?? 0;

            // Total_Revenue subtracts the input-order total from the collected amount. For
            // example, 5,000,000 collected with 1,200,000 of input orders gives 3,800,000.
            return Ok(new
            {
                Start_Date = start.ToString("yyyy-MM-dd HH:mm:ss"),
                End_Date = end.ToString("yyyy-MM-dd HH:mm:ss"),
                fig.Invoices,
                Total_Collected = collected,
                Total_Revenue = collected - productNet,
                fig.Game, fig.Product, fig.DiscGame, fig.DiscProduct, fig.Minus, fig.Plus,
                Total_Product_Net = productNet,
                Game_Minutes = minutes,
                Zero_Invoices = RevenueInsights.ZeroInvoices(db, start, end, true)
            });
        }

        private static StockResult Shifts(BilliardsDatabaseEntities db, DateTime start, DateTime end)
        {
            // Newest checkouts come first, and Id breaks ties between equal timestamps so the
            // order is stable.
            var shifts = db.CheckOut_Historys.AsNoTracking()
                .Where(c => c.Created_Date >= start && c.Created_Date <= end)
                .OrderByDescending(c => c.Created_Date)
                .ThenByDescending(c => c.Id)
                .ToList();

            var list = new List<object>(shifts.Count);
            // No is a 1-based position in this newest-first list, so No 1 is the latest checkout
            // in the range.
            var count = 0;
            foreach (var s in shifts)
            {
                count++;
                // Missing money fields are reported as 0. A missing Created_Date stays null rather
                // than becoming a formatted string.
                list.Add(new
                {
                    s.Id,
                    No = count,
                    Created_Date = s.Created_Date.HasValue ? s.Created_Date.Value.ToString("yyyy-MM-dd HH:mm:ss") : null,
                    s.Staff_Name,
                    s.Name_Staff_Transform,
                    Staff_Current_Money = s.Staff_Current_Money ?? 0,
                    Computer_Wallet_Money = s.Computer_Wallet_Money ?? 0,
                    Computer_Current_Money = s.Computer_Current_Money ?? 0,
                    Lost_Money = s.Lost_Money ?? 0,
                    Excess_Money = s.Excess_Money ?? 0,
                    s.Checkout_Note
                });
            }

            // This list is not paged, so Total always equals the number of items.
            return Ok(new { Total = list.Count, Items = list });
        }

        private static StockResult Orders(BilliardsDatabaseEntities db, DateTime start, DateTime end, RevenueRangeRequest req)
        {
            // For example, Limit 0 or -5 gives 50, 120 stays 120 and 1000 is capped at 200. A
            // negative Offset becomes 0.
            var limit = req.Limit <= 0 ? DefaultPage : Math.Min(req.Limit, MaxPage);
            var offset = Math.Max(0, req.Offset);

            // The count and the page below share this filtered query, so Total counts every match
            // in the range, not just the loaded page.
            var range = db.Accumulates.AsNoTracking()
                .Where(c => c.Created_Date >= start && c.Created_Date <= end);

            // "Tổng số" is the count of orders matching the range, not of the loaded page.
            var totalCount = range.Count();

            // Rows are filtered by Created_Date but sorted by Play_Paid, newest first, with Id as
            // the tie-breaker. LINQ to Entities needs sorted input for Skip, and the fixed order
            // keeps pages consistent.
            var accumulates = range
                .OrderByDescending(c => c.Play_Paid)
                .ThenByDescending(c => c.Id)
                .Skip(offset)
                .Take(limit)
                .ToList();

            // Passing offset keeps Stt running across pages: with offset 50, the first row of this
            // page is numbered 51.
            var list = BuildOrders(db, accumulates, offset);

            // HasMore derives from the actual loaded count (the last page can be partial).
            return Ok(new { Total = totalCount, Offset = offset, HasMore = offset + accumulates.Count < totalCount, Items = list });
        }

        /// <summary>Most recent orders in a range.</summary>
        internal static List<CheckoutOrderNumbers> RecentOrders(BilliardsDatabaseEntities db, DateTime from, DateTime to, int count)
        {
            // Uses the same filter and order as the order page but without Skip, so the rows match
            // the first page and numbering starts at 1.
            var accumulates = db.Accumulates.AsNoTracking()
                .Where(c => c.Created_Date >= from && c.Created_Date <= to)
                .OrderByDescending(c => c.Play_Paid)
                .ThenByDescending(c => c.Id)
                .Take(count)
                .ToList();
            return BuildOrders(db, accumulates, 0);
        }

        /// <summary>Runs the query over the ids in chunks of 500.</summary>
        private static List<T> Load<T>(List<int> ids, Func<List<int>, List<T>> query)
        {
            // Queries in batches of up to 500 ids so each Contains list stays bounded. For 1,200
            // ids the query runs three times, with 500, 500 and 200 ids. An empty list runs no
            // query.
            var all = new List<T>();
            for (int i = 0; i < ids.Count; i += 500)
                all.AddRange(query(ids.Skip(i).Take(500).ToList()));
            return all;
        }

        private static List<int> ParseIds(string csv)
        {
            // Reads a comma-separated id list and skips blank or non-integer entries, keeping
            // order and duplicates. For example, "3,,x, 7" gives 3 and 7.
            var ids = new List<int>();
            if (string.IsNullOrWhiteSpace(csv)) return ids;
            foreach (var p in csv.Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                if (int.TryParse(p, out var v)) ids.Add(v);
            return ids;
        }

        /// <summary>
        /// Produces one entry per Accumulate in input order. Stt counts on from offset, so the
        /// caller passes the number of rows already shown.
        /// </summary>
        internal static List<CheckoutOrderNumbers> BuildOrders(BilliardsDatabaseEntities db, List<Accumulate> accumulates, int offset)
        {
            var orders = new List<CheckoutOrderNumbers>(accumulates.Count);
            // An empty page returns here, before any lookup query runs.
            if (accumulates.Count == 0) return orders;

            // Gather every referenced key once for the whole page, then resolve locally per order.
            var gameIds = new HashSet<int>();
            var productIds = new HashSet<int>();
            var tableIds = new HashSet<int>();
            var staffIds = new HashSet<int>();
            var customerIds = new HashSet<int>();
            foreach (var a in accumulates)
            {
                // A missing table or staff id adds 0 to the key set. The per-order lookups check
                // HasValue first, so such rows still show Unknown.
                tableIds.Add(a.Id_Table ?? 0);
                staffIds.Add(a.Id_Staff ?? 0);
                if (a.Id_Customer.HasValue) customerIds.Add(a.Id_Customer.Value);

                // Id_Game holds game ids, then an optional '/' and product ids, all before a ':'.
                // For example, "4,9/12:150000" yields games 4 and 9 and product 12.
                if (!string.IsNullOrEmpty(a.Id_Game) && a.Id_Game.Contains(":"))
                {
                    var gap = a.Id_Game.Split(':');
                    if (gap[0].Length > 0)
                    {
                        var parts = gap[0].Split('/');
                        foreach (var id in ParseIds(parts[0])) gameIds.Add(id);
                        if (parts.Length > 1)
                            foreach (var id in ParseIds(parts[1])) productIds.Add(id);
                    }
                }
                // Ids in Id_Product are loaded as well, but the money loop below sums only the
                // products listed inside Id_Game.
                foreach (var id in ParseIds(a.Id_Product)) productIds.Add(id);
            }

            // Each lookup keeps the first row loaded for an Id.
            var games = new Dictionary<int, Game_Orders>();
            foreach (var g in Load(gameIds.ToList(), b => db.Game_Orders.AsNoTracking().Where(x => b.Contains(x.Id)).ToList()))
                if (!games.ContainsKey(g.Id)) games[g.Id] = g;

            var products = new Dictionary<int, Ouput_Orders>();
            foreach (var p in Load(productIds.ToList(), b => db.Ouput_Orders.AsNoTracking().Where(x => b.Contains(x.Id)).ToList()))
                if (!products.ContainsKey(p.Id)) products[p.Id] = p;

            var tables = new Dictionary<int, Table>();
            foreach (var t in Load(tableIds.ToList(), b => db.Tables.AsNoTracking().Where(x => b.Contains(x.Id)).ToList()))
                if (!tables.ContainsKey(t.Id)) tables[t.Id] = t;

            var users = new Dictionary<int, User>();
            foreach (var u in Load(staffIds.ToList(), b => db.Users.AsNoTracking().Where(x => b.Contains(x.Id)).ToList()))
                if (!users.ContainsKey(u.Id)) users[u.Id] = u;

            var customers = new Dictionary<int, Customer>();
            foreach (var c in Load(customerIds.ToList(), b => db.Customers.AsNoTracking().Where(x => b.Contains(x.Id)).ToList()))
                if (!customers.ContainsKey(c.Id)) customers[c.Id] = c;

            // Event + voucher tags for the whole page in one query each
            var eventIds = accumulates
                .Where(a => a.Id_Event.HasValue && a.Id_Event.Value > 0)
                .Select(a => a.Id_Event.Value)
                .Distinct()
                .ToList();
            // No query runs when no row has a positive event id. The map is keyed by event Id.
            var eventNameById = eventIds.Count == 0
                ? new Dictionary<int, string>()
                : db.Event_Discounts.AsNoTracking()
                    .Where(e => eventIds.Contains(e.Id))
                    .ToList()
                    .ToDictionary(e => e.Id, e => e.Event_Name);

            var voucherIds = accumulates
                .Where(a => a.Campaign_Id.HasValue && a.Campaign_Id.Value > 0)
                .Select(a => a.Campaign_Id.Value)
                .Distinct()
                .ToList();
            // Same rule for vouchers: only positive Campaign_Id values are queried, and the codes
            // are keyed by voucher Id.
            var voucherCodeById = voucherIds.Count == 0
                ? new Dictionary<int, string>()
                : db.Vouchers.AsNoTracking()
                    .Where(v => voucherIds.Contains(v.Id))
                    .ToList()
                    .ToDictionary(v => v.Id, v => v.Voucher_Code);

            // index is incremented before use, so numbering is 1-based across the whole result.
            var index = offset;
            foreach (var accumulate in accumulates)
            {
                index++;
                long gameMoney = 0;
                long productMoney = 0;
                // These labels remain when the lookup finds no row.
                var tableName = "Unknown";
                var staffName = "Unknown";
                var customerName = "-";

                if (accumulate.Id_Table.HasValue && tables.TryGetValue(accumulate.Id_Table.Value, out var tbl))
                    tableName = tbl.Vn_Table_Name ?? "Unknown";

                if (accumulate.Id_Staff.HasValue && users.TryGetValue(accumulate.Id_Staff.Value, out var usr))
                    staffName = usr.Real_Name ?? "Unknown";

                // Game and product money are recomputed from the loaded rows, not read from the
                // total stored after the ':'. Ids with no loaded row are skipped.
                if (!string.IsNullOrEmpty(accumulate.Id_Game) && accumulate.Id_Game.Contains(":"))
                {
                    var gap = accumulate.Id_Game.Split(':');
                    if (gap.Length > 0 && gap[0].Length > 0)
                    {
                        var itemIds = gap[0].Split('/');
                        foreach (var id in ParseIds(itemIds[0]))
                        {
                            if (!games.TryGetValue(id, out var item)) continue;
                            // Each game's price passes through RoundUpToThousand before it is
                            // added.
                            gameMoney += Convert.ToInt64(DetailTableNewVersionViewModel.RoundUpToThousand(item.Price_Game.Value));
                            // The game's customer id is stored as text and must parse as an
                            // integer. With several games, the last one with a known customer
                            // wins.
                            if (!string.IsNullOrEmpty(item.Id_Customer) && int.TryParse(item.Id_Customer, out var cid) && customers.TryGetValue(cid, out var g))
                                customerName = g.Real_Name ?? "-";
                        }

                        if (itemIds.Length > 1)
                        {
                            foreach (var id in ParseIds(itemIds[1]))
                            {
                                if (!products.TryGetValue(id, out var item)) continue;
                                productMoney += Convert.ToInt64(item.Product_Price);
                                // A product's customer overrides the game customer.
                                if (item.Id_Customer.HasValue && customers.TryGetValue(item.Id_Customer.Value, out var p))
                                    customerName = p.Real_Name ?? "-";
                            }
                        }
                    }
                }

                // Total_Money is games plus products minus both discounts, with a missing discount
                // counted as 0. For example, 120,000 + 45,000 - 10,000 - 5,000 = 150,000.
                // Created_Date takes Play_Paid, and Type_Paid is true whenever Play_Date has a
                // value.
                var orderNumber = new CheckoutOrderNumbers
                {
                    Id_No = accumulate.Id,
                    Stt = index,
                    A_Current = Convert.ToInt32(accumulate.A_Current),
                    A_Minus = Convert.ToInt32(accumulate.A_Minus),
                    A_Plus = Convert.ToInt32(accumulate.A_Plus),
                    Created_Date = accumulate.Play_Paid,
                    Customer_Name = customerName,
                    Discount_Game = Convert.ToInt32(accumulate.Discount),
                    Discount_Product = Convert.ToInt32(accumulate.Discount_Product),
                    Game_Money = (int)gameMoney,
                    Product_Money = (int)productMoney,
                    Total_Money = (int)(gameMoney + productMoney - (accumulate.Discount ?? 0) - (accumulate.Discount_Product ?? 0)),
                    Total_Price = accumulate.Total_Price ?? 0,
                    Up_Price_Game = accumulate.Up_Price_Game ?? 0,
                    Up_Price_Product = accumulate.Up_Price_Product ?? 0,
                    Tax_Game = accumulate.Taxt_Game ?? 0,
                    Tax_Product = accumulate.Taxt_Product ?? 0,
                    Table_Name = tableName,
                    Staff_Name = staffName,
                    Type_Paid = accumulate.Play_Date.HasValue
                };

                // An event or voucher with no loaded entry leaves its field null.
                orderNumber.Event_Name = accumulate.Id_Event.HasValue && eventNameById.TryGetValue(accumulate.Id_Event.Value, out var ev) ? ev : null;

                orderNumber.Voucher_Code = accumulate.Campaign_Id.HasValue && voucherCodeById.TryGetValue(accumulate.Campaign_Id.Value, out var vc) ? vc : null;
                // A note that is blank, or just "/" after trimming, becomes null; any other note
                // is stored trimmed.
                orderNumber.Note = string.IsNullOrWhiteSpace(accumulate.Note) || accumulate.Note.Trim() == "/" ? null : accumulate.Note.Trim();
                orders.Add(orderNumber);
            }

            return orders;
        }
    }
}
