/*
 * Serves the supplier list and the stock-input (purchase) orders through one entry point. Execute
 * checks the web permission, resolves the calling staff member, picks a handler by the prop string
 * and parses its JSON payload. Each handler uses the same database context and returns a
 * StockResult. Adding, editing and deleting input orders also adjust the linked product quantity
 * and the ingredient stock. Both of these are saved in the same SaveChanges call as the order row.
 * The listing handlers read the club's opening and closing times to turn calendar dates into
 * business-day time windows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Nghiệp vụ Nhà cung cấp (table supplier) + Nhập hàng (Input_Orders) theo prop:
    /// supplier_list/supplier_add/supplier_edit/supplier_delete,
    /// input_order_init/input_order_list/input_order_suggest/input_order_add/input_order_edit/input_order_delete.
    /// </summary>
    public static class SupplierInputService
    {
        /// <summary>
        /// Every prop is checked against the permission first, so a None permission is refused
        /// before any other work. The staff lookup runs for every prop, even ones that do not use
        /// it. Any exception from parsing or the database is logged to the console and returned as
        /// a failed result rather than rethrown.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var permission = StockMath.PermissionFromName(webPermission);
                    if (permission == StockPermission.None)
                        return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                    // A missing user row still gives a StaffInfo, with a null Id and the raw
                    // account string as its name.
                    var staff = new StaffInfo(db.Users.FirstOrDefault(u => u.Account == account), account);
                    switch (prop)
                    {
                        case "supplier_list":
                            return SupplierList(db);
                        case "supplier_add":
                            return SupplierAdd(db, Parse<SupplierRequest>(dataJson));
                        case "supplier_edit":
                            return SupplierEdit(db, Parse<SupplierRequest>(dataJson));
                        case "supplier_delete":
                            // Deleting is limited to the Director, while the Accountant permission
                            // can list, add and edit.
                            if (permission != StockPermission.Director) return Fail("Chỉ Giám Đốc mới được xóa nhà cung cấp.");
                            return SupplierDelete(db, Parse<SupplierRequest>(dataJson));
                        case "input_order_init":
                            return InputInit(db, permission);
                        case "input_order_list":
                            return InputList(db, Parse<InputListRequest>(dataJson));
                        case "input_order_suggest":
                            return InputSuggest(db, Parse<InputSuggestRequest>(dataJson));
                        case "input_order_add":
                            return InputAdd(db, Parse<InputOrderRequest>(dataJson), staff);
                        case "input_order_edit":
                            return InputEdit(db, Parse<InputOrderRequest>(dataJson), staff);
                        case "input_order_delete":
                            if (permission != StockPermission.Director) return Fail("Chỉ Giám Đốc mới được xóa đơn nhập hàng.");
                            return InputDelete(db, Parse<InputOrderRequest>(dataJson));
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SupplierInputService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank payload, or JSON that deserializes to null (such as the literal null), gives a
        /// default instance. Handlers therefore never receive a null request and report missing
        /// fields through their own checks. Malformed JSON throws here, and Execute's catch turns
        /// it into a failure.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            var obj = JsonConvert.DeserializeObject<T>(json);
            return obj ?? new T();
        }

        private static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult Ok(object data = null)
        {
            // Err_Content is set to an empty string rather than left null on success.
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        // ---------------------------------------------------------------- Nhà cung cấp

        private static SupplierDto ToDto(Supplier s)
        {
            // Only these five fields go to the client; Active and Created_Date stay server-side.
            return new SupplierDto
            {
                Id = s.Id,
                Supplier_Name = s.Supplier_Name,
                Supplier_Phone = s.Supplier_Phone,
                Supplier_Address = s.Supplier_Address,
                Suppiler_Note = s.Suppiler_Note,
            };
        }

        private static StockResult SupplierList(BilliardsDatabaseEntities db)
        {
            // The rows are fetched first so that ToDto runs in memory rather than being translated
            // by the query provider.
            var list = db.Suppliers.OrderBy(s => s.Id).ToList().Select(ToDto).ToList();
            return Ok(new { suppliers = list });
        }

        private static StockResult SupplierAdd(BilliardsDatabaseEntities db, SupplierRequest req)
        {
            // Name and phone are both required; address and note are stored as sent, untrimmed and
            // possibly null.
            if (string.IsNullOrWhiteSpace(req.Supplier_Name) || string.IsNullOrWhiteSpace(req.Supplier_Phone))
                return Fail("Cần nhập tên và số điện thoại nhà cung cấp.");
            // The phone is trimmed before the duplicate check. A stored "0901" therefore blocks a
            // request for " 0901 ".
            var phone = req.Supplier_Phone.Trim();
            if (db.Suppliers.Any(c => c.Supplier_Phone == phone))
                return Fail("Số điện thoại này đã tồn tại ở nhà cung cấp khác.");
            var supplier = new Supplier
            {
                Supplier_Name = req.Supplier_Name.Trim(),
                Supplier_Phone = phone,
                Supplier_Address = req.Supplier_Address,
                Suppiler_Note = req.Suppiler_Note,
                Active = 1,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
            };
            db.Suppliers.Add(supplier);
            db.SaveChanges();
            // The DTO is built after SaveChanges, so it reflects the row as saved.
            return Ok(new { supplier = ToDto(supplier) });
        }

        private static StockResult SupplierEdit(BilliardsDatabaseEntities db, SupplierRequest req)
        {
            // Id is checked first, so a request with no Id fails here even if the name and phone
            // are also blank.
            if (!req.Id.HasValue) return Fail("Thiếu nhà cung cấp cần sửa.");
            if (string.IsNullOrWhiteSpace(req.Supplier_Name) || string.IsNullOrWhiteSpace(req.Supplier_Phone))
                return Fail("Cần nhập tên và số điện thoại nhà cung cấp.");
            var supplier = db.Suppliers.FirstOrDefault(c => c.Id == req.Id.Value);
            if (supplier == null) return Fail("Không tìm thấy nhà cung cấp.");

            // Name and phone are trimmed the same way as when adding.
            supplier.Supplier_Name = req.Supplier_Name.Trim();
            supplier.Supplier_Phone = req.Supplier_Phone.Trim();
            supplier.Supplier_Address = req.Supplier_Address;
            supplier.Suppiler_Note = req.Suppiler_Note;
            db.SaveChanges();
            return Ok(new { supplier = ToDto(supplier) });
        }

        private static StockResult SupplierDelete(BilliardsDatabaseEntities db, SupplierRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu nhà cung cấp cần xóa.");
            var supplier = db.Suppliers.FirstOrDefault(c => c.Id == req.Id.Value);
            if (supplier == null) return Fail("Không tìm thấy nhà cung cấp.");
            // The row is removed outright, and input orders that refer to it by Id_Supplier or by
            // name are not touched here.
            db.Suppliers.Remove(supplier);
            db.SaveChanges();
            return Ok(new { deleted_id = req.Id.Value });
        }

        // ---------------------------------------------------------------- Nhập hàng

        private static InputOrderDto ToDto(Input_Orders o)
        {
            // Nullable numeric columns are sent as 0 when null, and a null Created_Date stays null
            // in the DTO.
            return new InputOrderDto
            {
                Id = o.Id,
                Created_Date = o.Created_Date?.ToString("yyyy-MM-dd HH:mm:ss"),
                Id_Supplier = o.Id_Supplier,
                Suppier_Name = o.Suppier_Name,
                Id_Product = o.Id_Product,
                Id_Ingredients = o.Id_Ingredients,
                Product_Name = o.Product_Name,
                Paid_Or_No = o.Paid_Or_No ?? 0,
                Unit_Product = o.Unit_Product,
                Product_Quantity = o.Product_Quantity ?? 0,
                Price_Unit = o.Price_Unit ?? 0,
                Price_Order = o.Price_Order ?? 0,
                Staff_Name = o.Staff_Name,
            };
        }

        /// <summary>
        /// Lấy giờ mở cửa, đóng cửa từ bảng Club_Info; chưa thiết lập thì trả false.
        /// </summary>
        private static bool TryGetClubTimes(BilliardsDatabaseEntities db, out TimeSpan start, out TimeSpan end)
        {
            // The out values are zeroed first because C# requires them to be assigned on the false
            // path too.
            start = TimeSpan.Zero;
            end = TimeSpan.Zero;
            // Only the first Club_Info row is read, and only the time-of-day part of its start and
            // end values is used.
            var info = db.Club_Info.FirstOrDefault();
            if (info == null || info.Start_Time == null || info.End_Time == null) return false;
            start = info.Start_Time.Value.TimeOfDay;
            end = info.End_Time.Value.TimeOfDay;
            return true;
        }

        /// <summary>
        /// Khởi tạo trang Nhập hàng: quy tắc ngày mặc định (trước giờ mở cửa thì ngày mặc định là hôm qua),
        /// danh sách nhà cung cấp phục vụ autocomplete, đơn vị tính, lọc nhập kho, và đơn nhập của khung giờ mặc định.
        /// </summary>
        private static StockResult InputInit(BilliardsDatabaseEntities db, StockPermission permission)
        {
            TimeSpan start, end;
            if (!TryGetClubTimes(db, out start, out end))
                return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");

            // Before opening time the default business day is yesterday. With opening at 08:00 and
            // now at 07:00 on the 10th, the default day is the 9th.
            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            var lastDay = now;
            if (now.TimeOfDay < start) lastDay = now.AddDays(-1);
            var fromDate = lastDay.Date;
            var toDate = lastDay.Date;

            // The first window runs from the business day plus the opening time to DayRangeEnd.
            // With start 08:00 and end 02:00 on the 9th, that is 9th 08:00 to 10th 01:59:59.
            var orders = QueryOrders(db, fromDate + start, DayRangeEnd(fromDate, start, end), null, null);

            return Ok(new
            {
                role = permission == StockPermission.Director ? "Giám Đốc" : "Kế Toán",
                start_date = fromDate.ToString("yyyy-MM-dd"),
                end_date = toDate.ToString("yyyy-MM-dd"),
                club_start_time = start.ToString(@"hh\:mm"),
                club_end_time = end.ToString(@"hh\:mm"),
                suppliers = db.Suppliers.OrderBy(s => s.Id).ToList().Select(ToDto).ToList(),
                units = db.Unit_Product.OrderBy(u => u.Id).ToList().Select(u => new { id = u.Id, name = u.Unit_Name }).ToList(),
                inventory_options = new[] {
                    new { id = 0, name = "Kho Bar/Thu Ngân" },
                    new { id = 1, name = "Kho Bếp" }
                },
                orders = orders,
            });
        }

        /// <summary>
        /// Closing time is added to the given day. When the closing time is not after the opening
        /// time, the club closes past midnight. In that case the end moves to the next day, one
        /// second earlier. Example: end 23:00, start 08:00 gives the same day at 23:00, while end
        /// 02:00 gives next day 01:59:59. The bound is inclusive in QueryOrders.
        /// </summary>
        internal static DateTime DayRangeEnd(DateTime lastDay, TimeSpan start, TimeSpan end)
        {
            var to = lastDay.Date + end;
            if (end <= start) to = to.AddDays(1).AddSeconds(-1);
            return to;
        }

        internal static List<InputOrderDto> QueryOrders(BilliardsDatabaseEntities db, DateTime from, DateTime to, int? idSupplier, int? inventory)
        {
            // Both bounds are inclusive. Rows whose Created_Date is null drop out of the
            // comparison.
            var query = db.Input_Orders.Where(c => c.Created_Date >= from && c.Created_Date <= to);
            // The inventory filter reads Paid_Or_No. A value of 1 means the kitchen store, 0 means
            // every row not marked 1 (including null), and any other value or null applies no
            // filter.
            if (inventory == 1)
                query = query.Where(c => c.Paid_Or_No == 1);
            else if (inventory == 0)
                query = query.Where(c => c.Paid_Or_No == null || c.Paid_Or_No != 1);

            // An Id of zero or less, or an Id with no matching supplier, leaves the query
            // unfiltered by supplier.
            if (idSupplier.HasValue && idSupplier.Value > 0)
            {
                var supplier = db.Suppliers.FirstOrDefault(s => s.Id == idSupplier.Value);
                if (supplier != null)
                {
                    // Orders match the supplier by either the stored name or the linked Id. This
                    // covers orders whose Id_Supplier was never resolved.
                    var name = supplier.Supplier_Name;
                    var id = supplier.Id;
                    query = query.Where(c => c.Suppier_Name == name || c.Id_Supplier == id);
                }
            }

            // Newest orders come first. The query runs before ToDto so that the date formatting
            // happens in memory.
            return query.OrderByDescending(c => c.Created_Date).ToList().Select(ToDto).ToList();
        }

        private static StockResult InputList(BilliardsDatabaseEntities db, InputListRequest req)
        {
            TimeSpan start, end;
            if (!TryGetClubTimes(db, out start, out end))
                return Fail("Cần thiết lập thời gian mở cửa, đóng cửa của câu lạc bộ.");

            DateTime startDate, endDate;
            var culture = CultureInfo.InvariantCulture;
            // Both dates must be exactly yyyy-MM-dd, for example 2024-03-09; any other form fails
            // the whole request.
            if (!DateTime.TryParseExact(req.Start_Date, "yyyy-MM-dd", culture, DateTimeStyles.None, out startDate) ||
                !DateTime.TryParseExact(req.End_Date, "yyyy-MM-dd", culture, DateTimeStyles.None, out endDate))
                return Fail("Ngày lọc không hợp lệ.");

            // The window opens at the start date's opening time and closes at DayRangeEnd of the
            // end date. A single-day filter is therefore one full business day.
            return Ok(new { orders = QueryOrders(db, startDate.Date + start, DayRangeEnd(endDate, start, end), req.Id_Supplier, req.Inventory) });
        }

        private static StockResult InputSuggest(BilliardsDatabaseEntities db, InputSuggestRequest req)
        {
            // An empty or whitespace keyword returns an empty list without querying.
            var keyword = (req.Keyword ?? "").Trim().ToLower();
            if (keyword.Length == 0)
                return Ok(new { suggestions = new List<ProductSuggestionDto>() });

            // Each of the three sources is capped at 10 matches before merging, so at most 30
            // candidates reach deduplication.
            var products = db.Product_Categorys.Where(z => z.Vn_Product_Name.ToLower().Contains(keyword))
                .Select(z => new ProductSuggestionDto { Id_Product = z.Id, Name_Product = z.Vn_Product_Name })
                .Take(10).ToList();

            // Ingredient names get the "NVL- " prefix so the client can tell them from products.
            var ingredients = db.Ingredients.Where(z => z.Name_Ingredient.ToLower().Contains(keyword))
                .Select(z => new ProductSuggestionDto { Id_Ingredient = z.Id, Name_Product = "NVL- " + z.Name_Ingredient })
                .Take(10).ToList();

            // Only free-text input orders are used, meaning rows linked to neither a product nor
            // an ingredient.
            var inputs = db.Input_Orders.Where(z => z.Product_Name.ToLower().Contains(keyword) && z.Id_Product == null && z.Id_Ingredients == null)
                .Select(z => new ProductSuggestionDto { Name_Product = z.Product_Name })
                .Take(10).ToList();

            // Ưu tiên bản ghi liên kết catalog (Product_Categorys/Ingredient); chỉ lấy thêm tên từ Input_Orders
            // khi không trùng tên với các bản ghi đã có.
            var namesWithId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Catalog names are collected without the ingredient prefix and compared ignoring
            // case. A past input "coca" is dropped when a product named "Coca" exists.
            foreach (var y in products)
                if (!string.IsNullOrEmpty(y.Name_Product)) namesWithId.Add(y.Name_Product.Trim());
            foreach (var y in ingredients)
                if (!string.IsNullOrEmpty(y.Name_Product)) namesWithId.Add(y.Name_Product.Replace("NVL- ", "").Trim());

            var inputsFiltered = inputs.Where(x =>
                !namesWithId.Contains((x.Name_Product ?? "").Trim())).ToList();

            // Khử trùng theo tên (giữ thứ tự ưu tiên catalog trước)
            var suggestions = products
                .Concat(ingredients)
                .Concat(inputsFiltered)
                .GroupBy(x => x.Id_Ingredient.HasValue && x.Id_Ingredient.Value > 0
                    ? ("ING_" + x.Id_Ingredient.Value)
                    : (x.Id_Product.HasValue && x.Id_Product.Value > 0
                        ? ("PRD_" + x.Id_Product.Value)
                        : ("NAME_" + (x.Name_Product ?? "").Trim())))
                .Select(g => g.First())
                .Take(20)
                .ToList();
            return Ok(new { suggestions = suggestions });
        }

        /// <summary>
        /// A null return means the request is valid. A zero unit price or order total is allowed,
        /// but the quantity must be at least 1.
        /// </summary>
        private static string Validate(InputOrderRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.Suppier_Name) || string.IsNullOrWhiteSpace(req.Product_Name) ||
                string.IsNullOrWhiteSpace(req.Unit_Product))
                return "Cần nhập nhà cung cấp, sản phẩm và đơn vị tính.";
            if (req.Product_Quantity <= 0 || req.Price_Unit < 0 || req.Price_Order < 0)
                return "Số lượng phải lớn hơn 0, đơn giá và thành tiền không được âm.";
            return null;
        }

        /// <summary>
        /// Ưu tiên liên kết theo Id_Supplier do người dùng chọn từ gợi ý/autocomplete;
        /// chỉ tra theo tên khi không có Id hợp lệ, và chỉ liên kết khi tìm ra đúng một nhà cung cấp.
        /// </summary>
        private static int? ResolveSupplierId(BilliardsDatabaseEntities db, InputOrderRequest req)
        {
            // A positive Id that exists is used without looking at the name at all.
            if (req.Id_Supplier.HasValue && req.Id_Supplier.Value > 0
                && db.Suppliers.Any(s => s.Id == req.Id_Supplier.Value))
                return req.Id_Supplier.Value;

            // The fallback matches the name as a case-insensitive substring. Take(2) is enough to
            // tell one match from many. For example, "an" matching both "An Phu" and "Tan" gives
            // null, so the order keeps only the typed name.
            var lower = req.Suppier_Name.ToLower();
            var suppliers = db.Suppliers.Where(c => c.Supplier_Name.ToLower().Contains(lower)).Take(2).ToList();
            return suppliers.Count == 1 ? (int?)suppliers[0].Id : null;
        }

        private static StockResult UnitMismatch(Ingredient ingredient)
        {
            // Need_Confirm with Status false tells the client to ask the user. Resending the same
            // request with Confirm_Unit_Mismatch set lets the add or edit go through.
            return new StockResult
            {
                Status = false,
                Need_Confirm = true,
                Err_Content = "Đơn vị tính không phù hợp với nguyên vật liệu.",
                Confirm_Message = "Đơn vị tính bạn chọn không phù hợp với nguyên vật liệu này.\n\n" +
                    "Chọn 'Đồng ý' thì thêm theo số lượng quy đổi nhỏ nhất.\n" +
                    "1 " + ingredient.Name_Unit_Ingredient + " => " + ingredient.Quantity_Charge + " " + ingredient.Name_Unit_Charge + "\n" +
                    "Chọn 'Hủy' để chọn lại đơn vị tính.",
            };
        }

        private static StockResult InputAdd(BilliardsDatabaseEntities db, InputOrderRequest req, StaffInfo staff)
        {
            var validationError = Validate(req);
            if (validationError != null) return Fail(validationError);

            // The product is matched by whole-name equality, ignoring case, against either name
            // column.
            var productLower = req.Product_Name.ToLower();
            var product = db.Product_Categorys.Where(c => c.Kr_Product_Name.ToLower() == productLower ||
                c.Vn_Product_Name.ToLower() == productLower).FirstOrDefault();

            // The order keeps the typed product and supplier names even when Ids are resolved. The
            // inventory choice is stored in Paid_Or_No as 1, and any other value is stored as 0.
            var order = new Input_Orders
            {
                Id_Product = product?.Id,
                Product_Name = req.Product_Name,
                Price_Unit = req.Price_Unit,
                Product_Quantity = req.Product_Quantity,
                Price_Order = req.Price_Order,
                Id_Supplier = ResolveSupplierId(db, req),
                Suppier_Name = req.Suppier_Name,
                Id_Staff = staff.Id,
                Staff_Name = staff.Name,
                Paid_Or_No = req.Inventory == 1 ? (byte)1 : (byte)0,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                Unit_Product = req.Unit_Product,
            };

            // The product's change is only tracked at this point. An early return below skips
            // SaveChanges, so nothing is stored when the context is disposed.
            if (product != null)
                product.Quantity = (product.Quantity ?? 0) + req.Product_Quantity;

            if (req.Id_Ingredient.HasValue)
            {
                // The ingredient link is recorded even when no ingredient with that Id is found,
                // and in that case stock is not adjusted.
                order.Id_Ingredients = req.Id_Ingredient;
                var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == req.Id_Ingredient.Value);
                if (ingredient != null)
                {
                    // The unit is looked up by its exact name in Unit_Product. The Id found there
                    // is what the conversion compares with the ingredient's units.
                    var orderUnit = db.Unit_Product.FirstOrDefault(u => u.Unit_Name == req.Unit_Product);
                    if (orderUnit == null)
                        return Fail("Đơn vị tính không tồn tại.");

                    double current = ingredient.Current_Quantity ?? 0;
                    int? quantityCharge = ingredient.Quantity_Charge;
                    // When the conversion returns false and the user has not confirmed, the
                    // mismatch prompt is returned and nothing is saved. After confirmation,
                    // whatever toSmallest holds is added.
                    if (!StockMath.TryToSmallestUnit(ingredient.Id_Unit_Ingredient, ingredient.Id_Unit_Charge, quantityCharge ?? 0,
                            orderUnit.Id, req.Product_Quantity, out var toSmallest) && !req.Confirm_Unit_Mismatch)
                        return UnitMismatch(ingredient);

                    ingredient.Current_Quantity = current + toSmallest;
                }
            }

            // The order row and the stock changes are written together in one SaveChanges call.
            db.Input_Orders.Add(order);
            db.SaveChanges();

            return Ok(new { order = ToDto(order) });
        }

        private static StockResult InputEdit(BilliardsDatabaseEntities db, InputOrderRequest req, StaffInfo staff)
        {
            if (!req.Id.HasValue) return Fail("Thiếu đơn nhập cần sửa.");
            var validationError = Validate(req);
            if (validationError != null) return Fail(validationError);

            var order = db.Input_Orders.FirstOrDefault(c => c.Id == req.Id.Value);
            if (order == null) return Fail("Không tìm thấy đơn nhập.");

            // Stock is adjusted by the difference, not re-added. With 10 originally and 15 now, 5
            // is added; with 10 and 4, 6 is subtracted.
            int originalQuantity = order.Product_Quantity ?? 0;
            int deltaQuantity = req.Product_Quantity - originalQuantity;

            // Hoàn trả tồn cũ (tính theo số lượng gốc) + ghi nhận số lượng mới
            if (order.Id_Product != null)
            {
                var product = db.Product_Categorys.FirstOrDefault(c => c.Id == order.Id_Product.Value);
                if (product != null)
                    product.Quantity = (product.Quantity ?? 0) + deltaQuantity;
            }

            if (order.Id_Ingredients != null)
            {
                var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == order.Id_Ingredients.Value);
                if (ingredient != null)
                {
                    // The ingredient delta is converted using the order's stored unit, so the
                    // request's unit does not affect it.
                    var orderUnit = db.Unit_Product.FirstOrDefault(u => u.Unit_Name == order.Unit_Product);
                    if (orderUnit == null)
                        return Fail("Đơn vị tính của đơn nhập không tồn tại.");

                    double current = ingredient.Current_Quantity ?? 0;
                    int? quantityCharge = ingredient.Quantity_Charge;
                    // An early return here comes after the product quantity has been changed in
                    // memory. That change is discarded along with the rest because SaveChanges is
                    // not reached.
                    if (!StockMath.TryToSmallestUnit(ingredient.Id_Unit_Ingredient, ingredient.Id_Unit_Charge, quantityCharge ?? 0,
                            orderUnit.Id, deltaQuantity, out var toSmallest) && !req.Confirm_Unit_Mismatch)
                        return UnitMismatch(ingredient);

                    ingredient.Current_Quantity = current + toSmallest;
                }
            }

            // Only prices, quantity, supplier, staff and the inventory flag are rewritten. The
            // staff fields take the current caller, replacing the original creator.
            order.Price_Unit = req.Price_Unit;
            order.Product_Quantity = req.Product_Quantity;
            order.Price_Order = req.Price_Order;
            order.Id_Supplier = ResolveSupplierId(db, req);
            order.Suppier_Name = req.Suppier_Name;
            order.Id_Staff = staff.Id;
            order.Staff_Name = staff.Name;
            order.Paid_Or_No = req.Inventory == 1 ? (byte)1 : (byte)0;
            db.SaveChanges();

            return Ok(new { order = ToDto(order) });
        }

        private static StockResult InputDelete(BilliardsDatabaseEntities db, InputOrderRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu đơn nhập cần xóa.");
            var order = db.Input_Orders.FirstOrDefault(c => c.Id == req.Id.Value);
            if (order == null) return Fail("Không tìm thấy đơn nhập.");

            // A null stored quantity counts as 0, so deleting such an order leaves the stock
            // unchanged.
            int quantity = order.Product_Quantity ?? 0;
            if (order.Id_Product != null)
            {
                var product = db.Product_Categorys.FirstOrDefault(c => c.Id == order.Id_Product.Value);
                // The product quantity is clamped at 0. Removing 15 from a stock of 10 gives 0.
                if (product != null)
                    product.Quantity = Math.Max(0, (product.Quantity ?? 0) - quantity);
            }

            if (order.Id_Ingredients != null)
            {
                var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == order.Id_Ingredients.Value);
                var orderUnit = db.Unit_Product.FirstOrDefault(u => u.Unit_Name == order.Unit_Product);
                // The ingredient is reduced only when both records exist and the conversion
                // succeeds. It is not clamped, so it can go below zero.
                if (ingredient != null && orderUnit != null)
                {
                    double current = ingredient.Current_Quantity ?? 0;
                    int? quantityCharge = ingredient.Quantity_Charge;
                    if (StockMath.TryToSmallestUnit(ingredient.Id_Unit_Ingredient, ingredient.Id_Unit_Charge, quantityCharge ?? 0,
                            orderUnit.Id, quantity, out var fromSmallest))
                    {
                        ingredient.Current_Quantity = current - fromSmallest;
                    }
                }
            }

            // The row is removed in the same SaveChanges call as the stock reversals.
            db.Input_Orders.Remove(order);
            db.SaveChanges();
            return Ok(new { deleted_id = req.Id.Value });
        }

        /// <summary>
        /// Holds the Id and display name stamped onto input orders as the acting staff member.
        /// </summary>
        private class StaffInfo
        {
            public int? Id { get; }
            public string Name { get; }

            public StaffInfo(User user, string account)
            {
                Id = user?.Id;
                // Falls back to the account string when the user is missing or has an empty real
                // name.
                Name = !string.IsNullOrEmpty(user?.Real_Name) ? user.Real_Name : account;
            }
        }
    }
}
