/*
 * Polls the billiards database every five seconds on a background task and turns newly appeared
 * rows into notifications sent through NotificationService. The first poll only records starting
 * marks (highest ids, open game ids, latest stocktake applied date) and publishes nothing, so only
 * rows created afterwards produce notifications. Each later poll reads the rows beyond each mark,
 * moves the mark forward as it goes, and publishes items for bills, returns, stock inputs, started
 * games and applied stocktake sheets, plus one item per table for ended games and for new product
 * orders. Table and staff names are looked up on demand and cached only for one poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Tự quan sát DB để phát hiện sự kiện mà không cần sửa code ở mọi màn hình.
    /// </summary>
    internal static class NotificationWatcher
    {
        /// <summary>
        /// The pause between the end of one poll and the start of the next. Because the delay comes
        /// after Poll, a slow poll lengthens the cycle rather than overlapping the next one.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A bill counts as a big discount when its combined discounts reach at least half of the
        /// game plus product gross. For example, a gross of 200000 with a discount of 100000
        /// qualifies, while 99999 does not.
        /// </summary>
        private const double BigDiscountRatio = 0.5;
        /// <summary>
        /// Cap on rows read per poll for bills, returns, inputs and new games. A backlog beyond the
        /// cap is handled on later polls, because each mark only advances to the last row handled.
        /// </summary>
        private const int MaxPerBatch = 30;

        /// <summary>
        /// Makes repeated Start calls return without spawning more polling loops.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Stays false until the first Poll has seeded the marks below.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Highest Accumulates id already handled. Rows with larger ids are treated as new.
        /// </summary>
        private static int _lastAccumulate;
        private static int _lastReturn;
        private static int _lastInput;
        private static int _lastGame;
        /// <summary>
        /// Ids of game orders that had no End_Time at the previous poll. Comparing this set with
        /// the current one reveals games that have ended since.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> _openGames = new System.Collections.Generic.HashSet<int>();
        private static int _lastOutput;
        /// <summary>
        /// Latest Applied_Date already handled. It is DateTime.MinValue when no sheet had been
        /// applied at startup.
        /// </summary>
        private static DateTime _lastStocktakeApplied;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            // StartNew with an async lambda yields a task of a task, and Unwrap gives the task of
            // the whole loop. That task is neither stored nor awaited, so the loop runs for the
            // life of the process.
            Task.Factory.StartNew(async () =>
            {
                while (true)
                {
                    // An exception in one poll is written to the console and the loop carries on,
                    // so a database outage only skips cycles. Marks advanced before the exception
                    // stay advanced.
                    try { Poll(); }
                    catch (Exception ex) { System.Console.WriteLine("[NotificationWatcher] Lỗi: " + ex.Message); }
                    await Task.Delay(Interval);
                }
            }, TaskCreationOptions.LongRunning).Unwrap();
        }

        /// <summary>
        /// Formats with invariant grouping and no decimals. For example, 1500000 becomes
        /// "1,500,000đ".
        /// </summary>
        private static string Money(long v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "đ";

        private static void Poll()
        {
            // Each poll uses a fresh context, so no entities cached from the previous cycle are
            // seen.
            using (var db = new BilliardsDatabaseEntities())
            {
                // The queries only read, so change tracking, lazy loading and proxies are turned
                // off to keep loading cheap.
                db.Configuration.AutoDetectChangesEnabled = false;
                db.Configuration.LazyLoadingEnabled = false;
                db.Configuration.ProxyCreationEnabled = false;

                if (!_initialized)
                {
                    // The int? cast makes Max return null on an empty table instead of throwing.
                    // The ?? 0 then makes every later id count as new.
                    _lastAccumulate = db.Accumulates.Max(x => (int?)x.Id) ?? 0;
                    _lastReturn = db.Return_Products.Max(x => (int?)x.Id) ?? 0;
                    _lastInput = db.Input_Orders.Max(x => (int?)x.Id) ?? 0;
                    _lastGame = db.Game_Orders.Max(x => (int?)x.Id) ?? 0;
                    _openGames = new HashSet<int>(db.Game_Orders.Where(x => x.End_Time == null).Select(x => x.Id).ToList());
                    _lastOutput = db.Ouput_Orders.Max(x => (int?)x.Id) ?? 0;
                    // Only sheets that have been applied are considered. The mark is MinValue when
                    // there are none.
                    _lastStocktakeApplied = db.Stocktake_Sheets.Where(s => s.Applied_Date != null).Max(s => (DateTime?)s.Applied_Date) ?? DateTime.MinValue;
                    _initialized = true;
                    // Returning here means rows that already exist at startup are never reported.
                    return;
                }

                var tableNames = new Dictionary<int, string>();
                var staffNames = new Dictionary<int, string>();

                // A missing id gives the generic label, and an unknown id falls back to "Bàn "
                // plus the id. Each result is cached in tableNames, so repeated lookups in the
                // same poll do not query again.
                Func<int?, string> tableFor = id =>
                {
                    if (!id.HasValue) return "Bàn";
                    if (!tableNames.ContainsKey(id.Value))
                    {
                        tableNames[id.Value] = db.Tables.Where(t => t.Id == id.Value).Select(t => t.Vn_Table_Name).FirstOrDefault() ?? ("Bàn " + id.Value);
                    }
                    return tableNames[id.Value];
                };
                // Returns an empty string for a null or unknown id. Callers test Length > 0 to
                // decide whether to add the " Bởi" suffix.
                Func<int?, string> staffFor = id =>
                {
                    if (!id.HasValue) return "";
                    if (!staffNames.ContainsKey(id.Value))
                        staffNames[id.Value] = db.Users.Where(u => u.Id == id.Value).Select(u => u.Real_Name).FirstOrDefault() ?? "";
                    return staffNames[id.Value];
                };

                // 1) Thanh toán hóa đơn / hóa đơn 0đ
                var bills = db.Accumulates.AsNoTracking()
                    .Where(x => x.Id > _lastAccumulate)
                    .OrderBy(x => x.Id)
                    .Take(MaxPerBatch)
                    .ToList();
                foreach (var b in bills)
                {
                    // The mark moves before publishing. If Publish throws, this bill is not
                    // reported on a later poll.
                    _lastAccumulate = b.Id;
                    long total = b.Total_Price ?? 0;
                    // Null parts count as zero, and the casts make the sum long before adding.
                    long gross = (long)(b.Total_Game ?? 0) + (long)(b.Total_Product ?? 0);
                    long disc = (long)(b.Discount ?? 0) + (long)(b.Discount_Product ?? 0);
                    string tbl = tableFor(b.Id_Table);
                    string staff = staffFor(b.Id_Staff);
                    var extra = new Dictionary<string, object> {
                        { "invoiceId", b.Id }, { "tableId", b.Id_Table ?? 0 }, { "tableName", tbl }, { "totalMoney", total }
                    };

                    // The cases are checked in order: a zero total wins even when the discount is
                    // large, then big discount, then an ordinary payment. Example: total 50000,
                    // game 80000, product 20000 and discounts 50000 give gross 100000, and 50000
                    // >= 50000, so the bill is reported as a big discount.
                    if (total == 0)
                    {
                        // All three bill variants use the same DedupeKey, "paid:" plus the table
                        // id, so for one table they share a single dedupe key whichever category
                        // applies.
                        NotificationService.Publish(new NotificationItem
                        {
                            Category = "invoice_zero",
                            Level = NotificationLevel.Warning,
                            Title = "🚨 Hóa Đơn 0đ",
                            Body = $"{tbl} - HĐ #{b.Id} thu 0đ" + (disc > 0 ? $" (giảm {Money(disc)})" : "") + (staff.Length > 0 ? $" Bởi {staff}" : ""),
                            Staff = staff,
                            Page = 50,
                            Extra = extra,
                            DedupeKey = "paid:" + b.Id_Table
                        });
                    }
                    else if (gross > 0 && disc >= gross * BigDiscountRatio)
                    {
                        NotificationService.Publish(new NotificationItem
                        {
                            Category = "invoice_big_discount",
                            Level = NotificationLevel.Warning,
                            Title = "⚠️ Chiết Khấu Lớn",
                            Body = $"{tbl} - HĐ #{b.Id} giảm {Money(disc)}/{Money(gross)}" + (staff.Length > 0 ? $" Bởi {staff}" : ""),
                            Staff = staff,
                            Page = 50,
                            Extra = extra,
                            DedupeKey = "paid:" + b.Id_Table
                        });
                    }
                    else
                    {
                        NotificationService.Publish(new NotificationItem
                        {
                            Category = "table_paid",
                            Level = NotificationLevel.Info,
                            Title = "💰 Thanh Toán",
                            Body = $"{tbl} Đã Thanh Toán - {Money(total)}" + (staff.Length > 0 ? $" Bởi {staff}" : ""),
                            Staff = staff,
                            Page = 50,
                            Extra = extra,
                            DedupeKey = "paid:" + b.Id_Table
                        });
                    }
                }

                // 2) Trả món
                var returns = db.Return_Products.AsNoTracking()
                    .Where(x => x.Id > _lastReturn)
                    .OrderBy(x => x.Id)
                    .Take(MaxPerBatch)
                    .ToList();
                foreach (var r in returns)
                {
                    _lastReturn = r.Id;
                    string tbl = tableFor(r.Id_Table);
                    // The quantity is shown as an absolute value, so a negative stored quantity
                    // displays as positive. Reason and staff are appended only when not blank.
                    // There is no DedupeKey, so each return row is published on its own.
                    NotificationService.Publish(new NotificationItem
                    {
                        Category = "product_returned",
                        Level = NotificationLevel.Dialog,
                        Title = "↩️ Trả Món",
                        Body = $"{tbl} Đã Trả {r.Name_Product} (SL {Math.Abs(r.Quantity_Product ?? 0)})" + (string.IsNullOrWhiteSpace(r.Reason_Product) ? "" : $" - {r.Reason_Product}") + (string.IsNullOrWhiteSpace(r.Name_Staff) ? "" : $" Bởi {r.Name_Staff}"),
                        Staff = r.Name_Staff ?? "",
                        Page = 68,
                        Extra = new Dictionary<string, object> {
                            { "tableId", r.Id_Table ?? 0 }, { "tableName", tbl }, { "productName", r.Name_Product }
                        }
                    });
                }

                // 3) Nhập hàng
                var inputs = db.Input_Orders.AsNoTracking()
                    .Where(x => x.Id > _lastInput)
                    .OrderBy(x => x.Id)
                    .Take(MaxPerBatch)
                    .ToList();
                foreach (var i in inputs)
                {
                    _lastInput = i.Id;
                    // Input orders carry no Extra and no DedupeKey, so only the body text
                    // identifies them.
                    NotificationService.Publish(new NotificationItem
                    {
                        Category = "input_order",
                        Level = NotificationLevel.Dialog,
                        Title = "📦 Nhập Hàng",
                        Body = $"{i.Product_Name} x{i.Product_Quantity ?? 0} - {Money(i.Price_Order ?? 0)}" + (string.IsNullOrWhiteSpace(i.Staff_Name) ? "" : $" Bởi {i.Staff_Name}"),
                        Staff = i.Staff_Name ?? "",
                        Page = 55
                    });
                }

                // 4) Bàn bắt đầu chơi
                var games = db.Game_Orders.AsNoTracking()
                    .Where(x => x.Id > _lastGame)
                    .OrderBy(x => x.Id)
                    .Take(MaxPerBatch)
                    .ToList();
                foreach (var g in games)
                {
                    _lastGame = g.Id;
                    string tbl = tableFor(g.Id_Table);
                    string staff = staffFor(g.Id_Staff);
                    // Every new game row produces one start notification keyed by its table.
                    NotificationService.Publish(new NotificationItem
                    {
                        Category = "table_started",
                        Level = NotificationLevel.Info,
                        Title = "🟢 Bàn Đã Bật",
                        Body = $"{tbl} Đã Bật" + (staff.Length > 0 ? $" Bởi {staff}" : ""),
                        Staff = staff,
                        Page = 0,
                        Extra = new Dictionary<string, object> { { "tableId", g.Id_Table ?? 0 }, { "tableName", tbl } },
                        DedupeKey = "start:" + g.Id_Table
                    });
                }

                // 4b) Bàn tắt (Game_Orders vừa có End_Time)
                var nowClosed = db.Game_Orders.AsNoTracking()
                    .Where(x => x.End_Time == null)
                    .Select(x => x.Id)
                    .ToList();
                // Ids that were open last time but are not open now have ended or no longer exist.
                // Example: previously {3,7,9} and now {7,12} gives {3,9}, while 12 is new and was
                // handled above. At most 50 are reported, and the open set is replaced regardless,
                // so any ids past the first 50 are not revisited.
                var closedIds = _openGames.Except(nowClosed).Take(50).ToList();
                _openGames = new HashSet<int>(nowClosed);
                if (closedIds.Count > 0)
                {
                    // Requiring End_Time to be set excludes ids that disappeared without being
                    // closed.
                    var recentlyClosed = db.Game_Orders.AsNoTracking()
                        .Where(x => closedIds.Contains(x.Id) && x.End_Time != null)
                        .ToList();
                    // Produces one notification per table even when several of its games ended in
                    // the same poll, with their minutes added together.
                    foreach (var grp in recentlyClosed.GroupBy(x => x.Id_Table))
                    {
                        string tbl = tableFor(grp.Key);
                        // The staff name from NotificationEvents.CurrentStaff takes priority. If
                        // it is blank, the first non-null staff id among the table's games is
                        // used.
                        string staff = NotificationEvents.CurrentStaff();
                        if (string.IsNullOrWhiteSpace(staff))
                            staff = staffFor(grp.Select(x => x.Id_Staff).Where(i => i.HasValue).FirstOrDefault());
                        int minutes = grp.Sum(x => x.Count_Minutes ?? 0);
                        NotificationService.Publish(new NotificationItem
                        {
                            Category = "table_stopped",
                            Level = NotificationLevel.Info,
                            Title = "🟡 Bàn Đã Tắt",
                            Body = (minutes > 0 ? $"{tbl} Đã Tắt ({minutes} phút)" : $"{tbl} Đã Tắt") + (string.IsNullOrWhiteSpace(staff) ? "" : $" Bởi {staff}"),
                            Staff = staff,
                            Page = 0,
                            Extra = new Dictionary<string, object> { { "tableId", grp.Key ?? 0 }, { "tableName", tbl } },
                            DedupeKey = "stop:" + grp.Key
                        });
                    }
                }

                // 5) Đặt món
                var outputs = db.Ouput_Orders.AsNoTracking()
                    .Where(x => x.Id > _lastOutput)
                    .OrderBy(x => x.Id)
                    .Take(200)
                    .ToList();
                // Unlike the other sections, orders use a cap of 200 and are grouped per table.
                // The mark jumps to the highest fetched id before anything is published.
                if (outputs.Count > 0)
                {
                    _lastOutput = outputs.Max(x => x.Id);
                    foreach (var group in outputs.GroupBy(x => x.Id_Table))
                    {
                        string tbl = tableFor(group.Key);
                        string staff = group.Select(x => x.Staff_Name).Where(n => !string.IsNullOrWhiteSpace(n)).FirstOrDefault() ?? "";
                        // Lists the first four items. For example, six items show four names
                        // followed by "và 2 món khác".
                        string preview = string.Join(", ", group.Take(4).Select(o => $"{o.Product_Name} x{o.Product_Quantity}"));
                        if (group.Count() > 4) preview += $" và {group.Count() - 4} món khác";
                        NotificationService.Publish(new NotificationItem
                        {
                            Category = "product_ordered",
                            Level = NotificationLevel.Info,
                            Title = "🍽️ Đặt Món",
                            Body = $"{tbl} Đã Đặt Món ({group.Count()} món): {preview}" + (staff.Length > 0 ? $" Bởi {staff}" : ""),
                            Staff = staff,
                            Page = 0,
                            Extra = new Dictionary<string, object> {
                                { "tableId", group.Key ?? 0 }, { "tableName", tbl }, { "productCount", group.Count() }
                            },
                            DedupeKey = "order:" + group.Key
                        });
                    }
                }

                // 6) Áp dụng kiểm kho
                var sheets = db.Stocktake_Sheets.AsNoTracking()
                    .Where(s => s.Applied_Date != null && s.Applied_Date > (DateTime?)_lastStocktakeApplied)
                    .OrderBy(s => s.Applied_Date)
                    .Take(10)
                    .ToList();
                // Takes at most ten sheets per poll, oldest applied first. The mark moves to each
                // sheet's Applied_Date as it is published.
                foreach (var s in sheets)
                {
                    _lastStocktakeApplied = s.Applied_Date.Value;
                    NotificationService.Publish(new NotificationItem
                    {
                        Category = "stocktake_applied",
                        Level = NotificationLevel.Warning,
                        Title = "📋 Áp Dụng Kiểm Kho",
                        Body = $"Áp dụng phiếu {s.Sheet_Code}: thiếu {s.Total_Short}, thừa {s.Total_Over} mặt hàng" + (string.IsNullOrWhiteSpace(s.Applied_Staff_Name) ? "" : $" Bởi {s.Applied_Staff_Name}"),
                        Staff = s.Applied_Staff_Name ?? "",
                        Page = 78,
                        Extra = new Dictionary<string, object> { { "sheetId", s.Id } }
                    });
                }
            }
        }
    }
}
