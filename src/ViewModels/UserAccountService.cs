/*
 * Routes a web request, named by a "useracct_" prefixed string, to one of five account operations
 * and returns a StockResult. Execute checks the web permission first: the two self operations run
 * for any caller, and every other name needs the Director permission. It then parses the JSON body
 * into UserAccountRequest, opens one database context for the call and dispatches. Successful self
 * update, add and rollback trigger a WPF cache refresh for User, while self get and init return
 * early and skip it. Any exception is logged to the console and turned into a failed result.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Every member is nullable or a string, so a missing field arrives as null. Dates travel as
    /// "yyyy-MM-dd" text and shift times as "hh:mm" text, which TryDay and TryClock parse.
    /// </summary>
    public class UserAccountRequest
    {
        public int? Id { get; set; }
        public string Real_Name { get; set; }
        public string Account { get; set; }
        public string Number_Phone { get; set; }
        public string Date_Of_Birth { get; set; }
        public string Address { get; set; }
        public int? Role_Id { get; set; }
        public int? Salary { get; set; }
        public int? Type_Salary { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        public int? Non_Working_Day { get; set; }
    }

    /// <summary>
    /// Quản lý tài khoản nhân viên từ web.
    /// <para>
    /// Chỉ Giám Đốc mới quản lý được tài khoản, còn mọi nhân viên đều sửa được hồ sơ của chính mình
    /// (Họ và tên, Ngày sinh, Địa chỉ).
    /// </para>
    /// </summary>
    public static class UserAccountService
    {
        /// <summary>Chỉ cho xóa lại tài khoản vừa tạo trong vòng 10 phút.</summary>
        const int RollbackMinutes = 10;

        /// <summary>Mật khẩu mặc định tài khoản mới nhận.</summary>
        public const string DefaultPassword = "1234@";

        public static bool Handles(string prop)
        {
            // A null prop gives false here instead of throwing on StartsWith.
            return prop != null && prop.StartsWith("useracct_");
        }

        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                // useracct_self_* được phép cho mọi nhân viên; còn lại chỉ Giám Đốc.
                if (prop != "useracct_self_get" && prop != "useracct_self_update")
                {
                    // This check runs before Parse and before the switch, so a non-Director gets
                    // this failure even for an unknown prop name.
                    if (StockMath.PermissionFromName(webPermission) != StockPermission.Director)
                        return Fail("Chỉ Giám Đốc mới được quản lý tài khoản.");
                }

                // Parsing comes before the switch, so malformed JSON throws into the catch below
                // even for useracct_init and useracct_self_get, which never read the body.
                var req = Parse(dataJson);
                StockResult result;
                // The context is disposed when control leaves this block, including on the early
                // returns inside the switch.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        case "useracct_self_get":
                            return SelfGet(db, account);
                        case "useracct_self_update":
                            result = SelfUpdate(db, account, req);
                            break;
                        case "useracct_init":
                            return Init(db);
                        case "useracct_add":
                            result = Add(db, req);
                            break;
                        case "useracct_rollback":
                            result = Rollback(db, req);
                            break;
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
                // Reached only for self update, add and rollback, after the context is disposed; a
                // failed result skips the refresh.
                if (result.Status) WpfCacheRefresher.Refresh(false, typeof(User));
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UserAccountService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        #region Helpers

        static UserAccountRequest Parse(string json)
        {
            // An empty or whitespace body gives an all-null request, and a JSON null literal that
            // deserializes to null is replaced the same way.
            if (string.IsNullOrWhiteSpace(json)) return new UserAccountRequest();
            var req = JsonConvert.DeserializeObject<UserAccountRequest>(json);
            return req ?? new UserAccountRequest();
        }

        static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        static StockResult Ok(object data)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        /// <summary>
        /// Suy quyền thao tác của web từ Id quyền + tên quyền.
        /// </summary>
        static string WebPermissionOf(int roleId, string roleName)
        {
            var name = StockMath.Normalize(roleName);
            // Role Id 1 maps to director whatever its name. Otherwise the normalized name is
            // matched by substring, with director tested before accountant, so a name matching
            // both resolves to director.
            if (roleId == 1 || name.Contains("giam doc")) return "Giám Đốc";
            if (name.Contains("ke toan")) return "Kế Toán";
            return "Nhân Viên";
        }

        static bool TryDay(string s, out DateTime d)
        {
            // Only the exact pattern parses: "1990-05-07" succeeds, while a value with a time part
            // fails. Null is treated as empty text and fails.
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        static bool TryClock(string s, out TimeSpan t)
        {
            // "08:30" parses to 8 hours 30 minutes; null is treated as empty text and fails.
            return TimeSpan.TryParseExact((s ?? "").Trim(), @"hh\:mm",
                CultureInfo.InvariantCulture, out t);
        }

        #endregion

        /// <summary>
        /// Mở form: danh sách quyền (kèm quyền suy ra cho web) + loại lương.
        /// </summary>
        static StockResult Init(BilliardsDatabaseEntities db)
        {
            // ToList before Select pulls the rows into memory, so WebPermissionOf, a plain C#
            // method, runs outside the database query.
            var roles = db.UserRoles.AsNoTracking()
                .OrderBy(r => r.Id)
                .ToList()
                .Select(r => new { id = r.Id, name = r.Role_Name, permission = WebPermissionOf(r.Id, r.Role_Name) })
                .ToList();
            // These ids 1 and 2 are the only non-zero Type_Salary values Add accepts.
            var salaryTypes = new[]
            {
                new { id = 1, name = "Tính lương theo tháng" },
                new { id = 2, name = "Tính lương theo giờ" }
            };
            return Ok(new { roles, salaryTypes });
        }

        static User FindSelf(BilliardsDatabaseEntities db, string account)
        {
            // A blank or null account returns null without querying; otherwise the match is exact
            // on the trimmed text.
            var acc = (account ?? "").Trim();
            if (acc.Length == 0) return null;
            return db.Users.FirstOrDefault(c => c.Account == acc);
        }

        /// <summary>Hồ sơ của chính mình để form đổ vào.</summary>
        static StockResult SelfGet(BilliardsDatabaseEntities db, string account)
        {
            var self = FindSelf(db, account);
            if (self == null) return Fail("Tài khoản này chưa có trên máy thu ngân.");
            // The date goes back out in the same "yyyy-MM-dd" form TryDay accepts, so the form can
            // send it unchanged; a missing date becomes null.
            return Ok(new
            {
                account = self.Account,
                real_name = self.Real_Name,
                date_of_birth = self.Date_Of_Birth.HasValue ? self.Date_Of_Birth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                address = self.Address
            });
        }

        /// <summary>
        /// Web chỉ được sửa Họ tên + Ngày sinh + Địa chỉ,
        /// phần còn lại (quyền, lương, số điện thoại, tài khoản) giữ nguyên.
        /// </summary>
        static StockResult SelfUpdate(BilliardsDatabaseEntities db, string account, UserAccountRequest r)
        {
            // fail-fast: dữ liệu nhập sai thì trả lỗi luôn, không tra DB.
            var name = (r.Real_Name ?? "").Trim();
            var address = (r.Address ?? "").Trim();
            if (name.Length == 0) return Fail("Cần nhập họ và tên.");
            if (address.Length == 0) return Fail("Cần nhập địa chỉ.");
            if (!TryDay(r.Date_Of_Birth, out var day))
                return Fail("Ngày sinh không hợp lệ.");
            // Compares against the date part of the current clock time, so today's date passes and
            // tomorrow's fails.
            if (day > PreciseClockService.Instance.CurrentTime.DateTime.Date)
                return Fail("Ngày sinh không được ở tương lai.");

            // The row is found from the caller's own account, not from any Id in the body, so only
            // the caller's own record can change.
            var self = FindSelf(db, account);
            if (self == null) return Fail("Tài khoản này chưa có trên máy thu ngân.");

            self.Real_Name = name;
            self.Date_Of_Birth = day;
            self.Address = address;
            db.SaveChanges();
            return Ok(new { account = self.Account });
        }

        static StockResult Add(BilliardsDatabaseEntities db, UserAccountRequest r)
        {
            var account = (r.Account ?? "").Trim();
            var name = (r.Real_Name ?? "").Trim();
            var phone = (r.Number_Phone ?? "").Trim();
            var address = (r.Address ?? "").Trim();
            if (name.Length == 0) return Fail("Cần nhập họ và tên.");
            if (account.Length == 0) return Fail("Cần nhập tên tài khoản.");
            if (phone.Length == 0) return Fail("Cần nhập số điện thoại.");
            if (address.Length == 0) return Fail("Cần nhập địa chỉ.");
            if (!r.Role_Id.HasValue) return Fail("Cần chọn loại quyền.");
            if (!TryDay(r.Date_Of_Birth, out var day))
                return Fail("Ngày sinh không hợp lệ.");
            if (!TryClock(r.Start_Time, out var start))
                return Fail("Giờ bắt đầu ca không hợp lệ.");
            if (!TryClock(r.End_Time, out var end))
                return Fail("Giờ kết thúc ca không hợp lệ.");

            var roleId = r.Role_Id.Value;
            // The role must exist in UserRoles before it is stored.
            if (!db.UserRoles.Any(c => c.Id == roleId))
                return Fail("Loại quyền không tồn tại.");
            int? typeSalary = null;
            // A null or 0 Type_Salary is stored as null, 1 or 2 is kept, and any other value
            // fails.
            if (r.Type_Salary.HasValue && r.Type_Salary.Value != 0)
            {
                if (r.Type_Salary.Value != 1 &&
                    r.Type_Salary.Value != 2)
                    return Fail("Loại lương không hợp lệ.");
                typeSalary = r.Type_Salary.Value;
            }
            // A null salary or null non-working-day count passes through and is stored as null.
            if (r.Salary.HasValue && r.Salary.Value < 0) return Fail("Lương không được âm.");
            if (r.Non_Working_Day.HasValue && r.Non_Working_Day.Value < 0) return Fail("Số ngày nghỉ không được âm.");

            // The duplicate test compares the trimmed account exactly; it runs as a separate query
            // before the insert.
            if (db.Users.Any(c => c.Account == account))
                return Fail("Tên tài khoản này đã tồn tại trên máy thu ngân.");

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // New users start inactive with DefaultPassword, and Created_Date is what Rollback
            // later measures against.
            var user = new User
            {
                Account = account,
                Password = DefaultPassword,
                Real_Name = name,
                Date_Of_Birth = day,
                Number_Phone = phone,
                Address = address,
                Active = (byte)0,
                Created_Date = now,
                Role = (byte)roleId,
                Salary = r.Salary,
                Type_Salary = typeSalary,
                Start_Time = now.Date + start,
                End_Time = now.Date + end,
                Non_Working_Day = r.Non_Working_Day
            };
            db.Users.Add(user);
            db.SaveChanges();
            // user.Id is read after SaveChanges, which fills in the key the database generated.
            return Ok(new { id = user.Id, account = user.Account });
        }

        /// <summary>
        /// Chỉ xóa lại tài khoản vừa tạo trong <see cref="RollbackMinutes"/> phút.
        /// </summary>
        static StockResult Rollback(BilliardsDatabaseEntities db, UserAccountRequest r)
        {
            // A missing Id becomes 0. A user that is not found is reported as success, so
            // repeating a rollback does no harm.
            var id = r.Id ?? 0;
            var user = db.Users.FirstOrDefault(c => c.Id == id);
            if (user == null) return Ok(new { id = id });   // đã không còn thì coi như xong

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // A row without Created_Date can never be removed here. Otherwise, removal is allowed
            // while elapsed minutes are at most 10: for a row created at 14:00, a request at
            // 14:10:00 succeeds and one at 14:10:01 fails.
            if (!user.Created_Date.HasValue ||
                (now - user.Created_Date.Value).TotalMinutes > RollbackMinutes)
                return Fail("Chỉ xóa lại được tài khoản vừa tạo trong " + RollbackMinutes + " phút. Hãy xóa trong WPF.");

            db.Users.Remove(user);
            db.SaveChanges();
            return Ok(new { id = id });
        }
    }
}
