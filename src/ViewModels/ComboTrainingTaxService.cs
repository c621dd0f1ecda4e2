/*
 * Serves the combo, training-card and e-invoice screens through one string-keyed entry point.
 * Execute first checks the caller's permission, then sends taxinv_ requests to the shared config
 * file and all other requests to a fresh Entity Framework context. Each write handler validates
 * its request, saves, and returns the refreshed list read from the same context, so the caller
 * gets the new state in a single round trip. Combos and cards are soft-deleted by a marker column,
 * while their detail and time rows are removed outright. After a successful write, the desktop's
 * in-memory cache is reloaded for the entity set that changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    #region COMBO - THẺ TẬP - HÓA ĐƠN ĐIỆN TỬ

    /// <summary>
    /// Xử lý các yêu cầu của màn hình COMBO, Thẻ tập và Hóa đơn điện tử.
    ///   - Active_Card (Training_Cards): 1 = đã xóa mềm, 0/NULL = đang hoạt động.
    ///   - Discount_Product (giảm giá đồ): 0..100 = % giảm.
    /// </summary>
    public static class ComboTrainingTaxService
    {
        /// <summary>
        /// Returns true when prop starts with one of the four prefixes that Execute dispatches on,
        /// and false for null. Only the prefix is checked, so "combo_xyz" passes here and is
        /// rejected later by Execute's default case.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop != null
                && (prop.StartsWith("combo_")
                    || prop.StartsWith("trainingcard_")
                    || prop.StartsWith("trainingtime_")
                    || prop.StartsWith("taxinv_"));
        }

        /// <summary>
        /// Every failure, including thrown exceptions, comes back as a StockResult with Status
        /// false, so callers never see an exception from this method.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                var permission = StockMath.PermissionFromName(webPermission);
                // Permission is checked before any JSON parsing or database access, so a caller
                // with no permission cannot trigger either.
                if (permission == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");

                var isDirector = permission == StockPermission.Director;

                // Kế toán được phép ĐỌC nhưng không được ghi (thêm/sửa/xóa) dữ liệu
                var isWrite = prop.EndsWith("_add") || prop.EndsWith("_edit") || prop.EndsWith("_delete") || prop.EndsWith("_save");
                // A request counts as a write purely by its suffix (_add, _edit, _delete, _save);
                // combo_init, combo_detail_list, trainingtime_list and taxinv_get are reads. This
                // check runs before the taxinv branch, so taxinv_save is also limited to the
                // director, while any other non-None permission can still use taxinv_get.
                if (isWrite && !isDirector)
                    return Fail("Chỉ Giám Đốc mới được thay đổi mục này (ảnh hưởng trực tiếp tiền thanh toán / hóa đơn).");

                // Hóa đơn điện tử ghi vào file cấu hình chung (ConfigManager), không qua DB
                if (prop.StartsWith("taxinv_"))
                {
                    // The taxinv branch returns before a database context is opened and before the
                    // cache-refresh step, so config requests never touch Entity Framework or the
                    // desktop cache.
                    switch (prop)
                    {
                        case "taxinv_get":
                            return TaxGet();
                        case "taxinv_save":
                            return TaxSave(Parse<TaxInvoiceRequest>(dataJson));
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }

                StockResult result;
                // refreshTypes names the entity set that the desktop cache must reload. It stays
                // null for reads, and the refresh after the using block runs only when the handler
                // succeeded and the request is a write.
                Type[] refreshTypes = null;

                // One context serves the whole request, so a handler's SaveChanges and its
                // follow-up list query see the same data. The context is disposed before the cache
                // refresh runs.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        // ---------------- COMBO ----------------
                        case "combo_init":
                            result = ComboInit(db);
                            break;
                        case "combo_add":
                            result = ComboAdd(db, Parse<ComboRequest>(dataJson));
                            refreshTypes = new[] { typeof(Event_Discounts) };
                            break;
                        case "combo_edit":
                            result = ComboEdit(db, Parse<ComboRequest>(dataJson));
                            refreshTypes = new[] { typeof(Event_Discounts) };
                            break;
                        case "combo_delete":
                            result = ComboDelete(db, Parse<ComboRequest>(dataJson));
                            refreshTypes = new[] { typeof(Event_Discounts) };
                            break;
                        case "combo_detail_list":
                            result = ComboDetailList(db, Parse<ComboDetailRequest>(dataJson));
                            break;
                        case "combo_detail_add":
                            result = ComboDetailAdd(db, Parse<ComboDetailRequest>(dataJson));
                            refreshTypes = new[] { typeof(Detail_Event_Combos) };
                            break;
                        case "combo_detail_edit":
                            result = ComboDetailEdit(db, Parse<ComboDetailRequest>(dataJson));
                            refreshTypes = new[] { typeof(Detail_Event_Combos) };
                            break;
                        case "combo_detail_delete":
                            result = ComboDetailDelete(db, Parse<ComboDetailRequest>(dataJson));
                            refreshTypes = new[] { typeof(Detail_Event_Combos) };
                            break;

                        // ---------------- THẺ TẬP ----------------
                        case "trainingcard_init":
                            result = CardInit(db);
                            break;
                        case "trainingcard_add":
                            result = CardAdd(db, Parse<TrainingCardRequest>(dataJson), account);
                            refreshTypes = new[] { typeof(Training_Cards) };
                            break;
                        case "trainingcard_edit":
                            result = CardEdit(db, Parse<TrainingCardRequest>(dataJson), account);
                            refreshTypes = new[] { typeof(Training_Cards) };
                            break;
                        case "trainingcard_delete":
                            result = CardDelete(db, Parse<TrainingCardRequest>(dataJson));
                            refreshTypes = new[] { typeof(Training_Cards) };
                            break;
                        case "trainingtime_list":
                            result = TimeList(db, Parse<TrainingTimeRequest>(dataJson));
                            break;
                        case "trainingtime_add":
                            result = TimeAdd(db, Parse<TrainingTimeRequest>(dataJson), account);
                            refreshTypes = new[] { typeof(Training_Card_Times) };
                            break;
                        case "trainingtime_edit":
                            result = TimeEdit(db, Parse<TrainingTimeRequest>(dataJson), account);
                            refreshTypes = new[] { typeof(Training_Card_Times) };
                            break;
                        case "trainingtime_delete":
                            result = TimeDelete(db, Parse<TrainingTimeRequest>(dataJson));
                            refreshTypes = new[] { typeof(Training_Card_Times) };
                            break;
                        default:
                            // Returning from inside the using block still disposes the context; an
                            // unknown prop never reaches the cache refresh.
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }

                // làm mới cache in-memory cho desktop
                if (result.Status && isWrite && refreshTypes != null)
                    WpfCacheRefresher.Refresh(false, refreshTypes);

                return result;
            }
            catch (Exception ex)
            {
                // Catches malformed JSON from Parse, database errors from SaveChanges and any
                // other exception. The full stack trace goes to the console, while the caller
                // receives only the exception message.
                Console.WriteLine($"[ComboTrainingTaxService] {prop} lỗi: {ex.Message}\n{ex.StackTrace}");
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank string, or JSON that deserializes to null (the literal "null"), yields a
        /// default-constructed request, whose fields then fail the handler's own validation.
        /// Malformed JSON throws, and Execute catches it.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            var obj = JsonConvert.DeserializeObject<T>(json);
            return obj == null ? new T() : obj;
        }

        private static StockResult Fail(string message) => new StockResult { Status = false, Err_Content = message };
        /// <summary>
        /// Success sets Err_Content to an empty string rather than null.
        /// </summary>
        private static StockResult Ok(object data) => new StockResult { Status = true, Err_Content = "", Data = data };

        /// <summary>
        /// Reverses the comma-joined id columns written by the add and edit handlers. For example,
        /// "3, 5,,x,7" gives [3, 5, 7] and null gives an empty list; non-numeric parts are dropped
        /// silently and duplicates are kept.
        /// </summary>
        private static List<int> ParseIds(string csv)
        {
            var result = new List<int>();
            foreach (var part in (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out var id)) result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// The rows are loaded first and then projected in memory into {Id, Name} pairs, ordered by
        /// ascending Id, for the category dropdown.
        /// </summary>
        private static object Categories(BilliardsDatabaseEntities db) =>
            db.Menu_Categorys.OrderBy(c => c.Id).ToList()
              .Select(c => new { Id = c.Id, Name = c.Vn_Category_Name })
              .ToList();

        /// <summary>
        /// Product dropdown source, newest Id first, with a null name turned into an empty string
        /// and every name trimmed.
        /// </summary>
        private static object Products(BilliardsDatabaseEntities db) =>
            db.Product_Categorys.OrderByDescending(p => p.Id).ToList()
              .Select(p => new { Id = p.Id, Name = (p.Vn_Product_Name ?? "").Trim() })
              .ToList();

        /// <summary>
        /// Returns an error message or null, shared by combo details and training cards. Categories
        /// and a single product are mutually exclusive. Each category id is checked with its own
        /// Any query, so five ids mean five database round trips. Passing no categories and no
        /// product is accepted here; callers that need a target enforce that themselves.
        /// </summary>
        private static string ValidateTarget(BilliardsDatabaseEntities db, List<int> categories, int? productId)
        {
            if (categories.Count > 0 && productId.HasValue)
                return "Chỉ chọn danh mục hoặc một sản phẩm, không chọn cả hai.";

            if (categories.Any(id => !db.Menu_Categorys.Any(c => c.Id == id)))
                return "Danh mục không hợp lệ.";

            if (productId.HasValue && !db.Product_Categorys.Any(p => p.Id == productId.Value))
                return "Sản phẩm không hợp lệ.";

            return null; // null = hợp lệ
        }

        #region ---------- COMBO ----------

        /// <summary>
        /// Danh sách COMBO (Event_Type == 11, Event_Active == null) + cả 2 dropdown (Danh mục, SP)
        /// trong CÙNG 1 response.
        /// </summary>
        private static StockResult ComboInit(BilliardsDatabaseEntities db)
        {
            // Counts are grouped in the database and keyed by Id_Event; combos without detail rows
            // fall back to 0 in the projection below.
            var detailCounts = db.Detail_Event_Combos
                .GroupBy(d => d.Id_Event)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToList()
                .ToDictionary(x => x.Key, x => x.Count);

            // Event_Type 11 marks a combo, and a null Event_Active means it is live; ComboDelete
            // sets it to 1, which hides the row here. Minutes_Free is read from the
            // Discount_Product column, and dates are formatted with the same "yyyy-MM-dd HH:mm"
            // pattern that ValidateCombo parses, so values round-trip unchanged through the edit
            // form.
            var combos = db.Event_Discounts
                .Where(c => c.Event_Type == 11 && c.Event_Active == null)
                .OrderByDescending(c => c.Create_Date)
                .ToList()
                .Select(e => new ComboDto
                {
                    Id = e.Id,
                    Event_Name = e.Event_Name,
                    Start_Date = e.Start_Date?.ToString("yyyy-MM-dd HH:mm"),
                    End_Date = e.End_Date?.ToString("yyyy-MM-dd HH:mm"),
                    Discount_Game = e.Discount_Game ?? 0,
                    Minutes_Free = e.Discount_Product ?? 0,
                    Detail_Count = detailCounts.TryGetValue(e.Id, out var c) ? c : 0
                })
                .ToList();

            // The list and both dropdown sources travel in a single response.
            return Ok(new
            {
                Combos = combos,
                Categories = Categories(db),
                Products = Products(db)
            });
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. The out dates are meaningful only
        /// when null is returned. Parsing is exact, so a value with seconds or a "T" separator is
        /// rejected, and an end equal to the start fails the ordering check.
        /// </summary>
        private static string ValidateCombo(ComboRequest req, out DateTime start, out DateTime end)
        {
            start = default;
            end = default;

            if (string.IsNullOrWhiteSpace(req.Event_Name)) return "Cần nhập tên chương trình.";
            if (!DateTime.TryParseExact(req.Start_Date ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || !DateTime.TryParseExact(req.End_Date ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                return "Ngày giờ bắt đầu / kết thúc không hợp lệ.";
            if (end <= start) return "Thời gian kết thúc phải sau thời gian bắt đầu.";
            // Both numbers are nullable in the request, so a missing value is reported before the
            // range checks. Zero free minutes is accepted.
            if (req.Discount_Game == null || req.Minutes_Free == null) return "Cần nhập % giảm giá và số phút miễn phí.";
            if (req.Discount_Game < 0 || req.Discount_Game > 100) return "% giảm giá phải từ 0 đến 100.";
            if (req.Minutes_Free < 0) return "Số phút miễn phí phải là số nguyên dương.";

            return null;
        }

        private static StockResult ComboAdd(BilliardsDatabaseEntities db, ComboRequest req)
        {
            var error = ValidateCombo(req, out var start, out var end);
            if (error != null) return Fail(error);

            // Event_Type 11 ties the new row to the combo filter used by ComboInit and FindCombo.
            // The free minutes are stored in the Discount_Product column.
            db.Event_Discounts.Add(new Event_Discounts
            {
                Event_Name = req.Event_Name.Trim(),
                Start_Date = start,
                End_Date = end,
                Event_Type = 11,
                Discount_Game = req.Discount_Game,
                Discount_Product = req.Minutes_Free,
                Create_Date = PreciseClockService.Instance.CurrentTime.DateTime
            });
            db.SaveChanges();

            // The returned list is ordered by Create_Date descending, so the new combo appears
            // first.
            return ComboInit(db);
        }

        /// <summary>
        /// Only live combos match, so editing, deleting or adding details to a soft-deleted or
        /// non-combo event ends in "not found".
        /// </summary>
        private static Event_Discounts FindCombo(BilliardsDatabaseEntities db, int id) =>
            db.Event_Discounts.FirstOrDefault(c => c.Id == id && c.Event_Type == 11 && c.Event_Active == null);

        private static StockResult ComboEdit(BilliardsDatabaseEntities db, ComboRequest req)
        {
            // Id is required before validation, so an edit without an id never reaches the
            // database.
            if (!req.Id.HasValue) return Fail("Thiếu chương trình cần sửa.");
            var error = ValidateCombo(req, out var start, out var end);
            if (error != null) return Fail(error);

            var entity = FindCombo(db, req.Id.Value);
            if (entity == null) return Fail("Không tìm thấy COMBO.");

            entity.Event_Name = req.Event_Name.Trim();
            entity.Start_Date = start;
            entity.End_Date = end;
            entity.Discount_Game = req.Discount_Game;
            entity.Discount_Product = req.Minutes_Free;
            // Create_Date is overwritten on every edit, which moves the edited combo to the top of
            // the list.
            entity.Create_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();

            return ComboInit(db);
        }

        /// <summary>Xóa mềm: đánh dấu Event_Active = 1</summary>
        private static StockResult ComboDelete(BilliardsDatabaseEntities db, ComboRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chương trình cần xóa.");
            var entity = FindCombo(db, req.Id.Value);
            if (entity == null) return Fail("Không tìm thấy COMBO.");

            // Only the marker changes; the combo's detail rows stay in Detail_Event_Combos.
            entity.Event_Active = 1;
            db.SaveChanges();

            return ComboInit(db);
        }

        /// <summary>
        /// The combo is not checked for existence here, so details of a soft-deleted combo are
        /// still listed. The product id lives in the Id_Staff column, and a product id with no
        /// matching product gives a null Product_Name. Rows are listed oldest first.
        /// </summary>
        private static StockResult ComboDetailList(BilliardsDatabaseEntities db, ComboDetailRequest req)
        {
            // Loads every product into a dictionary once, instead of running a lookup for each
            // detail row.
            var productNames = db.Product_Categorys.ToList().ToDictionary(p => p.Id, p => (p.Vn_Product_Name ?? "").Trim());

            var details = db.Detail_Event_Combos
                .Where(d => d.Id_Event == req.Id_Event)
                .OrderBy(d => d.Created_Date)
                .ToList()
                .Select(d => new ComboDetailDto
                {
                    Id = d.Id,
                    Id_Event = d.Id_Event,
                    Quantity_Free = d.Quantity_Free ?? 0,
                    Category_Ids = ParseIds(d.Id_Categorys),
                    Id_Product = d.Id_Staff,
                    Product_Name = d.Id_Staff.HasValue && productNames.TryGetValue(d.Id_Staff.Value, out var name) ? name : null
                })
                .ToList();

            return Ok(new { Details = details });
        }

        private static string ValidateComboDetail(BilliardsDatabaseEntities db, ComboDetailRequest req, out List<int> categories)
        {
            // Category ids are deduplicated before validation and storage, so [4, 4, 9] is stored
            // as "4,9".
            categories = (req.Category_Ids ?? new List<int>()).Distinct().ToList();

            // The combo must be live before the quantity and target checks run.
            if (FindCombo(db, req.Id_Event) == null) return "Không tìm thấy COMBO.";
            if (req.Quantity_Free <= 0) return "Số lượng đồ miễn phí phải lớn hơn 0.";
            if (categories.Count == 0 && !req.Id_Product.HasValue) return "Cần chọn ít nhất một danh mục hoặc một sản phẩm.";

            return ValidateTarget(db, categories, req.Id_Product);
        }

        private static StockResult ComboDetailAdd(BilliardsDatabaseEntities db, ComboDetailRequest req)
        {
            var error = ValidateComboDetail(db, req, out var categories);
            if (error != null) return Fail(error);

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Categories are stored as a comma-joined string, or null when none were chosen, and
            // the product id goes into Id_Staff. Created_Date and Edited_Date share one clock
            // reading.
            db.Detail_Event_Combos.Add(new Detail_Event_Combos
            {
                Id_Event = req.Id_Event,
                Quantity_Free = req.Quantity_Free,
                Id_Categorys = categories.Count > 0 ? string.Join(",", categories) : null,
                Id_Staff = req.Id_Product,
                Created_Date = now,
                Edited_Date = now
            });
            db.SaveChanges();

            // The reply is the detail list of req.Id_Event, which now includes the new row.
            return ComboDetailList(db, req);
        }

        private static StockResult ComboDetailEdit(BilliardsDatabaseEntities db, ComboDetailRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chi tiết cần sửa.");
            var error = ValidateComboDetail(db, req, out var categories);
            if (error != null) return Fail(error);

            // The match requires both the detail Id and its combo Id, so a detail cannot be
            // changed through another combo's id.
            var entity = db.Detail_Event_Combos.FirstOrDefault(c => c.Id == req.Id.Value && c.Id_Event == req.Id_Event);
            if (entity == null) return Fail("Không tìm thấy chi tiết.");

            entity.Quantity_Free = req.Quantity_Free;
            entity.Id_Categorys = categories.Count > 0 ? string.Join(",", categories) : null;
            entity.Id_Staff = req.Id_Product;
            entity.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();

            return ComboDetailList(db, req);
        }

        private static StockResult ComboDetailDelete(BilliardsDatabaseEntities db, ComboDetailRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chi tiết cần xóa.");
            var entity = db.Detail_Event_Combos.FirstOrDefault(c => c.Id == req.Id.Value && c.Id_Event == req.Id_Event);
            if (entity == null) return Fail("Không tìm thấy chi tiết.");

            // Details are hard-deleted, unlike combos.
            db.Detail_Event_Combos.Remove(entity);
            db.SaveChanges();

            return ComboDetailList(db, req);
        }

        #endregion

        #region ---------- THẺ TẬP ----------
        // Active_Card: 1 = đã xóa, 0/NULL = đang hoạt động.

        /// <summary>
        /// Danh sách thẻ tập (kèm số khung giờ trong Training_Card_Times) + cả 2 dropdown (Danh mục, SP)
        /// trong CÙNG 1 response.
        /// </summary>
        private static StockResult CardInit(BilliardsDatabaseEntities db)
        {
            // Time slots are counted per card in the database; cards without slots fall back to 0.
            var timeCounts = db.Training_Card_Times
                .GroupBy(t => t.Card_Id)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToList()
                .ToDictionary(x => x.Key, x => x.Count);

            var productNames = db.Product_Categorys.ToList().ToDictionary(p => p.Id, p => (p.Vn_Product_Name ?? "").Trim());

            // Active_Card 0 or null means live; CardDelete sets 1. Cards are listed newest first
            // by Created_Date, and the free-item categories are expanded from their comma-joined
            // column.
            var cards = db.Training_Cards
                .Where(c => c.Active_Card == 0 || c.Active_Card == null)
                .OrderByDescending(c => c.Created_Date)
                .ToList()
                .Select(c => new TrainingCardDto
                {
                    Id = c.Id,
                    Name_Card = c.Name_Card,
                    Price_Card = c.Price_Card ?? 0,
                    Training_Minutes = c.Training_Minutes ?? 0,
                    Free_Product = c.Free_Product ?? 0,
                    Discount_Product = c.Discount_Product ?? 0,
                    Max_Card = c.Max_Card ?? 0,
                    Category_Ids = ParseIds(c.Free_List_Category_Id),
                    Id_Product = c.Free_Product_Id,
                    Product_Name = c.Free_Product_Id.HasValue && productNames.TryGetValue(c.Free_Product_Id.Value, out var name) ? name : null,
                    Emp_Name = c.Emp_Name,
                    Created_Date = c.Created_Date.ToString("yyyy-MM-dd HH:mm"),
                    Updated_Date = c.Updated_Date.ToString("yyyy-MM-dd HH:mm"),
                    Time_Count = timeCounts.TryGetValue(c.Id, out var c2) ? c2 : 0
                })
                .ToList();

            // Cards and both dropdown sources are returned in one response, mirroring ComboInit.
            return Ok(new
            {
                Cards = cards,
                Categories = Categories(db),
                Products = Products(db)
            });
        }

        private static string ValidateCard(BilliardsDatabaseEntities db, TrainingCardRequest req, out List<int> categories)
        {
            // Category ids are deduplicated before validation and storage, as for combo details.
            categories = (req.Category_Ids ?? new List<int>()).Distinct().ToList();

            if (string.IsNullOrWhiteSpace(req.Name_Card)) return "Cần nhập tên thẻ tập.";
            if (req.Price_Card < 0) return "Giá bán không được âm.";
            if (req.Training_Minutes < 0) return "Số phút tập không được âm.";
            if (req.Free_Product < 0) return "Số lượng đồ miễn phí không được âm.";
            if (req.Max_Card < 0) return "Số lượng phát hành không được âm.";
            if (req.Discount_Product < 0 || req.Discount_Product > 100) return "Giảm giá đồ phải từ 0 đến 100 (%).";
            // A free-item target is required only when Free_Product is above zero. When
            // Free_Product is 0, a target is optional, but any target given is still checked by
            // ValidateTarget.
            if (req.Free_Product > 0 && categories.Count == 0 && !req.Id_Product.HasValue) return "Có đồ miễn phí thì cần chọn danh mục hoặc một sản phẩm.";

            return ValidateTarget(db, categories, req.Id_Product);
        }

        /// <summary>
        /// Builds the label stored in Emp_Name: a blank or null account gives "App", and " kt01 "
        /// gives "App - kt01".
        /// </summary>
        private static string StaffName(string account) => string.IsNullOrWhiteSpace(account) ? "App" : "App - " + account.Trim();

        private static StockResult CardAdd(BilliardsDatabaseEntities db, TrainingCardRequest req, string account)
        {
            var error = ValidateCard(db, req, out var categories);
            if (error != null) return Fail(error);

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // New cards start live with Active_Card 0. Emp_Created_Id is fixed at 0, and the
            // caller is recorded only through Emp_Name.
            db.Training_Cards.Add(new Training_Cards
            {
                Name_Card = req.Name_Card.Trim(),
                Price_Card = req.Price_Card,
                Discount_Product = req.Discount_Product,
                Max_Card = req.Max_Card,
                Free_Product = req.Free_Product,
                Training_Minutes = req.Training_Minutes,
                Free_List_Category_Id = categories.Count > 0 ? string.Join(",", categories) : null,
                Free_Product_Id = req.Id_Product,
                Emp_Name = StaffName(account),
                Emp_Created_Id = 0,
                Active_Card = 0,
                Created_Date = now,
                Updated_Date = now
            });
            db.SaveChanges();

            return CardInit(db);
        }

        /// <summary>
        /// Uses the same live-card rule as CardInit, so soft-deleted cards cannot be edited,
        /// deleted again or given time slots.
        /// </summary>
        private static Training_Cards FindCard(BilliardsDatabaseEntities db, int id) =>
            db.Training_Cards.FirstOrDefault(c => c.Id == id && (c.Active_Card == 0 || c.Active_Card == null));

        private static StockResult CardEdit(BilliardsDatabaseEntities db, TrainingCardRequest req, string account)
        {
            if (!req.Id.HasValue) return Fail("Thiếu thẻ cần sửa.");
            var error = ValidateCard(db, req, out var categories);
            if (error != null) return Fail(error);

            var entity = FindCard(db, req.Id.Value);
            if (entity == null) return Fail("Không tìm thấy thẻ tập.");

            entity.Name_Card = req.Name_Card.Trim();
            entity.Price_Card = req.Price_Card;
            entity.Discount_Product = req.Discount_Product;
            entity.Max_Card = req.Max_Card;
            entity.Free_Product = req.Free_Product;
            entity.Training_Minutes = req.Training_Minutes;
            entity.Free_List_Category_Id = categories.Count > 0 ? string.Join(",", categories) : null;
            entity.Free_Product_Id = req.Id_Product;
            // The editor's label replaces the creator's Emp_Name. Created_Date is left alone, so
            // the card keeps its place in the list while Updated_Date moves.
            entity.Emp_Name = StaffName(account);
            entity.Emp_Created_Id = 0;
            entity.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();

            return CardInit(db);
        }

        /// <summary>Xóa mềm: giá trị 1 = đã xóa.</summary>
        private static StockResult CardDelete(BilliardsDatabaseEntities db, TrainingCardRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu thẻ cần xóa.");
            var entity = FindCard(db, req.Id.Value);
            if (entity == null) return Fail("Không tìm thấy thẻ tập.");

            // Only the marker changes; the card's Training_Card_Times rows remain.
            entity.Active_Card = 1;
            db.SaveChanges();

            return CardInit(db);
        }

        #endregion

        #region ---------- THẺ TẬP - CHI TIẾT GIỜ / GIẢM GIÁ ----------

        /// <summary>
        /// The card is not checked for existence here. Slots are ordered by most recent update, and
        /// only the time of day is returned, so the stored date part never reaches the client.
        /// </summary>
        private static StockResult TimeList(BilliardsDatabaseEntities db, TrainingTimeRequest req)
        {
            var days = db.Training_Card_Times
                .Where(t => t.Card_Id == req.Card_Id)
                .OrderByDescending(t => t.Updated_Date)
                .ToList()
                .Select(t => new TrainingTimeDto
                {
                    Id = t.Id,
                    Card_Id = t.Card_Id,
                    Start_Time = t.Start_Time.ToString("HH:mm"),
                    End_Time = t.End_Time.ToString("HH:mm"),
                    Discount_Game = t.Discount_Game,
                    Apply_Days = t.Apply_Days
                })
                .ToList();

            return Ok(new { Times = days });
        }

        /// <summary>
        /// The only day values that ValidateTime accepts: 2 through 8 inclusive.
        /// </summary>
        private static readonly int[] ValidDays = { 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// Checks run in order: the card is live, both times parse as "HH:mm", the discount is
        /// within 0..100, and the day list is non-empty and contains only valid values. The out
        /// values are meaningful only when null is returned.
        /// </summary>
        private static string ValidateTime(BilliardsDatabaseEntities db, TrainingTimeRequest req, out DateTime start, out DateTime end, out string days)
        {
            start = default;
            end = default;
            days = null;

            if (FindCard(db, req.Card_Id) == null) return "Không tìm thấy thẻ tập.";

            if (!DateTime.TryParseExact(req.Start_Time ?? "", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
                || !DateTime.TryParseExact(req.End_Time ?? "", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
                return "Giờ bắt đầu / kết thúc không hợp lệ.";

            // Parsed times are attached to today's date from the system clock, so the stored date
            // part is the day of saving. TimeList drops it.
            start = DateTime.Today + s.TimeOfDay;
            end = DateTime.Today + e.TimeOfDay;

            if (req.Discount_Game < 0 || req.Discount_Game > 100) return "% giảm giá phải từ 0 đến 100.";

            // Days are deduplicated and sorted before joining, so [5, 2, 2] is stored as "2,5". An
            // empty list and a list containing 1 are both rejected.
            var dayList = (req.Days ?? new List<int>()).Distinct().OrderBy(d => d).ToList();
            if (dayList.Count == 0) return "Cần chọn ít nhất một ngày áp dụng.";
            if (dayList.Any(d => !ValidDays.Contains(d))) return "Ngày áp dụng không hợp lệ.";
            days = string.Join(",", dayList);

            return null;
        }

        private static StockResult TimeAdd(BilliardsDatabaseEntities db, TrainingTimeRequest req, string account)
        {
            var error = ValidateTime(db, req, out var start, out var end, out var days);
            if (error != null) return Fail(error);

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Each slot belongs to req.Card_Id. Both timestamps come from one clock reading, and
            // Emp_Created_Id is fixed at 0 as for cards.
            db.Training_Card_Times.Add(new Training_Card_Times
            {
                Card_Id = req.Card_Id,
                Start_Time = start,
                End_Time = end,
                Discount_Game = req.Discount_Game,
                Apply_Days = days,
                Emp_Name = StaffName(account),
                Emp_Created_Id = 0,
                Created_Date = now,
                Updated_Date = now
            });
            db.SaveChanges();

            return TimeList(db, req);
        }

        private static StockResult TimeEdit(BilliardsDatabaseEntities db, TrainingTimeRequest req, string account)
        {
            if (!req.Id.HasValue) return Fail("Thiếu khung giờ cần sửa.");
            var error = ValidateTime(db, req, out var start, out var end, out var days);
            if (error != null) return Fail(error);

            // The match requires both the slot Id and its card Id, so a slot cannot be reached
            // through another card.
            var entity = db.Training_Card_Times.FirstOrDefault(x => x.Id == req.Id.Value && x.Card_Id == req.Card_Id);
            if (entity == null) return Fail("Không tìm thấy khung giờ.");

            entity.Start_Time = start;
            entity.End_Time = end;
            entity.Discount_Game = req.Discount_Game;
            entity.Apply_Days = days;
            entity.Emp_Name = StaffName(account);
            entity.Emp_Created_Id = 0;
            entity.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();

            return TimeList(db, req);
        }

        private static StockResult TimeDelete(BilliardsDatabaseEntities db, TrainingTimeRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu khung giờ cần xóa.");
            var entity = db.Training_Card_Times.FirstOrDefault(x => x.Id == req.Id.Value && x.Card_Id == req.Card_Id);
            if (entity == null) return Fail("Không tìm thấy khung giờ.");

            // Time slots are hard-deleted.
            db.Training_Card_Times.Remove(entity);
            db.SaveChanges();

            return TimeList(db, req);
        }

        #endregion

        #region ---------- HÓA ĐƠN ĐIỆN TỬ (EasyInvoice) ----------
        // Cấu hình EasyInvoice nằm trong ConfigManager (file cấu hình chung của app), KHÔNG qua EntityFramework.

        private static StockResult TaxGet()
        {
            // Takes the same lock that TaxSave and the other users of EmpPromoService.FileLock
            // hold, so a read never runs in the middle of a save.
            lock (EmpPromoService.FileLock) { return Ok(new { Config = ToTaxDto(ConfigManager.LoadConfig()) }); }
        }

        /// <summary>
        /// The stored password is never sent back; Has_Password is true when it is non-empty.
        /// </summary>
        private static TaxInvoiceDto ToTaxDto(Lorrovan.Models.AppConfig c) => new TaxInvoiceDto
        {
            Api_Url = c.EasyInvoice_ApiUrl,
            Tax_Code = c.EasyInvoice_TaxCode,
            Account = c.EasyInvoice_Username,
            Has_Password = !string.IsNullOrEmpty(c.EasyInvoice_Password),
            Pattern = c.EasyInvoice_Pattern,
            Serial = c.EasyInvoice_Serial,
            Invoice_Year = c.invoiceYear,
            Invoice_Type = c.invoiceType,
            Tax_Authority_Code = c.taxAuthorityCode,
            Is_Enabled = c.EasyInvoice_IsEnabled,
            Is_Sign_And_Public = c.isSignAndPublic,
            Is_Draft_And_No_Sign = c.isDrafAndNoSign
        };

        /// <summary>Để trống Password nếu giữ mật khẩu cũ (không nhập mới)</summary>
        private static StockResult TaxSave(TaxInvoiceRequest req)
        {
            // All request checks run before the lock is taken and the config is loaded, so an
            // invalid request never touches the file.
            if (req.Is_Sign_And_Public && req.Is_Draft_And_No_Sign)
                return Fail("Không thể bật cùng lúc \"Tự động ký và phát hành\" và \"Tạo hóa đơn nháp\".");

            var apiUrl = (req.Api_Url ?? "").Trim();
            if (apiUrl.Length > 0 && (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)))
                return Fail("URL API phải bắt đầu bằng http:// hoặc https://.");

            var year = (req.Invoice_Year ?? "").Trim();
            // The year may be empty or exactly two digits: "26" passes, while "2026" and "2a"
            // fail.
            if (year.Length > 0 && (year.Length != 2 || !year.All(char.IsDigit)))
                return Fail("Năm phát hành là 2 chữ số cuối của năm (ví dụ 26).");

            if (req.Invoice_Type < 0) return Fail("Loại hóa đơn không hợp lệ.");

            // Load, modify and save happen under one lock, so a concurrent save cannot lose
            // changes, and config fields this screen does not touch are kept as loaded.
            lock (EmpPromoService.FileLock)
            {
                var c = ConfigManager.LoadConfig();
                c.EasyInvoice_ApiUrl = apiUrl;
                c.EasyInvoice_TaxCode = (req.Tax_Code ?? "").Trim();
                c.EasyInvoice_Username = (req.Account ?? "").Trim();
                // A blank password keeps the stored one. A new password is saved as typed, without
                // trimming.
                if (!string.IsNullOrEmpty(req.Password)) c.EasyInvoice_Password = req.Password;
                c.EasyInvoice_Pattern = (req.Pattern ?? "").Trim();
                c.EasyInvoice_Serial = (req.Serial ?? "").Trim();
                c.invoiceYear = year;
                c.invoiceType = req.Invoice_Type;
                c.taxAuthorityCode = (req.Tax_Authority_Code ?? "").Trim();
                c.EasyInvoice_IsEnabled = req.Is_Enabled;
                c.isSignAndPublic = req.Is_Sign_And_Public;
                c.isDrafAndNoSign = req.Is_Draft_And_No_Sign;
                ConfigManager.SaveConfig(c);
                // The reply is built from the object just saved, so it reflects the trimmed values
                // and the kept password flag.
                return Ok(new { Config = ToTaxDto(c) });
            }
        }

        #endregion
    }

    #endregion
}
