/*
 * Serves the printer-area and bank-account setup screens through one entry point. Execute checks
 * the caller's permission, dispatches on the request name to an init, add, edit or delete handler,
 * and turns any exception into a failed StockResult. Printer assignments are Fixed_Cost rows read
 * and written through a database context. The single bank account goes through DbCreator calls run
 * on the WPF dispatcher thread. Each successful change ends by returning its screen's init result,
 * and the bank list comes from a web request cached in static fields for an hour under a lock.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;

namespace Lorrovan.ViewModels
{
    // ============================================================
    //   printerconfig_init   — khởi tạo màn hình cấu hình máy in
    //   printerconfig_add    — gán máy in cho 1 khu vực
    //   printerconfig_edit   — sửa cấu hình 1 khu vực
    //   printerconfig_delete — bỏ máy in khỏi 1 khu vực
    //   bankacct_init        — khởi tạo màn hình tài khoản ngân hàng
    //   bankacct_add         — thêm tài khoản ngân hàng
    //   bankacct_edit        — sửa tài khoản
    //   bankacct_delete      — xóa tài khoản
    // ============================================================
    public static class PrinterBankService
    {
        /// <summary>
        /// Anchored at both ends, so the whole trimmed number must be 4 to 20 ASCII letters or
        /// digits; "1234 5678" fails on the space and "123" fails on length.
        /// </summary>
        private static readonly Regex AccountNumPattern = new Regex("^[0-9A-Za-z]{4,20}$", RegexOptions.Compiled);
        /// <summary>
        /// Matches if any single character is a control character below 0x20 or one of the listed
        /// quote, punctuation, slash, backslash or angle-bracket characters, so one bad character
        /// anywhere rejects the name.
        /// </summary>
        private static readonly Regex AccountNameBad = new Regex("[\\x00-\\x1F'\"`;&?#%+=/\\\\<>]", RegexOptions.Compiled);

        /// <summary>
        /// A null name returns false rather than throwing, and only the two prefixes are claimed,
        /// even when the suffix is unknown; Execute then fails that request.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop != null && (prop.StartsWith("printerconfig_") || prop.StartsWith("bankacct_"));
        }

        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // A permission of None is rejected before the switch, so even the two init
                // requests need a recognised role.
                StockPermission permission = StockMath.PermissionFromName(webPermission);
                if (permission == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                // Any recognised role other than Director may run the init requests, but every
                // add, edit and delete falls through to DirectorOnly.
                bool isDirector = permission == StockPermission.Director;

                StockResult result;
                switch (prop)
                {
                    case "printerconfig_init":
                        result = PrinterInit();
                        break;
                    case "printerconfig_add":
                        result = isDirector ? PrinterAdd(Parse<PrinterConfigRequest>(dataJson)) : DirectorOnly("cấu hình máy in");
                        break;
                    case "printerconfig_edit":
                        result = isDirector ? PrinterEdit(Parse<PrinterConfigRequest>(dataJson)) : DirectorOnly("cấu hình máy in");
                        break;
                    case "printerconfig_delete":
                        result = isDirector ? PrinterDelete(Parse<PrinterConfigRequest>(dataJson)) : DirectorOnly("cấu hình máy in");
                        break;
                    case "bankacct_init":
                        result = BankInit();
                        break;
                    case "bankacct_add":
                        result = isDirector ? BankAdd(Parse<BankAccountRequest>(dataJson)) : DirectorOnly("tài khoản ngân hàng");
                        break;
                    case "bankacct_edit":
                        result = isDirector ? BankEdit(Parse<BankAccountRequest>(dataJson)) : DirectorOnly("tài khoản ngân hàng");
                        break;
                    case "bankacct_delete":
                        result = isDirector ? BankDelete(Parse<BankAccountRequest>(dataJson)) : DirectorOnly("tài khoản ngân hàng");
                        break;
                    default:
                        // Returns directly, skipping the cache refresh below.
                        return Fail("Yêu cầu không hợp lệ: " + prop);
                }

                // Only a successful printer add, edit or delete triggers the refresh; bank
                // requests and printerconfig_init never do.
                if (result.Status && prop.StartsWith("printerconfig_") && !prop.EndsWith("_init"))
                    WpfCacheRefresher.Refresh(false, typeof(Fixed_Cost));

                return result;
            }
            catch (Exception ex)
            {
                // The stack trace goes to the console only; the caller gets just the exception
                // message.
                Console.WriteLine("[PrinterBankService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// An empty or whitespace body, or JSON that deserializes to null such as "null", yields a
        /// default-constructed request, so handlers never see a null request and fail later on
        /// their own field checks.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T obj = JsonConvert.DeserializeObject<T>(json);
            return obj == null ? new T() : obj;
        }

        private static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult DirectorOnly(string what)
        {
            return Fail("Chỉ Giám Đốc mới được thay đổi " + what + ".");
        }

        /// <summary>
        /// Success carries an empty error string rather than null.
        /// </summary>
        private static StockResult Ok(object data = null)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        // ------------------------------------------------------------
        // Dùng chung
        // ------------------------------------------------------------
        private static List<string> InstalledPrinters()
        {
            var list = new List<string>();
            // Queried from the machine running this code on every call, so a printer removed from
            // Windows disappears on the next request.
            foreach (string printer in PrinterSettings.InstalledPrinters) list.Add(printer);
            return list;
        }

        private static List<PrinterAreaDto> Areas(BilliardsDatabaseEntities db)
        {
            // Areas 0 to 3 are always present; their ids are what Fixed_Cost.Reason_Price stores.
            var areas = new List<PrinterAreaDto>
            {
                new PrinterAreaDto { Id = 0, Name = "Bar" },
                new PrinterAreaDto { Id = 1, Name = "Bếp" },
                new PrinterAreaDto { Id = 2, Name = "Thu Ngân" },
                new PrinterAreaDto { Id = 3, Name = "In Tem Nước" }
            };

            Server_Accounts account = db.Server_Accounts.FirstOrDefault();
            // Only the first Server_Accounts row is checked; when its name equals this value,
            // areas 4 and 5 become valid too, otherwise ValidatePrinter rejects them.
            if (account != null && account.Account_Name == "tq3")
            {
                areas.Add(new PrinterAreaDto { Id = 4, Name = "Tầng 3 Xanh Lá Đậm" });
                areas.Add(new PrinterAreaDto { Id = 5, Name = "Tầng 4 Xám" });
            }

            return areas;
        }

        // ------------------------------------------------------------
        // printerconfig_*
        // ------------------------------------------------------------
        private static StockResult PrinterInit()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                List<PrinterAreaDto> areas = Areas(db);
                List<string> installed = InstalledPrinters();

                // Each row maps Reason_Name to the printer name, Reason_Price to the area id and
                // Copy_Number to the copy count.
                List<Fixed_Cost> rows = db.Fixed_Cost.OrderBy(f => f.Id).ToList();
                List<PrinterConfigDto> configs = rows.Select(f =>
                {
                    // A null area id is shown as area 0; an id outside the list, such as 4 on a
                    // site without the extra areas, is labelled "Khu vực 4" instead of being
                    // dropped.
                    int areaId = f.Reason_Price ?? 0;
                    PrinterAreaDto area = areas.FirstOrDefault(a => a.Id == areaId);
                    return new PrinterConfigDto
                    {
                        Id = f.Id,
                        Printer_Name = f.Reason_Name,
                        Area_Id = areaId,
                        Area_Name = area != null ? area.Name : ("Khu vực " + areaId),
                        Copy_Number = f.Copy_Number ?? 1,
                        Installed = installed.Contains(f.Reason_Name)
                    };
                }).ToList();

                // The same installed list used for the Installed flags is returned for the
                // screen's printer picker.
                return Ok(new { configs = configs, areas = areas, printers = installed });
            }
        }

        /// <summary>
        /// Returns null when valid, otherwise the first failing message; the trimmed name is handed
        /// back through the out parameter even on failure.
        /// </summary>
        private static string ValidatePrinter(BilliardsDatabaseEntities db, PrinterConfigRequest req, string keepName, out string name)
        {
            name = (req.Printer_Name ?? "").Trim();
            if (name.Length == 0) return "Cần chọn máy in.";

            // Máy in phải có mặt trong danh sách máy in của máy chạy phần mềm.
            if (!InstalledPrinters().Contains(name) && name != keepName)
                return "Máy in này không có trong danh sách máy in của Windows trên máy chạy phần mềm.";

            if (!Areas(db).Any(a => a.Id == req.Area_Id))
                return "Khu vực in không hợp lệ.";

            // Example: 0 or 11 copies fail, 1 through 10 pass.
            if (req.Copy_Number < 1 || req.Copy_Number > 10)
                return "Số bản in phải từ 1 đến 10.";

            return null;
        }

        private static StockResult PrinterAdd(PrinterConfigRequest req)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                string name;
                string err = ValidatePrinter(db, req, null, out name);
                if (err != null) return Fail(err);

                // One printer may serve several areas and one area several printers, but the same
                // printer and area pair is refused because both rows would print.
                if (db.Fixed_Cost.Any(f => f.Reason_Name == name && f.Reason_Price == req.Area_Id))
                    return Fail("Máy in này đã được cấu hình cho khu vực đó (thêm hai lần sẽ in trùng).");

                db.Fixed_Cost.Add(new Fixed_Cost
                {
                    Reason_Name = name,
                    Reason_Price = req.Area_Id,
                    Copy_Number = req.Copy_Number,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                });
                db.SaveChanges();
            }
            // The full init payload is returned so the screen reloads configs, areas and printers
            // in one round trip.
            return PrinterInit();
        }

        private static StockResult PrinterEdit(PrinterConfigRequest req)
        {
            // Checked before opening a context, so a request without an id never touches the
            // database.
            if (req.Id == null) return Fail("Thiếu mã cấu hình máy in.");

            using (var db = new BilliardsDatabaseEntities())
            {
                Fixed_Cost row = db.Fixed_Cost.FirstOrDefault(f => f.Id == req.Id.Value);
                if (row == null) return Fail("Không tìm thấy cấu hình máy in (có thể đã bị xóa).");

                string name;
                string err = ValidatePrinter(db, req, row.Reason_Name, out name);
                if (err != null) return Fail(err);

                // The edited row is excluded so saving it unchanged does not match itself as a
                // duplicate.
                if (db.Fixed_Cost.Any(f => f.Id != row.Id && f.Reason_Name == name && f.Reason_Price == req.Area_Id))
                    return Fail("Máy in này đã được cấu hình cho khu vực đó (sẽ in trùng).");

                row.Reason_Name = name;
                row.Reason_Price = req.Area_Id;
                row.Copy_Number = req.Copy_Number;
                db.SaveChanges();
            }
            return PrinterInit();
        }

        private static StockResult PrinterDelete(PrinterConfigRequest req)
        {
            if (req.Id == null) return Fail("Thiếu mã cấu hình máy in.");

            using (var db = new BilliardsDatabaseEntities())
            {
                Fixed_Cost row = db.Fixed_Cost.FirstOrDefault(f => f.Id == req.Id.Value);
                if (row == null) return Fail("Không tìm thấy cấu hình máy in (có thể đã bị xóa).");

                // Removing a row only stops that printer printing for that area; other rows for
                // the same printer stay.
                db.Fixed_Cost.Remove(row);
                db.SaveChanges();
            }
            return PrinterInit();
        }

        // ------------------------------------------------------------
        // bankacct_*
        // ------------------------------------------------------------
        private static T OnUi<T>(Func<T> action)
        {
            // With no Application, or when already on the dispatcher thread, the action runs
            // inline; Invoking from the dispatcher thread is avoided this way.
            Application app = Application.Current;
            if (app == null || app.Dispatcher.CheckAccess()) return action();
            // The typed delegate is wrapped as Func<object> for the synchronous Invoke and the
            // boxed result is cast back, so value types like bool round-trip.
            return (T)app.Dispatcher.Invoke(new Func<object>(() => action()));
        }

        /// <summary>
        /// Doubles each single quote, so O'Neil becomes O''Neil inside the quoted literal; null
        /// becomes an empty string.
        /// </summary>
        private static string Sql(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private static List<BankAccountDto> ReadAccounts()
        {
            return OnUi(() =>
            {
                // Every DbCreator call in this class runs inside OnUi, on the dispatcher thread.
                var accounts = DbCreator.selectBankingAccount("BankingAccount");
                // Null is passed through so BankInit can report a read failure separately from an
                // empty table.
                if (accounts == null) return null;

                return accounts.Select(a => new BankAccountDto
                {
                    Id = a.id,
                    Bank_Name = a.name,
                    Bank_Bin = a.accId,
                    Bank_Code = a.accountCode,
                    Account_Name = a.accountName,
                    Account_Num = a.accountNum
                }).ToList();
            });
        }

        // Cache danh sách ngân hàng trong bộ nhớ (dùng chung cho thêm/sửa + hiển thị danh sách).
        private static List<BankDto> _bankCache;
        /// <summary>
        /// Starts at MinValue so the age check below treats the first call as expired.
        /// </summary>
        private static DateTime _bankCacheTime = DateTime.MinValue;
        /// <summary>
        /// Serialises cache reads, the network fetch and cache writes, so concurrent callers wait
        /// for one fetch instead of starting several.
        /// </summary>
        private static readonly object BankLock = new object();

        private static List<BankDto> LoadBanks(out string error)
        {
            error = null;
            lock (BankLock)
            {
                // Example: a list cached at 10:00 is reused at 10:59 and refetched at 11:01.
                if (_bankCache != null && (DateTime.Now - _bankCacheTime).TotalHours < 1)
                    return _bankCache;

                try
                {
                    // The synchronous waits block the calling thread for up to 8 seconds per
                    // attempt, and BankLock is held throughout.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    {
                        HttpResponseMessage response = http.GetAsync("https://api.vietqr.io/v2/banks").GetAwaiter().GetResult();
                        // A non-success status is thrown so it takes the same fallback path as a
                        // network failure.
                        if (!response.IsSuccessStatusCode) throw new Exception("HTTP " + (int)response.StatusCode);

                        string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        ListBanking parsed = JsonConvert.DeserializeObject<ListBanking>(json);

                        // Entries without a BIN or code are dropped, since accounts are matched by
                        // BIN and store the code; the rest are sorted by short name.
                        var list = (parsed?.data ?? new List<ObjectBanking>())
                            .Where(b => !string.IsNullOrWhiteSpace(b.bin) && !string.IsNullOrWhiteSpace(b.code))
                            .Select(b => new BankDto { Code = b.code, Bin = b.bin, Name = b.name, Short_Name = b.shortName })
                            .OrderBy(b => b.Short_Name)
                            .ToList();

                        // An empty result counts as failure, so a good cached list is never
                        // replaced by an empty one.
                        if (list.Count == 0) throw new Exception("danh sách rỗng");

                        _bankCache = list;
                        _bankCacheTime = DateTime.Now;
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[PrinterBankService] Không tải được danh sách ngân hàng: " + ex.Message);
                    // A stale list is returned on failure with error left null, so callers cannot
                    // tell it is stale.
                    if (_bankCache != null) return _bankCache;

                    error = "Không tải được danh sách ngân hàng (kiểm tra mạng của máy chạy phần mềm).";
                    return null;
                }
            }
        }

        private static StockResult BankInit()
        {
            // Accounts are read first; a failed read fails the whole init, but a failed bank list
            // does not.
            List<BankAccountDto> accounts = ReadAccounts();
            if (accounts == null) return Fail("Không đọc được tài khoản ngân hàng.");

            string error;
            List<BankDto> banks = LoadBanks(out error);

            // banks is never null for the screen; banks_error carries the load message when no
            // list at all was available.
            return Ok(new
            {
                accounts = accounts,
                banks = banks ?? new List<BankDto>(),
                banks_error = error
            });
        }

        private static string ValidateAccount(BankAccountRequest req, out BankDto bank, out string accountName, out string accountNum)
        {
            bank = null;
            accountName = (req.Account_Name ?? "").Trim();
            accountNum = (req.Account_Num ?? "").Trim();

            string error;
            // The bank list is loaded before any field check, so with no network and no cache
            // every add or edit fails even with valid input.
            List<BankDto> banks = LoadBanks(out error);
            if (banks == null) return error;

            string bankBin = (req.Bank_Bin ?? "").Trim();
            // Only the BIN from the request is used; the stored name and code come from the
            // matched list entry, not from the client.
            bank = banks.FirstOrDefault(b => b.Bin == bankBin);
            if (bank == null) return "Cần chọn ngân hàng trong danh sách.";

            if (!AccountNumPattern.IsMatch(accountNum))
                return "Số tài khoản chỉ gồm chữ và số, từ 4 đến 20 ký tự.";

            // Length is measured after trimming, so all-space names count as empty.
            if (accountName.Length == 0 || accountName.Length > 100)
                return "Cần nhập tên chủ tài khoản (tối đa 100 ký tự).";

            if (AccountNameBad.IsMatch(accountName))
                return "Tên chủ tài khoản có ký tự không hợp lệ (không dùng & ? # % + = / \\ ' \" ;).";

            return null;
        }

        private static StockResult BankAdd(BankAccountRequest req)
        {
            BankDto bank;
            string accountName, accountNum;
            string err = ValidateAccount(req, out bank, out accountName, out accountNum);
            if (err != null) return Fail(err);

            bool inserted = OnUi(() =>
            {
                // Only one account is allowed: any existing row blocks the insert and the caller
                // is told to edit or delete instead.
                if (DbCreator.checkIfTableContainsData("BankingAccount")) return false;

                // name, accId and accountCode come from the validated bank entry; accId receives
                // the BIN.
                DbCreator.sqlCommand = "INSERT INTO BankingAccount (name,accountName,accountNum,accId,accountCode) values ('" +
                    Sql(bank.Name) + "','" + Sql(accountName) + "','" + Sql(accountNum) + "','" + Sql(bank.Bin) + "','" + Sql(bank.Code) + "')";
                DbCreator.executeQuery(DbCreator.sqlCommand);
                return true;
            });

            if (!inserted)
                return Fail("Đã có tài khoản ngân hàng. Hãy sửa hoặc xóa tài khoản hiện tại trước khi thêm.");

            return BankInit();
        }

        private static StockResult BankEdit(BankAccountRequest req)
        {
            if (req.Id == null) return Fail("Thiếu mã tài khoản.");

            BankDto bank;
            string accountName, accountNum;
            string err = ValidateAccount(req, out bank, out accountName, out accountNum);
            if (err != null) return Fail(err);

            // The id is a long, so it is written into the SQL as a bare number without quotes.
            long id = req.Id.Value;
            bool updated = OnUi(() =>
            {
                var accounts = DbCreator.selectBankingAccount("BankingAccount");
                // The account list is reread on the dispatcher thread to confirm the id still
                // exists; a null read is reported as not found.
                if (accounts == null || !accounts.Any(a => a.id == id)) return false;

                DbCreator.sqlCommand = "UPDATE BankingAccount SET name='" + Sql(bank.Name) +
                    "',accountName='" + Sql(accountName) + "',accountNum='" + Sql(accountNum) +
                    "',accId='" + Sql(bank.Bin) + "',accountCode='" + Sql(bank.Code) + "' WHERE id=" + id;
                DbCreator.executeQuery(DbCreator.sqlCommand);
                return true;
            });

            if (!updated) return Fail("Không tìm thấy tài khoản (có thể đã bị xóa).");

            return BankInit();
        }

        private static StockResult BankDelete(BankAccountRequest req)
        {
            if (req.Id == null) return Fail("Thiếu mã tài khoản.");

            long id = req.Id.Value;
            bool deleted = OnUi(() =>
            {
                var accounts = DbCreator.selectBankingAccount("BankingAccount");
                // Same existence check as edit, so deleting an already removed account returns a
                // failure instead of a silent no-op.
                if (accounts == null || !accounts.Any(a => a.id == id)) return false;

                DbCreator.sqlCommand = "DELETE FROM BankingAccount WHERE id=" + id;
                DbCreator.executeQuery(DbCreator.sqlCommand);
                return true;
            });

            if (!deleted) return Fail("Không tìm thấy tài khoản (có thể đã bị xóa).");

            return BankInit();
        }
    }

    /// <summary>
    /// Pairs a type number and port name with flags for whether the port is present and open;
    /// LightComRequest carries only the type number and port.
    /// </summary>
    public class LightComDto
    {
        public int Type_Com { get; set; }
        public string Port { get; set; }
        public bool Port_Present { get; set; }
        public bool Is_Open { get; set; }
    }

    public class LightComRequest
    {
        public int Type_Com { get; set; }
        public string Port { get; set; }
    }
}
