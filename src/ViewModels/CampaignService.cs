/*
 * Handles campaign and voucher requests by a string command. Execute rejects callers whose
 * permission maps to None, turns the JSON body into a CampaignRequest, opens one database context
 * per call and routes to a handler that lists, saves or deletes campaigns, pages through a
 * campaign's vouchers, or creates a batch of vouchers. Every handler answers through Ok or Fail,
 * and any exception is logged and turned into a Fail result. Voucher codes are a validated prefix
 * plus eight random characters from one shared random generator, checked against stored codes, and
 * a whole batch is written with a single SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Campaign và voucher: CRUD chiến dịch, tạo voucher theo lô, bảng tra theo mã.
    /// Chỉ dùng các bảng Campaigns, Vouchers, Users (Accumulates chỉ đọc).
    /// </summary>
    public static class CampaignService
    {
        /// <summary>
        /// Serialises use of the single shared Rng instance, since concurrent requests can all
        /// reach RandomCode at the same time.
        /// </summary>
        private static readonly object RandomLock = new object();
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        /// <summary>
        /// Upper bound on Quantity for one voucher_create call. It also caps the retry budget in
        /// VoucherCreate at 2000 × 20 attempts.
        /// </summary>
        private const int MaxPerCreate = 2000;

        public static bool Handles(string prop)
        {
            // A cheap prefix test for routing. A prop that passes here but matches no case in
            // Execute still gets the "invalid request" Fail from the default branch.
            return prop != null && (prop.StartsWith("campaign_") || prop.StartsWith("voucher_"));
        }

        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                // The permission check runs before parsing or opening the database, so a refused
                // caller costs no query.
                var level = StockMath.PermissionFromName(webPermission);
                if (level == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                var req = Parse(dataJson);
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        case "campaign_list":   return CampaignList(db);
                        case "campaign_save":   return CampaignSave(db, req, account);
                        case "campaign_delete": return CampaignDelete(db, req);
                        case "voucher_list":    return VoucherList(db, req);
                        case "voucher_create":  return VoucherCreate(db, req, account);
                        default:                return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the console. The caller sees just the
                // exception message wrapped in a Fail result.
                Console.WriteLine("[CampaignService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        private static CampaignRequest Parse(string json)
        {
            // An empty or null body becomes a blank request whose nullable fields are all null.
            // Handlers then fall back to 0 through "?? 0", which matches no row and yields the "no
            // longer exists" failures.
            if (string.IsNullOrWhiteSpace(json)) return new CampaignRequest();
            var req = Newtonsoft.Json.JsonConvert.DeserializeObject<CampaignRequest>(json);
            return req == null ? new CampaignRequest() : req;
        }

        private static StockResult Fail(string message) { return new StockResult { Status = false, Err_Content = message }; }
        private static StockResult Ok(object data) { return new StockResult { Status = true, Err_Content = "", Data = data }; }

        /// <summary>
        /// Dates are formatted with the invariant culture so the output does not change with the
        /// server locale. A missing date stays null instead of becoming an empty string.
        /// </summary>
        private static string Stamp(DateTime? d)
        {
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Maps the caller's login to a Users.Id after trimming spaces. It returns null for a blank
        /// or unknown account, so created rows can carry a null User_Id.
        /// </summary>
        private static int? StaffId(Models.BilliardsDatabaseEntities db, string account)
        {
            if (string.IsNullOrWhiteSpace(account)) return null;
            string acc = account.Trim();
            var u = db.Users.FirstOrDefault(x => x.Account == acc);
            return u == null ? (int?)null : u.Id;
        }

        // ---------------------------------------------------------------- chiến dịch

        private static StockResult CampaignList(Models.BilliardsDatabaseEntities db)
        {
            var list = db.Campaigns.OrderBy(c => c.Id).ToList();
            // Voucher counts are grouped in SQL and then turned into an Id→count dictionary in
            // memory. Campaigns with no vouchers are absent from it and are reported as 0 below.
            var counts = db.Vouchers
                .Where(v => v.Campaign_Id != null)
                .GroupBy(v => v.Campaign_Id)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToList()
                .Where(x => x.Id != null)
                .ToDictionary(x => x.Id.Value, x => x.Count);

            var items = list.Select(c => new
            {
                Campaign_Id      = c.Id,
                Campaign_Name    = c.Campaign_Name,
                Campaign_Note    = c.Campaign_Note,
                VoucherCount     = counts.ContainsKey(c.Id) ? counts[c.Id] : 0,
                Created          = Stamp(c.Created_Dated)
            }).ToList<object>();
            return Ok(new { Campaigns = items });
        }

        private static StockResult CampaignSave(Models.BilliardsDatabaseEntities db, CampaignRequest r, string account)
        {
            // Both name and note are required after trimming, so a value of only spaces counts as
            // empty.
            string name = (r.Campaign_Name ?? "").Trim();
            string note = (r.Campaign_Note ?? "").Trim();
            if (name.Length == 0) return Fail("Cần nhập tên chiến dịch.");
            if (note.Length == 0) return Fail("Cần nhập nội dung chiến dịch.");

            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Id > 0 updates an existing campaign. A null or non-positive Id creates a new one
            // with Created_Dated set once.
            int id = r.Id ?? 0;

            Models.Campaign c;
            if (id > 0)
            {
                c = db.Campaigns.FirstOrDefault(x => x.Id == id);
                if (c == null) return Fail("Chiến dịch này không còn tồn tại.");
            }
            else
            {
                c = new Models.Campaign { Created_Dated = now };
                db.Campaigns.Add(c);
            }
            c.Campaign_Name = name;
            c.Campaign_Note = note;
            // User_Id is overwritten on every save, so it records whoever last edited the
            // campaign, not the creator.
            c.User_Id = StaffId(db, account);
            c.Edited_Date = now;
            db.SaveChanges();
            // For a new campaign, c.Id is read after SaveChanges so the generated key is returned.
            return Ok(new { Campaign_Id = c.Id });
        }

        private static StockResult CampaignDelete(Models.BilliardsDatabaseEntities db, CampaignRequest r)
        {
            int id = r.Id ?? 0;
            var c = db.Campaigns.FirstOrDefault(x => x.Id == id);
            if (c == null) return Fail("Chiến dịch này không còn tồn tại.");

            // Deletion is refused while any voucher still points at the campaign. For example, 3
            // linked vouchers give "còn 3 voucher".
            int used = db.Vouchers.Count(v => v.Campaign_Id == id);
            if (used > 0) return Fail("Chiến dịch còn " + used + " voucher nên không xóa được.");

            try
            {
                db.Campaigns.Remove(c);
                db.SaveChanges();
            }
            catch (System.Data.Entity.Infrastructure.DbUpdateException)
            {
                return Fail("Không xóa được chiến dịch này vì đã có dữ liệu liên quan.");
            }
            return Ok(new { Campaign_Id = id });
        }

        // ---------------------------------------------------------------- voucher

        private static StockResult VoucherList(Models.BilliardsDatabaseEntities db, CampaignRequest r)
        {
            int campaignId = r.Campaign_Id ?? 0;
            var campaign = db.Campaigns.FirstOrDefault(c => c.Id == campaignId);
            if (campaign == null) return Fail("Chiến dịch này không còn tồn tại.");

            // Page size defaults to 50 and is clamped to the range 1 to 100. A request for 500
            // gives 100, and a request for 0 gives 1.
            int pageSize = r.Page_Size == null ? 50 : Math.Max(1, Math.Min(100, r.Page_Size.Value));
            int page = Math.Max(1, r.Page ?? 1);
            // The key and the stored code are both upper-cased, so the substring search ignores
            // case.
            string key = (r.Key ?? "").Trim().ToUpper();

            var q = db.Vouchers.Where(v => v.Campaign_Id == campaignId);
            // TotalAll counts every voucher of the campaign. Total, two lines below, counts only
            // those matching the search key.
            int totalAll = q.Count();
            if (key.Length > 0)
                q = q.Where(v => v.Voucher_Code.ToUpper().Contains(key));
            int total = q.Count();

            // Ordering by Id keeps Skip/Take stable across pages. Page 3 with size 50 skips 100
            // rows and takes up to 50.
            var page1 = q.OrderBy(v => v.Id).Skip((page - 1) * pageSize).Take(pageSize).ToList();

            var ids = page1.Select(v => (int?)v.Id).ToList();

            // số lần đã dùng + tổng tiền giảm theo từng voucher (SQL GROUP BY)
            var usage = new Dictionary<int, int[]>();
            if (ids.Count > 0)
            {
                var rows = db.Accumulates
                    .Where(a => ids.Contains(a.Campaign_Id))
                    .GroupBy(a => a.Campaign_Id)
                    .Select(g => new {
                        Id      = g.Key,
                        Count   = g.Count(),
                        Game    = g.Sum(a => (int?)a.Discount),
                        Product = g.Sum(a => (int?)a.Discount_Product)
                    })
                    .ToList();
                foreach (var row in rows)
                    if (row.Id != null) usage[row.Id.Value] = new[] { row.Count, row.Game ?? 0, row.Product ?? 0 };
            }

            // tên người tạo, theo lô
            var userIds = page1.Select(v => v.User_Id).Distinct().ToList();
            // Creator names are fetched in one query for the distinct User_Ids on this page, keyed
            // by Id.
            var users = db.Users.Where(u => userIds.Contains(u.Id))
                .ToList().ToDictionary(u => u.Id, u => u.Real_Name);

            // This time is used only to set Expired_Gone, which flags vouchers whose expiry is
            // already past.
            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;

            var items = page1.Select(v =>
            {
                // A voucher with no entry in usage reports zero uses and zero amounts.
                var u = usage.ContainsKey(v.Id) ? usage[v.Id] : new[] { 0, 0, 0 };
                return new
                {
                    Id            = v.Id,
                    Code          = v.Voucher_Code,
                    Type          = v.Voucher_Type ?? 0,
                    Class         = v.Voucher_Class ?? 0,
                    DiscountGame  = v.Discount_Game ?? 0,
                    DiscountProduct = v.Discount_Product ?? 0,
                    DiscountHours = v.Discount_Hours ?? 0,
                    Created       = Stamp(v.Created_Date),
                    Expired       = Stamp(v.Voucher_Expried),
                    Expired_Gone  = v.Voucher_Expried != null && v.Voucher_Expried.Value < now,
                    Staff         = (v.User_Id != null && users.ContainsKey(v.User_Id.Value)) ? users[v.User_Id.Value] : "Unknow",
                    UsedCount     = u[0],
                    UsedGame      = u[1],
                    UsedProduct   = u[2]
                };
            }).ToList<object>();

            return Ok(new
            {
                Campaign = new { Campaign_Id = campaign.Id, Campaign_Name = campaign.Campaign_Name, Campaign_Note = campaign.Campaign_Note },
                TotalAll = totalAll, Total = total, Page = page, PageSize = pageSize,
                Vouchers = items
            });
        }

        private static string RandomCode(int length)
        {
            // 36 characters are possible per position, 26 letters and 10 digits.
            const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var sb = new StringBuilder(length);
            var buf = new byte[1];
            lock (RandomLock)
            {
                for (int i = 0; i < length; i++)
                {
                    // Bytes 252 and above are drawn again because 252 = 36 × 7. Each character
                    // then gets exactly 7 of the accepted byte values. For example, byte 40 gives
                    // 40 % 36 = 4, which is 'E'.
                    do { Rng.GetBytes(buf); } while (buf[0] >= 252);
                    sb.Append(Chars[buf[0] % Chars.Length]);
                }
            }
            return sb.ToString();
        }

        private static StockResult VoucherCreate(Models.BilliardsDatabaseEntities db, CampaignRequest r, string account)
        {
            int campaignId = r.Campaign_Id ?? 0;
            if (!db.Campaigns.Any(c => c.Id == campaignId)) return Fail("Chiến dịch này không còn tồn tại.");

            // The prefix is upper-cased before validation, so lowercase input is accepted and
            // stored in uppercase.
            string prefix = (r.Prefix_Key ?? "").Trim().ToUpper();
            if (prefix.Length == 0) return Fail("Cần nhập tiền tố voucher.");
            // Only ASCII A–Z and 0–9 pass, so accented letters are rejected. With at most 20
            // prefix characters, a full code is at most 28 characters.
            if (prefix.Length > 20 || !prefix.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')))
                return Fail("Tiền tố chỉ gồm chữ và số (không dấu), tối đa 20 ký tự.");

            int type = r.Voucher_Type ?? 0;
            int vclass = r.Voucher_Class ?? 0;
            // Type and class must each be exactly 1 or 2. Null becomes 0 and fails.
            if (type != 1 && type != 2)
                return Fail("Cần chọn loại voucher.");
            if (vclass != 1 && vclass != 2)
                return Fail("Cần chọn tiêu chuẩn voucher.");

            int dGame = r.Discount_Game ?? 0;
            int dProduct = r.Discount_Product ?? 0;
            int dHours = r.Discount_Hours ?? 0;
            if (dGame < 0 || dProduct < 0 || dHours < 0) return Fail("Mức giảm không được âm.");
            // At least one of the three discount amounts must be positive. The remaining balances
            // start equal to these amounts.
            if (dGame == 0 && dProduct == 0 && dHours == 0) return Fail("Cần nhập ít nhất một mức giảm (giờ, đồ hoặc số phút miễn phí).");

            int quantity = r.Quantity ?? 0;
            if (quantity <= 0) return Fail("Số lượng voucher phải lớn hơn 0.");
            if (quantity > MaxPerCreate) return Fail("Mỗi lần chỉ tạo tối đa " + MaxPerCreate + " voucher.");

            DateTime exp;
            if (!DateTime.TryParseExact((r.Expired ?? "").Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
                return Fail("Ngày hết hạn không hợp lệ.");
            // The date is parsed as midnight. Adding one day and subtracting one second moves
            // expiry to 23:59:59 of the chosen day.
            exp = exp.Date.AddDays(1).AddSeconds(-1); // hết trong ngày

            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Because expiry is the end of the day, choosing today still passes the check.
            if (exp < now) return Fail("Ngày hết hạn phải từ hôm nay trở đi.");

            // tránh trùng với mã đã có
            var existing = new HashSet<string>(
                db.Vouchers.Where(v => v.Voucher_Code.StartsWith(prefix)).Select(v => v.Voucher_Code).ToList());

            int? user = StaffId(db, account);
            var created = new List<string>();
            int guard = 0;
            // Attempts are capped at 20 per requested code. For quantity 10, at most 200 codes are
            // drawn. The post-increment counts the current attempt before it is compared.
            while (created.Count < quantity && guard++ < quantity * 20)
            {
                string code = prefix + RandomCode(8);
                // The HashSet already holds every stored code with this prefix. Add returns false
                // for those codes and for codes repeated within this batch, so neither is saved
                // twice.
                if (!existing.Add(code)) continue; // trùng
                created.Add(code);
                db.Vouchers.Add(new Models.Voucher
                {
                    Voucher_Code        = code,
                    Voucher_Type        = type,
                    Voucher_Class       = vclass,
                    User_Id             = user,
                    Discount_Game       = dGame,
                    Discount_Product    = dProduct,
                    Discount_Hours      = dHours,
                    Remain_Discount_Game    = dGame,
                    Remain_Discount_Product = dProduct,
                    Remain_Discount_Hours   = dHours,
                    Voucher_Expried     = exp,
                    Campaign_Id         = campaignId,
                    Created_Date        = now,
                    Edited_Date         = now
                });
            }
            // Running out of attempts returns before SaveChanges. The vouchers added to the
            // context are then dropped when Execute disposes it, so nothing from a short batch is
            // stored.
            if (created.Count < quantity) return Fail("Không sinh đủ mã voucher khác nhau, hãy đổi tiền tố.");

            db.SaveChanges();
            // FirstCode lets the caller show one sample of the batch. The empty-string fallback
            // applies only if the list were empty, which the quantity check above rules out.
            return Ok(new { Created = created.Count, FirstCode = created.Count > 0 ? created[0] : "" });
        }
    }
}
