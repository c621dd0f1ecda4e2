/*
 * Serves one settings screen through a single string-keyed entry point. Execute checks the
 * caller's permission, opens one database context, and dispatches a prefixed command such as
 * "table_edit" to a handler for table types, tables, price bands, promotions, combo details or
 * customer cards. Each handler validates its request, saves through Entity Framework and, on
 * success, returns a freshly reloaded list, so the client gets current rows back after every
 * write. Most director-only gating sits in Execute's switch; TableEdit instead receives the role
 * flag and limits which fields change. After a successful add, edit or delete, Execute asks
 * WpfCacheRefresher to refresh the affected entity types and hands it any home-screen refresh
 * action the table handlers produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lorrovan.Models; // EF6

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// CRUD cho nhóm setting loại bàn / bàn / khung giờ giá / chương trình khuyến mãi / chi tiết combo / thẻ:
    /// chỉ GĐ được thay đổi phần lớn, còn lại chỉ xem.
    /// </summary>
    public static class TableSettingService
    {
        /// <summary>
        /// Day numbers accepted in a price band's Apply_Days; ValidateBand rejects any value
        /// outside 2 to 8.
        /// </summary>
        private static readonly int[] ValidDays = { 2, 3, 4, 5, 6, 7, 8 }; // 8 = Chủ nhật
        /// <summary>
        /// Only Type_Card values 1, 2 and 3 pass ValidateCard, so the 0 that CardDtos reports for a
        /// null type is not accepted as input.
        /// </summary>
        private static readonly int[] CardTypes = { 1, 2, 3 };
        /// <summary>
        /// Anchored at both ends, so the whole code must be 1 to 20 non-whitespace characters:
        /// "*01P#" matches, while "*01 P#" and any 21-character code do not.
        /// </summary>
        private static readonly Regex MacPattern = new Regex(@"^[^\s]{1,20}$", RegexOptions.Compiled);

        /// <summary>
        /// Lets a caller route a command to this service by prefix alone. Null returns false. A
        /// known prefix with an unknown suffix still returns true and is later rejected by
        /// Execute's default case.
        /// </summary>
        public static bool Handles(string prop)
        {
            // The "event_" and "eventdetail_" prefixes are listed separately because
            // "eventdetail_" does not start with "event_".
            return prop != null && (prop.StartsWith("tabletype_") || prop.StartsWith("table_")
                                    || prop.StartsWith("priceband_") || prop.StartsWith("event_")
                                    || prop.StartsWith("eventdetail_") || prop.StartsWith("card_"));
        }

        /// <summary>
        /// 7 màu nền chọn nhanh cho bàn.
        /// </summary>
        private static List<BackgroundDto> Backgrounds()
        {
            // Built anew on every call and sent only in the table_init response. The codes mix
            // six-digit and eight-digit hex forms. Nothing here checks that a table's saved
            // Background_Color is one of these entries.
            return new List<BackgroundDto>
            {
                new BackgroundDto { Background_Name = "Xanh Biển Nhạt", Background_Code = "#2F8F9D" },
                new BackgroundDto { Background_Name = "Xanh Ngọc", Background_Code = "#FF2BB293" },
                new BackgroundDto { Background_Name = "Xanh Dương", Background_Code = "#3372e8" },
                new BackgroundDto { Background_Name = "Xám", Background_Code = "#7D7C7C" },
                new BackgroundDto { Background_Name = "Vàng Chanh", Background_Code = "#FFD93D" },
                new BackgroundDto { Background_Name = "Hồng Pastel", Background_Code = "#FF6F91" },
                new BackgroundDto { Background_Name = "Xanh Lá Đậm", Background_Code = "#FF004D40" }
            };
        }

        /// <summary>
        /// 12 loại chương trình khuyến mãi kèm gợi ý nhập cho giờ chơi / đồ.
        /// 'Need_Category': cần chọn ít nhất 1 danh mục; 'Has_Detail': loại 10 mở phần chi tiết.
        /// </summary>
        private static List<EventTypeDto> EventTypes()
        {
            // Local factory that keeps each entry on one line; its arguments map in order to Id,
            // Name_Type, Hint_Game, Hint_Product, Need_Category and Has_Detail.
            Func<int, string, string, string, bool, bool, EventTypeDto> make = (id, name, g, p, cat, detail) =>
                new EventTypeDto
                {
                    Id = id, Name_Type = name, Hint_Game = g, Hint_Product = p,
                    Need_Category = cat, Has_Detail = detail
                };
            // This list is also the whitelist ValidateEvent checks, so only these twelve ids can
            // be saved. Id 11 is absent, which matches EventInit filtering type 11 out. Only types
            // 8 and 9 demand categories. Only type 10 has details, and ValidateDetail tests for 10
            // directly.
            return new List<EventTypeDto>
            {
                make(1, "Giảm Giá %", "% giảm giờ chơi", "% giảm đồ", false, false),
                make(2, "Giảm Giá Tiền", "Số tiền giảm giờ chơi (đ)", "Số tiền giảm đồ (đ)", false, false),
                make(3, "Combo Khuyến Mãi", "Giá combo giờ chơi (đ)", "Số tiền giảm đồ tối đa (đ)", false, false),
                make(4, "Tăng Giá Theo Khung Giờ", "Số tiền tăng mỗi giờ (đ)", "(không dùng)", false, false),
                make(5, "Giảm Giá Theo Khung Giờ", "Số tiền giảm mỗi giờ (đ)", "Số tiền giảm cho mỗi dòng đồ (đ)", false, false),
                make(6, "GG % Theo Khung Giờ K Tính % Đồ", "% giảm giờ chơi trong khung giờ", "% giảm mỗi dòng đồ", false, false),
                make(7, "Tăng Giá Theo %", "% tăng giờ chơi", "% tăng đồ", false, false),
                make(8, "Tặng 1 nước", "(không dùng)", "(không dùng)", true, false),
                make(9, "Đồng Giá Theo Danh Mục", "(không dùng)", "Giá đồng giá mỗi món (đ)", true, false),
                make(10, "COMBO KM và Chi Tiết", "Số tiền giảm giờ chơi (đ)", "(không dùng)", false, true),
                make(12, "Giải Đấu", "Giá cố định mỗi giờ (đ)", "(không dùng)", false, false),
                make(13, "Giá Cố Định", "Giá cố định mỗi giờ (đ)", "(không dùng)", false, false)
            };
        }

        /// <summary>
        /// Entry point for every command: prop selects the handler, dataJson carries its request
        /// body, and webPermission is mapped to a role. Refusals, validation failures and
        /// exceptions all come back as a StockResult with Status false and an Err_Content message.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                var perm = StockMath.PermissionFromName(webPermission);
                // Callers whose permission maps to None are refused before any database context is
                // opened.
                if (perm == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                // Only Director unlocks the gated cases below. Any other non-None role gets the
                // read commands, table-type add and edit, and the name, colour and Active part of
                // table_edit.
                var isDirector = perm == StockPermission.Director;

                StockResult res;
                // Set only by the table add, edit and delete handlers. It stays null for other
                // commands and on early failures, and is handed to the cache refresher after a
                // successful write.
                Action afterUi = null;
                // One context serves both the handler and its reload. It is disposed before the
                // cache refresh runs, so all database work has to finish inside the switch.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Each case parses dataJson into its own request type. The list and init reads
                    // ignore dataJson, except eventdetail_list, which needs Id_Event.
                    switch (prop)
                    {
                        case "tabletype_list": res = TableTypeList(db); break;
                        // Table-type add and edit are open to both roles, unlike table-type
                        // delete, which is gated just below.
                        case "tabletype_add": res = TableTypeAdd(db, Parse<TableTypeRequest>(dataJson)); break;
                        case "tabletype_edit": res = TableTypeEdit(db, Parse<TableTypeRequest>(dataJson)); break;
                        case "tabletype_delete":
                            res = isDirector ? TableTypeDelete(db, Parse<TableTypeRequest>(dataJson))
                                : Fail("Chỉ Giám Đốc mới được xóa loại bàn.");
                            break;
                        // table_init also returns table types and background colours for the edit
                        // form; table_list returns tables only.
                        case "table_init": res = TableList(db, true); break;
                        case "table_list": res = TableList(db, false); break;
                        // Adding a table is director-only because the new row needs a price and
                        // hardware codes.
                        case "table_add":
                            res = isDirector ? TableAdd(db, Parse<TableRequest>(dataJson), out afterUi)
                                : Fail("Chỉ Giám Đốc mới được thêm bàn (cần đặt giá và mã phần cứng).");
                            break;
                        // table_edit is open to both roles; the flag is passed in so that
                        // TableEdit itself decides which fields the caller may change.
                        case "table_edit": res = TableEdit(db, Parse<TableRequest>(dataJson), isDirector, out afterUi); break;
                        case "table_delete":
                            res = isDirector ? TableDelete(db, Parse<TableRequest>(dataJson), out afterUi)
                                : Fail("Chỉ Giám Đốc mới được xóa bàn.");
                            break;
                        // Price-band, event, combo-detail and card writes all answer non-directors
                        // through DirectorOnly, while their init and list reads stay open to both
                        // roles.
                        case "priceband_init": res = PriceBandInit(db); break;
                        case "priceband_add":
                            res = isDirector ? PriceBandAdd(db, Parse<PriceBandRequest>(dataJson)) : DirectorOnly("khung giờ giá");
                            break;
                        case "priceband_edit":
                            res = isDirector ? PriceBandEdit(db, Parse<PriceBandRequest>(dataJson)) : DirectorOnly("khung giờ giá");
                            break;
                        case "priceband_delete":
                            res = isDirector ? PriceBandDelete(db, Parse<PriceBandRequest>(dataJson)) : DirectorOnly("khung giờ giá");
                            break;
                        case "event_init": res = EventInit(db); break;
                        case "event_add":
                            res = isDirector ? EventAdd(db, Parse<EventRequest>(dataJson)) : DirectorOnly("chương trình khuyến mãi");
                            break;
                        case "event_edit":
                            res = isDirector ? EventEdit(db, Parse<EventRequest>(dataJson)) : DirectorOnly("chương trình khuyến mãi");
                            break;
                        case "event_delete":
                            res = isDirector ? EventDelete(db, Parse<EventRequest>(dataJson)) : DirectorOnly("chương trình khuyến mãi");
                            break;
                        case "eventdetail_list": res = EventDetailList(db, Parse<EventDetailRequest>(dataJson)); break;
                        case "eventdetail_add":
                            res = isDirector ? EventDetailAdd(db, Parse<EventDetailRequest>(dataJson)) : DirectorOnly("chi tiết combo");
                            break;
                        case "eventdetail_edit":
                            res = isDirector ? EventDetailEdit(db, Parse<EventDetailRequest>(dataJson)) : DirectorOnly("chi tiết combo");
                            break;
                        case "eventdetail_delete":
                            res = isDirector ? EventDetailDelete(db, Parse<EventDetailRequest>(dataJson)) : DirectorOnly("chi tiết combo");
                            break;
                        case "card_list": res = CardList(db); break;
                        case "card_add":
                            res = isDirector ? CardAdd(db, Parse<CardRequest>(dataJson)) : DirectorOnly("thẻ / hạng khách hàng");
                            break;
                        case "card_edit":
                            res = isDirector ? CardEdit(db, Parse<CardRequest>(dataJson)) : DirectorOnly("thẻ / hạng khách hàng");
                            break;
                        case "card_delete":
                            res = isDirector ? CardDelete(db, Parse<CardRequest>(dataJson)) : DirectorOnly("thẻ / hạng khách hàng");
                            break;
                        // Unknown commands return from here and never reach the cache refresh.
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }

                // The refresh runs only when the handler succeeded and the command is a write; a
                // failed validation or a list/init call leaves caches untouched.
                if (res.Status && IsWrite(prop))
                {
                    Type[] types;
                    // Table-type writes also refresh Table and Table_Detail_Prices, since
                    // TableTypeEdit rewrites Table_Type_Name on price bands. The plain "event"
                    // prefix covers both event_ and eventdetail_ commands, and anything left over
                    // is a card_ command.
                    if (prop.StartsWith("tabletype_")) types = new[] { typeof(TableType), typeof(Table), typeof(Table_Detail_Prices) };
                    else if (prop.StartsWith("table_")) types = new[] { typeof(Table) };
                    else if (prop.StartsWith("priceband_")) types = new[] { typeof(Table_Detail_Prices) };
                    else if (prop.StartsWith("event")) types = new[] { typeof(Event_Discounts), typeof(Detail_Event_Combos) };
                    else types = new[] { typeof(Customer_Cards) };
                    // afterUi may be null here. For table add and delete it is RefreshHomeAll; for
                    // table edit it is a single-table refresh.
                    WpfCacheRefresher.RefreshThen(afterUi, types);
                }
                // The handler's result is returned as is, whether it succeeded or failed.
                return res;
            }
            catch (Exception ex)
            {
                // Malformed JSON, database errors and the exhausted-code exception from
                // NextFreeMacs all land here. The full detail goes to the console, and only the
                // message reaches the client.
                Console.WriteLine("[TableSettingService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a successful command triggers the cache refresh. The list and init
        /// commands never end in these suffixes, so they never count as writes.
        /// </summary>
        private static bool IsWrite(string prop) =>
            prop.EndsWith("_add") || prop.EndsWith("_edit") || prop.EndsWith("_delete");

        /// <summary>
        /// Missing or blank JSON, or JSON that deserializes to null, yields a default instance. The
        /// handler then fails on its own checks, for example a null Id giving a "missing" message,
        /// instead of on a null reference.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            var v = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            return v == null ? new T() : v;
        }

        /// <summary>
        /// Every handler result is built by these helpers: Fail sets Status false with a message,
        /// Ok sets Status true with an empty Err_Content and the data object.
        /// </summary>
        private static StockResult Fail(string message) => new StockResult { Status = false, Err_Content = message };
        private static StockResult DirectorOnly(string what) =>
            Fail("Chỉ Giám Đốc mới được thay đổi " + what + " (ảnh hưởng trực tiếp tiền thanh toán).");
        private static StockResult Ok(object data = null) => new StockResult { Status = true, Err_Content = "", Data = data };

        /// <summary>
        /// Trims both names and fills a blank one from the other, so saved rows always carry both.
        /// Example: vn " Bàn 1 " and kr null give vnOut and krOut both "Bàn 1". It returns error
        /// text only when both are blank; callers just test for null and supply their own message.
        /// </summary>
        private static string NormalizeName(string vn, string kr, out string vnOut, out string krOut)
        {
            vnOut = (vn ?? "").Trim();
            krOut = (kr ?? "").Trim();
            if (vnOut.Length == 0 && krOut.Length == 0) return "Cần nhập tên.";
            if (vnOut.Length == 0) vnOut = krOut;
            if (krOut.Length == 0) krOut = vnOut;
            return null;
        }

        // ==========================================
        // LOẠI BÀN (Table_Type)
        // ==========================================
        private static List<TableTypeDto> TableTypeDtos(BilliardsDatabaseEntities db)
        {
            // Counts tables per type in one grouped query. Tables without a type are left out, so
            // they add to no count.
            var tableCounts = db.Tables.Where(t => t.Id_Table_Type != null)
                                       .GroupBy(t => t.Id_Table_Type.Value)
                                       .Select(g => new { Key = g.Key, Count = g.Count() })
                                       .ToList().ToDictionary(x => x.Key, x => x.Count);
            // Counts price bands per type. A band's Id_Table holds a table-type id, with 0 meaning
            // all types, so the all-types bands are grouped under key 0.
            var bandCounts = db.Table_Detail_Prices
                                .GroupBy(b => b.Id_Table)
                                .Select(g => new { Key = g.Key, Count = g.Count() })
                                .ToList().ToDictionary(x => x.Key, x => x.Count);
            // Both dictionaries are built in memory first, so building each row needs no further
            // query; a type missing from a dictionary gets 0.
            return db.TableTypes.OrderBy(t => t.Id).ToList().Select(t =>
            {
                int tableCount;
                int bandCount;
                return new TableTypeDto
                {
                    Id = t.Id,
                    Vn_Table_Name = t.Vn_Table_Name,
                    Kr_Table_Name = t.Kr_Table_Name,
                    Table_Count = tableCounts.TryGetValue(t.Id, out tableCount) ? tableCount : 0,
                    Band_Count = bandCounts.TryGetValue(t.Id, out bandCount) ? bandCount : 0
                };
            }).ToList();
        }

        /// <summary>
        /// Shared reload for every table-type handler. It returns the same Table_Types shape that
        /// table_init and priceband_init include.
        /// </summary>
        private static StockResult TableTypeList(BilliardsDatabaseEntities db) =>
            Ok(new { Table_Types = TableTypeDtos(db) });

        private static StockResult TableTypeAdd(BilliardsDatabaseEntities db, TableTypeRequest req)
        {
            string vn, kr;
            var err = NormalizeName(req.Vn_Table_Name, req.Kr_Table_Name, out vn, out kr);
            // The reason returned by NormalizeName is replaced by a table-type-specific message.
            if (err != null) return Fail("Cần nhập tên loại bàn.");
            // Duplicates are judged on the exact pair of trimmed names, so a type that shares only
            // one of the two names is allowed.
            if (db.TableTypes.Any(c => c.Vn_Table_Name == vn && c.Kr_Table_Name == kr))
                return Fail("Loại bàn này đã tồn tại.");
            // New types start with Active 0, and no handler in this class changes a type's Active
            // afterwards.
            db.TableTypes.Add(new TableType { Vn_Table_Name = vn, Kr_Table_Name = kr, Active = 0 });
            db.SaveChanges();
            return TableTypeList(db);
        }

        private static StockResult TableTypeEdit(BilliardsDatabaseEntities db, TableTypeRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu loại bàn cần sửa.");
            string vn, kr;
            var err = NormalizeName(req.Vn_Table_Name, req.Kr_Table_Name, out vn, out kr);
            if (err != null) return Fail("Cần nhập tên loại bàn.");
            var tt = db.TableTypes.FirstOrDefault(c => c.Id == req.Id.Value);
            if (tt == null) return Fail("Không tìm thấy loại bàn.");
            // The key is copied to a local so the following queries compare against a plain value.
            var id = tt.Id;
            // Excludes the type being edited, so saving it with unchanged names does not count as
            // a duplicate.
            if (db.TableTypes.Any(c => c.Id != id && c.Vn_Table_Name == vn && c.Kr_Table_Name == kr))
                return Fail("Loại bàn này đã tồn tại.");
            tt.Vn_Table_Name = vn;
            tt.Kr_Table_Name = kr;
            // đồng bộ tên ở các khung giờ giá (Table_Detail_Prices lưu Table_Type_Name tại lúc lưu)
            foreach (var b in db.Table_Detail_Prices.Where(b => b.Id_Table == id).ToList())
                b.Table_Type_Name = vn;
            // One SaveChanges commits the rename and the band-name updates together.
            db.SaveChanges();
            return TableTypeList(db);
        }

        private static StockResult TableTypeDelete(BilliardsDatabaseEntities db, TableTypeRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu loại bàn cần xóa.");
            var tt = db.TableTypes.FirstOrDefault(c => c.Id == req.Id.Value);
            if (tt == null) return Fail("Không tìm thấy loại bàn.");
            var id = tt.Id;
            // A type can be deleted only when unused. Any referencing table blocks it first, then
            // any price band, and the message reports the count that blocked it.
            var tableCount = db.Tables.Count(t => t.Id_Table_Type == id);
            if (tableCount > 0) return Fail("Loại bàn đang có " + tableCount + " bàn, không thể xóa.");
            var bandCount = db.Table_Detail_Prices.Count(b => b.Id_Table == id);
            if (bandCount > 0) return Fail("Loại bàn đang có " + bandCount + " khung giờ giá, không thể xóa.");
            db.TableTypes.Remove(tt);
            db.SaveChanges();
            return TableTypeList(db);
        }

        // ==========================================
        // BÀN (Table)
        // ==========================================
        private static List<TableDto> TableDtos(BilliardsDatabaseEntities db)
        {
            // Type names and both open-order sets are loaded up front, so building each row below
            // needs no extra query.
            var typeNames = db.TableTypes.ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            // bàn còn game / đồ chưa thanh toán
            var openGameTables = new HashSet<int>(db.Game_Orders
                .Where(g => g.Paid_Date == null && g.Id_Table != null)
                .Select(g => g.Id_Table.Value).Distinct().ToList());
            // Lines with a Product_Quantity of zero or less do not count as open, which matches
            // the check in TableDelete.
            var openProductTables = new HashSet<int>(db.Ouput_Orders
                .Where(o => o.Paid_Date == null && o.Id_Table != null && o.Product_Quantity > 0)
                .Select(o => o.Id_Table.Value).Distinct().ToList());
            // Has_Open_Orders shows the client which tables TableDelete will refuse. A table with
            // a null or unknown type gets an empty type name, and a null price or Active becomes
            // 0.
            return db.Tables.OrderBy(t => t.Id).ToList().Select(t => new TableDto
            {
                Id = t.Id,
                Vn_Table_Name = t.Vn_Table_Name,
                Kr_Table_Name = t.Kr_Table_Name,
                Id_Table_Type = t.Id_Table_Type,
                Table_Type_Name = t.Id_Table_Type.HasValue && typeNames.TryGetValue(t.Id_Table_Type.Value, out var tn) ? tn : "",
                Table_Price = t.Table_Price ?? 0,
                Table_Mac = t.Table_Mac,
                Mobile_Mac = t.Mobile_Mac,
                Active = t.Active ?? 0,
                Background_Color = t.Background_Color,
                Has_Open_Orders = openGameTables.Contains(t.Id) || openProductTables.Contains(t.Id)
            }).ToList();
        }

        private static StockResult TableList(BilliardsDatabaseEntities db, bool withOptions)
        {
            // table_list skips the type counts and colour list, which table_init adds for the
            // form.
            if (!withOptions) return Ok(new { Tables = TableDtos(db) });
            return Ok(new { Tables = TableDtos(db), Table_Types = TableTypeDtos(db), Backgrounds = Backgrounds() });
        }

        /// <summary>Cặp mã phần cứng trống tiếp theo: bàn *nnP#, điện thoại *nnS#.</summary>
        static void NextFreeMacs(BilliardsDatabaseEntities db, out string tableMac, out string mobileMac)
        {
            // Codes from both columns go into one set, because ValidateMacs forbids any code from
            // appearing in either column of another table.
            var used = new HashSet<string>(db.Tables.Select(t => t.Table_Mac).Where(m => m != null));
            used.UnionWith(db.Tables.Select(t => t.Mobile_Mac).Where(m => m != null));
            // Tries numbered pairs from 1 to 999 and takes the first where both codes are free.
            // Example: with *01P# and *02S# in use, n=1 fails on the table code, n=2 fails on the
            // phone code, and n=3 yields *03P# and *03S#. From 100 on, D2 gives three digits, as
            // in *100P#.
            for (var n = 1; n < 1000; n++)
            {
                var c = "*" + n.ToString("D2") + "P#";
                var m = "*" + n.ToString("D2") + "S#";
                if (!used.Contains(c) && !used.Contains(m)) { tableMac = c; mobileMac = m; return; }
            }
            // Reached only when every one of the 999 pairs has at least one code taken; Execute
            // turns the exception into a failed result.
            throw new InvalidOperationException("Không còn mã phần cứng trống.");
        }

        /// <summary>Mã phần cứng hợp lệ: 1-20 ký tự, không chứa khoảng trắng; bàn và điện thoại không
        /// được dùng chung mã, và không trùng mã của bàn khác.</summary>
        private static string ValidateMacs(BilliardsDatabaseEntities db, string tableMac, string mobileMac, int? exceptTableId)
        {
            // Both codes are required here, which is why TableAdd generates them only when both
            // are blank; a request with just one blank code fails.
            if (string.IsNullOrWhiteSpace(tableMac) || string.IsNullOrWhiteSpace(mobileMac))
                return "Cần nhập đủ mã phần cứng của bàn và của điện thoại.";
            if (!MacPattern.IsMatch(tableMac) || !MacPattern.IsMatch(mobileMac))
                return "Mã phần cứng không hợp lệ (không chứa khoảng trắng, tối đa 20 ký tự).";
            if (tableMac == mobileMac) return "Mã phần cứng của bàn và của điện thoại không được trùng nhau.";
            // For an add no id is skipped, since null becomes -1. For an edit the table's own row
            // is skipped, so it can keep its current codes.
            var except = exceptTableId ?? -1;
            // Each new code is compared with both columns of other tables, so a code used as one
            // table's phone code cannot become another table's table code.
            if (db.Tables.Any(t => t.Id != except && (t.Table_Mac == tableMac || t.Mobile_Mac == tableMac || t.Table_Mac == mobileMac || t.Mobile_Mac == mobileMac)))
                return "Mã phần cứng này đã được bàn khác sử dụng.";
            return null;
        }

        /// <summary>
        /// Director-only through Execute. On success afterUi refreshes the whole home screen so the
        /// new table appears there.
        /// </summary>
        private static StockResult TableAdd(BilliardsDatabaseEntities db, TableRequest req, out Action afterUi)
        {
            afterUi = null;
            string vn, kr;
            var err = NormalizeName(req.Vn_Table_Name, req.Kr_Table_Name, out vn, out kr);
            if (err != null) return Fail("Cần nhập tên bàn.");
            // The type is required and must exist; unlike price bands, 0 is not an all-types value
            // here.
            if (req.Id_Table_Type == null || !db.TableTypes.Any(t => t.Id == req.Id_Table_Type.Value))
                return Fail("Cần chọn loại bàn.");
            if (req.Table_Price <= 0) return Fail("Giá mặc định mỗi phút phải lớn hơn 0.");
            var tableMac = req.Table_Mac;
            var mobileMac = req.Mobile_Mac;
            // Codes are generated only when both are blank, and the generated pair still goes
            // through ValidateMacs.
            if (string.IsNullOrWhiteSpace(tableMac) && string.IsNullOrWhiteSpace(mobileMac))
                NextFreeMacs(db, out tableMac, out mobileMac);
            var macErr = ValidateMacs(db, tableMac, mobileMac, null);
            if (macErr != null) return Fail(macErr);

            // Blank colours are stored as null, and the boolean Active becomes 1 or 0.
            var t = new Table
            {
                Vn_Table_Name = vn, Kr_Table_Name = kr, Id_Table_Type = req.Id_Table_Type, Table_Price = req.Table_Price,
                Table_Mac = tableMac, Mobile_Mac = mobileMac,
                Background_Color = string.IsNullOrWhiteSpace(req.Background_Color) ? null : req.Background_Color,
                Active = (byte)(req.Active ? 1 : 0)
            };
            db.Tables.Add(t);
            db.SaveChanges();
            // Assigned only after the save succeeds, so the home screen is refreshed only for a
            // table that was actually written.
            afterUi = RefreshHomeAll;
            return TableList(db, false);
        }

        private static StockResult TableEdit(BilliardsDatabaseEntities db, TableRequest req, bool isDirector, out Action afterUi)
        {
            // afterUi is cleared first, so every early failure returns with no refresh action.
            afterUi = null;
            if (!req.Id.HasValue) return Fail("Thiếu bàn cần sửa.");
            string vn, kr;
            var err = NormalizeName(req.Vn_Table_Name, req.Kr_Table_Name, out vn, out kr);
            if (err != null) return Fail("Cần nhập tên bàn.");
            var t = db.Tables.FirstOrDefault(x => x.Id == req.Id.Value);
            if (t == null) return Fail("Không tìm thấy bàn.");
            // The old price is captured before any change, so the notification below can report
            // both the old and the new value.
            var oldPrice = (long?)t.Table_Price;

            // Only a director may change type, price and hardware codes. For other roles those
            // request fields are ignored and the stored values kept, without an error.
            if (isDirector)
            {
                if (req.Id_Table_Type == null || !db.TableTypes.Any(x => x.Id == req.Id_Table_Type.Value))
                    return Fail("Cần chọn loại bàn.");
                if (req.Table_Price <= 0) return Fail("Giá mặc định mỗi phút phải lớn hơn 0.");
                // Unlike TableAdd, no codes are generated here, so both must be supplied; the
                // table's own codes are excluded from the clash check.
                var macErr = ValidateMacs(db, req.Table_Mac, req.Mobile_Mac, t.Id);
                if (macErr != null) return Fail(macErr);
                t.Id_Table_Type = req.Id_Table_Type;
                t.Table_Price = req.Table_Price;
                t.Table_Mac = req.Table_Mac;
                t.Mobile_Mac = req.Mobile_Mac;
            }
            // Names, colour and Active are written for both roles.
            t.Vn_Table_Name = vn;
            t.Kr_Table_Name = kr;
            t.Background_Color = string.IsNullOrWhiteSpace(req.Background_Color) ? null : req.Background_Color;
            t.Active = (byte)(req.Active ? 1 : 0);
            db.SaveChanges();

            // ghi nhận thay giá giờ chơi trên màn hình thông báo (NotificationEvents.PriceChanged)
            NotificationEvents.PriceChanged("Giá giờ", vn, oldPrice, (long?)t.Table_Price, NotificationEvents.AppStaff());

            var tableId = t.Id;   // đóng vào biến cục bộ — afterUi chạy trễ sau khi out param afterUi đã trả về
            // Only this one table is refreshed on the home screen, whereas add and delete refresh
            // everything.
            afterUi = () => RefreshHomeTable(tableId);
            return TableList(db, false);
        }

        /// <summary>Chặn xóa bàn còn game/đồ chưa thanh toán.</summary>
        private static StockResult TableDelete(BilliardsDatabaseEntities db, TableRequest req, out Action afterUi)
        {
            afterUi = null;
            if (!req.Id.HasValue) return Fail("Thiếu bàn cần xóa.");
            var t = db.Tables.FirstOrDefault(x => x.Id == req.Id.Value);
            if (t == null) return Fail("Không tìm thấy bàn.");
            var id = t.Id;
            // Deletion is refused while the table has an unpaid game order or an unpaid output
            // order with a positive quantity, the same conditions behind Has_Open_Orders.
            var hasGame = db.Game_Orders.Any(g => g.Id_Table == id && g.Paid_Date == null);
            var hasProduct = db.Ouput_Orders.Any(o => o.Id_Table == id && o.Paid_Date == null && o.Product_Quantity > 0);
            if (hasGame || hasProduct) return Fail("Bàn đang có game hoặc đồ chưa thanh toán, không thể xóa.");
            db.Tables.Remove(t);
            db.SaveChanges();
            afterUi = RefreshHomeAll;
            return TableList(db, false);
        }

        /// <summary>
        /// Runs as an afterUi action. The returned task is not awaited, so only exceptions thrown
        /// while starting the refresh are caught and logged here.
        /// </summary>
        private static void RefreshHomeAll()
        {
            try { var t = HomePageMVVM2025.Instance.RefreshAllAsync(); }
            catch (Exception ex) { Console.WriteLine("[TableSettingService] Không làm mới màn hình chính: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes one table's home-screen data by id; any failure is logged to the console
        /// instead of being thrown.
        /// </summary>
        private static void RefreshHomeTable(int id)
        {
            try { HomePageMVVM2025.Instance.RefreshTableDatabase(id); }
            catch (Exception ex) { Console.WriteLine(string.Format("[TableSettingService] Không làm mới bàn {0}: {1}", id, ex.Message)); }
        }

        // ==========================================
        // KHUNG GIỜ GIÁ (Table_Detail_Prices)
        // ==========================================
        private static PriceBandDto ToDto(Table_Detail_Prices b) => new PriceBandDto
        {
            Id = b.Id,
            Id_Table = b.Id_Table,
            Table_Type_Name = b.Table_Type_Name,
            Start_Time = b.Start_Time.ToString("HH:mm"),
            End_Time = b.End_Time.ToString("HH:mm"),
            Price = b.Price,
            Apply_Days = b.Apply_Days
        };

        /// <summary>
        /// Lists every band ordered by type id, then start time. The stored Table_Type_Name from
        /// ToDto is replaced by the type's current name: "Tất Cả" for Id_Table 0, or "Không xác
        /// định" when the type no longer exists.
        /// </summary>
        private static StockResult PriceBandInit(BilliardsDatabaseEntities db)
        {
            // Names are loaded into a dictionary because the lookup runs in memory after ToList.
            var typeNames = db.TableTypes.ToList().ToDictionary(t => t.Id, t => t.Vn_Table_Name);
            var bands = db.Table_Detail_Prices.OrderBy(b => b.Id_Table).ThenBy(b => b.Start_Time).ToList()
                          .Select(b => { var d = ToDto(b); d.Table_Type_Name = b.Id_Table == 0 ? "Tất Cả" : (typeNames.TryGetValue(b.Id_Table, out var n) ? n : "Không xác định"); return d; })
                          .ToList();
            return Ok(new { Bands = bands, Table_Types = TableTypeDtos(db) });
        }

        /// <summary>Giờ phải parse được, giá không âm, ít nhất một ngày,
        /// loại bàn phải tồn tại (Id=0 = áp dụng tất cả).</summary>
        private static string ValidateBand(BilliardsDatabaseEntities db, PriceBandRequest req,
                                           out TimeSpan start, out TimeSpan end, out string days, out string typeName)
        {
            // The out values are set first because the method can return early on any failure;
            // typeName keeps "Tất Cả" when Id_Table is 0.
            start = TimeSpan.Zero;
            end = TimeSpan.Zero;
            days = null;
            typeName = "Tất Cả";
            // Times must be in hh:mm form, such as "08:30". Start and end are not compared with
            // each other, so a band from 22:00 to 02:00 is accepted.
            if (!TimeSpan.TryParseExact(req.Start_Time ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out start) ||
                !TimeSpan.TryParseExact(req.End_Time ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out end))
                return "Giờ bắt đầu / kết thúc không hợp lệ (định dạng HH:mm).";
            // A price of zero is allowed; only a negative price fails.
            if (req.Price < 0) return "Giá mỗi phút không được âm.";
            if (req.Id_Table != 0)
            {
                var tt = db.TableTypes.FirstOrDefault(t => t.Id == req.Id_Table);
                if (tt == null) return "Cần chọn loại bàn.";
                typeName = tt.Vn_Table_Name;
            }
            // Parts that do not parse become -1, so they fail the ValidDays check. Example: "3,
            // 2,2" becomes [2,3] and is stored as "2,3", while "3,x" becomes [-1,3] and fails.
            var dayList = (req.Apply_Days ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                .Select(s => { int n; return int.TryParse(s.Trim(), out n) ? n : -1; })
                                                .Distinct().OrderBy(d => d).ToList();
            if (dayList.Count == 0) return "Cần chọn ít nhất một ngày áp dụng.";
            if (dayList.Any(d => !ValidDays.Contains(d))) return "Ngày áp dụng không hợp lệ.";
            // The sorted, duplicate-free list is what gets stored, not the raw request text.
            days = string.Join(",", dayList);
            return null;
        }

        private static StockResult PriceBandAdd(BilliardsDatabaseEntities db, PriceBandRequest req)
        {
            TimeSpan start, end;
            string days, typeName;
            var err = ValidateBand(db, req, out start, out end, out days, out typeName);
            if (err != null) return Fail(err);
            // Only the time of day matters. It is stored on today's date, and ToDto reads back
            // only HH:mm.
            var today = PreciseClockService.Instance.CurrentTime.DateTime.Date;
            db.Table_Detail_Prices.Add(new Table_Detail_Prices
            {
                Id_Table = req.Id_Table,
                Table_Type_Name = typeName,
                Start_Time = today + start,
                End_Time = today + end,
                Price = req.Price,
                Apply_Days = days
            });
            db.SaveChanges();
            return PriceBandInit(db);
        }

        private static StockResult PriceBandEdit(BilliardsDatabaseEntities db, PriceBandRequest req)
        {
            // The request is fully validated before the band is looked up, so a bad time is
            // reported even when the Id is unknown.
            if (!req.Id.HasValue) return Fail("Thiếu khung giờ cần sửa.");
            TimeSpan start, end;
            string days, typeName;
            var err = ValidateBand(db, req, out start, out end, out days, out typeName);
            if (err != null) return Fail(err);
            var b = db.Table_Detail_Prices.FirstOrDefault(x => x.Id == req.Id.Value);
            if (b == null) return Fail("Không tìm thấy khung giờ cần sửa.");
            // Editing also moves the stored date part to today while keeping the chosen times.
            var today = PreciseClockService.Instance.CurrentTime.DateTime.Date;
            long oldPrice = b.Price;
            b.Id_Table = req.Id_Table;
            b.Table_Type_Name = typeName;
            b.Start_Time = today + start;
            b.End_Time = today + end;
            b.Price = req.Price;
            b.Apply_Days = days;
            db.SaveChanges();

            // Reports the change labelled with the type name and the time range, for example a
            // name followed by "08:00-12:00", with the old and new per-minute price.
            NotificationEvents.PriceChanged("Tăng/giảm giá", $"{typeName} {b.Start_Time:HH:mm}-{b.End_Time:HH:mm}",
                                     oldPrice, (long)b.Price, NotificationEvents.AppStaff());

            return PriceBandInit(db);
        }

        private static StockResult PriceBandDelete(BilliardsDatabaseEntities db, PriceBandRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu khung giờ cần xóa.");
            var b = db.Table_Detail_Prices.FirstOrDefault(x => x.Id == req.Id.Value);
            if (b == null) return Fail("Không tìm thấy khung giờ cần xóa.");
            // Bands are removed outright, with no reference checks.
            db.Table_Detail_Prices.Remove(b);
            db.SaveChanges();
            return PriceBandInit(db);
        }

        // ==========================================
        // CHƯƠNG TRÌNH KHUYẾN MÃI (Event_Discounts)
        // ==========================================
        private static List<int> ParseCategoryIds(Event_Discounts e)
        {
            var ids = new List<int>();
            if (!string.IsNullOrWhiteSpace(e.Id_Categorys))
            {
                foreach (var part in e.Id_Categorys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int n;
                    if (int.TryParse(part.Trim(), out n)) ids.Add(n);
                }
            }
            // A row whose Id_Categorys yields no ids falls back to Id_Staff as its single
            // category, which matches how ApplyCategories writes the one-category case.
            if (ids.Count == 0 && e.Id_Staff.HasValue) ids.Add(e.Id_Staff.Value);   // dữ liệu cũ chỉ lưu 1 danh mục
            // Repeated ids are removed, so "4,4,7" gives [4,7].
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Dates use the same "yyyy-MM-dd HH:mm" format that ValidateEvent parses, so a row can be
        /// sent back unchanged on edit; a null type or Is_Special becomes 0.
        /// </summary>
        private static EventDto ToDto(Event_Discounts e)
        {
            return new EventDto
            {
                Id = e.Id,
                Event_Name = e.Event_Name,
                Event_Type = e.Event_Type ?? 0,
                Start_Date = e.Start_Date?.ToString("yyyy-MM-dd HH:mm"),
                End_Date = e.End_Date?.ToString("yyyy-MM-dd HH:mm"),
                Discount_Game = e.Discount_Game,
                Discount_Product = e.Discount_Product,
                Is_Special = e.Is_Special ?? 0,
                Category_Ids = ParseCategoryIds(e)
            };
        }

        /// <summary>
        /// Lists only events that are not soft-deleted (Event_Active null), newest Create_Date
        /// first, together with the type catalogue and all menu categories for the form.
        /// </summary>
        private static StockResult EventInit(BilliardsDatabaseEntities db) =>
            Ok(new
            {
                Events = db.Event_Discounts.Where(c => c.Event_Type != 11 && c.Event_Active == null)
                    .OrderByDescending(c => c.Create_Date).ToList().Select(ToDto).ToList(), // 11 = Giảm Giá Thẻ — quản lý ở màn Card riêng
                Event_Types = EventTypes(),
                Categories = db.Menu_Categorys.OrderBy(c => c.Id).ToList().Select(c => new { Id = c.Id, Name = c.Vn_Category_Name }).ToList()
            });

        /// <summary>
        /// Returns null when the request is valid, otherwise the message of the first rule that
        /// fails. Start, end and the deduplicated categories come back through out parameters for
        /// the caller to store.
        /// </summary>
        private static string ValidateEvent(BilliardsDatabaseEntities db, EventRequest req, out DateTime start, out DateTime end, out List<int> categories)
        {
            start = DateTime.MinValue;
            end = DateTime.MinValue;
            // Categories are deduplicated before any check, so [3,3] counts as a single category.
            categories = (req.Category_Ids ?? new List<int>()).Distinct().ToList();
            if (string.IsNullOrWhiteSpace(req.Event_Name)) return "Cần nhập tên chương trình.";
            // The type must appear in EventTypes, which also supplies Need_Category for the check
            // below.
            var info = EventTypes().FirstOrDefault(t => t.Id == req.Event_Type);
            if (info == null) return "Loại chương trình không hợp lệ.";
            if (!DateTime.TryParseExact(req.Start_Date ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start) ||
                !DateTime.TryParseExact(req.End_Date ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                return "Ngày giờ bắt đầu / kết thúc không hợp lệ.";
            // The end must be strictly later than the start; equal times fail.
            if (end <= start) return "Thời gian kết thúc phải sau thời gian bắt đầu.";
            // A null discount counts as 0 in these checks and is stored as null.
            if ((req.Discount_Game ?? 0) < 0 || (req.Discount_Product ?? 0) < 0) return "Giá trị giảm / tăng không được âm.";
            // Types 1, 6 and 7 are percentages, so a value above 100 fails while 100 itself
            // passes.
            if ((req.Event_Type == 1 || req.Event_Type == 6 || req.Event_Type == 7) &&
                ((req.Discount_Game ?? 0) > 100 || (req.Discount_Product ?? 0) > 100))
                return "Loại này tính theo %, giá trị phải từ 0 đến 100.";
            if (info.Need_Category && categories.Count == 0) return "Loại này cần chọn ít nhất một danh mục.";
            // Every id must exist in Menu_Categorys. Each id runs its own existence query, and an
            // empty list skips the check.
            if (categories.Count > 0 && categories.Any(id => !db.Menu_Categorys.Any(c => c.Id == id)))
                return "Danh mục không hợp lệ.";
            return null;
        }

        private static void ApplyCategories(Event_Discounts e, List<int> categories)
        {
            // Keeps both storage columns consistent with ParseCategoryIds. Example: [5] stores
            // Id_Staff 5 and Id_Categorys "5"; [4,7] stores Id_Staff null and "4,7"; an empty list
            // clears both.
            if (categories.Count == 0) { e.Id_Staff = null; e.Id_Categorys = null; }
            else if (categories.Count == 1) { e.Id_Staff = categories[0]; e.Id_Categorys = categories[0].ToString(); }   // 1 danh mục: lưu cả vào Id_Staff như dữ liệu cũ
            else { e.Id_Staff = null; e.Id_Categorys = string.Join(",", categories); }
        }

        private static StockResult EventAdd(BilliardsDatabaseEntities db, EventRequest req)
        {
            DateTime start, end;
            List<int> categories;
            var err = ValidateEvent(db, req, out start, out end, out categories);
            if (err != null) return Fail(err);
            // The name is trimmed, and Create_Date comes from PreciseClockService; EventInit sorts
            // by this value.
            var e = new Event_Discounts
            {
                Event_Name = req.Event_Name.Trim(),
                Event_Type = req.Event_Type,
                Start_Date = start,
                End_Date = end,
                Discount_Game = req.Discount_Game,
                Discount_Product = req.Discount_Product,
                Is_Special = req.Is_Special ? 1 : 0,
                Create_Date = PreciseClockService.Instance.CurrentTime.DateTime
            };
            ApplyCategories(e, categories);
            db.Event_Discounts.Add(e);
            db.SaveChanges();
            return EventInit(db);
        }

        /// <summary>
        /// Validation runs before the lookup, so invalid input fails even when the Id is unknown.
        /// </summary>
        private static StockResult EventEdit(BilliardsDatabaseEntities db, EventRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chương trình cần sửa.");
            DateTime start, end;
            List<int> categories;
            var err = ValidateEvent(db, req, out start, out end, out categories);
            if (err != null) return Fail(err);
            // Soft-deleted events cannot be edited, and Create_Date keeps its original value.
            var e = db.Event_Discounts.FirstOrDefault(c => c.Id == req.Id.Value && c.Event_Active == null);
            if (e == null) return Fail("Không tìm thấy chương trình.");
            e.Event_Name = req.Event_Name.Trim();
            e.Event_Type = req.Event_Type;
            e.Start_Date = start;
            e.End_Date = end;
            e.Discount_Game = req.Discount_Game;
            e.Discount_Product = req.Discount_Product;
            e.Is_Special = req.Is_Special ? 1 : 0;
            ApplyCategories(e, categories);
            db.SaveChanges();
            return EventInit(db);
        }

        private static StockResult EventDelete(BilliardsDatabaseEntities db, EventRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chương trình cần xóa.");
            // Only a live event can be deleted; its combo detail rows are left in place.
            var e = db.Event_Discounts.FirstOrDefault(c => c.Id == req.Id.Value && c.Event_Active == null);
            if (e == null) return Fail("Không tìm thấy chương trình.");
            e.Event_Active = 1;   // soft-delete, không xóa bản ghi
            db.SaveChanges();
            return EventInit(db);
        }

        // ==========================================
        // CHI TIẾT COMBO KM (Detail_Event_Combos) — chỉ loại 10 (COMBO KM và Chi Tiết)
        // ==========================================
        private static List<EventDetailDto> EventDetailDtos(BilliardsDatabaseEntities db, int idEvent) =>
            db.Detail_Event_Combos.Where(d => d.Id_Event == idEvent).OrderBy(d => d.Id).ToList().Select(d =>
            {
                // Category ids come from the comma list; parts that do not parse are dropped, and
                // a null column gives an empty list.
                var cats = new List<int>();
                foreach (var part in (d.Id_Categorys ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int n; if (int.TryParse(part.Trim(), out n)) cats.Add(n);
                }
                // A null Quantity_Free is shown as 0.
                return new EventDetailDto { Id = d.Id, Id_Event = d.Id_Event, Quantity_Free = d.Quantity_Free ?? 0, Category_Ids = cats };
            }).ToList();

        /// <summary>
        /// Returns the deduplicated categories through out even on failure, but callers use them
        /// only when null is returned.
        /// </summary>
        private static string ValidateDetail(BilliardsDatabaseEntities db, EventDetailRequest req, out List<int> categories)
        {
            categories = (req.Category_Ids ?? new List<int>()).Distinct().ToList();
            // The parent event must exist, be live and be type 10; only then are the detail's own
            // categories and quantity checked.
            var ev = db.Event_Discounts.FirstOrDefault(c => c.Id == req.Id_Event && c.Event_Active == null);
            if (ev == null) return "Không tìm thấy chương trình.";
            if (ev.Event_Type != 10) return "Chỉ chương trình loại COMBO KM và Chi Tiết mới có chi tiết.";
            if (categories.Count == 0) return "Cần chọn ít nhất một danh mục.";
            // Quantity_Free must be at least 1.
            if (req.Quantity_Free <= 0) return "Số lượng miễn phí phải lớn hơn 0.";
            if (categories.Any(id => !db.Menu_Categorys.Any(c => c.Id == id))) return "Danh mục không hợp lệ.";
            return null;
        }

        /// <summary>
        /// No validation happens here, so an unknown or missing Id_Event simply yields an empty
        /// list.
        /// </summary>
        private static StockResult EventDetailList(BilliardsDatabaseEntities db, EventDetailRequest req) =>
            Ok(new { Details = EventDetailDtos(db, req.Id_Event) });

        private static StockResult EventDetailAdd(BilliardsDatabaseEntities db, EventDetailRequest req)
        {
            List<int> categories;
            var err = ValidateDetail(db, req, out categories);
            if (err != null) return Fail(err);
            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Categories are stored as a comma list, for example [2,5] as "2,5", and both
            // timestamps start at the same instant.
            db.Detail_Event_Combos.Add(new Detail_Event_Combos
            {
                Id_Event = req.Id_Event,
                Quantity_Free = req.Quantity_Free,
                Id_Categorys = string.Join(",", categories),
                Created_Date = now,
                Edited_Date = now
            });
            db.SaveChanges();
            return EventDetailList(db, req);
        }

        private static StockResult EventDetailEdit(BilliardsDatabaseEntities db, EventDetailRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chi tiết cần sửa.");
            List<int> categories;
            var err = ValidateDetail(db, req, out categories);
            if (err != null) return Fail(err);
            // Matching on both Id and Id_Event prevents editing a detail through a different
            // event's id.
            var d = db.Detail_Event_Combos.FirstOrDefault(c => c.Id == req.Id.Value && c.Id_Event == req.Id_Event);
            if (d == null) return Fail("Không tìm thấy chi tiết.");
            d.Quantity_Free = req.Quantity_Free;
            d.Id_Categorys = string.Join(",", categories);
            d.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();
            return EventDetailList(db, req);
        }

        private static StockResult EventDetailDelete(BilliardsDatabaseEntities db, EventDetailRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu chi tiết cần xóa.");
            // Deletion skips ValidateDetail, so a detail can be removed even after its event is
            // soft-deleted or is no longer type 10.
            var d = db.Detail_Event_Combos.FirstOrDefault(c => c.Id == req.Id.Value && c.Id_Event == req.Id_Event);
            if (d == null) return Fail("Không tìm thấy chi tiết.");
            db.Detail_Event_Combos.Remove(d);
            db.SaveChanges();
            return EventDetailList(db, req);
        }

        // ==========================================
        // THẺ / HẠNG KHÁCH HÀNG (Customer_Cards)
        // ==========================================
        private static List<CardDto> CardDtos(BilliardsDatabaseEntities db)
        {
            // Purchase counts per card are loaded once and looked up per row; Buy_Count tells the
            // client which cards CardDelete will refuse.
            var buyCounts = db.Customer_Buy_Cards.GroupBy(b => b.Id_Card)
                              .Select(g => new { Key = g.Key, Count = g.Count() })
                              .ToList().ToDictionary(x => x.Key, x => x.Count);
            return db.Customer_Cards.OrderBy(c => c.Id).ToList().Select(c =>
            {
                int buyCount;
                // Null numeric columns are reported as 0.
                return new CardDto
                {
                    Id = c.Id,
                    Name_Card = c.Name_Card,
                    Type_Card = c.Type_Card ?? 0,
                    Discount_Game = c.Discount_Game ?? 0,
                    Discount_Product = c.Discount_Product ?? 0,
                    Total_Money_Card = c.Total_Money_Card ?? 0,
                    Class_Money_Card = c.Class_Money_Card ?? 0,
                    Real_Price_Card = c.Real_Price_Card ?? 0,
                    Buy_Count = buyCounts.TryGetValue(c.Id, out buyCount) ? buyCount : 0
                };
            }).ToList();
        }

        private static StockResult CardList(BilliardsDatabaseEntities db) => Ok(new { Cards = CardDtos(db) });

        /// <summary>
        /// Checks only the request, not the database. Both discounts are percentages from 0 to 100
        /// inclusive, the three money fields must not be negative, and names are not checked for
        /// duplicates.
        /// </summary>
        private static string ValidateCard(CardRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.Name_Card)) return "Cần nhập tên thẻ / hạng.";
            if (!CardTypes.Contains(req.Type_Card)) return "Cần chọn loại thẻ.";
            if (req.Discount_Game < 0 || req.Discount_Game > 100 || req.Discount_Product < 0 || req.Discount_Product > 100)
                return "Giảm giá giờ chơi / đồ phải từ 0 đến 100 (%).";
            if (req.Total_Money_Card < 0 || req.Class_Money_Card < 0 || req.Real_Price_Card < 0)
                return "Số tiền không được âm.";
            return null;
        }

        private static StockResult CardAdd(BilliardsDatabaseEntities db, CardRequest req)
        {
            var err = ValidateCard(req);
            if (err != null) return Fail(err);
            // The name is trimmed. Created_Date is set only here, and Updated_Date only on edit.
            db.Customer_Cards.Add(new Customer_Cards
            {
                Name_Card = req.Name_Card.Trim(),
                Discount_Game = req.Discount_Game,
                Discount_Product = req.Discount_Product,
                Type_Card = req.Type_Card,
                Total_Money_Card = req.Total_Money_Card,
                Class_Money_Card = req.Class_Money_Card,
                Real_Price_Card = req.Real_Price_Card,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
            });
            db.SaveChanges();
            return CardList(db);
        }

        /// <summary>
        /// Validation comes before the lookup, as in CardAdd; then every field is overwritten and
        /// Updated_Date is stamped.
        /// </summary>
        private static StockResult CardEdit(BilliardsDatabaseEntities db, CardRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu thẻ cần sửa.");
            var err = ValidateCard(req);
            if (err != null) return Fail(err);
            var c = db.Customer_Cards.FirstOrDefault(x => x.Id == req.Id.Value);
            if (c == null) return Fail("Không tìm thấy thẻ.");
            c.Name_Card = req.Name_Card.Trim();
            c.Discount_Game = req.Discount_Game;
            c.Discount_Product = req.Discount_Product;
            c.Type_Card = req.Type_Card;
            c.Total_Money_Card = req.Total_Money_Card;
            c.Class_Money_Card = req.Class_Money_Card;
            c.Real_Price_Card = req.Real_Price_Card;
            c.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();
            return CardList(db);
        }

        private static StockResult CardDelete(BilliardsDatabaseEntities db, CardRequest req)
        {
            if (!req.Id.HasValue) return Fail("Thiếu thẻ cần xóa.");
            var c = db.Customer_Cards.FirstOrDefault(x => x.Id == req.Id.Value);
            if (c == null) return Fail("Không tìm thấy thẻ.");
            var id = c.Id;
            // Any purchase record for the card blocks deletion, and the message reports how many
            // were found.
            var buys = db.Customer_Buy_Cards.Count(b => b.Id_Card == id);
            if (buys > 0) return Fail("Thẻ này đã có " + buys + " lượt khách mua, không thể xóa.");
            db.Customer_Cards.Remove(c);
            db.SaveChanges();
            return CardList(db);
        }
    }
}
