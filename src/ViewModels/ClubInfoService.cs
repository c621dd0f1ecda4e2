/*
 * Serves the web-app's club settings requests. Execute checks the sender's permission name, picks
 * a handler from the prop string, and wraps every outcome in a StockResult. Settings live in two
 * places: the first Club_Info row in the database and the AppConfig from ConfigManager. Get merges
 * both into a ClubInfoDto along with two downscaled QR images. Save and DeleteQr write to those
 * stores and then return Get's result, so the caller receives the state re-read after the write.
 * After any successful write, Execute refreshes the Club_Info cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels {
    /// <summary>Thông tin + cấu hình câu lạc bộ trả về cho web-app.</summary>
    public class ClubInfoDto {
        public string Club_Name { get; set; }
        public string Club_Hotline { get; set; }
        public string Club_Address { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        /// <summary>
        /// 0 or 1, derived by Get from the number stored in Club_Info.Club_Logo.
        /// </summary>
        public int Paper_Type { get; set; }
        public double Tax_Game { get; set; }
        public double Tax_Product { get; set; }
        public int Service_Fee_Game { get; set; }
        public int Service_Fee_Product { get; set; }
        /// <summary>
        /// Output only: computed from Server_Accounts by ShowPrintCategory and absent from
        /// ClubInfoRequest.
        /// </summary>
        public bool Show_Print_Category { get; set; }
        public int Print_Category { get; set; }
        /// <summary>
        /// Backed by Club_Info.Tax: Save writes 1 or 0, and Get reads any nonzero value as true.
        /// </summary>
        public bool Allow_Print_Temp { get; set; }
        public bool Is_Enabled_Discount { get; set; }
        public bool Is_Enable_QR_Window { get; set; }
        public bool Is_Enable_QR_Print { get; set; }
        public bool Is_Print_Before_Payment { get; set; }
        public bool Use_Finger_Printer { get; set; }
        public bool Allow_Discount_Game { get; set; }
        public bool Allow_Discount_Product { get; set; }
        public bool Allow_Minus_Product { get; set; }
        public bool Roud_Up_Over_1_Cents { get; set; }
        public bool Is_Use_Cleaning { get; set; }
        public bool Is_Display_Note { get; set; }
        public bool Is_Total_Money_Not_Round { get; set; }
        public bool Is_Allow_Input_Customer { get; set; }
        public bool Is_Return_Product { get; set; }
        public bool Is_Minus_Input_Money { get; set; }
        public bool Is_Display_QR2 { get; set; }
        public bool Is_Display_No_Print { get; set; }
        public bool Is_POS_VAT { get; set; }
        /// <summary>
        /// Base64 PNG produced by LoadQr; null when no file name is stored or the file is missing
        /// or unreadable.
        /// </summary>
        public string Qr1_Base64 { get; set; }
        public string Qr2_Base64 { get; set; }
        public ClubInfoDto() { }
    }

    /// <summary>Yêu cầu lưu thông tin + cấu hình câu lạc bộ.</summary>
    public class ClubInfoRequest {
        public string Club_Name { get; set; }
        public string Club_Hotline { get; set; }
        public string Club_Address { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        public int Paper_Type { get; set; }
        public double Tax_Game { get; set; }
        public double Tax_Product { get; set; }
        public int Service_Fee_Game { get; set; }
        public int Service_Fee_Product { get; set; }
        /// <summary>
        /// Applied by Save only while ShowPrintCategory is true; otherwise the stored value is
        /// kept.
        /// </summary>
        public int Print_Category { get; set; }
        public bool Allow_Print_Temp { get; set; }
        public bool Is_Enabled_Discount { get; set; }
        public bool Is_Enable_QR_Window { get; set; }
        public bool Is_Enable_QR_Print { get; set; }
        public bool Is_Print_Before_Payment { get; set; }
        public bool Use_Finger_Printer { get; set; }
        public bool Allow_Discount_Game { get; set; }
        public bool Allow_Discount_Product { get; set; }
        public bool Allow_Minus_Product { get; set; }
        public bool Roud_Up_Over_1_Cents { get; set; }
        public bool Is_Use_Cleaning { get; set; }
        public bool Is_Display_Note { get; set; }
        public bool Is_Total_Money_Not_Round { get; set; }
        public bool Is_Allow_Input_Customer { get; set; }
        public bool Is_Return_Product { get; set; }
        public bool Is_Minus_Input_Money { get; set; }
        public bool Is_Display_QR2 { get; set; }
        public bool Is_Display_No_Print { get; set; }
        public bool Is_POS_VAT { get; set; }
        public ClubInfoRequest() { }
    }

    /// <summary>Yêu cầu xóa Mã QR: Which = 1 (QR 1) hoặc 2 (QR 2).</summary>
    public class ClubQrRequest {
        /// <summary>
        /// Any value other than 1 or 2 is rejected by DeleteQr, including the default 0 from an
        /// empty request.
        /// </summary>
        public int Which { get; set; }
        public ClubQrRequest() { }
    }

    /// <summary>
    /// Cấu hình câu lạc bộ + thanh toán cho web-app.
    /// Đọc: Giám Đốc hoặc Kế Toán. Ghi cấu hình và xóa Mã QR: chỉ Giám Đốc,
    /// vì các giá trị này ảnh hưởng trực tiếp tới tiền thanh toán.
    /// </summary>
    public static class ClubInfoService {
        /// <summary>
        /// True for any "clubinfo_" name, including ones Execute does not know; those then get the
        /// invalid-request failure.
        /// </summary>
        public static bool Handles(string prop) {
            return prop != null && prop.StartsWith("clubinfo_");
        }

        /// <summary>
        /// Never throws: a handler exception is logged and turned into a failed result carrying the
        /// exception message.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission) {
            try {
                // A name that maps to None is rejected before dispatch, so even clubinfo_get needs
                // a recognised role.
                StockPermission sender = StockMath.PermissionFromName(webPermission);
                if (sender == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                // Ghi cấu hình + thanh toán + QR: CHỈ Giám Đốc.
                bool isDirector = sender == StockPermission.Director;

                StockResult result;
                switch (prop) {
                    case "clubinfo_get":
                        result = Get();
                        break;
                    case "clubinfo_save":
                        // For non-directors, DirectorOnly is chosen before Parse runs, so their
                        // dataJson is never deserialized.
                        result = isDirector ? Save(Parse<ClubInfoRequest>(dataJson)) : DirectorOnly();
                        break;
                    case "clubinfo_qr_delete":
                        result = isDirector ? DeleteQr(Parse<ClubQrRequest>(dataJson)) : DirectorOnly();
                        break;
                    default:
                        // Returns directly, so an unknown prop never reaches the cache refresh
                        // below.
                        return Fail("Yêu cầu không hợp lệ: " + prop);
                }

                // Cấu hình mới hiệu lực ngay: làm tươi cache cho mọi cửa sổ đang mở.
                if (result.Status && prop != "clubinfo_get")
                    WpfCacheRefresher.Refresh(false, typeof(Club_Info));

                return result;
            } catch (Exception ex) {
                // The full stack trace goes only to the console; the client receives just the
                // message.
                Console.WriteLine("[ClubInfoService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static T Parse<T>(string json) where T : new() {
            // Blank input, or JSON that deserializes to null, yields a default instance. Save then
            // fails validation on the empty name, and DeleteQr fails on Which = 0.
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T value = JsonConvert.DeserializeObject<T>(json);
            return value == null ? new T() : value;
        }

        private static StockResult Fail(string message) {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult DirectorOnly() {
            return Fail("Chỉ Giám Đốc mới được thay đổi thông tin và cấu hình câu lạc bộ (ảnh hưởng trực tiếp tiền thanh toán).");
        }

        private static StockResult Ok(object data = null) {
            // Err_Content is set to an empty string rather than null on success.
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        /// <summary>Thư mục Images cạnh exe.</summary>
        private static string ImagesFolder() {
            // Resolved against the process's current working directory at each call.
            return Path.Combine(Environment.CurrentDirectory, "Images");
        }

        /// <summary>
        /// Ảnh QR thu NHỎ (≤360px) và trả về base64 PNG — không trả bytes gốc,
        /// để ảnh chụp cỡ lớn không làm nặng phần hiển thị. Mã QR thu nhỏ vẫn quét tốt.
        /// </summary>
        private static string LoadQr(string fileName) {
            // Returns null for a blank name, a missing file, or any load or encode failure, so one
            // bad image never fails Get.
            try {
                if (string.IsNullOrWhiteSpace(fileName)) return null;
                // Chỉ lấy tên file, chặn path traversal.
                string name = Path.GetFileName(fileName);
                string path = Path.Combine(ImagesFolder(), name);
                if (!File.Exists(path)) return null;

                using (Bitmap src = new Bitmap(path)) {
                    // The longer side is capped at 360px and smaller images are not enlarged. A
                    // 1080x720 image gives scale 1/3 and output 360x240; a 200x100 image gives
                    // scale 1 and stays 200x100.
                    double scale = Math.Min(1.0, 360.0 / Math.Max(src.Width, src.Height));
                    // The floor of 1 keeps a very thin image drawable. For 3000x5, the scale is
                    // 0.12 and the height would truncate from 0.6 to 0.
                    int w = Math.Max(1, (int)(src.Width * scale));
                    int h = Math.Max(1, (int)(src.Height * scale));
                    using (Bitmap dst = new Bitmap(w, h)) {
                        using (Graphics g = Graphics.FromImage(dst)) {
                            // Transparent source pixels are drawn over white, so the PNG has an
                            // opaque white background.
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, 0, 0, w, h);
                        }
                        using (MemoryStream ms = new MemoryStream()) {
                            dst.Save(ms, ImageFormat.Png);
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("[ClubInfoService] Không đọc được ảnh QR: " + ex.Message);
                return null;
            }
        }

        private static string Hhmm(DateTime? value) {
            // Keeps only the time of day in the same HH:mm shape TryTime accepts; a missing value
            // becomes "00:00".
            return value.HasValue ? value.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "00:00";
        }

        /// <summary>Danh mục in hóa đơn chỉ có khi Server_Accounts là "tq3".</summary>
        private static bool ShowPrintCategory(BilliardsDatabaseEntities db) {
            // Only the first Server_Accounts row is consulted; an empty table gives false.
            var account = db.Server_Accounts.FirstOrDefault();
            return account != null && account.Account_Name == "tq3";
        }

        // ------------------------------------------------------------------
        // Get — cấu hình + trạng thái thanh toán + 2 ảnh QR
        // ------------------------------------------------------------------
        private static StockResult Get() {
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities()) {
                // Only the first Club_Info row is used. When there is none, the club fields fall
                // back to empty strings and zeros, while config values are still returned.
                Club_Info club = db.Club_Info.FirstOrDefault();
                AppConfig config = ConfigManager.LoadConfig();

                // Paper_Type lưu ở Club_Logo: 0 hoặc không đọc được → 0, còn lại → 1.
                int paperType = 0;
                if (club != null && !string.IsNullOrEmpty(club.Club_Logo)) {
                    int logo;
                    // "0" gives 0, and any other integer such as "1" or "5" gives 1. Non-numeric
                    // text keeps the default 0.
                    if (int.TryParse(club.Club_Logo, out logo)) paperType = logo == 0 ? 0 : 1;
                }

                ClubInfoDto dto = new ClubInfoDto {
                    Club_Name = club?.Club_Name ?? "",
                    Club_Hotline = club?.Club_Hotline ?? "",
                    Club_Address = club?.Club_Address ?? "",
                    Start_Time = Hhmm(club?.Start_Time),
                    End_Time = Hhmm(club?.End_Time),
                    Paper_Type = paperType
                };

                // MONEY (đọc)
                dto.Tax_Game = club?.Tax_Game ?? 0;
                dto.Tax_Product = club?.Tax_Product ?? 0;
                // Service fees and the payment flags come from AppConfig, not the database, so
                // they are returned even without a Club_Info row.
                dto.Service_Fee_Game = config.serviceFeeGame;
                dto.Service_Fee_Product = config.serviceFeeProduct;

                dto.Show_Print_Category = ShowPrintCategory(db);
                dto.Print_Category = config.printCategory;
                dto.Allow_Print_Temp = (club?.Tax ?? 0) != 0;

                // Trạng thái thanh toán
                dto.Is_Enabled_Discount = config.isEnabledDiscount;
                dto.Is_Enable_QR_Window = config.isEnableQRWindow;
                dto.Is_Enable_QR_Print = config.isEnableQRPrint;
                dto.Is_Print_Before_Payment = config.isPrintBeforePayment;
                dto.Use_Finger_Printer = config.useFingerPrinter;
                dto.Allow_Discount_Game = config.allowDiscountGame;
                dto.Allow_Discount_Product = config.allowDiscountProduct;
                dto.Allow_Minus_Product = config.allowMinusProduct;
                dto.Roud_Up_Over_1_Cents = config.roudUpOver1Cents;
                dto.Is_Use_Cleaning = config.isUseCleaning;
                dto.Is_Display_Note = config.isDisplayNote;
                dto.Is_Total_Money_Not_Round = config.isTotalMoneyNotRound;
                dto.Is_Allow_Input_Customer = config.isAllowInputCustomer;
                dto.Is_Return_Product = config.isReturnProduct;
                dto.Is_Minus_Input_Money = config.isMinusInputMoney;
                dto.Is_Display_QR2 = config.isDisplayQR2;
                dto.Is_Display_No_Print = config.isDisplayNoPrint;
                dto.Is_POS_VAT = config.isPOSVAT;

                // The QR 1 file name is stored in Club_Director_Phone and QR 2 in config.QR2Url;
                // LoadQr uses only the file-name part of each.
                dto.Qr1_Base64 = LoadQr(club?.Club_Director_Phone);
                dto.Qr2_Base64 = LoadQr(config.QR2Url);

                // The DTO is nested under a Data property inside StockResult.Data.
                return Ok(new { Data = dto });
            }
        }

        // ------------------------------------------------------------------
        // Save
        // ------------------------------------------------------------------
        private static bool TryTime(string text, out TimeSpan time) {
            // Trims the text, then requires the exact hours:minutes pattern; "08:30" parses to
            // 8h30m.
            return TimeSpan.TryParseExact((text ?? "").Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out time);
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when all pass. start and end are
        /// filled only once the time check has been reached.
        /// </summary>
        private static string Validate(ClubInfoRequest req, out TimeSpan start, out TimeSpan end) {
            start = TimeSpan.Zero;
            end = TimeSpan.Zero;

            string name = (req.Club_Name ?? "").Trim();
            if (name.Length == 0) return "Cần nhập tên câu lạc bộ.";
            if (name.Length > 200) return "Tên câu lạc bộ quá dài (tối đa 200 ký tự).";
            if ((req.Club_Hotline ?? "").Trim().Length > 30) return "Hotline quá dài (tối đa 30 ký tự).";
            if ((req.Club_Address ?? "").Trim().Length > 300) return "Địa chỉ quá dài (tối đa 300 ký tự).";
            if (!TryTime(req.Start_Time, out start) || !TryTime(req.End_Time, out end))
                return "Giờ bắt đầu / kết thúc không hợp lệ (HH:mm).";
            if (req.Paper_Type != 0 && req.Paper_Type != 1) return "Loại giấy in không hợp lệ.";

            // NaN is rejected explicitly; both VAT rates must lie in 0–100 inclusive.
            bool taxOk = !double.IsNaN(req.Tax_Game) && !double.IsNaN(req.Tax_Product)
                         && req.Tax_Game >= 0 && req.Tax_Game <= 100
                         && req.Tax_Product >= 0 && req.Tax_Product <= 100;
            if (!taxOk) return "VAT giờ / VAT đồ phải từ 0 đến 100 (%).";
            // Service fees are whole-number percentages in 0–100 inclusive.
            if (req.Service_Fee_Game < 0 || req.Service_Fee_Game > 100
                || req.Service_Fee_Product < 0 || req.Service_Fee_Product > 100)
                return "Phí dịch vụ giờ / đồ phải từ 0 đến 100 (%).";
            // Only a lower bound is enforced here.
            if (req.Print_Category < 0) return "Danh mục in không hợp lệ.";
            return null;
        }

        private static StockResult Save(ClubInfoRequest req) {
            TimeSpan start, end;
            string error = Validate(req, out start, out end);
            if (error != null) return Fail(error);

            // Times are stored as the current date plus the parsed offset; for example, 08:30
            // becomes today at 08:30. Get reads back only the time of day.
            DateTime today = PreciseClockService.Instance.CurrentTime.DateTime.Date;
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities()) {
                Club_Info club = db.Club_Info.FirstOrDefault();
                bool isNew = club == null;
                // With no existing row, one is inserted; Created_Date is set only at that point.
                if (isNew) {
                    club = new Club_Info {
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                    };
                    db.Club_Info.Add(club);
                }

                // Validate has already rejected a null or blank name, so Trim cannot hit null
                // here.
                club.Club_Name = req.Club_Name.Trim();
                club.Club_Hotline = (req.Club_Hotline ?? "").Trim();
                club.Club_Address = (req.Club_Address ?? "").Trim();
                club.Start_Time = today + start;
                club.End_Time = today + end;
                // Loại giấy in lưu ở Club_Logo (0/1).
                club.Club_Logo = req.Paper_Type.ToString(CultureInfo.InvariantCulture);
                club.Tax = req.Allow_Print_Temp ? 1 : 0;
                club.Tax_Game = req.Tax_Game;
                club.Tax_Product = req.Tax_Product;

                // Queried through the same context before SaveChanges, deciding whether
                // Print_Category is written below.
                bool showPrintCategory = ShowPrintCategory(db);

                // Each flag is overwritten from the request. A field missing from the JSON arrives
                // as false or 0 from Parse's defaults and is saved that way.
                AppConfig config = ConfigManager.LoadConfig();
                config.useFingerPrinter = req.Use_Finger_Printer;
                config.isEnabledDiscount = req.Is_Enabled_Discount;
                config.isEnableQRWindow = req.Is_Enable_QR_Window;
                config.isEnableQRPrint = req.Is_Enable_QR_Print;
                config.isPrintBeforePayment = req.Is_Print_Before_Payment;
                config.allowDiscountGame = req.Allow_Discount_Game;
                config.allowDiscountProduct = req.Allow_Discount_Product;
                config.allowMinusProduct = req.Allow_Minus_Product;
                config.serviceFeeGame = req.Service_Fee_Game;
                config.serviceFeeProduct = req.Service_Fee_Product;
                config.roudUpOver1Cents = req.Roud_Up_Over_1_Cents;
                config.isUseCleaning = req.Is_Use_Cleaning;
                config.isDisplayNote = req.Is_Display_Note;
                config.isDisplayNoPrint = req.Is_Display_No_Print;
                config.isTotalMoneyNotRound = req.Is_Total_Money_Not_Round;
                config.isAllowInputCustomer = req.Is_Allow_Input_Customer;
                config.isMinusInputMoney = req.Is_Minus_Input_Money;
                config.isReturnProduct = req.Is_Return_Product;
                config.isDisplayQR2 = req.Is_Display_QR2;
                config.isPOSVAT = req.Is_POS_VAT;
                // printCategory chỉ ghi khi danh mục in được hiển thị; còn lại giữ nguyên.
                if (showPrintCategory) config.printCategory = req.Print_Category;

                // The database is saved before the config file. If SaveConfig throws, the club row
                // stays saved and Execute reports the exception.
                db.SaveChanges();
                ConfigManager.SaveConfig(config);
            }

            // Re-reads both stores so the response reflects exactly what was persisted.
            return Get();
        }

        private static StockResult DeleteQr(ClubQrRequest req) {
            // Checked first, so neither store is touched for an invalid choice.
            if (req.Which != 1 && req.Which != 2) return Fail("Mã QR không hợp lệ.");

            if (req.Which == 1) {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities()) {
                    Club_Info club = db.Club_Info.FirstOrDefault();
                    // Returned as a failure, so Execute skips the cache refresh when there is no
                    // QR 1 link.
                    if (club == null || string.IsNullOrEmpty(club.Club_Director_Phone))
                        return Fail("Chưa có Mã QR để xóa.");
                    // Chỉ xóa liên kết ảnh — KHÔNG xóa file.
                    club.Club_Director_Phone = null;
                    db.SaveChanges();
                }
            } else {
                AppConfig config = ConfigManager.LoadConfig();
                // Same rule for QR 2: an empty QR2Url is a failure, not a no-op.
                if (string.IsNullOrEmpty(config.QR2Url)) return Fail("Chưa có Mã QR 2 để xóa.");
                config.QR2Url = null;
                ConfigManager.SaveConfig(config);
            }

            // The returned DTO now has a null image for the cleared QR.
            return Get();
        }
    }
}
