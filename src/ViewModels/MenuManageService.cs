/*
 * Serves the web staff's read and write requests for units, menu categories, menu products,
 * product recipes and ingredients, all routed by a request name through Execute. Handles tells the
 * caller which request names belong here, and Execute checks the permission, opens one database
 * context, hands the parsed JSON payload to a handler and wraps the outcome in a StockResult. Each
 * handler validates its input, checks for duplicates and whether a row is still referenced, saves,
 * and returns a fresh listing so the page can redraw without another request. After a successful
 * add, edit or delete, Execute refreshes the WPF caches that the change touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Prop handlers for web staff management of units, categories, menu, recipes and ingredients.
    /// Write operations also trigger the WPF cache refresh.
    /// </summary>
    public static class MenuManageService
    {
        /// <summary>
        /// Area codes accepted for products: 0 Bar / Thu Ngân, 1 Bếp, 2 Tất Cả, 3 Bar, 4 Thu Ngân, 5 Bếp / Thu Ngân.
        /// Ingredient zone only allows 1 Bếp or 0 Bar / Thu Ngân.
        /// </summary>
        private static readonly int[] AllowedAreas = { 0, 1, 2, 3, 4, 5 };

        /// <summary>
        /// Area choices offered to the product form, in display order rather than numeric order;
        /// the ids match the codes AreaName decodes and that ValidateProduct accepts through
        /// AllowedAreas.
        /// </summary>
        private static List<AreaDto> ProductAreas() => new List<AreaDto>
        {
            new AreaDto { Id_Area = 0, Name_Area = "Bar / Thu Ngân" },
            new AreaDto { Id_Area = 5, Name_Area = "Bếp / Thu Ngân" },
            new AreaDto { Id_Area = 1, Name_Area = "Bếp" },
            new AreaDto { Id_Area = 3, Name_Area = "Bar" },
            new AreaDto { Id_Area = 4, Name_Area = "Thu Ngân" },
            new AreaDto { Id_Area = 2, Name_Area = "Tất Cả" }
        };

        /// <summary>
        /// Ingredients only use codes 0 and 1, matching the check in ValidateIngredient and the
        /// Zone_Name text that IngredientAdd and IngredientEdit write.
        /// </summary>
        private static List<AreaDto> IngredientAreas() => new List<AreaDto>
        {
            new AreaDto { Id_Area = 0, Name_Area = "Bar / Thu Ngân" },
            new AreaDto { Id_Area = 1, Name_Area = "Bếp" }
        };

        /// <summary>
        /// Turns a product's Active area code into its display name for ToDto; code 0 and any code
        /// outside 1 to 5 both fall into the default branch.
        /// </summary>
        private static string AreaName(int active)
        {
            switch (active)
            {
                case 1: return "Bếp";
                case 2: return "Tất Cả";
                case 3: return "Bar";
                case 4: return "Thu Ngân";
                case 5: return "Bếp / Thu Ngân";
                default: return "Bar / Thu Ngân";
            }
        }

        /// <summary>
        /// Routing test by prefix only, so any request name with one of these five prefixes is
        /// claimed here even if Execute has no case for it; those end in the default branch of
        /// Execute as an invalid request.
        /// </summary>
        public static bool Handles(string prop)
        {
            if (prop == null) return false;
            return prop.StartsWith("unit_") || prop.StartsWith("category_")
                || prop.StartsWith("menu_") || prop.StartsWith("recipe_")
                || prop.StartsWith("ingredient_");
        }

        /// <summary>
        /// Runs one request end to end and never throws: parse errors, database errors and any
        /// other exception are caught below and come back as a failed StockResult. The caller gets
        /// the handler's result unchanged, so Status and Err_Content decide what the page shows.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string webPermission)
        {
            try
            {
                // The permission name from the web session decides access; anything that maps to
                // None is refused before a database connection is opened.
                var permission = StockMath.PermissionFromName(webPermission);
                if (permission == StockPermission.None)
                    return Fail("Bạn không có quyền sử dụng chức năng này (chỉ Giám Đốc hoặc Kế Toán).");
                // Only the director flag is used further down: it gates the unit, menu and
                // ingredient deletes, while category_delete and recipe_delete need only a
                // permission other than None.
                bool isDirector = permission == StockPermission.Director;

                StockResult result;
                // A single context serves the whole request, so each handler's validation queries,
                // SaveChanges and follow-up listing all run on it; it is disposed before the cache
                // refresh.
                using (var db = new BilliardsDatabaseEntities())
                {
                    switch (prop)
                    {
                        // --- Đơn vị tính ---
                        case "unit_list": result = UnitList(db); break;
                        // Parse never returns null, so handlers can read request fields directly;
                        // a missing payload reaches them as a request with default values and
                        // fails on their own missing-field checks.
                        case "unit_add": result = UnitAdd(db, Parse<UnitRequest>(dataJson)); break;
                        case "unit_edit": result = UnitEdit(db, Parse<UnitRequest>(dataJson)); break;
                        // Only a director may delete units; other roles get the refusal message as
                        // a normal failed result, so no cache refresh follows.
                        case "unit_delete":
                            result = isDirector ? UnitDelete(db, Parse<UnitRequest>(dataJson))
                                                : Fail("Chỉ Giám Đốc mới được xóa đơn vị tính.");
                            break;
                        // --- Danh mục ---
                        case "category_list": result = CategoryList(db); break;
                        case "category_add": result = CategoryAdd(db, Parse<CategoryRequest>(dataJson)); break;
                        case "category_edit": result = CategoryEdit(db, Parse<CategoryRequest>(dataJson)); break;
                        case "category_delete": result = CategoryDelete(db, Parse<CategoryRequest>(dataJson)); break;
                        // --- Thực đơn ---
                        case "menu_init": result = MenuInit(db); break;
                        case "menu_list": result = MenuList(db, Parse<MenuListRequest>(dataJson)); break;
                        case "menu_add": result = MenuAdd(db, Parse<MenuProductRequest>(dataJson)); break;
                        case "menu_edit": result = MenuEdit(db, Parse<MenuProductRequest>(dataJson)); break;
                        // Menu product deletion follows the same director-only rule as unit
                        // deletion.
                        case "menu_delete":
                            result = isDirector ? MenuDelete(db, Parse<MenuProductRequest>(dataJson))
                                                : Fail("Chỉ Giám Đốc mới được xóa món.");
                            break;
                        // --- Công thức ---
                        case "recipe_init": result = RecipeInit(db, Parse<RecipeRequest>(dataJson)); break;
                        case "recipe_add": result = RecipeAdd(db, Parse<RecipeRequest>(dataJson)); break;
                        case "recipe_edit": result = RecipeEdit(db, Parse<RecipeRequest>(dataJson)); break;
                        case "recipe_delete": result = RecipeDelete(db, Parse<RecipeRequest>(dataJson)); break;
                        // --- Nguyên vật liệu ---
                        case "ingredient_list": result = IngredientList(db, Parse<IngredientListRequest>(dataJson)); break;
                        case "ingredient_add": result = IngredientAdd(db, Parse<IngredientRequest>(dataJson)); break;
                        case "ingredient_edit": result = IngredientEdit(db, Parse<IngredientRequest>(dataJson)); break;
                        // Ingredient deletion is director-only as well.
                        case "ingredient_delete":
                            result = isDirector ? IngredientDelete(db, Parse<IngredientRequest>(dataJson))
                                                : Fail("Chỉ Giám Đốc mới được xóa nguyên vật liệu.");
                            break;
                        // Returning here skips the cache refresh step entirely.
                        default:
                            return Fail("Yêu cầu không hợp lệ: " + prop);
                    }
                }

                // Refresh the WPF caches after every successful write.
                if (result.Status && IsWrite(prop))
                {
                    // Each prefix refreshes only the cached tables its handlers write or read
                    // names from: unit writes also refresh products, since products store the unit
                    // by name, and category writes also refresh products because products carry a
                    // category id. Recipe and ingredient writes pass false as the first argument,
                    // unlike the other three.
                    if (prop.StartsWith("unit_"))
                        WpfCacheRefresher.Refresh(true, typeof(Unit_Product), typeof(Product_Categorys));
                    else if (prop.StartsWith("category_"))
                        WpfCacheRefresher.Refresh(true, typeof(Menu_Categorys), typeof(Product_Categorys));
                    else if (prop.StartsWith("menu_"))
                        WpfCacheRefresher.Refresh(true, typeof(Product_Categorys));
                    else if (prop.StartsWith("recipe_"))
                        WpfCacheRefresher.Refresh(false, typeof(ProductIngredient));
                    else if (prop.StartsWith("ingredient_"))
                        WpfCacheRefresher.Refresh(false, typeof(Ingredient));
                }
                return result;
            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the console; the caller sees just the
                // exception message inside the failure text.
                Console.WriteLine("[MenuManageService] " + prop + " lỗi: " + ex.Message + "\n" + ex.StackTrace);
                return Fail("Lỗi xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// List and init requests never match these suffixes, so reads never trigger a cache
        /// refresh.
        /// </summary>
        private static bool IsWrite(string prop) =>
            prop.EndsWith("_add") || prop.EndsWith("_edit") || prop.EndsWith("_delete");

        /// <summary>
        /// An empty or whitespace payload, or the JSON literal null, yields a fresh T with default
        /// field values instead of null. Malformed JSON still throws from JsonConvert and is turned
        /// into a failure by the catch in Execute.
        /// </summary>
        private static T Parse<T>(string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new T();
            return JsonConvert.DeserializeObject<T>(json) ?? new T();
        }

        /// <summary>
        /// Every handler reports errors through this, with the user-facing message in Err_Content
        /// and Data left unset.
        /// </summary>
        private static StockResult Fail(string message) => new StockResult { Status = false, Err_Content = message };
        /// <summary>
        /// Success always carries an empty Err_Content, and Data holds the anonymous object each
        /// handler builds.
        /// </summary>
        private static StockResult Ok(object data = null) => new StockResult { Status = true, Err_Content = "", Data = data };

        // ================= Đơn vị tính =================

        private static List<UnitDto> UnitDtos(BilliardsDatabaseEntities db)
        {
            // Units currently referenced by a product, order line, ingredient or recipe line.
            var productUnits = new HashSet<string>(
                db.Product_Categorys.Select(p => p.Unit_Product).Where(n => n != null).Distinct().ToList());
            // Order lines refer to units by name as well, so their names join the same set as the
            // product names.
            productUnits.UnionWith(
                db.Input_Orders.Select(o => o.Unit_Product).Where(n => n != null).Distinct().ToList());

            // Ingredients and recipe lines refer to units by id, so a second set collects both
            // ingredient unit columns and the recipe unit column.
            var unitIds = new HashSet<int>(db.Ingredients.Select(i => i.Id_Unit_Ingredient).ToList());
            unitIds.UnionWith(db.Ingredients.Select(i => i.Id_Unit_Charge).ToList());
            unitIds.UnionWith(db.ProductIngredients.Select(r => r.Unit_Id).ToList());

            // Units are ordered by id and In_Use is computed in memory from the two sets; for
            // example a unit with id 4 named "kg" is in use if any product or order line has
            // Unit_Product "kg", or any ingredient or recipe line points at id 4.
            return db.Unit_Product
                .OrderBy(u => u.Id)
                .ToList()
                .Select(u => new UnitDto
                {
                    Id = u.Id,
                    Unit_Name = u.Unit_Name,
                    In_Use = (u.Unit_Name != null && productUnits.Contains(u.Unit_Name)) || unitIds.Contains(u.Id)
                })
                .ToList();
        }

        /// <summary>
        /// Same rule as In_Use in UnitDtos, but asked with Any queries against the database for one
        /// unit, so UnitEdit and UnitDelete can refuse without loading whole tables.
        /// </summary>
        private static bool IsUnitInUse(BilliardsDatabaseEntities db, Unit_Product unit)
        {
            string name = unit.Unit_Name;
            int id = unit.Id;
            return db.Product_Categorys.Any(p => p.Unit_Product == name)
                || db.Input_Orders.Any(o => o.Unit_Product == name)
                || db.Ingredients.Any(i => i.Id_Unit_Ingredient == id || i.Id_Unit_Charge == id)
                || db.ProductIngredients.Any(r => r.Unit_Id == id);
        }

        /// <summary>
        /// Read-only listing; the add, edit and delete handlers return this same shape so the page
        /// can reuse one renderer.
        /// </summary>
        private static StockResult UnitList(BilliardsDatabaseEntities db) =>
            Ok(new { Units = UnitDtos(db) });

        private static StockResult UnitAdd(BilliardsDatabaseEntities db, UnitRequest req)
        {
            // A null name becomes empty, and surrounding spaces are trimmed before both the
            // emptiness check and the stored value.
            string name = (req.Unit_Name ?? "").Trim();
            if (name.Length == 0) return Fail("Cần nhập tên đơn vị tính.");
            string lower = name.ToLower();
            // The duplicate test lowercases both sides, so "Kg" is refused when "kg" already
            // exists.
            if (db.Unit_Product.Any(u => u.Unit_Name.ToLower() == lower))
                return Fail("Đơn vị tính này đã tồn tại.");
            db.Unit_Product.Add(new Unit_Product { Unit_Name = name });
            db.SaveChanges();
            return Ok(new { Units = UnitDtos(db) });
        }

        private static StockResult UnitEdit(BilliardsDatabaseEntities db, UnitRequest req)
        {
            // Id is nullable, so a payload without an id stops here before any query.
            if (req.Id == null) return Fail("Thiếu đơn vị tính cần sửa.");
            string name = (req.Unit_Name ?? "").Trim();
            if (name.Length == 0) return Fail("Cần nhập tên đơn vị tính.");

            var unit = db.Unit_Product.FirstOrDefault(u => u.Id == req.Id.Value);
            if (unit == null) return Fail("Không tìm thấy đơn vị tính.");
            // Renaming to the exact same text saves nothing but still returns success, which
            // Execute counts as a write and follows with a cache refresh.
            if (unit.Unit_Name == name) return Ok(new { Units = UnitDtos(db) });

            // Units are referenced by NAME (string) in products and order lines,
            // so renaming a referenced unit would orphan those rows.
            string lower = name.ToLower();
            int id = unit.Id;
            // The duplicate check excludes this unit itself, so a case-only change such as "kg" to
            // "Kg" passes it and is then decided by the in-use check below.
            if (db.Unit_Product.Any(u => u.Id != id && u.Unit_Name.ToLower() == lower))
                return Fail("Đơn vị tính này đã tồn tại.");
            // This check comes after the duplicate check, so a name clash is reported before the
            // in-use refusal.
            if (IsUnitInUse(db, unit))
                return Fail("Đơn vị tính đang được sử dụng, không thể đổi tên.");

            unit.Unit_Name = name;
            db.SaveChanges();
            return Ok(new { Units = UnitDtos(db) });
        }

        private static StockResult UnitDelete(BilliardsDatabaseEntities db, UnitRequest req)
        {
            // Deletion needs the id; the name in the payload is not read here.
            if (req.Id == null) return Fail("Thiếu đơn vị tính cần xóa.");
            var unit = db.Unit_Product.FirstOrDefault(u => u.Id == req.Id.Value);
            if (unit == null) return Fail("Không tìm thấy đơn vị tính.");
            // Uses the same four-table reference check as renaming, so any product, order line,
            // ingredient or recipe line still pointing at the unit blocks removal.
            if (IsUnitInUse(db, unit))
                return Fail("Đơn vị tính đang được sử dụng (món, nguyên vật liệu, công thức hoặc đơn nhập hàng), không thể xóa.");

            db.Unit_Product.Remove(unit);
            db.SaveChanges();
            return Ok(new { Units = UnitDtos(db) });
        }

        // ================= Danh mục món =================

        private static List<CategoryDto> CategoryDtos(BilliardsDatabaseEntities db)
        {
            // Product counts per category are grouped in the database and then keyed by category
            // id; products without a category are left out.
            var counts = db.Product_Categorys
                .Where(p => p.Category_Id != null)
                .GroupBy(p => p.Category_Id.Value)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToList()
                .ToDictionary(x => x.Id, x => x.Count);

            // Categories are listed newest id first, and a category with no products has no entry
            // in the counts dictionary, so it shows 0.
            return db.Menu_Categorys
                .OrderByDescending(c => c.Id)
                .ToList()
                .Select(c => new CategoryDto
                {
                    Id = c.Id,
                    Vn_Category_Name = c.Vn_Category_Name,
                    Kr_Category_Name = c.Kr_Category_Name,
                    Product_Count = counts.TryGetValue(c.Id, out int n) ? n : 0
                })
                .ToList();
        }

        /// <summary>
        /// Read-only listing of categories with their product counts.
        /// </summary>
        private static StockResult CategoryList(BilliardsDatabaseEntities db) =>
            Ok(new { Categories = CategoryDtos(db) });

        // Either name may be blank: a blank name falls back to the other one.
        private static bool NormalizeCategoryNames(CategoryRequest req, out string vn, out string kr)
        {
            // A null name becomes empty, and both names are trimmed before the fallback below.
            vn = (req.Vn_Category_Name ?? "").Trim();
            kr = (req.Kr_Category_Name ?? "").Trim();
            // Fails only when both names are blank; for example Vietnamese "" and Korean "Bia"
            // become "Bia" for both, so both columns are always filled when this returns true.
            if (vn.Length == 0 && kr.Length == 0) return false;
            if (vn.Length == 0) vn = kr;
            if (kr.Length == 0) kr = vn;
            return true;
        }

        private static StockResult CategoryAdd(BilliardsDatabaseEntities db, CategoryRequest req)
        {
            // Names are normalized before the duplicate check, so a name filled in by fallback
            // takes part in that check.
            if (!NormalizeCategoryNames(req, out string vn, out string kr))
                return Fail("Cần nhập tên danh mục.");
            // A clash on either language counts as a duplicate, each name compared only with the
            // same language column; exact comparison, with no lowercasing as in the unit checks.
            if (db.Menu_Categorys.Any(c => c.Vn_Category_Name == vn || c.Kr_Category_Name == kr))
                return Fail("Danh mục này đã tồn tại.");

            // New categories are stored as active, with no parent and an empty image; these fixed
            // values are not editable through this service.
            db.Menu_Categorys.Add(new Menu_Categorys
            {
                Vn_Category_Name = vn,
                Kr_Category_Name = kr,
                Actived = 1,
                Parent_Id = 0,
                Image = ""
            });
            db.SaveChanges();
            return Ok(new { Categories = CategoryDtos(db) });
        }

        private static StockResult CategoryEdit(BilliardsDatabaseEntities db, CategoryRequest req)
        {
            // The id is checked first, then the names, so a missing id is reported before missing
            // names.
            if (req.Id == null) return Fail("Thiếu danh mục cần sửa.");
            if (!NormalizeCategoryNames(req, out string vn, out string kr))
                return Fail("Cần nhập tên danh mục.");

            var category = db.Menu_Categorys.FirstOrDefault(c => c.Id == req.Id.Value);
            if (category == null) return Fail("Không tìm thấy danh mục.");

            int id = category.Id;
            // Same either-language duplicate rule as CategoryAdd, excluding the category being
            // edited so saving it unchanged succeeds.
            if (db.Menu_Categorys.Any(c => c.Id != id && (c.Vn_Category_Name == vn || c.Kr_Category_Name == kr)))
                return Fail("Danh mục này đã tồn tại.");

            category.Vn_Category_Name = vn;
            category.Kr_Category_Name = kr;
            db.SaveChanges();
            return Ok(new { Categories = CategoryDtos(db) });
        }

        private static StockResult CategoryDelete(BilliardsDatabaseEntities db, CategoryRequest req)
        {
            if (req.Id == null) return Fail("Thiếu danh mục cần xóa.");
            var category = db.Menu_Categorys.FirstOrDefault(c => c.Id == req.Id.Value);
            if (category == null) return Fail("Không tìm thấy danh mục.");

            int id = category.Id;
            // The count is computed on the database and used both as the refusal test and in the
            // message, for example "Danh mục đang có 3 món, không thể xóa." when three products
            // remain.
            int productCount = db.Product_Categorys.Count(p => p.Category_Id == id);
            if (productCount > 0)
                return Fail("Danh mục đang có " + productCount.ToString() + " món, không thể xóa.");

            db.Menu_Categorys.Remove(category);
            db.SaveChanges();
            return Ok(new { Categories = CategoryDtos(db) });
        }

        // ================= Thực đơn =================

        private static MenuProductDto ToDto(Product_Categorys p, Dictionary<int, string> categoryNames)
        {
            // A null Active is treated as area 0, so it shows as "Bar / Thu Ngân" through
            // AreaName.
            int active = p.Active ?? 0;
            string catName = null;
            // Category_Name stays null when the product has no category or its id is not in the
            // dictionary.
            if (p.Category_Id != null) categoryNames.TryGetValue(p.Category_Id.Value, out catName);
            return new MenuProductDto
            {
                Id = p.Id,
                Vn_Product_Name = p.Vn_Product_Name,
                Kr_Product_Name = p.Kr_Product_Name,
                Price_Ouput = p.Price_Ouput ?? 0,
                Price_Input = p.Price_Input == 1 ? 1 : 0,
                Quantity = p.Quantity ?? 0,
                VAT_Product = p.VAT_Product,
                Special_Price = p.Special_Price,
                Unit_Product = p.Unit_Product,
                Category_Id = p.Category_Id,
                Category_Name = catName,
                Active = active,
                Name_Area = AreaName(active)
            };
        }

        /// <summary>
        /// Loads every category to map id to Vietnamese name; MenuList and the single-product
        /// responses both use this map to fill Category_Name.
        /// </summary>
        private static Dictionary<int, string> CategoryNames(BilliardsDatabaseEntities db) =>
            db.Menu_Categorys.ToList().ToDictionary(c => c.Id, c => c.Vn_Category_Name);

        /// <summary>
        /// Supplies everything the product form needs in one response: categories with counts,
        /// units with their in-use flags, and the product area choices.
        /// </summary>
        private static StockResult MenuInit(BilliardsDatabaseEntities db) =>
            Ok(new { Categories = CategoryDtos(db), Units = UnitDtos(db), Areas = ProductAreas() });

        /// <summary>
        /// Builds the query step by step and runs it once; filters only apply when their input is
        /// present.
        /// </summary>
        private static StockResult MenuList(BilliardsDatabaseEntities db, MenuListRequest req)
        {
            IQueryable<Product_Categorys> query = db.Product_Categorys;
            // The keyword is trimmed and lowercased, and the filter lowercases each name too, so
            // matching ignores case; a blank keyword skips filtering.
            string keyword = (req.Keyword ?? "").Trim().ToLower();
            if (keyword.Length > 0)
            {
                query = query.Where(p =>
                    (p.Vn_Product_Name != null && p.Vn_Product_Name.ToLower().Contains(keyword)) ||
                    (p.Kr_Product_Name != null && p.Kr_Product_Name.ToLower().Contains(keyword)));
            }
            // A null or non-positive category id means all categories.
            if (req.Id_Category != null && req.Id_Category.Value > 0)
            {
                int idCategory = req.Id_Category.Value;
                query = query.Where(p => p.Category_Id == idCategory);
            }

            // Newest products first, capped to keep the payload bounded.
            var names = CategoryNames(db);
            // Newest id first, at most 1000 rows; the cap is applied in the query, before the rows
            // are turned into DTOs in memory.
            var products = query.OrderByDescending(p => p.Id).Take(1000)
                .ToList()
                .Select(p => ToDto(p, names))
                .ToList();
            return Ok(new { Products = products });
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when the request is valid, and hands
        /// back the trimmed names with the same blank-name fallback used for categories.
        /// </summary>
        private static string ValidateProduct(BilliardsDatabaseEntities db, MenuProductRequest req,
            out string vn, out string kr)
        {
            vn = (req.Vn_Product_Name ?? "").Trim();
            kr = (req.Kr_Product_Name ?? "").Trim();
            if (vn.Length == 0 && kr.Length == 0) return "Cần nhập tên món.";
            if (vn.Length == 0) vn = kr;
            if (kr.Length == 0) kr = vn;
            // The category must be given and must exist.
            if (req.Id_Category == null || !db.Menu_Categorys.Any(c => c.Id == req.Id_Category.Value))
                return "Cần chọn danh mục.";
            string unit = (req.Unit_Product ?? "").Trim();
            // The unit is matched by name because products store the unit name rather than its id;
            // MenuAdd and MenuEdit store this same trimmed value.
            if (unit.Length == 0 || !db.Unit_Product.Any(u => u.Unit_Name == unit))
                return "Cần chọn đơn vị tính.";
            // Zero is allowed for the selling price; only negative values are refused.
            if (req.Price_Ouput < 0) return "Giá bán không được âm.";
            // VAT may be left null; when given it must lie between 0 and 100 inclusive.
            if (req.VAT_Product != null && (req.VAT_Product.Value < 0 || req.VAT_Product.Value > 100))
                return "VAT phải từ 0 đến 100.";
            if (req.Special_Price != null && req.Special_Price.Value < 0) return "Giá đặc biệt không được âm.";
            // Only codes 0 to 5 are accepted, the same set AreaName can name.
            if (!AllowedAreas.Contains(req.Active)) return "Khu vực không hợp lệ.";
            return null;
        }

        /// <summary>
        /// Validates, then refuses an exact duplicate, then inserts and returns the saved product
        /// as one DTO rather than a full listing.
        /// </summary>
        private static StockResult MenuAdd(BilliardsDatabaseEntities db, MenuProductRequest req)
        {
            string err = ValidateProduct(db, req, out string vn, out string kr);
            if (err != null) return Fail(err);
            // A product counts as a duplicate only when both its Vietnamese and Korean names match
            // one existing row, so sharing just one name is allowed.
            if (db.Product_Categorys.Any(c => c.Vn_Product_Name == vn && c.Kr_Product_Name == kr))
                return Fail("Món này đã tồn tại.");

            // The stock quantity of a new product starts at 0, and the creation time comes from
            // the shared precise clock service.
            var product = new Product_Categorys
            {
                Vn_Product_Name = vn,
                Kr_Product_Name = kr,
                Price_Input = req.Is_Combo ? 1 : 0,
                Price_Ouput = req.Price_Ouput,
                Quantity = 0,
                Unit_Product = req.Unit_Product.Trim(),
                VAT_Product = req.VAT_Product,
                Special_Price = req.Special_Price,
                Active = req.Active,
                Category_Id = req.Id_Category,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
            };
            db.Product_Categorys.Add(product);
            db.SaveChanges();
            // SaveChanges has filled in the new product's database id by this point, so the
            // returned DTO carries it.
            return Ok(new { Product = ToDto(product, CategoryNames(db)) });
        }

        private static StockResult MenuEdit(BilliardsDatabaseEntities db, MenuProductRequest req)
        {
            // The id is checked before validation, so a payload without an id fails with the
            // missing-item message.
            if (req.Id == null) return Fail("Thiếu món cần sửa.");
            string err = ValidateProduct(db, req, out string vn, out string kr);
            if (err != null) return Fail(err);

            // Validation runs before the lookup, so a bad form is reported even when the id does
            // not exist.
            var product = db.Product_Categorys.FirstOrDefault(c => c.Id == req.Id.Value);
            if (product == null) return Fail("Không tìm thấy món.");

            // The old prices are captured before the fields are overwritten so the notifications
            // below can compare old and new.
            long? oldPrice = product.Price_Ouput;
            long? oldSpecial = product.Special_Price;

            product.Vn_Product_Name = vn;
            product.Kr_Product_Name = kr;
            product.Price_Input = req.Is_Combo ? 1 : 0;
            product.Price_Ouput = req.Price_Ouput;
            product.Unit_Product = req.Unit_Product.Trim();
            product.VAT_Product = req.VAT_Product;
            product.Special_Price = req.Special_Price;
            product.Active = req.Active;
            product.Category_Id = req.Id_Category;
            // Stock quantity and creation date are left as they were; every other form field is
            // overwritten.
            db.SaveChanges();

            // Notify price changes.
            NotificationEvents.PriceChanged("Giá bán", vn, oldPrice, product.Price_Ouput,
                NotificationEvents.AppStaff());
            // Both price notifications are called after every successful edit, after the save; any
            // decision about whether the price really changed is left to PriceChanged.
            NotificationEvents.PriceChanged("Giá đặc biệt", vn, oldSpecial, product.Special_Price,
                NotificationEvents.AppStaff());

            return Ok(new { Product = ToDto(product, CategoryNames(db)) });
        }

        /// <summary>
        /// Only the id is needed and no in-use check is made here; deletion is restricted to
        /// directors in Execute.
        /// </summary>
        private static StockResult MenuDelete(BilliardsDatabaseEntities db, MenuProductRequest req)
        {
            if (req.Id == null) return Fail("Thiếu món cần xóa.");
            var product = db.Product_Categorys.FirstOrDefault(c => c.Id == req.Id.Value);
            if (product == null) return Fail("Không tìm thấy món.");

            db.Product_Categorys.Remove(product);
            db.SaveChanges();
            // Returns just the deleted id rather than a refreshed list.
            return Ok(new { Id = req.Id.Value });
        }

        // ================= Công thức =================

        private static RecipeLineDto ToDto(ProductIngredient r) => new RecipeLineDto
        {
            Id = r.Id,
            Id_Product = r.Id_Product,
            Id_Ingredient = r.Id_Ingredient ?? r.UnitCharge_Id,
            Use_Ingredients = r.Use_Ingredients,
            Use_Quantity = r.Use_Quantity,
            Unit_Id = r.Unit_Id,
            Unit_Name = r.Unit_Name
        };

        /// <summary>
        /// Builds the whole recipe editor state for one product: the product's id and Vietnamese
        /// name, every ingredient sorted by name, all units by id, and the product's recipe lines
        /// in id order. The add, edit and delete handlers return this so the editor redraws from
        /// fresh data.
        /// </summary>
        private static StockResult RecipeInit(BilliardsDatabaseEntities db, RecipeRequest req)
        {
            // Only the product id is read from the request; an unknown id fails before anything
            // else is loaded.
            var product = db.Product_Categorys.FirstOrDefault(p => p.Id == req.Id_Product);
            if (product == null) return Fail("Không tìm thấy món.");
            int idProduct = product.Id;

            var ingredients = db.Ingredients
                .OrderBy(i => i.Name_Ingredient)
                .ToList()
                .Select(i => new
                {
                    i.Id,
                    i.Name_Ingredient,
                    i.Name_Unit_Ingredient,
                    i.Name_Unit_Charge
                })
                .ToList();

            var units = db.Unit_Product.OrderBy(u => u.Id)
                .ToList()
                .Select(u => new { u.Id, u.Unit_Name })
                .ToList();

            var lines = db.ProductIngredients
                .Where(r => r.Id_Product == idProduct)
                .OrderBy(r => r.Id)
                .ToList()
                .Select(ToDto)
                .ToList();

            return Ok(new
            {
                Product = new { product.Id, product.Vn_Product_Name },
                Ingredients = ingredients,
                Units = units,
                Lines = lines
            });
        }

        /// <summary>
        /// Looks up the ingredient and unit first so the callers get them back, then reports the
        /// first failing rule or null.
        /// </summary>
        private static string ValidateRecipe(BilliardsDatabaseEntities db, RecipeRequest req,
            out Ingredient ingredient, out Unit_Product unit)
        {
            ingredient = db.Ingredients.FirstOrDefault(i => i.Id == req.Id_Ingredient);
            unit = db.Unit_Product.FirstOrDefault(u => u.Id == req.Unit_Id);
            // The product is checked before the ingredient and unit, so an unknown product is
            // reported first.
            if (!db.Product_Categorys.Any(p => p.Id == req.Id_Product)) return "Không tìm thấy món.";
            if (ingredient == null) return "Cần chọn nguyên vật liệu.";
            if (unit == null) return "Cần chọn đơn vị tính.";
            // Zero and negative quantities are refused.
            if (req.Use_Quantity <= 0) return "Định lượng phải lớn hơn 0.";
            return null;
        }

        private static StockResult RecipeAdd(BilliardsDatabaseEntities db, RecipeRequest req)
        {
            // Uses the ingredient and unit returned by validation to fill the line, so the stored
            // names copy those records at this moment.
            string err = ValidateRecipe(db, req, out Ingredient ingredient, out Unit_Product unit);
            if (err != null) return Fail(err);
            int idIngredient = ingredient.Id;

            // The duplicate test matches on UnitCharge_Id, which this handler and RecipeEdit
            // always set to the ingredient id, so one ingredient appears at most once per product.
            var duplicate = db.ProductIngredients.Any(c => c.Id_Product == req.Id_Product && c.UnitCharge_Id == idIngredient);
            if (duplicate) return Fail("Nguyên vật liệu đã tồn tại trong món này.");

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // The ingredient id goes into both Id_Ingredient and UnitCharge_Id, and the zone and
            // charge fields get fixed empty values.
            db.ProductIngredients.Add(new ProductIngredient
            {
                Id_Product = req.Id_Product,
                Use_Quantity = req.Use_Quantity,
                Unit_Id = unit.Id,
                Unit_Name = unit.Unit_Name,
                UnitCharge_Id = ingredient.Id,
                Use_Ingredients = ingredient.Name_Ingredient,
                Created_Date = now,
                Edited_Date = now,
                Id_Ingredient = ingredient.Id,
                Id_Zone = 0,
                Name_Zone = "",
                UnitCharge_Quantity = 0,
                UnitCharge_Name = ""
            });
            db.SaveChanges();
            // The same request still holds Id_Product, so the response is the refreshed editor
            // state for that product.
            return RecipeInit(db, req);
        }

        private static StockResult RecipeEdit(BilliardsDatabaseEntities db, RecipeRequest req)
        {
            // Editing needs the recipe line id as well as the fields validated below.
            if (req.Id == null) return Fail("Thiếu dòng công thức cần sửa.");
            string err = ValidateRecipe(db, req, out Ingredient ingredient, out Unit_Product unit);
            if (err != null) return Fail(err);

            var line = db.ProductIngredients.FirstOrDefault(c => c.Id == req.Id.Value);
            if (line == null) return Fail("Dòng công thức không còn tồn tại.");
            int lineId = line.Id;
            int idIngredient = ingredient.Id;

            // The duplicate test is the same as in RecipeAdd but excludes the line being edited,
            // so keeping the same ingredient passes.
            bool duplicate = db.ProductIngredients.Any(c => c.Id != lineId && c.Id_Product == req.Id_Product && c.UnitCharge_Id == idIngredient);
            if (duplicate) return Fail("Nguyên vật liệu đã tồn tại trong món này.");

            // The line keeps its own Id_Product; the request's product id is used only for
            // validation, the duplicate check and the response below.
            line.Use_Quantity = req.Use_Quantity;
            line.Unit_Id = unit.Id;
            line.Unit_Name = unit.Unit_Name;
            line.UnitCharge_Id = ingredient.Id;
            line.Use_Ingredients = ingredient.Name_Ingredient;
            line.Id_Ingredient = ingredient.Id;
            line.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();
            return RecipeInit(db, req);
        }

        private static StockResult RecipeDelete(BilliardsDatabaseEntities db, RecipeRequest req)
        {
            if (req.Id == null) return Fail("Thiếu dòng công thức cần xóa.");
            var line = db.ProductIngredients.FirstOrDefault(c => c.Id == req.Id.Value);
            if (line == null) return Fail("Dòng công thức không còn tồn tại.");

            // Copying the line's product id into the request lets RecipeInit return the right
            // product even when the request carried no product id; it must happen before the line
            // is removed.
            req.Id_Product = line.Id_Product;
            db.ProductIngredients.Remove(line);
            db.SaveChanges();
            return RecipeInit(db, req);
        }

        // ================= Nguyên vật liệu =================

        private static bool IsIngredientInUse(BilliardsDatabaseEntities db, int id) =>
            db.ProductIngredients.Any(r => r.Id_Ingredient == id || r.UnitCharge_Id == id) ||
            db.Input_Orders.Any(o => o.Id_Ingredients == id);

        /// <summary>
        /// Nullable quantities are reported as 0; In_Use is worked out by the caller and passed in.
        /// </summary>
        private static IngredientDto ToDto(Ingredient i, bool inUse) => new IngredientDto
        {
            Id = i.Id,
            Name_Ingredient = i.Name_Ingredient,
            Id_Unit_Ingredient = i.Id_Unit_Ingredient,
            Name_Unit_Ingredient = i.Name_Unit_Ingredient,
            Id_Unit_Charge = i.Id_Unit_Charge,
            Name_Unit_Charge = i.Name_Unit_Charge,
            Quantity_Charge = i.Quantity_Charge ?? 0,
            Zone_Ingredient = i.Zone_Ingredient,
            Zone_Name = i.Zone_Name,
            Current_Quantity = i.Current_Quantity ?? 0,
            In_Use = inUse
        };

        private static StockResult IngredientList(BilliardsDatabaseEntities db, IngredientListRequest req)
        {
            IQueryable<Ingredient> query = db.Ingredients;
            // Same trimmed, lowercased keyword rule as MenuList, applied to the ingredient name
            // only.
            string keyword = (req.Keyword ?? "").Trim().ToLower();
            if (keyword.Length > 0)
                query = query.Where(i => i.Name_Ingredient.ToLower().Contains(keyword));

            // Both recipe id columns are gathered into one set, which matches the two-column check
            // in IsIngredientInUse.
            var usedByRecipe = new HashSet<int>(
                db.ProductIngredients.Where(r => r.Id_Ingredient != null).Select(r => r.Id_Ingredient.Value).ToList());
            usedByRecipe.UnionWith(db.ProductIngredients.Select(r => r.UnitCharge_Id).ToList());
            // Order-line references are gathered separately and combined with the recipe set per
            // ingredient below.
            var usedByOrders = new HashSet<int>(
                db.Input_Orders.Where(o => o.Id_Ingredients != null).Select(o => o.Id_Ingredients.Value).Distinct().ToList());

            // Ingredients are listed oldest first by creation date, each flagged with In_Use from
            // the two in-memory sets.
            var ingredients = query.OrderBy(i => i.Created_Date)
                .ToList()
                .Select(i => ToDto(i, usedByRecipe.Contains(i.Id) || usedByOrders.Contains(i.Id)))
                .ToList();

            var units = db.Unit_Product.OrderBy(u => u.Id)
                .ToList()
                .Select(u => new { u.Id, u.Unit_Name })
                .ToList();

            // The response also carries units and ingredient areas so the ingredient form can be
            // filled from a single call.
            return Ok(new { Ingredients = ingredients, Units = units, Areas = IngredientAreas() });
        }

        /// <summary>
        /// big is the unit chosen for Id_Unit_Ingredient and small the one for Id_Unit_Charge; both
        /// are looked up before the checks so the callers can copy their ids and names.
        /// </summary>
        private static string ValidateIngredient(BilliardsDatabaseEntities db, IngredientRequest req,
            out Unit_Product big, out Unit_Product small)
        {
            big = db.Unit_Product.FirstOrDefault(u => u.Id == req.Id_Unit_Ingredient);
            small = db.Unit_Product.FirstOrDefault(u => u.Id == req.Id_Unit_Charge);
            // The name is checked first, so a blank name is reported even when the units are also
            // missing.
            if (string.IsNullOrWhiteSpace(req.Name_Ingredient)) return "Cần nhập tên nguyên vật liệu.";
            if (big == null) return "Cần chọn đơn vị lớn.";
            if (small == null) return "Cần chọn đơn vị nhỏ nhất.";
            // The conversion factor must be strictly positive.
            if (req.Quantity_Charge <= 0) return "Hệ số quy đổi phải lớn hơn 0.";
            // Only zone 0 or 1 is allowed, matching IngredientAreas.
            if (req.Zone_Ingredient != 0 && req.Zone_Ingredient != 1) return "Khu vực không hợp lệ.";
            return null;
        }

        private static StockResult IngredientAdd(BilliardsDatabaseEntities db, IngredientRequest req)
        {
            string err = ValidateIngredient(db, req, out Unit_Product big, out Unit_Product small);
            if (err != null) return Fail(err);

            // Validation already refused a blank name, so the trimmed name here is never empty.
            string name = req.Name_Ingredient.Trim();
            var lower = name.ToLower();
            // Same case-insensitive duplicate rule as unit names.
            if (db.Ingredients.Any(c => c.Name_Ingredient.ToLower() == lower))
                return Fail("Nguyên vật liệu đã tồn tại.");

            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // The unit names and zone name are copied onto the ingredient row, and stock starts at
            // 0.
            db.Ingredients.Add(new Ingredient
            {
                Name_Ingredient = name,
                Id_Unit_Ingredient = big.Id,
                Name_Unit_Ingredient = big.Unit_Name,
                Id_Unit_Charge = small.Id,
                Name_Unit_Charge = small.Unit_Name,
                Zone_Ingredient = req.Zone_Ingredient,
                Zone_Name = req.Zone_Ingredient == 1 ? "Bếp" : "Bar / Thu Ngân",
                Quantity_Charge = req.Quantity_Charge,
                Current_Quantity = 0,
                Created_Date = now,
                Edited_Date = now
            });
            db.SaveChanges();
            // Returns the full unfiltered ingredient list, ignoring any keyword the page had
            // applied.
            return IngredientList(db, new IngredientListRequest());
        }

        private static StockResult IngredientEdit(BilliardsDatabaseEntities db, IngredientRequest req)
        {
            // The id is checked before validation, as in the other edit handlers.
            if (req.Id == null) return Fail("Thiếu nguyên vật liệu cần sửa.");
            string err = ValidateIngredient(db, req, out Unit_Product big, out Unit_Product small);
            if (err != null) return Fail(err);

            var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == req.Id.Value);
            if (ingredient == null) return Fail("Không tìm thấy nguyên vật liệu.");

            string name = req.Name_Ingredient.Trim();
            var lower = name.ToLower();
            int id = ingredient.Id;
            // The duplicate name check excludes this ingredient itself, so changing only the
            // letter case passes.
            if (db.Ingredients.Any(c => c.Id != id && c.Name_Ingredient.ToLower() == lower))
                return Fail("Nguyên vật liệu đã tồn tại.");

            // Units and conversion factor of an ingredient already used in recipes or
            // stock orders cannot change, or existing deductions would no longer match.
            bool unitsChanged = ingredient.Id_Unit_Ingredient != big.Id
                || ingredient.Id_Unit_Charge != small.Id
                || ingredient.Quantity_Charge.GetValueOrDefault() != req.Quantity_Charge;
            // A stored null factor reads as 0 through GetValueOrDefault, and validation requires a
            // positive new value, so such an ingredient always counts as changed here and is
            // refused while in use. Name and zone changes alone are allowed even when the
            // ingredient is in use.
            if (unitsChanged && IsIngredientInUse(db, id))
                return Fail("Nguyên vật liệu đang được dùng trong công thức hoặc đơn nhập hàng, không đổi được đơn vị / hệ số quy đổi.");

            ingredient.Name_Ingredient = name;
            ingredient.Id_Unit_Ingredient = big.Id;
            ingredient.Name_Unit_Ingredient = big.Unit_Name;
            ingredient.Id_Unit_Charge = small.Id;
            ingredient.Name_Unit_Charge = small.Unit_Name;
            ingredient.Zone_Ingredient = req.Zone_Ingredient;
            // Zone_Name is rebuilt from the code the same way as in IngredientAdd, so the two
            // columns stay in step.
            ingredient.Zone_Name = req.Zone_Ingredient == 1 ? "Bếp" : "Bar / Thu Ngân";
            ingredient.Quantity_Charge = req.Quantity_Charge;
            ingredient.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
            db.SaveChanges();
            // Like the add handler, the response is the full unfiltered ingredient list.
            return IngredientList(db, new IngredientListRequest());
        }

        private static StockResult IngredientDelete(BilliardsDatabaseEntities db, IngredientRequest req)
        {
            if (req.Id == null) return Fail("Thiếu nguyên vật liệu cần xóa.");
            var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == req.Id.Value);
            if (ingredient == null) return Fail("Không tìm thấy nguyên vật liệu.");
            // The same in-use rule as for edits blocks deletion while any recipe line or order
            // line refers to the ingredient.
            if (IsIngredientInUse(db, ingredient.Id))
                return Fail("Nguyên vật liệu đang được dùng trong công thức hoặc đơn nhập hàng, không thể xóa.");

            db.Ingredients.Remove(ingredient);
            db.SaveChanges();
            // After deletion the page receives the complete ingredient list again.
            return IngredientList(db, new IngredientListRequest());
        }
    }
}
