/*
 * Computes revenue dashboard figures from the Accumulates, Input_Orders and lookup tables over an
 * inclusive date range. Every query narrows to the needed columns and runs in the database, then
 * sums, grouping and ordering run in memory with nullable columns counted as zero. Summary builds
 * on Figures, and TopEventsByDiscount re-sorts the full TopEvents result. Names for ids are
 * fetched in one batched query per lookup table, with fallback labels or nulls when a row is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Aggregates for the revenue insights dashboard, computed off EF6.
    /// Per invoice:
    ///   Collected  = Total_Price
    ///   Game       = Total_Game + Taxt_Game + Up_Price_Game
    ///   Product    = Total_Product + Taxt_Product + Up_Price_Product
    ///   DiscGame   = Discount  + A_Minus
    ///   DiscProduct= Discount_Product
    ///   Minus      = A_Minus   Plus = A_Plus
    /// </summary>
    internal static class RevenueInsights
    {
        // Maximum number of zero-total invoices returned.
        private const int ZeroListMax = 50;

        /// <summary>
        /// Mutable accumulator filled by Figures, one field per formula in the class summary.
        /// </summary>
        public class RevenueFigures
        {
            /// <summary>
            /// Number of rows in the query, including rows whose money columns are all null.
            /// </summary>
            public int Invoices;
            /// <summary>
            /// A_Minus is added to both DiscGame and Minus, so the two totals overlap.
            /// </summary>
            public long Collected, Game, Product, DiscGame, DiscProduct, Minus, Plus;
        }

        // One pass over the range (just these few columns), then the sums run
        // client-side in long.
        public static RevenueFigures Figures(IQueryable<Accumulate> query)
        {
            // ToList runs the query once, so the loop below runs in memory and the caller's query
            // is not enumerated again.
            var rows = query.Select(a => new
            {
                a.Total_Price, a.Total_Game, a.Total_Product,
                a.Taxt_Game, a.Taxt_Product,
                a.Up_Price_Game, a.Up_Price_Product,
                a.Discount, a.Discount_Product, a.A_Minus, a.A_Plus
            }).ToList();

            // An empty query gives zero invoices and all sums zero.
            var f = new RevenueFigures { Invoices = rows.Count };
            foreach (var r in rows)
            {
                f.Collected   += r.Total_Price ?? 0;
                // The cast on the first term makes the whole addition run in long, so one large
                // row cannot wrap before it is added to the total.
                f.Game        += (long)(r.Total_Game ?? 0) + (r.Taxt_Game ?? 0) + (r.Up_Price_Game ?? 0);
                f.Product     += (long)(r.Total_Product ?? 0) + (r.Taxt_Product ?? 0) + (r.Up_Price_Product ?? 0);
                // Example: Discount 10000 and A_Minus 2000 add 12000 here and also 2000 to Minus
                // below.
                f.DiscGame    += (long)(r.Discount ?? 0) + (r.A_Minus ?? 0);
                f.DiscProduct += r.Discount_Product ?? 0;
                f.Minus       += r.A_Minus ?? 0;
                f.Plus        += r.A_Plus ?? 0;
            }
            return f;
        }

        /// <summary>
        /// Both tables are filtered on Created_Date with from and to both inclusive.
        /// </summary>
        public static RevenueSummaryDto Summary(BilliardsDatabaseEntities db,
            DateTime from, DateTime to)
        {
            var f = Figures(db.Accumulates.Where(a => a.Created_Date >= from
                                                   && a.Created_Date <= to));
            // The cast to long? makes Sum return null on an empty set instead of throwing, and the
            // ?? turns that null into 0.
            long furniture = db.Input_Orders
                .Where(o => o.Created_Date >= from && o.Created_Date <= to)
                .Select(o => (long?)o.Price_Order)
                .Sum() ?? 0L;
            // Example: 500000 collected and 120000 of input orders give TotalReceived 380000,
            // which can go negative.
            return new RevenueSummaryDto
            {
                TotalInvoices = f.Invoices,
                // "received" = collected minus input orders
                TotalReceived = f.Collected - furniture,
                TotalGameMoney = f.Game,
                TotalProductMoney = f.Product,
                TotalDiscountGames = f.DiscGame,
                TotalDiscountProducts = f.DiscProduct,
                TotalInputMoney = furniture
            };
        }

        // Event leaderboard — group by Id_Event (promotion). Discount total =
        // game + product promo columns.
        public static List<EventUseDto> TopEvents(BilliardsDatabaseEntities db,
            DateTime from, DateTime to, int take)
        {
            // Rows with a null or non-positive Id_Event are left out, so invoices without a
            // promotion never enter the leaderboard.
            var eventRows = db.Accumulates.AsNoTracking()
                .Where(a => a.Created_Date >= from && a.Created_Date <= to
                         && a.Id_Event != null && a.Id_Event > 0)
                .Select(a => new { a.Id_Event, a.Discount, a.Discount_Product, a.Total_Price })
                .ToList();

            // Returning early skips the name query when nothing matched.
            if (eventRows.Count == 0) return new List<EventUseDto>();

            var ids = eventRows.Select(r => r.Id_Event.Value).Distinct().ToList();
            // Only ids that occur in the range are looked up, and a missing or blank name falls
            // back to a label built from the id.
            var names = db.Event_Discounts.AsNoTracking()
                .Where(e => ids.Contains(e.Id))
                .ToList()
                .ToDictionary(e => e.Id, e => e.Event_Name);

            // Example: event 5 used twice with discounts 10000+5000 and 0+2000 gives Count 2 and
            // Total_Discount 17000. Ties on Count are broken by Total_Money.
            return eventRows
                .GroupBy(r => r.Id_Event.Value)
                .Select(g => new EventUseDto
                {
                    Id_Event = g.Key,
                    Event_Name = names.ContainsKey(g.Key) && !string.IsNullOrWhiteSpace(names[g.Key])
                        ? names[g.Key]
                        : "Khuyến mãi #" + g.Key.ToString(CultureInfo.InvariantCulture),
                    Count = g.Count(),
                    Total_Discount = g.Sum(r => (long)(r.Discount ?? 0) + (r.Discount_Product ?? 0)),
                    Total_Money = g.Sum(r => (long)(r.Total_Price ?? 0))
                })
                .OrderByDescending(x => x.Count).ThenByDescending(x => x.Total_Money)
                .Take(take)
                .ToList();
        }

        /// <summary>
        /// Requests every event by passing int.MaxValue, drops those with no discount, and orders
        /// by discount, then by use count.
        /// </summary>
        public static List<EventUseDto> TopEventsByDiscount(BilliardsDatabaseEntities db,
            DateTime from, DateTime to, int take)
        {
            // Filtering happens after grouping, so take applies to events that actually gave a
            // discount.
            return TopEvents(db, from, to, int.MaxValue)
                .Where(e => e.Total_Discount > 0)
                .OrderByDescending(e => e.Total_Discount).ThenByDescending(e => e.Count)
                .Take(take)
                .ToList();
        }

        // Customer leaderboard — by Id_Customer, skip id<=0 (walk-ins);
        // revenue = Total_Price.
        public static List<TopCustomerDto> TopCustomers(BilliardsDatabaseEntities db,
            DateTime from, DateTime to, int take)
        {
            // Ids at or below zero and nulls are skipped, so anonymous invoices do not count
            // toward any customer.
            var rows = db.Accumulates.AsNoTracking()
                .Where(a => a.Created_Date >= from && a.Created_Date <= to
                         && a.Id_Customer != null && a.Id_Customer > 0)
                .Select(a => new { a.Id_Customer, a.Total_Price })
                .ToList();

            // Money sums Total_Price in its own type, without a long cast. Take runs before the
            // customer lookup, so only the returned customers are fetched.
            var grouped = rows.GroupBy(r => r.Id_Customer.Value)
                .Select(g => new { Id = g.Key, Count = g.Count(), Money = g.Sum(r => r.Total_Price ?? 0) })
                .OrderByDescending(x => x.Count).ThenByDescending(x => x.Money)
                .Take(take)
                .ToList();
            // The early return avoids a Customers query with an empty id list.
            if (grouped.Count == 0) return new List<TopCustomerDto>();

            var ids = grouped.Select(g => g.Id).ToList();
            var customers = db.Customers.AsNoTracking()
                .Where(c => ids.Contains(c.Id))
                .ToList()
                .ToDictionary(c => c.Id);

            // Ordering from grouped is kept because Select preserves it.
            return grouped.Select(g =>
            {
                Customer c;
                // When the customer row is missing, c stays null and both name and phone become
                // null.
                customers.TryGetValue(g.Id, out c);
                // Display_Name wins unless blank, then Real_Name. If that is blank too, a label
                // built from the id is used.
                var name = c == null ? null
                    : (!string.IsNullOrWhiteSpace(c.Display_Name) ? c.Display_Name : c.Real_Name);
                return new TopCustomerDto
                {
                    Id_Customer = g.Id,
                    Customer_Name = string.IsNullOrWhiteSpace(name)
                        ? "Khách #" + g.Id.ToString(CultureInfo.InvariantCulture) : name,
                    Customer_Phone = c == null ? null : c.Number_Phone,
                    Count = g.Count,
                    Total_Money = g.Money
                };
            }).ToList();
        }

        // Zero-total invoices in the range, newest first. useIdGame takes the
        // total parsed out of Id_Game instead of Total_Price. Names are
        // resolved in one batched pass per axis from the returned page.
        public static ZeroInvoicesDto ZeroInvoices(BilliardsDatabaseEntities db,
            DateTime from, DateTime to, bool useIdGame)
        {
            // The zero-total test runs in memory after ToList, where InvoiceTotal can be called,
            // so every row in the range is loaded first.
            var q = db.Accumulates.AsNoTracking()
                .Where(a => a.Created_Date >= from && a.Created_Date <= to)
                .Select(a => new
                {
                    a.Id, a.Id_Game, a.Total_Price, a.Total_Game, a.Total_Product,
                    a.Discount, a.Discount_Product, a.Id_Event, a.Id_Table, a.Id_Staff,
                    a.Play_Paid, a.Created_Date
                })
                .ToList()
                .Where(a => (useIdGame ? InvoiceTotal(a.Id_Game) : (a.Total_Price ?? 0)) == 0)
                .OrderByDescending(a => a.Play_Paid ?? a.Created_Date)
                .ThenByDescending(a => a.Id)
                .ToList();

            // Items are capped at ZeroListMax, while Count below reports every matching invoice.
            var page = q.Take(ZeroListMax).ToList();

            // One batched lookup per caption axis — never per-row queries.
            var tableIds = page.Where(a => a.Id_Table.HasValue).Select(a => a.Id_Table.Value).Distinct().ToList();
            // Nulls are skipped, so a row without staff just gets a null Staff_Name.
            var staffIds = page.Where(a => a.Id_Staff.HasValue).Select(a => a.Id_Staff.Value).Distinct().ToList();
            // Only positive event ids are looked up, matching the rule in TopEvents.
            var eventIds = page.Where(a => a.Id_Event.HasValue && a.Id_Event.Value > 0)
                               .Select(a => a.Id_Event.Value).Distinct().ToList();
            // An empty id list yields an empty dictionary without a query.
            var tables = tableIds.Count == 0 ? new Dictionary<int, string>()
                : db.Tables.AsNoTracking().Where(t => tableIds.Contains(t.Id))
                    .ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            var staffs = staffIds.Count == 0 ? new Dictionary<int, string>()
                : db.Users.AsNoTracking().Where(u => staffIds.Contains(u.Id))
                    .ToList().ToDictionary(u => u.Id, u => u.Real_Name);
            var events = eventIds.Count == 0 ? new Dictionary<int, string>()
                : db.Event_Discounts.AsNoTracking().Where(e => eventIds.Contains(e.Id))
                    .ToList().ToDictionary(e => e.Id, e => e.Event_Name);

            return new ZeroInvoicesDto
            {
                Count = q.Count,
                Items = page.Select(a =>
                {
                    // Example: Discount 3000 and Discount_Product 0 give 3000, so By_Discount is
                    // true.
                    var discTotal = (long)(a.Discount ?? 0L) + (long)(a.Discount_Product ?? 0);
                    // Payment time is preferred, and creation time is used when Play_Paid is null,
                    // the same key the list is sorted by.
                    var when = a.Play_Paid ?? a.Created_Date;
                    return new ZeroInvoiceDto
                    {
                        Id_No = a.Id,
                        Created_Date = when.HasValue
                            ? when.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                            : null,
                        Table_Name = a.Id_Table.HasValue && tables.ContainsKey(a.Id_Table.Value)
                            ? tables[a.Id_Table.Value] : null,
                        Staff_Name = a.Id_Staff.HasValue && staffs.ContainsKey(a.Id_Staff.Value)
                            ? staffs[a.Id_Staff.Value] : null,
                        Event_Name = a.Id_Event.HasValue && events.ContainsKey(a.Id_Event.Value)
                            ? events[a.Id_Event.Value] : null,
                        Gross = (a.Total_Game ?? 0L) + (a.Total_Product ?? 0),
                        Discount = discTotal,
                        By_Discount = discTotal > 0
                    };
                }).ToList()
            };
        }

        // The game total parsed out of Id_Game = "<id>:<number>"; 0 when absent
        // or unparsable.
        private static long InvoiceTotal(string idGame)
        {
            // With useIdGame, a missing or malformed Id_Game returns 0, so such invoices count as
            // zero-total.
            if (string.IsNullOrEmpty(idGame) || !idGame.Contains(":")) return 0;
            // Only the second segment is read, so "7:500:x" gives 500.
            var parts = idGame.Split(':');
            long v;
            // Example: "12:30000" gives 30000, while "12:" and "12:abc" give 0. A signed value
            // such as "12:-5" parses to -5 and is not treated as zero.
            return parts.Length > 1 && parts[1].Length > 0 && long.TryParse(parts[1], out v)
                ? v : 0;
        }

    }
}
