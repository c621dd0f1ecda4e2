/*
 * Drives menu and stock rules the way the pages and the phone side do: a request object is
 * serialized to JSON and passed, with an action name and the caller's account and role, to a
 * handler's Execute, or a view model's private import method is invoked by reflection on an object
 * built without its constructor. Each test first writes its own rows, runs one action or a chain
 * of them, then opens a fresh context to read what the database now holds. The Excel tests go
 * through a temp file: the page writes its template or the exporter writes an order, a row is
 * filled in, and the page's import reads it back. Tests that depend on the time start TestClock
 * first.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.Helpers;
using Lorrovan.ViewModels.ProductChildViewModels;
using OfficeOpenXml;
using Newtonsoft.Json;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Menu and stock rules through the socket handlers (MenuManageService, SupplierInputService,
    /// StocktakeService), which the WPF pages and the phone side share. Each test uses its own
    /// names so they can share one database file.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// The role passed as the caller's role; the handlers accept stock and menu actions for it,
        /// while the permission test shows "Thu Ngân" and "Phó Giám Đốc" refused.
        /// </summary>
        private const string Director = "Giám Đốc";

        /// <summary>
        /// The JSON payload each handler takes, made from a request object as the phone side sends
        /// it.
        /// </summary>
        private static string J(object o) => JsonConvert.SerializeObject(o);

        // The page's own private method on a view model whose constructor (WPF) is not run: the method names no WPF type.
        private static object Call<T>(string method, params object[] args) =>
            typeof(T).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(T)), args);

        // The program starts its clock in App.OnStartup; offline, with no saved offset, it takes the machine time.
        private static Product_Categorys NewProduct(BilliardsDatabaseEntities db, string name, int quantity)
        {
            var p = new Product_Categorys { Vn_Product_Name = name, Kr_Product_Name = name, Quantity = quantity, Created_Date = DateTime.Now };
            db.Product_Categorys.Add(p);
            // Saved before returning so the database fills Id; callers read Id inside their using,
            // and later contexts find the row by it.
            db.SaveChanges();
            return p;
        }

        /// <summary>
        /// Receiving 12 on a product holding 3 must leave 15 in stock and exactly one input order
        /// of 12 for it.
        /// </summary>
        [Fact]
        public void Input_order_raises_product_stock()
        {
            // The first six hex digits of a hyphen-free Guid make the name unique, so the shared
            // database file holds one product by this name and the handler, which gets only
            // Product_Name, matches this one.
            string name = "Nuoc Suoi " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int id;
            using (var db = new BilliardsDatabaseEntities()) id = NewProduct(db, name, 3).Id;

            // The handler's result is not checked here; the stock and the input order row it
            // writes are.
            SupplierInputService.Execute("input_order_add", J(new InputOrderRequest
            {
                Suppier_Name = "NCC Test", Product_Name = name, Unit_Product = "Chai",
                Product_Quantity = 12, Price_Unit = 5000, Price_Order = 60000
            }), "admin", Director);

            // A new context, so the values come from the database and not from entities tracked
            // while seeding.
            using (var db = new BilliardsDatabaseEntities())
            {
                // 3 in stock plus 12 received gives 15.
                Assert.Equal(15, db.Product_Categorys.Single(p => p.Id == id).Quantity);
                Assert.Equal(1, db.Input_Orders.Count(o => o.Id_Product == id && o.Product_Quantity == 12));
            }
        }

        [Fact]
        public void Output_order_import_lowers_product_stock()
        {
            // Stock-out slips are written only by the output-order page: its Excel import (ImportFromExcel)
            // is the path without WPF. The sheet is the page's own template with one row added.
            TestClock.Start();
            string name = "Snack Test " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int id;
            using (var db = new BilliardsDatabaseEntities()) id = NewProduct(db, name, 10).Id;
            // The file is named after the unique product, so tests do not write the same workbook.
            string path = Path.Combine(Path.GetTempPath(), name + ".xlsx");
            // Writes the output-order page's template to the path; the row below is added to that
            // sheet.
            Call<AddOutputOrderViewModels>("CreateExportTemplate", path);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var ws = package.Workbook.Worksheets["Dữ Liệu"];
                // Row 5 gets the product name in column 1 and the quantity 4 in column 4.
                ws.Cells[5, 1].Value = name; ws.Cells[5, 2].Value = "SP"; ws.Cells[5, 3].Value = "Gói"; ws.Cells[5, 4].Value = 4;
                package.Save();
            }

            // Arguments go to the page's private ImportFromExcel in order: the file, 1, and the
            // account name.
            var r = (ImportResult)Call<AddOutputOrderViewModels>("ImportFromExcel", path, 1, "admin");

            Assert.Equal(1, r.SuccessCount);   // the template's sample rows name products this database lacks
            using (var db = new BilliardsDatabaseEntities())
            {
                // 10 in stock minus the 4 taken out leaves 6.
                Assert.Equal(6, db.Product_Categorys.Single(p => p.Id == id).Quantity);
                // One stock-out slip of 4 must exist for the product, written by the import.
                Assert.Equal(1, db.Output_Product_Orders.Count(o => o.Id_Product == id && o.Quantity == 4));
            }
        }

        /// <summary>
        /// A quantity of 2.5 is not a whole count: the row must be skipped, leaving stock and slips
        /// untouched.
        /// </summary>
        [Fact]
        public void Output_order_import_skips_a_fractional_quantity()
        {
            TestClock.Start();
            string name = "Snack Le " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int id;
            using (var db = new BilliardsDatabaseEntities()) id = NewProduct(db, name, 100).Id;
            string path = Path.Combine(Path.GetTempPath(), name + ".xlsx");
            Call<AddOutputOrderViewModels>("CreateExportTemplate", path);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var ws = package.Workbook.Worksheets["Dữ Liệu"];
                // Written as a double, so the cell holds 2.5 rather than a rounded number.
                ws.Cells[5, 1].Value = name; ws.Cells[5, 2].Value = "SP"; ws.Cells[5, 3].Value = "Gói"; ws.Cells[5, 4].Value = 2.5;
                package.Save();
            }

            // The import result is not read; only the database state is checked.
            Call<AddOutputOrderViewModels>("ImportFromExcel", path, 1, "admin");

            using (var db = new BilliardsDatabaseEntities())
            {
                // The 100 set when the product was made is still there.
                Assert.Equal(100, db.Product_Categorys.Single(p => p.Id == id).Quantity);
                Assert.False(db.Output_Product_Orders.Any(o => o.Id_Product == id));
            }
        }

        /// <summary>
        /// The input-order exporter's file must import back through the input page into one equal
        /// order, adding its 24 to the product's 2.
        /// </summary>
        [Fact]
        public void Input_order_excel_export_imports_back()
        {
            TestClock.Start();
            string name = "Bia Test " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int id;
            using (var db = new BilliardsDatabaseEntities()) id = NewProduct(db, name, 2).Id;
            string path = Path.Combine(Path.GetTempPath(), name + ".xlsx");
            // The order is never saved; it exists only in the exported file. 24 at 8000 each gives
            // the 192000 order total.
            var order = new Input_Orders { Suppier_Name = "NCC Excel", Product_Name = name, Unit_Product = "Lon", Product_Quantity = 24,
                Price_Unit = 8000, Price_Order = 192000, Paid_Or_No = 1, Created_Date = DateTime.Now, Staff_Name = "admin" };
            // The period runs from today to tomorrow, and the Club_Info supplies the club name for
            // the export.
            InputOrderExcelExporter.ExportToExcel(new ObservableCollection<Input_Orders> { order }, DateTime.Today, DateTime.Today.AddDays(1),
                path, new Club_Info { Club_Name = "CLB Test" });

            var r = (ImportResult)Call<AddInputOrderViewModels>("ImportFromExcel", path, 1, "admin");

            Assert.Equal(1, r.SuccessCount);
            using (var db = new BilliardsDatabaseEntities())
            {
                var o = db.Input_Orders.Single(x => x.Id_Product == id);
                // All six fields are checked in one tuple; the cast keeps the expected last
                // element a byte, as Paid_Or_No's value is.
                Assert.Equal(("NCC Excel", "Lon", 24, 8000, 192000, (byte)1),
                    (o.Suppier_Name, o.Unit_Product, o.Product_Quantity.Value, o.Price_Unit.Value, o.Price_Order.Value, o.Paid_Or_No.Value));
                // 2 in stock plus 24 imported gives 26.
                Assert.Equal(26, db.Product_Categorys.Single(p => p.Id == id).Quantity);
            }
        }

        /// <summary>
        /// Roles without stock or menu permission get Status false from both handlers.
        /// </summary>
        [Fact]
        public void Stock_handlers_refuse_accounts_without_stock_permission()
        {
            // The request carries no prices: the refusal comes from the role before the order is
            // looked at.
            var r = SupplierInputService.Execute("input_order_add", J(new InputOrderRequest
            {
                Suppier_Name = "NCC", Product_Name = "X", Unit_Product = "Chai", Product_Quantity = 1
            }), "staff", "Thu Ngân");
            Assert.False(r.Status);
            // MenuManageService.Execute takes the role but no account name.
            Assert.False(MenuManageService.Execute("unit_add", J(new UnitRequest { Unit_Name = "Lon" }), "Phó Giám Đốc").Status);
        }

        /// <summary>
        /// The order of steps matters: the category exists before a product names it, the LyTest
        /// unit before the product and ingredient use it, and the category is deleted only after
        /// its product.
        /// </summary>
        [Fact]
        public void Menu_handlers_add_edit_delete_unit_category_product_ingredient()
        {
            string k = Guid.NewGuid().ToString("N").Substring(0, 6);
            MenuManageService.Execute("unit_add", J(new UnitRequest { Unit_Name = "ThungTest" + k }), Director);
            using (var db = new BilliardsDatabaseEntities())
            {
                // Single fails if the add wrote no row or more than one.
                var unit = db.Unit_Product.Single(u => u.Unit_Name == "ThungTest" + k);
                MenuManageService.Execute("unit_edit", J(new UnitRequest { Id = unit.Id, Unit_Name = "ThungTest2" + k }), Director);
            }
            using (var db = new BilliardsDatabaseEntities())
            {
                var unit = db.Unit_Product.Single(u => u.Unit_Name == "ThungTest2" + k);
                MenuManageService.Execute("unit_delete", J(new UnitRequest { Id = unit.Id }), Director);
                // Neither the first nor the renamed unit name may remain once the delete runs.
                Assert.False(new BilliardsDatabaseEntities().Unit_Product.Any(u => u.Unit_Name.StartsWith("ThungTest") && u.Unit_Name.EndsWith(k)));
            }

            MenuManageService.Execute("category_add", J(new CategoryRequest { Vn_Category_Name = "DM Test" + k, Kr_Category_Name = "DM Test" + k }), Director);
            // The category's Id is read by name, since the add handler's result is not read.
            int catId = new BilliardsDatabaseEntities().Menu_Categorys.Single(c => c.Vn_Category_Name == "DM Test" + k).Id;
            MenuManageService.Execute("category_edit", J(new CategoryRequest { Id = catId, Vn_Category_Name = "DM Test 2" + k, Kr_Category_Name = "DM Test 2" + k }), Director);
            Assert.Equal("DM Test 2" + k, new BilliardsDatabaseEntities().Menu_Categorys.Single(c => c.Id == catId).Vn_Category_Name);

            MenuManageService.Execute("unit_add", J(new UnitRequest { Unit_Name = "LyTest" + k }), Director);
            // The product names its unit by the unit's name, and its category by Id; the price
            // 20000 is changed to 25000 by the edit.
            MenuManageService.Execute("menu_add", J(new MenuProductRequest { Vn_Product_Name = "Mon Test" + k, Kr_Product_Name = "Mon Test" + k, Id_Category = catId, Unit_Product = "LyTest" + k, Price_Ouput = 20000, Active = 1 }), Director);
            int prodId = new BilliardsDatabaseEntities().Product_Categorys.Single(p => p.Vn_Product_Name == "Mon Test" + k).Id;
            MenuManageService.Execute("menu_edit", J(new MenuProductRequest { Id = prodId, Vn_Product_Name = "Mon Test" + k, Kr_Product_Name = "Mon Test" + k, Id_Category = catId, Unit_Product = "LyTest" + k, Price_Ouput = 25000, Active = 1 }), Director);
            Assert.Equal(25000, new BilliardsDatabaseEntities().Product_Categorys.Single(p => p.Id == prodId).Price_Ouput);
            // The delete request carries only the Id.
            MenuManageService.Execute("menu_delete", J(new MenuProductRequest { Id = prodId }), Director);
            Assert.False(new BilliardsDatabaseEntities().Product_Categorys.Any(p => p.Id == prodId));

            // The ingredient takes unit Ids, here the LyTest unit for both its own and its charge
            // unit.
            int unitId = new BilliardsDatabaseEntities().Unit_Product.Single(u => u.Unit_Name == "LyTest" + k).Id;
            MenuManageService.Execute("ingredient_add", J(new IngredientRequest { Name_Ingredient = "NVL Test" + k, Id_Unit_Ingredient = unitId, Id_Unit_Charge = unitId, Quantity_Charge = 1, Current_Quantity = 5 }), Director);
            int ingId = new BilliardsDatabaseEntities().Ingredients.Single(i => i.Name_Ingredient == "NVL Test" + k).Id;
            MenuManageService.Execute("ingredient_edit", J(new IngredientRequest { Id = ingId, Name_Ingredient = "NVL Test 2" + k, Id_Unit_Ingredient = unitId, Id_Unit_Charge = unitId, Quantity_Charge = 1, Current_Quantity = 5 }), Director);
            Assert.Equal("NVL Test 2" + k, new BilliardsDatabaseEntities().Ingredients.Single(i => i.Id == ingId).Name_Ingredient);
            MenuManageService.Execute("ingredient_delete", J(new IngredientRequest { Id = ingId }), Director);
            Assert.False(new BilliardsDatabaseEntities().Ingredients.Any(i => i.Id == ingId));

            // Deleting the category last, after its product is gone.
            MenuManageService.Execute("category_delete", J(new CategoryRequest { Id = catId }), Director);
            Assert.False(new BilliardsDatabaseEntities().Menu_Categorys.Any(c => c.Id == catId));
        }

        /// <summary>
        /// A product holding 10 uses 20 of an ingredient holding 500 per unit sold; 3 are sold, a
        /// sheet is created, counted values are saved and applied, and the stock must take the
        /// counted values.
        /// </summary>
        [Fact]
        public void Stocktake_uses_recipe_for_sales_and_apply_sets_counted_quantities()
        {
            // The program starts its clock in App.OnStartup; offline, with no saved offset, it takes the machine time.
            TestClock.Start();
            int prodId, ingId;
            using (var db = new BilliardsDatabaseEntities())
            {
                prodId = NewProduct(db, "Ca Phe Test Kho", 10).Id;
                var ing = new Ingredient { Name_Ingredient = "Hat Ca Phe Test", Current_Quantity = 500 };
                db.Ingredients.Add(ing);
                db.SaveChanges();
                ingId = ing.Id;
                // The recipe: each product sold uses 20 of the ingredient.
                db.ProductIngredients.Add(new ProductIngredient { Id_Product = prodId, Id_Ingredient = ingId, Use_Quantity = 20, Created_Date = DateTime.Now, Edited_Date = DateTime.Now });
                // Sold just now, inside the sheet's period (from the start date, or from the end of the last applied sheet).
                db.Ouput_Orders.Add(new Ouput_Orders { Id_Product = prodId, Product_Name = "Ca Phe Test Kho", Product_Quantity = 3, Created_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddSeconds(-1) });
                // Product, ingredient, recipe and sale are all saved before the sheet is made.
                db.SaveChanges();
            }

            // The sheet starts two days back as a yyyy-MM-dd string, so the sale one second ago
            // falls inside it.
            var created = StocktakeService.Execute("stocktake_create", J(new StocktakeRequest { Start_Date = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd") }), "admin", Director);
            // Err_Content becomes the assertion message if creation fails.
            Assert.True(created.Status, created.Err_Content);
            var sheet = (StocktakeSheetDetailDto)created.Data;
            var ingLine = sheet.Lines.Single(l => l.Id_Ingredient == ingId);
            // 3 sold times 20 per unit is 60, compared to 3 decimal places.
            Assert.Equal(60, ingLine.Sold, 3);   // 3 sold × 20 per cup
            var prodLine = sheet.Lines.Single(l => l.Id_Product == prodId);

            // Counted values are saved per sheet line Id, not per product or ingredient Id.
            StocktakeService.Execute("stocktake_save", J(new StocktakeRequest
            {
                Id = sheet.Sheet.Id,
                Lines = new System.Collections.Generic.List<StocktakeLineInput>
                {
                    new StocktakeLineInput { Id = prodLine.Id, Actual = 7 },
                    new StocktakeLineInput { Id = ingLine.Id, Actual = 420.5 }
                }
            }), "admin", Director);
            // Its Status is not read: after the save, Apply refreshes the WPF cache (WpfCacheRefresher names
            // System.Windows.Application), which cannot load under Mono. The saved sheet and stock prove the job.
            StocktakeService.Execute("stocktake_apply", J(new StocktakeRequest { Id = sheet.Sheet.Id, Confirm = true }), "admin", Director);

            using (var db = new BilliardsDatabaseEntities())
            {
                // Status 1 marks the sheet as applied.
                Assert.Equal(1, (int)db.Stocktake_Sheets.Single(s => s.Id == sheet.Sheet.Id).Status);   // applied
                // The counted 7 replaces the 10 in stock; it is not subtracted from it.
                Assert.Equal(7, db.Product_Categorys.Single(p => p.Id == prodId).Quantity);
                // The counted 420.5 replaces the 500, fractions kept.
                Assert.Equal(420.5, db.Ingredients.Single(i => i.Id == ingId).Current_Quantity);
            }
        }

        /// <summary>
        /// The ingredient page's search must not reload on CanExecute, must filter on a run, and
        /// must show all rows for a blank key.
        /// </summary>
        [Fact]
        public void Ingredient_search_keeps_the_list_until_run_and_an_empty_search_shows_all()
        {
            string name = "Duong Test " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = new BilliardsDatabaseEntities())
            {
                db.Ingredients.Add(new Ingredient { Name_Ingredient = name, Created_Date = DateTime.Now, Edited_Date = DateTime.Now });
                db.SaveChanges();
            }
            // Unlike the other tests, the view model's constructor runs here.
            var vm = new AddIngredientListViewModels();
            // The load command fills List_Ingredient; the reference below marks that first list.
            vm.WindowLoaded.Execute(null);
            var shown = vm.List_Ingredient;

            // WPF asks CanExecute on every requery; a reload there would drop the grid's chosen row.
            Assert.True(vm.Auto_Search_Ingredient.CanExecute(null));
            // Same instance, not only equal contents: CanExecute must not have replaced the
            // collection.
            Assert.Same(shown, vm.List_Ingredient);

            vm.Search_Ingredient_Key = name;
            vm.Auto_Search_Ingredient.Execute(null);
            // The unique name makes the search match exactly this one row.
            Assert.Equal(name, vm.List_Ingredient.Single().Name_Ingredient);
            // A key of only a space counts as empty, so the run must bring back as many rows as
            // the first load.
            vm.Search_Ingredient_Key = " ";
            vm.Auto_Search_Ingredient.Execute(null);
            Assert.Equal(shown.Count, vm.List_Ingredient.Count);
        }
    }
}
