/*
 * Runs the stocktake workflow behind the "stocktake_" requests. Execute checks the caller's
 * permission, parses the JSON body, opens one database context and dispatches to list, get,
 * create, save, refresh, apply, cancel or the buy/sale drill-downs. Create snapshots every product
 * and ingredient into detail lines, taking opening quantities from the latest applied sheet and
 * bought and sold amounts from input and output orders in the period (start, now]. Save records
 * counted quantities, Refresh recomputes machine quantities against newer movements, and Apply
 * adds the counted-minus-machine difference to live stock. Only one draft may exist at a time, and
 * only drafts are changed.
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
    /// Vận hành vòng đời phiếu Kiểm Kho:
    ///   Nháp(0) → Đã áp dụng(1) hoặc Đã hủy(2); 1 và 2 đều cuối.
    ///
    /// Khoảng kiểm: bắt đầu từ Period_End của phiếu Đã áp dụng gần nhất
    /// (Status = 1, theo Period_End rồi Id giảm dần). Chưa có phiếu áp dụng nào → dùng
    /// ngày bắt đầu nhập tay, bỏ trống thì lấy ngày có hoá đơn sớm nhất. Ngày Đến
    /// luôn là thời điểm hiện tại.
    /// </summary>
    public static class StocktakeService
    {
        /// <summary>
        /// Status codes stored on Stocktake_Sheets; only a sheet in Draft can be saved, refreshed,
        /// applied or cancelled.
        /// </summary>
        private const byte StatusDraft = 0;
        private const byte StatusApplied = 1;
        private const byte StatusCancelled = 2;
        /// <summary>
        /// Tolerance for comparing quantities, half of the 0.0001 step that Round keeps, so values
        /// that are equal after four-decimal rounding count as equal.
        /// </summary>
        private const double Eps = 0.00005;
        /// <summary>
        /// Caps how many rows the buy and sale detail views map, while their Total_Count still
        /// reports every matching order.
        /// </summary>
        private const int MaxRows = 1000; // chống dữ liệu quá lớn trong chi tiết Mua/Bán

        /// <summary>
        /// True for any non-null request name with the "stocktake_" prefix, so a caller can route
        /// such requests here before calling Execute.
        /// </summary>
        public static bool Handles(string prop)
        {
            return prop != null && prop.StartsWith("stocktake_");
        }

        /// <summary>
        /// Every outcome is wrapped in a StockResult: Ok sets Status true with the payload, Fail
        /// sets Status false with a message. A StocktakeException is a user-facing rule violation
        /// whose message is returned as is; any other exception is written to the console with its
        /// stack trace and returned with a generic prefix.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                // Permission is checked before the body is parsed or the database opened;
                // StockPermission.None rejects the call, and only Director may later apply a
                // sheet.
                var perm = StockMath.PermissionFromName(webPermission);
                if (perm == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                var isDirector = perm == StockPermission.Director;
                // An empty or whitespace body yields a default request, so actions that need an id
                // fail later in Need rather than here.
                var r = Parse(dataJson);

                // One context serves the whole action; Create, Save, Refresh, Apply and Cancel
                // persist through it with their own SaveChanges calls.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        case "stocktake_list":
                            return Ok(List(db));
                        case "stocktake_get":
                            return Ok(Get(db, Need(r.Id)));
                        case "stocktake_create":
                            // The creator's real name is stored on the sheet when present, else
                            // the account string; an unknown account gives staff id 0.
                            var creator = db.Users.FirstOrDefault(u => u.Account == account);
                            var creatorName = creator != null && !string.IsNullOrEmpty(creator.Real_Name) ? creator.Real_Name : account;
                            return Ok(Create(db, r, creator?.Id ?? 0, creatorName));
                        case "stocktake_save":
                            return Ok(Save(db, r));
                        case "stocktake_refresh":
                            return Ok(Refresh(db, Need(r.Id), r.Auto_Adjust));
                        case "stocktake_apply":
                            var applier = db.Users.FirstOrDefault(u => u.Account == account);
                            var applierName = applier != null && !string.IsNullOrEmpty(applier.Real_Name) ? applier.Real_Name : account;
                            // When live stock has moved since the machine quantities were taken
                            // and the request lacks Confirm, Apply writes nothing and sets
                            // Need_Confirm; that is turned into a failed result carrying the
                            // prompt, so the client can resend with Confirm set.
                            var applied = Apply(db, r, applierName, isDirector);
                            if (applied.Need_Confirm)
                                return new StockResult
                                {
                                    Status = false,
                                    Err_Content = "Có mặt hàng thay đổi số lượng sau lúc chốt phiếu.",
                                    Need_Confirm = true,
                                    Confirm_Message = applied.Confirm_Message,
                                    Data = applied
                                };
                            return Ok(applied);
                        case "stocktake_cancel":
                            return Ok(Cancel(db, Need(r.Id)));
                        case "stocktake_buy_detail":
                            // A missing line id becomes 0, which LoadLine matches against the
                            // sheet's lines like any other id.
                            return Ok(BuyDetail(db, Need(r.Id), r.Id_Line ?? 0));
                        case "stocktake_sale_detail":
                            return Ok(SaleDetail(db, Need(r.Id), r.Id_Line ?? 0));
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }
            }
            catch (StocktakeException ex)
            {
                // Rule violations from the helpers below reach the caller with their own message
                // and are not logged.
                return Fail(ex.Message);
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with the request name and stack trace, and the
                // caller sees only the exception message.
                Console.WriteLine("[StocktakeService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Deserializes the request body; both blank input and a JSON literal null become an empty
        /// StocktakeRequest instead of null.
        /// </summary>
        private static StocktakeRequest Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new StocktakeRequest();
            return JsonConvert.DeserializeObject<StocktakeRequest>(json) ?? new StocktakeRequest();
        }

        private static int Need(int? id)
        {
            // Rejects a missing id and any id of zero or below with a StocktakeException, so
            // Execute reports it as a normal failure.
            if (!id.HasValue || id.Value <= 0) throw new StocktakeException("Thiếu phiếu kiểm kho.");
            return id.Value;
        }

        private static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        private static StockResult Ok(object data)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }

        private static string Stamp(DateTime? d)
        {
            // Formats timestamps in invariant culture to the minute for the DTOs; null dates stay
            // null.
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null;
        }

        private static double Round(double v)
        {
            // Stored quantities pass through this four-decimal rounding so repeated sums and
            // differences do not drift; for example 2.99999 becomes 3 and 0.123456 becomes 0.1235.
            return Math.Round(v, 4);
        }

        // ==================== DTO ====================

        private static StocktakeSheetDto ToDto(Stocktake_Sheets s)
        {
            // Status_Text maps codes 0 and 1 explicitly and shows any other code as cancelled.
            return new StocktakeSheetDto
            {
                Id = s.Id,
                Sheet_Code = s.Sheet_Code,
                Status = s.Status,
                Status_Text = s.Status == StatusDraft ? "Nháp"
                            : s.Status == StatusApplied ? "Đã áp dụng" : "Đã hủy",
                Period_Start = Stamp(s.Period_Start),
                Period_End = Stamp(s.Period_End),
                Staff_Name = s.Staff_Name,
                Created_Date = Stamp(s.Created_Date),
                Applied_Date = Stamp(s.Applied_Date),
                Applied_Staff_Name = s.Applied_Staff_Name,
                Note = s.Note,
                Total_Items = s.Total_Items,
                Total_Short = s.Total_Short,
                Total_Over = s.Total_Over
            };
        }

        /// <summary>
        /// The optional arguments carry Refresh's per-line results; Get passes none, so those
        /// fields come out zero or false. Adjust is recomputed here from Actual and System rather
        /// than read from the stored Adjust_Quantity.
        /// </summary>
        private static StocktakeLineDto ToDto(Stocktake_Details d, double moved = 0, bool hasMoved = false,
            bool autoAdjusted = false, double autoDelta = 0, double pendingBought = 0, double pendingSold = 0)
        {
            return new StocktakeLineDto
            {
                Id = d.Id,
                Item_Type = d.Item_Type,
                Id_Product = d.Id_Product,
                Id_Ingredient = d.Id_Ingredient,
                Item_Name = d.Item_Name,
                Unit = d.Unit,
                Warehouse_Type = d.Warehouse_Type.HasValue ? (int?)d.Warehouse_Type.Value : null,
                Beginning = d.Beginning_Quantity,
                Bought = d.Bought_Quantity,
                Sold = d.Sold_Quantity,
                Other = d.Other_Quantity,
                System = d.System_Quantity,
                Actual = d.Actual_Quantity,
                Adjust = d.Actual_Quantity.HasValue ? (double?)Round(d.Actual_Quantity.Value - d.System_Quantity) : null,
                Note = d.Note,
                Moved = moved,
                Has_Moved = hasMoved,
                Auto_Adjusted = autoAdjusted,
                Auto_Delta = autoDelta,
                Pending_Bought = pendingBought,
                Pending_Sold = pendingSold
            };
        }

        // ==================== Nạp / lớp phủ ====================

        private static Stocktake_Sheets LoadSheet(BilliardsDatabaseEntities db, int id)
        {
            // Throws a StocktakeException rather than returning null, so every caller can use the
            // sheet directly.
            var sheet = db.Stocktake_Sheets.FirstOrDefault(s => s.Id == id);
            if (sheet == null) throw new StocktakeException("Không tìm thấy phiếu kiểm kho.");
            return sheet;
        }

        private static Stocktake_Details LoadLine(BilliardsDatabaseEntities db, int sheetId, int lineId)
        {
            // Matching on both line id and sheet id keeps a line from another sheet from being
            // opened through this sheet's id.
            var line = db.Stocktake_Details.FirstOrDefault(d => d.Id == lineId && d.Id_Sheet == sheetId);
            if (line == null) throw new StocktakeException("Không tìm thấy mặt hàng trong phiếu.");
            return line;
        }

        /// <summary>
        /// Accumulates into a sum map, treating a missing key as zero; Get below reads with the
        /// same default, so items with no movement read 0.
        /// </summary>
        private static void Add(Dictionary<int, double> map, int key, double value)
        {
            double cur;
            map[key] = (map.TryGetValue(key, out cur) ? cur : 0) + value;
        }

        private static double Get(Dictionary<int, double> map, int key)
        {
            double cur;
            return map.TryGetValue(key, out cur) ? cur : 0;
        }

        /// <summary>
        /// Converts one purchase row of an ingredient into the amount added to IngBought. When the
        /// ingredient is known and its unit name maps to a unit id, StockMath.TryToSmallestUnit
        /// converts the quantity using the ingredient's unit ids and Quantity_Charge (null taken as
        /// 0); if that call reports failure, or the ingredient or unit name is missing, the raw
        /// purchased quantity is used unchanged.
        /// </summary>
        private static double IngredientInputAmount(Ingredient ing, Dictionary<string, int> unitIds,
            string unitName, int quantity)
        {
            int unitId;
            if (ing != null && unitName != null && unitIds.TryGetValue(unitName, out unitId))
            {
                double smallest;
                if (StockMath.TryToSmallestUnit(ing.Id_Unit_Ingredient, ing.Id_Unit_Charge,
                    ing.Quantity_Charge ?? 0, unitId, quantity, out smallest))
                    return smallest;
            }
            return quantity;
        }

        private static Dictionary<string, int> UnitIds(BilliardsDatabaseEntities db)
        {
            // Maps unit names to ids; when several units share a name the first one read wins, and
            // null names are left out.
            var map = new Dictionary<string, int>();
            foreach (var u in db.Unit_Product.ToList())
                if (u.Unit_Name != null && !map.ContainsKey(u.Unit_Name))
                    map[u.Unit_Name] = u.Id;
            return map;
        }

        /// <summary>Tổng hợp chuyển động của kỳ (start, end] cho từng mặt hàng.</summary>
        private class Movement
        {
            /// <summary>
            /// Sums keyed by product id or ingredient id: bought comes from input orders, sold from
            /// output orders, with ingredient sales derived through product recipes.
            /// </summary>
            public Dictionary<int, double> ProdBought = new Dictionary<int, double>();
            public Dictionary<int, double> ProdSold = new Dictionary<int, double>();
            public Dictionary<int, double> IngBought = new Dictionary<int, double>();
            public Dictionary<int, double> IngSold = new Dictionary<int, double>();
        }

        /// <summary>
        /// Both bounds are applied as Created_Date &gt; start and &lt;= end, so an order stamped
        /// exactly at a previous sheet's Period_End belongs to that sheet, and consecutive periods
        /// neither overlap nor leave gaps.
        /// </summary>
        private static Movement ComputeMovement(BilliardsDatabaseEntities db, DateTime start, DateTime end)
        {
            var m = new Movement();
            // Ingredients and unit names are loaded once up front so each purchase row can be
            // converted in memory.
            var allIng = db.Ingredients.ToList();
            var ingById = allIng.ToDictionary(i => i.Id, i => i);
            var unitIds = UnitIds(db);

            // One input order may name a product, an ingredient or both; each named side gets the
            // quantity, with a null quantity counted as 0.
            var inputs = db.Input_Orders.Where(o => o.Created_Date > start && o.Created_Date <= end)
                .Select(o => new { o.Id_Product, o.Id_Ingredients, o.Product_Quantity, o.Unit_Product }).ToList();
            foreach (var x in inputs)
            {
                var qty = x.Product_Quantity ?? 0;
                if (x.Id_Product != null) Add(m.ProdBought, x.Id_Product.Value, qty);
                if (x.Id_Ingredients != null)
                {
                    Ingredient ing;
                    ingById.TryGetValue(x.Id_Ingredients.Value, out ing);
                    Add(m.IngBought, x.Id_Ingredients.Value, IngredientInputAmount(ing, unitIds, x.Unit_Product, qty));
                }
            }

            // Recipe rows grouped by product; each gives an ingredient and how much one unit of
            // the product uses.
            var prodIngs = db.ProductIngredients.Where(r => r.Id_Ingredient != null)
                .Select(r => new { r.Id_Product, r.Id_Ingredient, r.Use_Quantity })
                .ToList()
                .GroupBy(r => r.Id_Product)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Sales are summed per product in the query, then spread to ingredients: 3 sold of a
            // product whose recipe uses 0.2 of an ingredient adds 0.6 to that ingredient's
            // IngSold. Repeated recipe rows for the same ingredient add up.
            var sold = db.Ouput_Orders.Where(o => o.Created_Date > start && o.Created_Date <= end && o.Id_Product != null)
                .GroupBy(o => o.Id_Product)
                .Select(g => new { Id = g.Key, Qty = g.Sum(x => x.Product_Quantity) }).ToList();
            foreach (var s in sold)
            {
                // The query already filters out null products; this guard protects the .Value
                // reads below.
                if (s.Id == null) continue;
                double qty = s.Qty ?? 0;
                Add(m.ProdSold, s.Id.Value, qty);
                if (prodIngs.ContainsKey(s.Id.Value))
                    foreach (var r in prodIngs[s.Id.Value])
                        Add(m.IngSold, r.Id_Ingredient.Value, qty * r.Use_Quantity);
            }
            return m;
        }

        /// <summary>
        /// Returns the counted quantities of the latest applied sheet, keyed by BaselineKey, and
        /// hands that sheet back through previous. The latest is picked by Period_End, then by
        /// larger Id on ties; excludeSheetId keeps one sheet out of the search. With no applied
        /// sheet the map is empty and previous is null.
        /// </summary>
        private static Dictionary<string, double> PreviousBaseline(BilliardsDatabaseEntities db,
            int? excludeSheetId, out Stocktake_Sheets previous)
        {
            previous = db.Stocktake_Sheets
                .Where(s => s.Status == StatusApplied && (excludeSheetId == null || s.Id != excludeSheetId.Value))
                .OrderByDescending(s => s.Period_End).ThenByDescending(s => s.Id)
                .FirstOrDefault();
            var baseline = new Dictionary<string, double>();
            if (previous == null) return baseline;
            var prevId = previous.Id;
            foreach (var d in db.Stocktake_Details.Where(x => x.Id_Sheet == prevId).ToList())
            {
                // An uncounted line contributes its machine quantity as the baseline; lines whose
                // type and id form no key are skipped.
                var key = BaselineKey(d.Item_Type, d.Id_Product, d.Id_Ingredient);
                if (key != null)
                    baseline[key] = d.Actual_Quantity ?? d.System_Quantity;
            }
            return baseline;
        }

        /// <summary>
        /// Builds the "P&lt;id&gt;" or "I&lt;id&gt;" key shared by the baseline map and Refresh's
        /// set of existing items; any other combination gives null, which means no baseline.
        /// </summary>
        private static string BaselineKey(int itemType, int? idProduct, int? idIngredient)
        {
            if (itemType == StockItemType.Product && idProduct != null) return "P" + idProduct.Value;
            if (itemType == StockItemType.Ingredient && idIngredient != null) return "I" + idIngredient.Value;
            return null;
        }

        /// <summary>
        /// Writes the period columns for one line. Other is what the machine quantity leaves
        /// unexplained: system − beginning − bought + sold. Example: baseline 10, bought 5, sold 3,
        /// system 11 gives Other −1. Without a baseline, beginning is back-computed, so Other comes
        /// out 0.
        /// </summary>
        private static void Fill(Stocktake_Details line, Movement m, Dictionary<string, double> baseline,
            double system, double bought, double sold)
        {
            var key = BaselineKey(line.Item_Type, line.Id_Product, line.Id_Ingredient);
            double beginning;
            if (key == null || !baseline.TryGetValue(key, out beginning))
                beginning = system - bought + sold; // không có mốc từ phiếu trước: suy ngược
            line.Beginning_Quantity = Round(beginning);
            line.Bought_Quantity = Round(bought);
            line.Sold_Quantity = Round(sold);
            line.System_Quantity = Round(system);
            line.Other_Quantity = Round(system - beginning - bought + sold);
        }

        /// <summary>
        /// Fills a product line from the live product row: Quantity (null as 0) is the machine
        /// quantity, and bought and sold come from the movement sums under the product id.
        /// </summary>
        private static void FillProduct(Stocktake_Details line, Product_Categorys p, Movement m,
            Dictionary<string, double> baseline)
        {
            line.Item_Name = p.Vn_Product_Name ?? "";
            line.Unit = p.Unit_Product;
            line.Warehouse_Type = p.Active.HasValue ? (byte?)(byte)p.Active.Value : null;
            Fill(line, m, baseline, p.Quantity ?? 0, Get(m.ProdBought, p.Id), Get(m.ProdSold, p.Id));
        }

        /// <summary>
        /// Fills an ingredient line from the live ingredient: Current_Quantity (null as 0) is the
        /// machine quantity, the unit is Name_Unit_Charge, and movements come from the ingredient
        /// sums.
        /// </summary>
        private static void FillIngredient(Stocktake_Details line, Ingredient i, Movement m,
            Dictionary<string, double> baseline)
        {
            line.Item_Name = i.Name_Ingredient ?? "";
            line.Unit = i.Name_Unit_Charge;
            line.Warehouse_Type = (byte)i.Zone_Ingredient;
            Fill(line, m, baseline, i.Current_Quantity ?? 0, Get(m.IngBought, i.Id), Get(m.IngSold, i.Id));
        }

        // ==================== Danh sách phiếu ====================

        public static StocktakeListDto List(BilliardsDatabaseEntities db)
        {
            // Newest first by id; the first draft found is reported as Draft_Id, which the
            // one-draft rule in Create keeps unique.
            var all = db.Stocktake_Sheets.OrderByDescending(s => s.Id).ToList();
            var draft = all.FirstOrDefault(s => s.Status == StatusDraft);
            var lastApplied = all.Where(s => s.Status == StatusApplied).OrderByDescending(s => s.Period_End).FirstOrDefault();
            // A start suggestion is computed only when no sheet has been applied, matching Create,
            // which ignores Start_Date once an applied sheet exists.
            string suggestStart = null;
            if (lastApplied == null)
                suggestStart = EarliestTransaction(db).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new StocktakeListDto
            {
                Items = all.Select(ToDto).ToList(),
                Draft_Id = draft != null ? (int?)draft.Id : null,
                Last_Applied_End = lastApplied == null ? null : Stamp(lastApplied.Period_End),
                Suggest_Start = suggestStart
            };
        }

        /// <summary>Ngày sớm nhất giữa thời điểm hiện tại và ngày hoá đơn nhập/xuất xa nhất;
        /// dùng làm gợi ý "Từ ngày" khi chưa có phiếu áp dụng.</summary>
        private static DateTime EarliestTransaction(BilliardsDatabaseEntities db)
        {
            // Starting from now means that with no orders at all the suggestion is today; the
            // result is cut to midnight.
            var earliest = PreciseClockService.Instance.CurrentTime.DateTime;
            var firstInput = db.Input_Orders.Min(o => (DateTime?)o.Created_Date);
            var firstOutput = db.Ouput_Orders.Min(o => (DateTime?)o.Created_Date);
            if (firstInput.HasValue && firstInput.Value < earliest) earliest = firstInput.Value;
            if (firstOutput.HasValue && firstOutput.Value < earliest) earliest = firstOutput.Value;
            return earliest.Date;
        }

        // ==================== Lấy chi tiết ====================

        public static StocktakeSheetDetailDto Get(BilliardsDatabaseEntities db, int id)
        {
            var sheet = LoadSheet(db, id);
            // Lines are ordered by item type and then name for display.
            var lines = db.Stocktake_Details.Where(d => d.Id_Sheet == id).OrderBy(d => d.Item_Type).ThenBy(d => d.Item_Name).ToList();
            return new StocktakeSheetDetailDto
            {
                Sheet = ToDto(sheet),
                Lines = lines.Select(l => ToDto(l)).ToList()
            };
        }

        // ==================== Tạo phiếu nháp ====================

        public static StocktakeSheetDetailDto Create(BilliardsDatabaseEntities db, StocktakeRequest req,
            int staffId, string staffName)
        {
            // Keeps at most one draft: a new sheet is refused while any draft exists, and the
            // message names that draft's code.
            if (db.Stocktake_Sheets.Any(s => s.Status == StatusDraft))
            {
                var draft = db.Stocktake_Sheets.First(s => s.Status == StatusDraft);
                throw new StocktakeException("Đang có phiếu nháp " + draft.Sheet_Code
                    + ". Hãy áp dụng hoặc hủy phiếu đó trước khi tạo phiếu mới.");
            }

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            Stocktake_Sheets prevSheet;
            // Passing null excludes nothing, so the latest applied sheet supplies both the period
            // start and the opening quantities.
            var baseline = PreviousBaseline(db, null, out prevSheet);

            DateTime start;
            // Chaining from the previous Period_End makes each period begin where the last applied
            // one ended.
            if (prevSheet != null)
                start = prevSheet.Period_End;
            else
            {
                // Chưa có phiếu áp dụng nào: dùng ngày nhập tay, bỏ trống thì lấy ngày có hoá đơn sớm nhất.
                DateTime parsed;
                // Only a yyyy-MM-dd date is accepted, taken from midnight of that day.
                if (string.IsNullOrWhiteSpace(req.Start_Date))
                    start = EarliestTransaction(db);
                else
                {
                    if (!DateTime.TryParseExact(req.Start_Date.Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                        throw new StocktakeException("Ngày bắt đầu kỳ không hợp lệ.");
                    start = parsed.Date;
                }
            }
            // A start at or after now would give an empty or inverted period, so it is refused;
            // this also covers a previous sheet whose Period_End is not before the current clock.
            if (start >= now)
                throw new StocktakeException("Ngày bắt đầu kỳ phải trước thời điểm hiện tại.");

            var mv = ComputeMovement(db, start, now);

            // Codes are numbered per day: the prefix plus a three-digit counter one above the
            // number of codes already carrying today's prefix, so with two existing the next ends
            // in "003". Cancelled sheets keep their codes and still count.
            var prefix = "KK-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-";
            var todayCount = db.Stocktake_Sheets.Count(s => s.Sheet_Code.StartsWith(prefix));

            var sheet = new Stocktake_Sheets
            {
                Sheet_Code = prefix + ((todayCount + 1).ToString("D3", CultureInfo.InvariantCulture)),
                Status = StatusDraft,
                Period_Start = start,
                Period_End = now,
                Id_Staff = staffId,
                Staff_Name = staffName,
                Created_Date = now,
                Note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim(),
                Total_Items = 0, Total_Short = 0, Total_Over = 0
            };
            // The sheet is saved first so its generated Id exists before detail lines reference
            // it.
            db.Stocktake_Sheets.Add(sheet);
            db.SaveChanges();

            // If building or saving lines fails, the saved sheet and any lines are deleted through
            // a separate context, so the cleanup does not also try to save db's pending entries,
            // and the original exception is rethrown.
            try
            {
                var details = new List<Stocktake_Details>();
                // Every product and ingredient gets a line, ordered by id, whether or not it moved
                // in the period.
                foreach (var p in db.Product_Categorys.OrderBy(p => p.Id).ToList())
                {
                    var line = new Stocktake_Details { Id_Sheet = sheet.Id, Item_Type = StockItemType.Product, Id_Product = p.Id };
                    FillProduct(line, p, mv, baseline);
                    details.Add(line);
                }
                foreach (var i in db.Ingredients.OrderBy(i => i.Id).ToList())
                {
                    var line = new Stocktake_Details { Id_Sheet = sheet.Id, Item_Type = StockItemType.Ingredient, Id_Ingredient = i.Id };
                    FillIngredient(line, i, mv, baseline);
                    details.Add(line);
                }
                foreach (var d in details) db.Stocktake_Details.Add(d);
                sheet.Total_Items = details.Count;
                db.SaveChanges();
            }
            catch
            {
                var orphan = sheet.Id;
                using (var cleanup = new BilliardsDatabaseEntities())
                {
                    foreach (var d in cleanup.Stocktake_Details.Where(x => x.Id_Sheet == orphan).ToList())
                        cleanup.Stocktake_Details.Remove(d);
                    var s = cleanup.Stocktake_Sheets.FirstOrDefault(x => x.Id == orphan);
                    if (s != null) cleanup.Stocktake_Sheets.Remove(s);
                    cleanup.SaveChanges();
                }
                throw;
            }

            // Reloads through Get so the client receives the same shape as a plain fetch.
            return Get(db, sheet.Id);
        }

        // ==================== Lưu thực tế ====================

        public static StocktakeSheetDetailDto Save(BilliardsDatabaseEntities db, StocktakeRequest req)
        {
            var id = Need(req.Id);
            var sheet = LoadSheet(db, id);
            if (sheet.Status != StatusDraft) throw new StocktakeException("Chỉ lưu được phiếu nháp.");

            // A null Note leaves the sheet note alone, while an empty or whitespace note clears
            // it.
            if (req.Note != null)
                sheet.Note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim();

            if (req.Lines != null && req.Lines.Count > 0)
            {
                // Posted line ids that do not belong to this sheet are skipped.
                var map = db.Stocktake_Details.Where(d => d.Id_Sheet == id).ToList().ToDictionary(d => d.Id, d => d);
                foreach (var ln in req.Lines)
                {
                    Stocktake_Details line;
                    if (!map.TryGetValue(ln.Id, out line)) continue;

                    if (ln.Actual != null)
                    {
                        var raw = ln.Actual.Value;
                        // Counts must be finite and non-negative.
                        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0)
                            throw new StocktakeException("SL thực tế của \"" + line.Item_Name + "\" không hợp lệ.");
                        // Products must be whole within Eps, so 3.00001 passes and 3.5 is refused.
                        if (line.Item_Type == StockItemType.Product
                            && Math.Abs(raw - Math.Round(raw)) > Eps)
                            throw new StocktakeException("Sản phẩm \"" + line.Item_Name + "\" phải nhập số nguyên.");
                        // The stored count is rounded; Counted_Date marks when it was taken and is
                        // where Refresh starts its window for movements after counting.
                        var counted = Round(raw);
                        // Đổi số đếm (hoặc chưa có mốc) thì đặt lại mốc thời điểm đếm,
                        // để phát sinh sau lần đếm cuối được tính từ đúng mốc đó.
                        if (line.Actual_Quantity == null
                            || Math.Abs(line.Actual_Quantity.Value - counted) > Eps
                            || line.Counted_Date == null)
                            line.Counted_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        line.Actual_Quantity = counted;
                        line.Adjust_Quantity = Round(raw - line.System_Quantity); // Thực tế − SL Máy
                    }
                    else
                    {
                        // Posting a null Actual clears the count, its adjustment and its
                        // timestamp, returning the line to uncounted; Apply skips such lines.
                        line.Actual_Quantity = null;
                        line.Adjust_Quantity = null;
                        line.Counted_Date = null;
                    }
                    // Each posted line's note is replaced, and an empty note becomes null.
                    line.Note = string.IsNullOrWhiteSpace(ln.Note) ? null : ln.Note.Trim();
                }
            }

            // Sheet totals are not recomputed here; Total_Short and Total_Over are set by Apply.
            db.SaveChanges();
            return Get(db, id);
        }

        // ==================== Cập nhật phát sinh ====================

        /// <summary>
        /// Tính lại SL Máy/chênh lệch bằng chuyển động mua/bán thật từ ngày bắt đầu kỳ
        /// đến hiện tại, thêm cả mặt hàng mới. Mặc định KHÔNG đổi dòng đã đếm; chỉ đánh dấu
        /// dòng có phát sinh sau lúc đếm để Giám Đốc xem. Flag auto_adjust dời đúng phần phát
        /// sinh: Thực tế = số đã đếm + Mua − Bán kể từ lúc đếm (counted_date).
        /// </summary>
        public static StocktakeSheetDetailDto Refresh(BilliardsDatabaseEntities db, int id, bool autoAdjust = false)
        {
            var sheet = LoadSheet(db, id);
            // Only drafts can be refreshed, so applied figures stay fixed once they serve as a
            // baseline.
            if (sheet.Status != StatusDraft) throw new StocktakeException("Chỉ cập nhật được phiếu nháp.");
            var now = PreciseClockService.Instance.CurrentTime.DateTime;

            Stocktake_Sheets prevSheet;
            // Opening quantities are re-read from the latest applied sheet other than this one.
            var baseline = PreviousBaseline(db, id, out prevSheet);
            // Movements cover the sheet's original Period_Start up to now, and Period_End is moved
            // to now at the end, so the period grows with each refresh.
            var mv = ComputeMovement(db, sheet.Period_Start, now);

            var lines = db.Stocktake_Details.Where(d => d.Id_Sheet == id).ToList();
            var products = db.Product_Categorys.ToList().ToDictionary(p => p.Id, p => p);
            var ingredients = db.Ingredients.ToList().ToDictionary(i => i.Id, i => i);

            // Line id to change in machine quantity, for lines whose system, bought or sold value
            // shifted.
            var moved = new Dictionary<int, double>();
            // Keys of lines that matched a live item, used to decide which items still need a new
            // line.
            var existing = new HashSet<string>();
            // Line id to change made to the count when autoAdjust is on.
            var autoDelta = new Dictionary<int, double>();
            // Line id to {bought, sold} since counting, for lines left unchanged because
            // autoAdjust is off.
            var pending = new Dictionary<int, double[]>();
            // One movement computation per distinct Counted_Date, so lines counted at the same
            // instant share one query.
            var windows = new Dictionary<DateTime, Movement>();

            foreach (var line in lines)
            {
                // Previous values are kept to detect whether this refresh changed the line.
                var beforeSystem = line.System_Quantity;
                var beforeBought = line.Bought_Quantity;
                var beforeSold = line.Sold_Quantity;

                if (line.Item_Type == StockItemType.Product && line.Id_Product != null && products.ContainsKey(line.Id_Product.Value))
                {
                    FillProduct(line, products[line.Id_Product.Value], mv, baseline);
                    existing.Add("P" + line.Id_Product.Value);
                }
                else if (line.Item_Type == StockItemType.Ingredient && line.Id_Ingredient != null && ingredients.ContainsKey(line.Id_Ingredient.Value))
                {
                    FillIngredient(line, ingredients[line.Id_Ingredient.Value], mv, baseline);
                    existing.Add("I" + line.Id_Ingredient.Value);
                }
                else
                {
                    // Lines whose product or ingredient no longer exists are left untouched,
                    // including their adjustment.
                    continue;
                }

                // moved records the change in machine quantity, which can be 0 when bought and
                // sold shifted by equal amounts.
                if (Math.Abs(line.System_Quantity - beforeSystem) > Eps
                    || Math.Abs(line.Bought_Quantity - beforeBought) > Eps
                    || Math.Abs(line.Sold_Quantity - beforeSold) > Eps)
                    moved[line.Id] = Round(line.System_Quantity - beforeSystem);

                // Only counted lines with a count timestamp are checked for movement after
                // counting; lines saved as uncounted have neither.
                if (line.Actual_Quantity != null && line.Counted_Date != null)
                {
                    var countedAt = line.Counted_Date.Value;
                    Movement wm;
                    if (!windows.TryGetValue(countedAt, out wm))
                    {
                        wm = ComputeMovement(db, countedAt, now);
                        windows[countedAt] = wm;
                    }
                    double wBought, wSold;
                    if (line.Item_Type == StockItemType.Product && line.Id_Product != null)
                    {
                        wBought = Get(wm.ProdBought, line.Id_Product.Value);
                        wSold = Get(wm.ProdSold, line.Id_Product.Value);
                    }
                    else if (line.Id_Ingredient != null)
                    {
                        wBought = Get(wm.IngBought, line.Id_Ingredient.Value);
                        wSold = Get(wm.IngSold, line.Id_Ingredient.Value);
                    }
                    else
                    {
                        wBought = 0; wSold = 0;
                    }
                    // Rounding before the test keeps rounding dust from flagging a line.
                    wBought = Round(wBought);
                    wSold = Round(wSold);
                    // Chỉ xử lý dòng có mua/bán sau mốc đếm.
                    if (Math.Abs(wBought) > Eps || Math.Abs(wSold) > Eps)
                    {
                        if (autoAdjust)
                        {
                            var counted = line.Actual_Quantity.Value;
                            // Example: counted 10, then bought 4 and sold 6 gives 8; with sold 20
                            // the raw −6 is clamped to 0, and products are rounded to whole units.
                            var rawNext = counted + wBought - wSold;
                            var next = Math.Max(0, rawNext);
                            if (line.Item_Type == StockItemType.Product)
                                next = Math.Round(next);
                            next = Round(next);
                            line.Actual_Quantity = next;
                            // Resetting Counted_Date to now means a later refresh only carries
                            // movements after this adjustment, so the same sales are not
                            // subtracted twice.
                            line.Counted_Date = now;
                            var note = "Đếm " + counted.ToString("0.####", CultureInfo.InvariantCulture)
                                + " • Phát sinh: Mua +" + wBought.ToString("0.####", CultureInfo.InvariantCulture)
                                + ", Bán -" + wSold.ToString("0.####", CultureInfo.InvariantCulture)
                                + " → tự điều chỉnh thành " + next.ToString("0.####", CultureInfo.InvariantCulture);
                            // The explanation is appended to any existing note with " | " so
                            // earlier notes are kept.
                            line.Note = string.IsNullOrWhiteSpace(line.Note) ? note : line.Note.Trim() + " | " + note;
                            autoDelta[line.Id] = Round(next - counted);
                        }
                        else
                        {
                            // Without autoAdjust the count stays as entered and the post-count
                            // bought and sold are returned for review.
                            pending[line.Id] = new[] { wBought, wSold };
                        }
                    }
                }

                // The adjustment is recomputed against the refreshed machine quantity for every
                // matched line; uncounted lines get null.
                line.Adjust_Quantity = line.Actual_Quantity.HasValue ? (double?)Round(line.Actual_Quantity.Value - line.System_Quantity) : null;
            }

            // Items created since the sheet was made get new lines filled as in Create; they have
            // no count, so no window check applies.
            foreach (var p in products.Values)
            {
                if (existing.Contains("P" + p.Id)) continue;
                if (lines.Any(l => l.Item_Type == StockItemType.Product && l.Id_Product == p.Id)) continue;
                var newLine = new Stocktake_Details { Id_Sheet = id, Item_Type = StockItemType.Product, Id_Product = p.Id };
                FillProduct(newLine, p, mv, baseline);
                db.Stocktake_Details.Add(newLine);
            }
            foreach (var i in ingredients.Values)
            {
                if (existing.Contains("I" + i.Id)) continue;
                if (lines.Any(l => l.Item_Type == StockItemType.Ingredient && l.Id_Ingredient == i.Id)) continue;
                var newLine = new Stocktake_Details { Id_Sheet = id, Item_Type = StockItemType.Ingredient, Id_Ingredient = i.Id };
                FillIngredient(newLine, i, mv, baseline);
                db.Stocktake_Details.Add(newLine);
            }

            // Extending Period_End to now keeps the drill-downs and the next sheet's start aligned
            // with the movements just used.
            sheet.Period_End = now;
            db.SaveChanges();
            // Counted after the first save so newly added lines are included.
            sheet.Total_Items = db.Stocktake_Details.Count(d => d.Id_Sheet == id);
            db.SaveChanges();

            // Moved, auto-adjust and pending values are filled only for lines touched in this
            // call; new lines get zeros.
            var rows = db.Stocktake_Details.Where(d => d.Id_Sheet == id).OrderBy(d => d.Item_Type).ThenBy(d => d.Item_Name).ToList();
            return new StocktakeSheetDetailDto
            {
                Sheet = ToDto(sheet),
                Lines = rows.Select(l => ToDto(l,
                    moved.ContainsKey(l.Id) ? moved[l.Id] : 0,
                    moved.ContainsKey(l.Id),
                    autoDelta.ContainsKey(l.Id),
                    autoDelta.ContainsKey(l.Id) ? autoDelta[l.Id] : 0,
                    pending.ContainsKey(l.Id) ? pending[l.Id][0] : 0,
                    pending.ContainsKey(l.Id) ? pending[l.Id][1] : 0)).ToList(),
                Moved_Count = moved.Count,
                Auto_Adjusted_Count = autoDelta.Count,
                Pending_Count = pending.Count
            };
        }

        // ==================== Áp dụng ====================

        public static StocktakeApplyDto Apply(BilliardsDatabaseEntities db, StocktakeRequest req,
            string staffName, bool isDirector)
        {
            var id = Need(req.Id);
            // Only a Director may apply, even though Accountants may use the other actions.
            if (!isDirector)
                throw new StocktakeException("Chỉ Giám Đốc mới được áp dụng điều chỉnh kho.");
            var sheet = LoadSheet(db, id);
            if (sheet.Status != StatusDraft)
                throw new StocktakeException("Phiếu này đã được áp dụng hoặc đã hủy.");

            var lines = db.Stocktake_Details.Where(d => d.Id_Sheet == id).ToList();
            // Only counted lines are applied; uncounted lines change no stock and no short/over
            // tally but still count in Total_Items.
            var counted = lines.Where(l => l.Actual_Quantity != null).ToList();
            if (counted.Count == 0)
                throw new StocktakeException("Chưa nhập SL thực tế cho mặt hàng nào.");

            var products = db.Product_Categorys.ToList().ToDictionary(p => p.Id, p => p);
            var ingredients = db.Ingredients.ToList().ToDictionary(i => i.Id, i => i);
            // Reads the current stored quantity for a line's item, null when the item no longer
            // exists.
            Func<Stocktake_Details, double?> live = l =>
            {
                if (l.Item_Type == StockItemType.Product && l.Id_Product != null && products.ContainsKey(l.Id_Product.Value))
                    return (double?)(products[l.Id_Product.Value].Quantity ?? 0);
                if (l.Item_Type == StockItemType.Ingredient && l.Id_Ingredient != null && ingredients.ContainsKey(l.Id_Ingredient.Value))
                    return (double?)(ingredients[l.Id_Ingredient.Value].Current_Quantity ?? 0);
                return null;
            };

            // A line whose live quantity differs from the machine quantity captured at the last
            // create or refresh means stock moved since, e.g. machine 20 and live 17 after a sale
            // counts one.
            var changed = counted.Count(l =>
            {
                var cur = live(l);
                return cur != null && Math.Abs(cur.Value - l.System_Quantity) > Eps;
            });
            // With such changes and no Confirm, nothing is written and the caller gets a prompt;
            // resending with Confirm applies anyway.
            if (changed > 0 && !req.Confirm)
            {
                return new StocktakeApplyDto
                {
                    Applied = false,
                    Need_Confirm = true,
                    Changed_Lines = changed,
                    Confirm_Message = "Có " + changed + " mặt hàng đã thay đổi số lượng kể từ lúc chốt phiếu (có khách order / nhập hàng). "
                        + "Bấm \"Cập nhật phát sinh\" để xem lại, hoặc tiếp tục: hệ thống chỉ cộng/trừ phần chênh lệch (Thực tế − SL máy lúc chốt) vào số kho hiện tại. Tiếp tục áp dụng?"
                };
            }

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            var short0 = 0; var over0 = 0;
            foreach (var line in counted)
            {
                // The delta is counted minus machine-at-lock and is added to live quantity, so
                // sales after locking stay reflected: machine 20, counted 18, live 15 gives adjust
                // −2 and live stock 13.
                var adjust = Round(line.Actual_Quantity.Value - line.System_Quantity);
                line.Adjust_Quantity = (double?)adjust;
                // Short and over tallies use Eps so rounding dust counts as a match.
                if (adjust < -Eps) short0++; else if (adjust > Eps) over0++;

                // A default reason is written only when the line has no note and a non-zero
                // difference.
                if (string.IsNullOrWhiteSpace(line.Note) && Math.Abs(adjust) > Eps)
                    line.Note = adjust < 0 ? "Điều Chỉnh Kho Do Thiếu" : "Điều Chỉnh Kho Do Thừa";

                if (Math.Abs(adjust) <= Eps) continue; // khớp — không cần đụng kho
                if (line.Item_Type == StockItemType.Product && line.Id_Product != null && products.ContainsKey(line.Id_Product.Value))
                {
                    var p = products[line.Id_Product.Value];
                    // Cộng phần chênh lệch vào số kho hiện tại; số kho âm được giữ nguyên.
                    p.Quantity = (int)Math.Round((p.Quantity ?? 0) + adjust);
                }
                else if (line.Item_Type == StockItemType.Ingredient && line.Id_Ingredient != null && ingredients.ContainsKey(line.Id_Ingredient.Value))
                {
                    var i = ingredients[line.Id_Ingredient.Value];
                    // Ingredient stock keeps four decimals, while product stock above is rounded
                    // to a whole number.
                    i.Current_Quantity = Round((i.Current_Quantity ?? 0) + adjust);
                }
            }

            // Status becomes Applied in the same save as the stock changes, so sheet and stock are
            // written together.
            sheet.Status = StatusApplied;
            sheet.Applied_Date = now;
            sheet.Applied_Staff_Name = staffName;
            sheet.Total_Items = lines.Count;
            sheet.Total_Short = short0;
            sheet.Total_Over = over0;
            db.SaveChanges();
            // Calls WpfCacheRefresher.Refresh for the product and ingredient types after the save.
            WpfCacheRefresher.Refresh(true, typeof(Product_Categorys), typeof(Ingredient));

            // Changed_Lines reports how many lines had moved, even when the apply was confirmed.
            return new StocktakeApplyDto { Applied = true, Changed_Lines = changed, Sheet = ToDto(sheet) };
        }

        // ==================== Hủy phiếu ====================

        public static StocktakeSheetDto Cancel(BilliardsDatabaseEntities db, int id)
        {
            var sheet = LoadSheet(db, id);
            // Only drafts can be cancelled; the sheet and its lines stay stored with status 2, and
            // PreviousBaseline never reads them since it looks only at applied sheets.
            if (sheet.Status != StatusDraft) throw new StocktakeException("Chỉ hủy được phiếu nháp.");
            sheet.Status = StatusCancelled;
            db.SaveChanges();
            return ToDto(sheet);
        }

        // ==================== Chi tiết Mua / Bán ====================

        public static StocktakeRowsDto<StocktakeBuyRowDto> BuyDetail(BilliardsDatabaseEntities db, int sheetId, int lineId)
        {
            var sheet = LoadSheet(db, sheetId);
            var line = LoadLine(db, sheetId, lineId);
            // Uses the sheet's stored period, the same window as the line's Bought_Quantity after
            // the last create or refresh.
            var start = sheet.Period_Start;
            var end = sheet.Period_End;

            var q = db.Input_Orders.Where(o => o.Created_Date > start && o.Created_Date <= end);
            Ingredient ing = null;
            if (line.Item_Type == StockItemType.Product)
            {
                // A line missing its id falls back to filtering by −1.
                var pid = line.Id_Product ?? -1;
                q = q.Where(o => o.Id_Product == pid);
            }
            else
            {
                var iid = line.Id_Ingredient ?? -1;
                q = q.Where(o => o.Id_Ingredients == iid);
                ing = db.Ingredients.FirstOrDefault(i => i.Id == iid);
            }
            // Unit names are loaded only for ingredient lines, whose rows also show the converted
            // amount.
            var unitIds = ing == null ? null : UnitIds(db);
            // All matching rows are loaded to report Total_Count, then only the newest MaxRows are
            // mapped.
            var allRows = q.OrderByDescending(o => o.Created_Date).ToList();
            var rows = allRows.Take(MaxRows).Select(o => new StocktakeBuyRowDto
            {
                Id = o.Id,
                Created_Date = Stamp(o.Created_Date),
                Supplier = o.Suppier_Name,
                Quantity = o.Product_Quantity ?? 0,
                Unit = o.Unit_Product,
                Converted = ing != null
                    ? (double?)Round(IngredientInputAmount(ing, unitIds, o.Unit_Product, o.Product_Quantity ?? 0))
                    : null,
                Price_Unit = o.Price_Unit ?? 0,
                Price_Order = o.Price_Order ?? 0,
                Staff_Name = o.Staff_Name
            }).ToList();

            // Total_Quantity is the stored Bought_Quantity, not a sum of the returned rows.
            return new StocktakeRowsDto<StocktakeBuyRowDto>
            {
                Item_Name = line.Item_Name,
                Unit = line.Unit,
                Period_Start = Stamp(start),
                Period_End = Stamp(end),
                Total_Count = allRows.Count,
                Total_Quantity = line.Bought_Quantity,
                Rows = rows
            };
        }

        /// <summary>
        /// Lists sale rows for one line in the sheet's period: product lines show their own sales,
        /// ingredient lines show sales of every product whose recipe uses the ingredient, with each
        /// row's consumption.
        /// </summary>
        public static StocktakeRowsDto<StocktakeSaleRowDto> SaleDetail(BilliardsDatabaseEntities db, int sheetId, int lineId)
        {
            var sheet = LoadSheet(db, sheetId);
            var line = LoadLine(db, sheetId, lineId);
            var start = sheet.Period_Start;
            var end = sheet.Period_End;

            var q = db.Ouput_Orders.Where(o => o.Created_Date > start && o.Created_Date <= end);
            Dictionary<int, double> use = null; // Id_Product -> Use_Quantity, cho dòng Nguyên liệu
            if (line.Item_Type == StockItemType.Product)
            {
                var pid = line.Id_Product ?? -1;
                q = q.Where(o => o.Id_Product == pid);
            }
            else
            {
                var iid = line.Id_Ingredient ?? -1;
                var prodIngs = db.ProductIngredients.Where(r => r.Id_Ingredient == iid)
                    .Select(r => new { r.Id_Product, r.Use_Quantity })
                    .ToList();
                // Use quantities are summed per product, so two recipe rows of 0.1 give 0.2 per
                // unit sold.
                use = new Dictionary<int, double>();
                foreach (var r in prodIngs) Add(use, r.Id_Product, r.Use_Quantity);
                var productIds = use.Keys.Select(k => (int?)k).ToList();
                q = q.Where(o => productIds.Contains(o.Id_Product));
            }
            var allRows = q.OrderByDescending(o => o.Created_Date).ToList();
            // Table names are fetched only for the rows that will be returned.
            var tableIds = allRows.Take(MaxRows).Select(o => o.Id_Table).Distinct().ToList();
            var tables = db.Tables.Where(t => tableIds.Contains((int?)t.Id)).ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            var rows = allRows.Take(MaxRows).Select(o =>
            {
                var qty = o.Product_Quantity ?? 0;
                double? consumption = null;
                // Consumption is set only for ingredient lines, as quantity times the product's
                // use: 3 sold at 0.2 gives 0.6; product lines leave it null.
                if (use != null && o.Id_Product != null && use.ContainsKey(o.Id_Product.Value))
                    consumption = Round(qty * use[o.Id_Product.Value]);
                return new StocktakeSaleRowDto
                {
                    Id = o.Id,
                    Created_Date = Stamp(o.Created_Date),
                    Table_Name = o.Id_Table != null && tables.ContainsKey(o.Id_Table.Value) ? tables[o.Id_Table.Value] : "",
                    Product_Name = o.Product_Name,
                    Quantity = qty,
                    Consumption = consumption,
                    Staff_Name = o.Staff_Name,
                    Paid = o.Paid_Date != null
                };
            }).ToList();

            // Total_Quantity is the stored Sold_Quantity, and Paid on each row reflects whether
            // the order has a Paid_Date.
            return new StocktakeRowsDto<StocktakeSaleRowDto>
            {
                Item_Name = line.Item_Name,
                Unit = line.Unit,
                Period_Start = Stamp(start),
                Period_End = Stamp(end),
                Total_Count = allRows.Count,
                Total_Quantity = line.Sold_Quantity,
                Rows = rows
            };
        }
    }
}
