/*
 * Serves web-client requests whose prop starts with customer_. It covers member records, their
 * spend history and the cards they have bought. Execute checks the caller's permission name,
 * parses the JSON body into one shared CustomerRequest, opens a fresh database context and
 * dispatches to one handler per prop. Each handler validates its input and returns a StockResult
 * built by Ok or Fail. A successful write is followed by a cache refresh for the touched entity
 * type and an invalidation of socket detail lists. Any exception thrown during the call becomes a
 * Fail carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.Linq;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    // Giam doc / Ke toan: hoi vien + lich su tich luy + the khach mua
    // (binh thuong + the tap dac biệt).
    public static class CustomerService
    {
        /// <summary>
        /// Routing test that is true for any prop starting with customer_, even ones Execute does
        /// not know; those reach the default case and fail. A null prop gives false.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop != null && prop.StartsWith("customer_");
        }

        /// <summary>
        /// Entry point for every customer_ prop. A permission name that maps to
        /// StockPermission.None is refused before the body is parsed; any other permission reaches
        /// every handler here, reads and writes alike.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                var perm = StockMath.PermissionFromName(webPermission);
                if (perm == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                // Parsing happens inside the try, so malformed JSON raises an exception that the
                // catch below turns into a failed result.
                var req = Parse(dataJson);
                // One context per call, disposed on return, so entities never outlive the request
                // and each handler's SaveChanges covers only its own changes.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        case "customer_list":
                            return List(db, req);
                        case "customer_save":
                        {
                            var r = Save(db, req);
                            // The cache and socket refresh run only when the handler reports
                            // success, so a validation failure leaves clients' cached customer
                            // data untouched.
                            if (r.Status) { WpfCacheRefresher.Refresh(false, typeof(Customer)); SocketManager.InvalidateDetailLists(); }
                            return r;
                        }
                        case "customer_delete":
                        {
                            var r = Delete(db, req);
                            if (r.Status) { WpfCacheRefresher.Refresh(false, typeof(Customer)); SocketManager.InvalidateDetailLists(); }
                            return r;
                        }
                        case "customer_history":
                            return History(db, req);
                        case "customer_cards":
                            return Cards(db, req);
                        case "customer_card_add":
                        {
                            var r = CardAdd(db, req);
                            // Card writes refresh the Customer_Buy_Cards cache rather than the
                            // Customer one.
                            if (r.Status) { WpfCacheRefresher.Refresh(false, typeof(Customer_Buy_Cards)); SocketManager.InvalidateDetailLists(); }
                            return r;
                        }
                        case "customer_card_edit":
                        {
                            var r = CardEdit(db, req);
                            if (r.Status) { WpfCacheRefresher.Refresh(false, typeof(Customer_Buy_Cards)); SocketManager.InvalidateDetailLists(); }
                            return r;
                        }
                        case "customer_card_delete":
                        {
                            var r = CardDelete(db, req);
                            if (r.Status) { WpfCacheRefresher.Refresh(false, typeof(Customer_Buy_Cards)); SocketManager.InvalidateDetailLists(); }
                            return r;
                        }
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the console; the client receives just the
                // exception message.
                Console.WriteLine("[CustomerService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static CustomerRequest Parse(string json)
        {
            // An empty or whitespace body yields a request with every field null, which the
            // handlers read as id 0 and default values.
            if (string.IsNullOrWhiteSpace(json)) return new CustomerRequest();
            // The ?? covers a body of the literal JSON null, which deserializes to null rather
            // than throwing.
            return JsonConvert.DeserializeObject<CustomerRequest>(json) ?? new CustomerRequest();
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
        /// Accepts only an exact yyyy-MM-dd day after trimming; null is treated as empty and fails.
        /// </summary>
        private static bool TryDay(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Requires a 24-hour hour and minutes with no seconds, so a value that carries seconds
        /// fails; in List that silently turns range mode off.
        /// </summary>
        private static bool TryDateTime(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Output counterpart of TryDay; a null date stays null in the JSON rather than becoming a
        /// placeholder.
        /// </summary>
        private static string Day(DateTime? d)
        {
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        }

        private static string Stamp(DateTime? d)
        {
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null;
        }

        private static StockResult List(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            // Page size is clamped to 1..100 with 20 as the default: Page_Size 500 gives 100, and
            // 0 or a negative value gives 1. A page below 1 becomes 1.
            int size = Math.Max(1, Math.Min(100, r.Page_Size ?? 20));
            int page = Math.Max(1, r.Page ?? 1);
            // Lowercased on both sides so the search ignores case; an empty key leaves the query
            // unfiltered.
            string key = (r.Key ?? "").Trim().ToLower();

            var q = db.Customers.AsQueryable();
            if (key.Length > 0)
                q = q.Where(c => c.Real_Name.ToLower().Contains(key)
                              || c.Display_Name.ToLower().Contains(key)
                              || c.Number_Phone.ToLower().Contains(key));

            // TotalAll counts every customer and ignores the key, while Total below counts only
            // key matches.
            int total = db.Customers.Count();

            // Range (optional) — when both bounds parse, Total_Money is computed per
            // customer from the Accumulate rows whose Created_Date falls inside
            // [rangeStart, rangeEnd] (inclusive).
            DateTime rangeStart = DateTime.MinValue, rangeEnd = DateTime.MinValue;
            // Both bounds must parse. If only one does, useRange is false and the unranged path
            // runs with lifetime totals for the page.
            bool useRange = TryDateTime(r.Start, out rangeStart) && TryDateTime(r.End, out rangeEnd);
            var totals = new Dictionary<int, int>();

            List<Customer> rows;
            int filteredCount;
            if (useRange)
            {
                // Sum Total_Price per customer (joined via Id_Customer) within the
                // range. Only non-null customer ids are grouped.
                var gs = db.Accumulates
                    .Where(a => a.Id_Customer != null && a.Created_Date >= rangeStart && a.Created_Date <= rangeEnd)
                    .GroupBy(a => a.Id_Customer)
                    .Select(g => new { Id = g.Key, Total = g.Sum(a => a.Total_Price) })
                    .ToList();
                // Customers with no Accumulate rows in the range get no entry and are treated as 0
                // below.
                foreach (var g in gs) if (g.Id != null) totals[g.Id.Value] = g.Total ?? 0;

                // Total = COUNT of qualifying customers (LINQ-to-Objects path), not COUNT of accumulate rows.
                var filtered = q.ToList();
                // The range does not drop customers: every key match is kept and counted, then
                // ranked by its in-range total.
                filteredCount = filtered.Count;
                // Sorting and paging happen in memory after loading every key match. For example,
                // page 2 with size 20 skips the 20 highest spenders and returns the next 20, with
                // ties broken by ascending Id.
                rows = filtered
                    .OrderByDescending(c => totals.ContainsKey(c.Id) ? totals[c.Id] : 0)
                    .ThenBy(c => c.Id) // deterministic paging under ties
                    .Skip((page - 1) * size)
                    .Take(size)
                    .ToList();
            }
            else
            {
                filteredCount = q.Count();
                // Without a range, ordering and paging run in the database by Id, and sums are
                // then fetched only for the customers on this page.
                rows = q.OrderBy(c => c.Id)
                        .Skip((page - 1) * size)
                        .Take(size)
                        .ToList();
                // Cast to int? so Contains can match the nullable Id_Customer column.
                var ids = rows.Select(c => (int?)c.Id).ToList();
                // Skipped on an empty page, so no query with an empty id list is sent.
                if (ids.Count > 0)
                {
                    var gs = db.Accumulates.Where(a => ids.Contains(a.Id_Customer))
                               .GroupBy(a => a.Id_Customer)
                               .Select(g => new { Id = g.Key, Total = g.Sum(a => a.Total_Price) })
                               .ToList();
                    // Here the totals are lifetime sums with no date bound.
                    foreach (var g in gs) if (g.Id != null) totals[g.Id.Value] = g.Total ?? 0;
                }
            }

            // Filtered tells the client which meaning Total_Money has: in-range sums when true,
            // lifetime sums for the page when false.
            return Ok(new
            {
                Total = filteredCount,
                TotalAll = total,
                Page = page,
                Page_Size = size,
                Filtered = useRange,
                Customers = rows.Select(c => ToDto(c, totals.ContainsKey(c.Id) ? totals[c.Id] : 0)).ToList()
            });
        }

        /// <summary>
        /// Flattens a customer for JSON. Nullable numbers become 0, dates become strings via Day
        /// and Stamp, and Total_Money comes from the caller because it is not stored on the row.
        /// </summary>
        private static object ToDto(Customer c, int totalMoney)
        {
            return new
            {
                Id = c.Id,
                Real_Name = c.Real_Name,
                Display_Name = c.Display_Name,
                Number_Phone = c.Number_Phone,
                Date_Of_Birth = Day(c.Date_Of_Birth),
                Discount = c.Discount ?? 0,
                Discount_Product = c.Discount_Product ?? 0,
                Accumulate = c.Accumulate ?? 0,
                Accumulate_Count = c.Accumulate_Count ?? 0,
                Total_Money = totalMoney,
                Created_Date = Stamp(c.Created_Date)
            };
        }

        /// <summary>
        /// Creates a customer when Id is missing or 0; otherwise it updates that customer. All
        /// checks run before any entity is touched, so a rejected request writes nothing.
        /// </summary>
        private static StockResult Save(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            string real = (r.Real_Name ?? "").Trim();
            string display = (r.Display_Name ?? "").Trim();
            string phone = (r.Number_Phone ?? "").Trim();
            if (real.Length == 0) return Fail("Cần nhập họ và tên khách hàng.");
            if (display.Length == 0) return Fail("Cần nhập mã thẻ từ.");
            if (phone.Length == 0) return Fail("Cần nhập số điện thoại.");
            // Length is checked after trimming, so surrounding spaces do not count toward the 20.
            if (phone.Length > 20) return Fail("Số điện thoại quá dài.");

            // Missing percentages default to 0. Each must lie in 0..100, which also keeps the byte
            // casts below from wrapping.
            int disc = r.Discount ?? 0, discP = r.Discount_Product ?? 0, accPct = r.Accumulate ?? 0;
            if (disc < 0 || disc > 100 || discP < 0 || discP > 100 || accPct < 0 || accPct > 100)
                return Fail("% giảm giờ, % giảm đồ và % tích lũy phải từ 0 đến 100.");

            DateTime? dob = null;
            // A blank birth date clears Date_Of_Birth on update; a non-blank one must be
            // yyyy-MM-dd.
            if (!string.IsNullOrWhiteSpace(r.Date_Of_Birth))
            {
                DateTime d;
                if (!TryDay(r.Date_Of_Birth, out d)) return Fail("Ngày sinh không hợp lệ.");
                dob = d;
            }

            int id = r.Id ?? 0;
            // Phones must be unique. With id 0 the c.Id != id test excludes nothing, so any
            // existing match blocks a new customer; on update the customer's own row is excluded.
            // This runs before the existence check, so an unknown id with a taken phone reports
            // the duplicate.
            bool dup = db.Customers.Any(c => c.Number_Phone == phone && c.Id != id);
            if (dup) return Fail("Số điện thoại này đã có khách hàng khác sử dụng.");

            Customer c;
            if (id > 0)
            {
                c = db.Customers.FirstOrDefault(x => x.Id == id);
                // An id that no longer exists fails rather than creating a new customer.
                if (c == null) return Fail("Khách hàng này không còn tồn tại.");
            }
            else
            {
                // Created_Date is set only on creation and kept unchanged on update.
                c = new Customer { Created_Date = PreciseClockService.Instance.CurrentTime.DateTime };
                db.Customers.Add(c);
            }
            c.Real_Name = real;
            c.Display_Name = display;
            c.Number_Phone = phone;
            c.Date_Of_Birth = dob;
            c.Discount = (byte)disc;
            c.Discount_Product = (byte)discP;
            c.Accumulate = (byte)accPct;
            db.SaveChanges();
            // Total_Money is 0 in the reply because no Accumulate sum is computed here.
            return Ok(ToDto(c, 0));
        }

        private static StockResult Delete(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int id = r.Id ?? 0;
            Customer c = db.Customers.FirstOrDefault(x => x.Id == id);
            if (c == null) return Fail("Khách hàng này không còn tồn tại.");
            // Only DbUpdateException, for example when related rows still reference the customer,
            // becomes a specific message; any other error reaches Execute's catch.
            try
            {
                db.Customers.Remove(c);
                db.SaveChanges();
            }
            catch (DbUpdateException)
            {
                return Fail("Không xóa được khách hàng này vì đã có dữ liệu liên quan.");
            }
            return Ok(new { deleted = id });
        }

        /// <summary>
        /// Returns the customer plus at most 300 of its newest Accumulate rows. Table and staff
        /// names are looked up in two batched queries instead of one query per row.
        /// </summary>
        private static StockResult History(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int id = r.Id ?? 0;
            Customer c = db.Customers.FirstOrDefault(x => x.Id == id);
            if (c == null) return Fail("Khách hàng này không còn tồn tại.");

            // .Take(300) keeps the payload bounded for very busy accounts; the total
            // money below is still summed over all rows.
            var rows = db.Accumulates.Where(a => a.Id_Customer == id)
                         .OrderByDescending(a => a.Created_Date)
                         .Take(300)
                         .ToList();
            // Ids are collected from the capped rows only, so the lookups stay as small as the
            // returned history.
            var tableIds = rows.Select(a => a.Id_Table).Distinct().ToList();
            var staffIds = rows.Select(a => a.Id_Staff).Distinct().ToList();
            var tables = db.Tables.Where(t => tableIds.Contains(t.Id)).ToList()
                           .ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            var staff = db.Users.Where(u => staffIds.Contains(u.Id)).ToList()
                          .ToDictionary(u => u.Id, u => u.Real_Name);

            var items = rows.Select(a =>
            {
                // A null or unknown table gives an empty name; an unknown staff member gives the
                // fixed text Unknow.
                string tName = (a.Id_Table != null && tables.ContainsKey(a.Id_Table.Value)) ? tables[a.Id_Table.Value] : "";
                // Shows the payment time when Play_Paid is set, otherwise the creation time; the
                // ordering above still uses Created_Date.
                string date = Stamp(a.Play_Paid != null ? a.Play_Paid : a.Created_Date);
                int money = a.Total_Price ?? 0;
                int gameM = a.Total_Game ?? 0, discG = a.Discount ?? 0;
                int prodM = a.Total_Product ?? 0, discP = a.Discount_Product ?? 0;
                int aPlus = a.A_Plus ?? 0, aMinus = a.A_Minus ?? 0, aCur = a.A_Current ?? 0;
                string taker = (a.Id_Staff != null && staff.ContainsKey(a.Id_Staff.Value)) ? staff[a.Id_Staff.Value] : "Unknow";
                return new
                {
                    Id = a.Id, Table = tName, Date = date, Total_Money = money,
                    Total_Game = gameM, Discount_Game = discG,
                    Total_Product = prodM, Discount_Product = discP,
                    A_Plus = aPlus, A_Minus = aMinus, A_Current = aCur,
                    Taker = taker
                };
            }).ToList();

            // Cast to int? so a customer with no rows sums to null and ends as 0 instead of
            // failing on an empty set.
            int totalMoney = db.Accumulates.Where(a => a.Id_Customer == id).Sum(a => (int?)a.Total_Price) ?? 0;
            return Ok(new { Customer = ToDto(c, totalMoney), History = items });
        }

        /// <summary>
        /// Builds the data for one customer's card screen: the normal card catalog, the training
        /// cards on offer, and the cards this customer has bought.
        /// </summary>
        private static StockResult Cards(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int id = r.Id ?? 0;
            Customer cust = db.Customers.FirstOrDefault(c => c.Id == id);
            if (cust == null) return Fail("Khách hàng này không còn tồn tại.");

            // Catalogs. Type_Card 1 is left out of the normal card list.
            var normal = db.Customer_Cards.Where(c => c.Type_Card != 1).OrderBy(c => c.Id).ToList()
                           .Select(c => new { Id = c.Id, Name_Card = c.Name_Card, Type_Card = c.Type_Card ?? 0, Total_Money_Card = c.Total_Money_Card ?? 0, Real_Price_Card = c.Real_Price_Card ?? 0 }).ToList<object>();
            // Only training cards with Active_Card 0 or null are offered.
            var training = db.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null)
                             .OrderBy(c => c.Id).ToList()
                           .Select(c => new { Id = c.Id, Name_Card = c.Name_Card, Training_Minutes = c.Training_Minutes ?? 0 }).ToList<object>();

            // Card names resolved per buy row. Type 100 (thẻ tập đặc biệt) indexes into
            // Training_Cards; everything else indexes into Customer_Cards.
            var normalNames = db.Customer_Cards.ToList().ToDictionary(c => c.Id, c => c.Name_Card);
            // Both name maps load every catalog row, including Type_Card 1 and inactive training
            // cards, so names still resolve for rows bought from cards no longer offered.
            var trainingNames = db.Training_Cards.ToList().ToDictionary(c => c.Id, c => c.Name_Card);

            // Ordered by Updated_Date then Id, both descending; Id decides between rows whose
            // Updated_Date is equal or both null.
            var userCards = db.Customer_Buy_Cards.Where(b => b.Id_Customer == id)
                .OrderByDescending(b => b.Updated_Date).ThenByDescending(b => b.Id)
                .ToList()
                .Select(b =>
                {
                    // Type_Card 100 selects the training name map. A null type counts as 0, which
                    // is a normal card.
                    bool isTraining = (b.Type_Card ?? 0) == 100;
                    // An Id_Card missing from the chosen map gives an empty Card_Name.
                    var names = isTraining ? trainingNames : normalNames;
                    return new
                    {
                        Id = b.Id,
                        Id_Card = b.Id_Card,
                        Is_Training = isTraining,
                        Card_Name = names.ContainsKey(b.Id_Card) ? names[b.Id_Card] : "",
                        Buy_Date = Stamp(b.Buy_Date),
                        Exp_Date = Stamp(b.Exp_Date),
                        Total_Card_Money = b.Total_Card_Money ?? 0,
                        Total_Use_Money_Card = b.Total_Use_Money_Card ?? 0,
                        Current_Money_Card = b.Current_Money_Card ?? 0
                    };
                })
                .ToList<object>();

            return Ok(new
            {
                Customer = new { Id = cust.Id, Real_Name = cust.Real_Name },
                Cards = normal,
                TrainingCards = training,
                UserCards = userCards
            });
        }

        // A card expires at the end of the chosen day.
        private static bool TryExpire(string day, out DateTime exp)
        {
            DateTime d;
            if (!TryDay(day, out d)) { exp = DateTime.MinValue; return false; }
            // Example: day D gives D at 23:59:59, the last whole second of that day.
            exp = d.Date.AddDays(1).AddSeconds(-1);
            return true;
        }

        /// <summary>
        /// Buys a card for customer Id. The expiry day is required, and the balances start full
        /// from the chosen catalog row.
        /// </summary>
        private static StockResult CardAdd(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int customerId = r.Id ?? 0;
            if (!db.Customers.Any(c => c.Id == customerId)) return Fail("Khách hàng này không còn tồn tại.");
            // The comparison is true when both ids are set or both are null, so only a request
            // naming exactly one card type passes.
            if (r.Card_Id != null == (r.Training_Card_Id != null)) return Fail("Chọn một loại thẻ thường hoặc một thẻ tập đặc biệt (không chọn cả hai).");

            DateTime exp;
            if (!TryExpire(r.Exp_Date, out exp)) return Fail("Ngày hết hạn không hợp lệ.");

            // A single clock read feeds both Buy_Date and Created_Date so they match exactly.
            // Updated_Date is left unset here; only CardEdit writes it.
            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
            var row = new Customer_Buy_Cards
            {
                Id_Customer = customerId, Buy_Date = now, Exp_Date = exp, Created_Date = now
            };

            if (r.Training_Card_Id != null)
            {
                // Special training card: prepaid minutes.
                int tid = r.Training_Card_Id.Value;
                // Inactive training cards are rejected, matching the catalog filter in Cards.
                var tc = db.Training_Cards.FirstOrDefault(x => x.Id == tid
                    && (x.Active_Card == 0 || x.Active_Card == null));
                if (tc == null) return Fail("Thẻ tập đặc biệt này không còn khả dụng.");
                row.Id_Card = tc.Id;
                row.Type_Card = 100;                       // the "Type_Card == 100" training flag
                row.Total_Card_Money = tc.Training_Minutes; // minutes, despite the name
                row.Current_Money_Card = tc.Training_Minutes;
                row.Total_Payment_Card = tc.Training_Minutes;
            }
            else
            {
                int cid = r.Card_Id.Value;
                // Type_Card 1 cards cannot be bought here, matching their absence from the normal
                // list.
                var cc = db.Customer_Cards.FirstOrDefault(x => x.Id == cid && x.Type_Card != 1);
                if (cc == null) return Fail("Loại thẻ này không còn khả dụng.");
                row.Id_Card = cc.Id;
                row.Type_Card = cc.Type_Card;
                // The balance starts at the card's face value, while Total_Payment_Card records
                // Real_Price_Card, the amount charged.
                row.Total_Card_Money = cc.Total_Money_Card;
                row.Current_Money_Card = cc.Total_Money_Card;
                row.Total_Payment_Card = cc.Real_Price_Card;
            }

            db.Customer_Buy_Cards.Add(row);
            db.SaveChanges();
            return Ok(new { Id = row.Id });
        }

        /// <summary>
        /// Changes which card a bought row points to and its expiry date. The balance fields keep
        /// the values set at purchase.
        /// </summary>
        private static StockResult CardEdit(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int id = r.Id ?? 0;
            var row = db.Customer_Buy_Cards.FirstOrDefault(b => b.Id == id);
            if (row == null) return Fail("Thẻ này không còn tồn tại.");
            if (r.Card_Id != null == (r.Training_Card_Id != null)) return Fail("Chọn một loại thẻ thường hoặc một thẻ tập đặc biệt (không chọn cả hai).");

            DateTime exp;
            if (!TryExpire(r.Exp_Date, out exp)) return Fail("Ngày hết hạn không hợp lệ.");

            // Verify the new card exists before switching to it.
            if (r.Training_Card_Id != null)
            {
                int tid = r.Training_Card_Id.Value;
                // Unlike CardAdd, this existence check ignores Active_Card, so an inactive
                // training card is accepted.
                if (!db.Training_Cards.Any(x => x.Id == tid)) return Fail("Thẻ tập đặc biệt này không còn tồn tại.");
                // Only the normal-to-training direction is refused. The branch below accepts any
                // row, training rows included, and gives it the normal card's type.
                if ((row.Type_Card ?? 0) != 100) return Fail("Không thể đổi thẻ thường thành thẻ tập đặc biệt.");
                row.Id_Card = tid; row.Type_Card = 100;
            }
            else
            {
                int cid = r.Card_Id.Value;
                var cc = db.Customer_Cards.FirstOrDefault(x => x.Id == cid && x.Type_Card != 1);
                if (cc == null) return Fail("Loại thẻ này không còn khả dụng.");
                row.Id_Card = cc.Id; row.Type_Card = cc.Type_Card;
            }
            row.Exp_Date = exp;
            // Stamped on every edit; Cards sorts bought cards by this field.
            row.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();
            return Ok(new { Id = row.Id });
        }

        private static StockResult CardDelete(BilliardsDatabaseEntities db, CustomerRequest r)
        {
            int id = r.Id ?? 0;
            var row = db.Customer_Buy_Cards.FirstOrDefault(b => b.Id == id);
            if (row == null) return Fail("Thẻ này không còn tồn tại.");
            // The row is removed outright. A database error here is not caught locally and reaches
            // Execute's catch as a general failure.
            db.Customer_Buy_Cards.Remove(row);
            db.SaveChanges();
            return Ok(new { deleted = id });
        }
    }
}
