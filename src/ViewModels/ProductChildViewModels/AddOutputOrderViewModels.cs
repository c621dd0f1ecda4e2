/*
 * Records stock-out slips that take stock away from catalog products or from ingredients, and also
 * edits, deletes, filters, exports and imports them. Typing in Product_Name restarts a 300 ms
 * DispatcherTimer. Its tick runs PerformProductSearchAsync, which fills List_Suggestion_Product.
 * Picking a suggestion writes its name back without a new search. Selecting a slip copies its
 * fields into the editable properties, and Edit_Output_Command then reads them back. WindowLoaded
 * should run before the other commands: it fills List_Inventory, List_Unit and List_Output_Orders,
 * and Add, Edit and Delete use List_Unit to turn unit names into ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Data.Entity;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Lorrovan.Models;
using Lorrovan.Helpers;
using System.Windows.Media;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Lorrovan.ViewModels.ProductChildViewModels
{
    /// <summary>
    /// Every setter below raises the change notification through BaseViewModels.OnPropertyChanged
    /// so WPF bindings refresh. Product_Name is the one exception: its setter notifies only when
    /// the text actually changes.
    /// </summary>
    internal class AddOutputOrderViewModels : BaseViewModels
    {
        #region "Private properties"
        /// <summary>
        /// Debounce timer built in the constructor. Product_Name restarts it and its tick stops it
        /// before searching, so a query runs only after 300 ms with no further edits.
        /// </summary>
        private DispatcherTimer _searchProductTimer;
        /// <summary>
        /// Token source of the latest search. A new search cancels the previous source first, so an
        /// older query that finishes late sees cancellation and does not overwrite newer
        /// suggestions.
        /// </summary>
        private CancellationTokenSource _searchCancellationTokenSource;

        #endregion
        #region "Public properties"
        /// <summary>
        /// Warehouse chosen on the form. Add and Edit copy its Id_Inventory into Warehouse_Type
        /// only when it is not null; otherwise Add keeps 0 and Edit keeps the slip's old value.
        /// </summary>
        private Inventory _Selected_Inventory;
        public Inventory Selected_Inventory
        {
            get => _Selected_Inventory;
            set { _Selected_Inventory = value; OnPropertyChanged("Selected_Inventory"); }
        }

        private string _Product_Name;
        public string Product_Name
        {
            get => _Product_Name;
            set
            {
                // Assigning the same text again neither notifies nor restarts the timer, so a
                // re-binding with an unchanged name triggers no search.
                if (_Product_Name != value)
                {
                    _Product_Name = value;
                    OnPropertyChanged("Product_Name");

                    // Stop followed by Start resets the interval, so the tick fires 300 ms after
                    // the latest change rather than after the first. The null checks cover an
                    // assignment made before the constructor has created the timer.
                    _searchProductTimer?.Stop();
                    _searchProductTimer?.Start();
                }
            }
        }

        private string _Unit_Product;
        public string Unit_Product
        {
            get => _Unit_Product;
            set { _Unit_Product = value; OnPropertyChanged("Unit_Product"); }
        }

        private string _Reason;
        public string Reason
        {
            get => _Reason;
            set { _Reason = value; OnPropertyChanged("Reason"); }
        }

        /// <summary>
        /// Whole-unit quantity for the slip. Add and Edit stay disabled while it is zero or
        /// negative, and clearing the form resets it to 0.
        /// </summary>
        private int _Product_Quantity;
        public int Product_Quantity
        {
            get => _Product_Quantity;
            set { _Product_Quantity = value; OnPropertyChanged("Product_Quantity"); }
        }

        /// <summary>
        /// Starts hidden. Only a search that returns at least one suggestion makes it Visible, and
        /// picking a suggestion hides it again.
        /// </summary>
        private Visibility _Show_Result_Products = Visibility.Hidden;
        public Visibility Show_Result_Products
        {
            get => _Show_Result_Products;
            set { _Show_Result_Products = value; OnPropertyChanged("Show_Result_Products"); }
        }
        /// <summary>
        /// Captured once at construction. Each ToShortDateString / Convert.ToDateTime round trip
        /// below uses it so that the same culture formats and parses, which drops the time part and
        /// yields midnight of that day.
        /// </summary>
        private CultureInfo Current_Culture = CultureInfo.CurrentCulture;
        /// <summary>
        /// Filled by WindowLoaded with two fixed entries whose Id_Inventory values 0 and 1 are the
        /// Warehouse_Type codes stored on slips.
        /// </summary>
        private ObservableCollection<Inventory> _List_Inventory;
        public ObservableCollection<Inventory> List_Inventory
        {
            get => _List_Inventory;
            set { _List_Inventory = value; OnPropertyChanged("List_Inventory"); }
        }

        /// <summary>
        /// Loaded from the Unit_Product table in WindowLoaded. Add, Edit and Delete match a slip's
        /// unit name against it to get the unit id used to pick the conversion rule.
        /// </summary>
        private ObservableCollection<Unit_Product> _List_Unit;
        public ObservableCollection<Unit_Product> List_Unit
        {
            get => _List_Unit;
            set { _List_Unit = value; OnPropertyChanged("List_Unit"); }
        }

        /// <summary>
        /// Replaced wholesale by WindowLoaded, the filter, the export and a successful import. Add
        /// appends to it and Delete removes from it in place without re-querying.
        /// </summary>
        private ObservableCollection<Output_Product_Orders> _List_Output_Orders;
        public ObservableCollection<Output_Product_Orders> List_Output_Orders
        {
            get => _List_Output_Orders;
            set { _List_Output_Orders = value; OnPropertyChanged("List_Output_Orders"); }
        }

        /// <summary>
        /// Last picked suggestion. Add and Edit read Id_Ingredient from it to decide whether the
        /// slip also deducts an ingredient.
        /// </summary>
        private Suggestion_Product _Selected_Suggestion_Product;
        public Suggestion_Product Selected_Suggestion_Product
        {
            get => _Selected_Suggestion_Product;
            // A suggestion with a non-empty name writes _Product_Name directly and raises the
            // change itself. This bypasses the Product_Name setter, so the timer is not restarted
            // and the chosen text is not searched again. Setting null, as the form reset does,
            // only notifies.
            set
            {
                _Selected_Suggestion_Product = value;
                OnPropertyChanged("Selected_Suggestion_Product");

                if (_Selected_Suggestion_Product != null && !string.IsNullOrEmpty(_Selected_Suggestion_Product.Name_Product))
                {
                    // Cancels a search queued by earlier typing; otherwise its tick would run 300
                    // ms later and reopen the suggestion list for the chosen text.
                    _searchProductTimer?.Stop();

                    _Product_Name = _Selected_Suggestion_Product.Name_Product;

                    Show_Result_Products = Visibility.Hidden;
                    OnPropertyChanged("Product_Name");
                }
            }
        }
        private ObservableCollection<Suggestion_Product> _List_Suggestion_Product;
        public ObservableCollection<Suggestion_Product> List_Suggestion_Product
        {
            get => _List_Suggestion_Product;
            set { _List_Suggestion_Product = value; OnPropertyChanged("List_Suggestion_Product"); }
        }
        /// <summary>
        /// Both bounds start at the clock's current time. WindowLoaded replaces them with the
        /// current business-day window once club hours are known.
        /// </summary>
        private DateTime _Start_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;
        public DateTime Start_Filter_Date
        {
            get => _Start_Filter_Date;
            set { _Start_Filter_Date = value; OnPropertyChanged("Start_Filter_Date"); }
        }

        private DateTime _End_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;
        public DateTime End_Filter_Date
        {
            get => _End_Filter_Date;
            set { _End_Filter_Date = value; OnPropertyChanged("End_Filter_Date"); }
        }

        private Output_Product_Orders _Selected_Output_Item;
        public Output_Product_Orders Selected_Output_Item
        {
            get => _Selected_Output_Item;
            // A non-null selection fills the form from the slip so Edit_Output_Command can change
            // it. Setting null, as Edit does after saving, only notifies.
            set
            {
                _Selected_Output_Item = value;
                OnPropertyChanged("Selected_Output_Item");

                if (Selected_Output_Item != null)
                {
                    try
                    {
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // A slip without Id_Product, or whose product no longer exists, gives
                            // null here, and the stored Product_Name is used instead of the
                            // catalog name.
                            var p_item = db.Product_Categorys.Where(c => c.Id == Selected_Output_Item.Id_Product).FirstOrDefault();
                            // The unit is looked up by the slip's own unit name, so both branches
                            // below end with that name, as matched by the database.
                            var u_item = db.Unit_Product.Where(c => c.Unit_Name == Selected_Output_Item.Unit_Product).FirstOrDefault();
                            // Assigning through the setters raises the change notifications that
                            // the bound controls need on the UI thread.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (p_item != null)
                                {
                                    // Going through the setter restarts the search timer. The
                                    // Selected_Suggestion_Product assignment further down stops it
                                    // again when the slip has a stored name.
                                    Product_Name = p_item.Vn_Product_Name;
                                }
                                else
                                {
                                    Product_Name = Selected_Output_Item.Product_Name;
                                }

                                if (u_item != null)
                                {
                                    Unit_Product = u_item.Unit_Name;
                                }
                                else
                                {
                                    Unit_Product = Selected_Output_Item.Unit_Product;
                                }

                                if (Selected_Output_Item.Warehouse_Type.HasValue)
                                {
                                    // Matches the stored warehouse code against the two fixed
                                    // entries. The result is null when WindowLoaded has not run or
                                    // the code is neither 0 nor 1.
                                    Selected_Inventory = List_Inventory?.FirstOrDefault(x => x.Id_Inventory == Selected_Output_Item.Warehouse_Type.Value);
                                }

                                // A null stored quantity becomes 0, which keeps Edit disabled
                                // until a positive quantity is entered.
                                Product_Quantity = Selected_Output_Item.Quantity ?? 0;
                                Reason = Selected_Output_Item.Reason;

                                // The suggestion is rebuilt so that Edit knows whether the slip
                                // targets an ingredient. Id_Ingredients wins when both ids are
                                // set. Because the suggestion setter writes Name_Product into
                                // _Product_Name, a non-empty stored name replaces the catalog name
                                // assigned above.
                                if (Selected_Output_Item.Id_Ingredients.HasValue)
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Ingredient = Selected_Output_Item.Id_Ingredients,
                                        Name_Product = Selected_Output_Item.Product_Name,
                                        Id_Product = null
                                    };
                                }
                                else if (Selected_Output_Item.Id_Product.HasValue)
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Product = Selected_Output_Item.Id_Product,
                                        Name_Product = Selected_Output_Item.Product_Name,
                                        Id_Ingredient = null
                                    };
                                }
                                else
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Product = null,
                                        Name_Product = Selected_Output_Item.Product_Name,
                                        Id_Ingredient = null
                                    };
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure is logged and shown as a warning. Fields assigned before the
                        // failure keep their new values, so the form may be only partly filled.
                        Debug.WriteLine("[Selected_Output_Item] Error: " + e.Message);
                        MessageBox.Show("⚠️ Lỗi khi tải thông tin phiếu xuất:\n\n" + e.Message,
                            "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        #endregion

        #region "Event RelayCommand"

        /// <summary>
        /// Each command is built in the constructor as a RelayCommand whose first delegate decides
        /// whether it is enabled and whose second does the work.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Create_Export_Template_Command { get; set; }
        public ICommand Output_Order_Filter { get; set; }
        public ICommand Add_Output_Command { get; set; }
        public ICommand Edit_Output_Command { get; set; }
        public ICommand Export_Excel_Command { get; set; }
        public ICommand Import_Excel_Command { get; set; }
        public ICommand Delete_Output_Command { get; set; }

        #endregion

        #region "Methods"

        /// <summary>
        /// Runs the suggestion query off the UI thread and publishes at most 10 combined product
        /// and ingredient matches. The debounce tick calls it with the current Product_Name.
        /// </summary>
        private async Task PerformProductSearchAsync(string searchText)
        {
            // Empty or null text clears and hides the suggestions without querying, which is what
            // happens after the form is reset.
            if (string.IsNullOrEmpty(searchText))
            {
                Show_Result_Products = Visibility.Hidden;
                List_Suggestion_Product = new ObservableCollection<Suggestion_Product>();
                return;
            }

            try
            {
                // Cancelling the previous source makes an earlier search, still running, drop its
                // results at its next token check.
                _searchCancellationTokenSource?.Cancel();
                _searchCancellationTokenSource = new CancellationTokenSource();
                var token = _searchCancellationTokenSource.Token;

                // The queries go through the shared DataProvider context on a thread-pool thread,
                // and the token is passed so a search cancelled before it starts never runs.
                var results = await Task.Run(() =>
                {
                    // Cancellation is checked only between steps. A query already sent finishes,
                    // and only the work after it is skipped.
                    token.ThrowIfCancellationRequested();

                    string lowerSearchText = searchText.ToLower();

                    // Products whose Vietnamese name contains the text, compared
                    // case-insensitively, capped at 10. The product id goes into Id_Product.
                    var productQuery = DataProvider.Ins.Data.Product_Categorys
                        .Where(z => z.Vn_Product_Name.ToLower().Contains(lowerSearchText))
                        .Select(z => new Suggestion_Product { Id_Product = (int?)z.Id, Name_Product = z.Vn_Product_Name, Id_Ingredient = null })
                        .Take(10)
                        .ToList();

                    token.ThrowIfCancellationRequested();

                    // Ingredients get the display prefix "NVL- " and their id in Id_Ingredient.
                    // Add and Edit use that id, not the name, to find the ingredient.
                    var ingredientQuery = DataProvider.Ins.Data.Ingredients
                        .Where(z => z.Name_Ingredient.ToLower().Contains(lowerSearchText))
                        .Select(z => new Suggestion_Product { Id_Ingredient = (int?)z.Id, Name_Product = "NVL- " + z.Name_Ingredient, Id_Product = null })
                        .Take(10) // Giới hạn ở 10
                        .ToList();

                    token.ThrowIfCancellationRequested();

                    // Kết hợp và lọc bỏ trùng lặp
                    var combinedResults = productQuery.Concat(ingredientQuery);

                    // Deduplicates by key: ING_ plus id, PRD_ plus id, or NAME_ plus the trimmed
                    // name when neither id is positive. Products come first, so ingredients appear
                    // only in the places left over: with 4 product and 10 ingredient matches the
                    // list holds 4 products and 6 ingredients.
                    var finalResults = combinedResults
                        .GroupBy(x =>
                        {
                            if (x.Id_Ingredient.HasValue && x.Id_Ingredient.Value > 0)
                                return $"ING_{x.Id_Ingredient.Value}";

                            if (x.Id_Product.HasValue && x.Id_Product.Value > 0)
                                return $"PRD_{x.Id_Product.Value}";

                            return "NAME_" + x.Name_Product?.Trim();
                        })
                        .Select(g => g.First())
                        .Take(10)
                        .ToList();

                    return finalResults;
                }, token);

                // A newer search may have started during the await. If so, this one's results are
                // stale and are discarded.
                if (token.IsCancellationRequested)
                    return;

                // Replaces the collection rather than editing it, and shows the list only when the
                // result is non-empty.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    List_Suggestion_Product = new ObservableCollection<Suggestion_Product>(results);
                    Show_Result_Products = results.Count > 0 ? Visibility.Visible : Visibility.Hidden;
                });
            }
            catch (OperationCanceledException)
            {
                // Hủy hợp lệ, bỏ qua
            }
            catch (Exception ex)
            {
                // Other errors are only written to debug output, and the previous suggestions stay
                // on screen.
                Debug.WriteLine("[PerformProductSearchAsync] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the search timer and every command. No data is loaded here; that waits for
        /// WindowLoaded.
        /// </summary>
        public AddOutputOrderViewModels()
        {
            // Khởi tạo Timer tìm kiếm (300ms một lần)
            _searchProductTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Stopping first makes each pause in typing produce exactly one search. A new
            // keystroke restarts the timer for the next one.
            _searchProductTimer.Tick += async (s, e) =>
            {
                _searchProductTimer.Stop();
                await PerformProductSearchAsync(Product_Name);
            };

            #region Xóa phiếu xuất
            // Deletes a slip and puts its quantity back into product or ingredient stock.
            Delete_Output_Command = new RelayCommand<object>((p) =>
            {
                // The command stays disabled unless the parameter is a slip.
                if (p == null || !(p is Output_Product_Orders))
                    return false;

                try
                {
                    // The shared login view model is read from the application resources, so
                    // no window is created on each requery.
                    var User_Login_VM = Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;

                    // Permission is checked against Id_Login, the logged-in account, even when a
                    // sale user id is set.
                    int? Id_Staff = User_Login_VM.Id_Login;

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var staff = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        // Only a user whose Role equals 1 enables deletion. A missing user, any
                        // other role or any exception disables it.
                        if (staff != null && (int?)staff.Role == 1)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }, (p) =>
            {
                try
                {
                    // The cast yields null for anything that is not a slip, which is reported
                    // below instead of throwing.
                    Output_Product_Orders orderToDelete = p as Output_Product_Orders;

                    if (orderToDelete == null)
                    {
                        MessageBox.Show("❌ Không xác định được phiếu xuất cần xóa!", "Lỗi",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // The execute step reads the login state from the DataContext of a newly
                        // constructed LoginWindow and repeats the role-1 check before changing any
                        // data.
                        var User_Login = new LoginWindow();
                        var User_Login_VM = User_Login.DataContext as LoginWindowViewModels;

                        int? Id_Staff = User_Login_VM.Id_Login;
                        var staff = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();

                        if (staff == null || (int?)staff.Role != 1)
                        {
                            MessageBox.Show("⛔ Bạn không có quyền xóa phiếu xuất!\n\n" +
                                "Chỉ Giám Đốc mới được phép xóa phiếu xuất kho.",
                                "Không Có Quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Nothing changes unless the user answers Yes. The dialog shows the slip's
                        // product, quantity, unit, reason, date and staff.
                        var result = MessageBox.Show(
                            $"⚠️ BẠN CHẮC CHẮN MUỐN XÓA PHIẾU XUẤT NÀY?\n\n" +
                            $"📦 Sản phẩm: {orderToDelete.Product_Name}\n" +
                            $"📊 Số lượng: {orderToDelete.Quantity} {orderToDelete.Unit_Product}\n" +
                            $"📝 Lý do: {orderToDelete.Reason}\n" +
                            $"📅 Ngày xuất: {orderToDelete.Created_Date:dd/MM/yyyy HH:mm}\n" +
                            $"👤 Người xuất: {orderToDelete.Staff_Name}\n\n" +
                            $"⚠️ Hành động này KHÔNG THỂ HOÀN TÁC!\n" +
                            $"✅ Hệ thống sẽ CỘNG LẠI số lượng vào kho.",
                            "Xác Nhận Xóa Phiếu Xuất",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning
                        );

                        if (result != MessageBoxResult.Yes)
                            return;

                        // The product's stock is returned by adding the slip quantity, with nulls
                        // read as 0. For example, stock 7 and a slip of 3 give 10.
                        if (orderToDelete.Id_Product.HasValue)
                        {
                            var product = db.Product_Categorys.Where(c => c.Id == orderToDelete.Id_Product).FirstOrDefault();
                            if (product != null)
                            {
                                int cur = product.Quantity ?? 0;
                                int ret = orderToDelete.Quantity ?? 0;
                                product.Quantity = cur + ret;
                                Debug.WriteLine($"[Delete_Output] Cộng lại tồn kho: {product.Vn_Product_Name} ({cur} + {ret} = {product.Quantity})");
                            }
                        }

                        // A slip can carry both a product id and an ingredient id, and in that
                        // case both stocks are restored.
                        if (orderToDelete.Id_Ingredients.HasValue)
                        {
                            var ing = db.Ingredients.Where(c => c.Id == orderToDelete.Id_Ingredients).FirstOrDefault();
                            if (ing != null)
                            {
                                double cur = ing.Current_Quantity ?? 0;
                                var u = List_Unit.Where(c => c.Unit_Name == orderToDelete.Unit_Product).FirstOrDefault();
                                // The unit is matched the same way as when the slip was created. A
                                // quantity in the ingredient's own unit is returned multiplied by
                                // Quantity_Charge. When the unit matches neither, nothing is
                                // returned. If the slip's unit is not in List_Unit, u is null and
                                // nothing is returned.
                                if (u != null && ing.Id_Unit_Ingredient == u.Id)
                                {
                                    // For example, a slip of 2 in the ingredient's own unit with
                                    // Quantity_Charge 12 adds 24 to Current_Quantity.
                                    cur += (double)orderToDelete.Quantity.Value * ing.Quantity_Charge.Value;
                                }
                                else if (u != null && ing.Id_Unit_Charge == u.Id)
                                {
                                    cur += orderToDelete.Quantity.Value;
                                }
                                // The value is assigned even when no unit matched, in which case
                                // it is written back unchanged.
                                ing.Current_Quantity = cur;
                            }
                        }

                        // The slip is reloaded by Id in this context so that it can be removed.
                        // The stock changes and the removal are saved by one SaveChanges call. If
                        // the slip is not found, nothing is saved and the stock changes are
                        // dropped with the context.
                        var order = db.Output_Product_Orders.Where(c => c.Id == orderToDelete.Id).FirstOrDefault();
                        if (order != null)
                        {
                            db.Output_Product_Orders.Remove(order);
                            db.SaveChanges();

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Removes the slip from the list only after the database save has
                                // succeeded.
                                List_Output_Orders.Remove(orderToDelete);
                            });

                            MessageBox.Show(
                                $"✅ Đã xóa phiếu xuất thành công!\n\n" +
                                $"📦 Sản phẩm: {orderToDelete.Product_Name}\n" +
                                $"📈 Đã cộng lại tồn kho: {orderToDelete.Quantity} {orderToDelete.Unit_Product}",
                                "Xóa Thành Công",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information
                            );
                        }
                        else
                        {
                            MessageBox.Show("❌ Không tìm thấy phiếu xuất trong database!", "Lỗi",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("❌ Lỗi khi xóa phiếu xuất:\n\n" + ex.Message, "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            #endregion

            #region "Tạo Template Excel"

            // Always enabled. It asks for a path, writes the two-sheet import template there, and
            // offers to open it.
            Create_Export_Template_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    var saveDialog = new SaveFileDialog
                    {
                        Filter = "Excel Files|*.xlsx",
                        Title = "Lưu file Template Xuất Kho",
                        FileName = "Template_XuatKho.xlsx"
                    };

                    // A cancelled dialog or an empty file name does nothing.
                    if (saveDialog.ShowDialog() == true && !string.IsNullOrEmpty(saveDialog.FileName))
                    {
                        CreateExportTemplate(saveDialog.FileName);

                        var openResult = MessageBox.Show(
                            $"✅ Đã tạo file template thành công!\n\n" +
                            $"📁 Đường dẫn: {saveDialog.FileName}\n\n" +
                            $"📋 File gồm 2 sheet:\n" +
                            $"   • Sheet 1: Hướng dẫn chi tiết\n" +
                            $"   • Sheet 2: Dữ liệu mẫu\n\n" +
                            $"Bạn có muốn mở file ngay không?",
                            "Tạo Template Thành Công",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information
                        );

                        if (openResult == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // Opens the file by path with its associated program. A failure to
                                // open only warns; the template is already written.
                                Process.Start(saveDialog.FileName);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("⚠️ Không thể mở file:\n" + ex.Message,
                                    "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("❌ Lỗi khi tạo file template:\n\n" + ex.Message,
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            #endregion

            // Prepares the screen's data: the fixed warehouses, the units, and the slips of the
            // current business day.
            WindowLoaded = new RelayCommand<Window>(p => { return true; }, p =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Ids 0 and 1 are the Warehouse_Type codes that Add writes and that the import
                    // maps to.
                    List_Inventory = new ObservableCollection<Inventory>();
                    Inventory inventory1 = new Inventory { Id_Inventory = 0, Name_Inventory = "Kho Bar/Thu Ngân" };
                    Inventory inventory2 = new Inventory { Id_Inventory = 1, Name_Inventory = "Kho Bếp" };
                    List_Inventory.Add(inventory1);
                    List_Inventory.Add(inventory2);

                    // Units are loaded before the Club_Info check, so List_Unit is filled even
                    // when opening hours are missing.
                    List_Unit = new ObservableCollection<Unit_Product>(db.Unit_Product);

                    try
                    {
                        // SingleOrDefault throws when there is more than one Club_Info row. A
                        // missing row or missing times throws on the access below. All of these
                        // end in the catch, which shows the setup message and leaves
                        // List_Output_Orders unassigned.
                        var Check_Current_Club_Info = db.Club_Info.SingleOrDefault();
                        TimeSpan Start_Time = Check_Current_Club_Info.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Check_Current_Club_Info.End_Time.Value.TimeOfDay;

                        DateTime Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        // Before opening time the business day is still the previous one. With
                        // opening 09:00 and closing 02:00, a current time of 01:30 on day D gives
                        // the window D-1 09:00 to D 02:00.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Check_Current_Club_Info.Start_Time.Value.TimeOfDay)
                            Check_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        // Formatting and parsing with the same culture strips the time, so both
                        // values are midnight of their day.
                        DateTime Current_Date = Convert.ToDateTime(Check_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Tomorrow_Date = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        Start_Filter_Date = Current_Date + Start_Time;
                        // The end always falls on the calendar day after the start. With opening
                        // 08:00 and closing 22:00 the window runs from today 08:00 to tomorrow
                        // 22:00.
                        End_Filter_Date = Tomorrow_Date + End_Time;

                        // The constructor enumerates the query at once, while the context is still
                        // open.
                        List_Output_Orders = new ObservableCollection<Output_Product_Orders>(
                            db.Output_Product_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date)
                        );
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Cần Thiết Lập Thời Gian Mở Cửa, Đóng Cửa !");
                    }
                }
            });

            // Widens the chosen dates to whole business days. The start date gets the opening time
            // and the end date gets the closing time. A close that does not fall after the start
            // (a club closing after midnight, one day chosen) ends on the next day.
            Output_Order_Filter = new RelayCommand<TextBlock>(p =>
            {
                // Always enabled. The club-hour check happens inside the execute step.
                return true;
            }, p =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var Check_Current_Club_Info = db.Club_Info.SingleOrDefault();
                    // Without a Club_Info row or either time, the message is shown and the dates
                    // and list keep their current values.
                    if (Check_Current_Club_Info == null || !Check_Current_Club_Info.Start_Time.HasValue || !Check_Current_Club_Info.End_Time.HasValue)
                    {
                        MessageBox.Show("Cần Thiết Lập Thời Gian Mở Cửa, Đóng Cửa !");
                        return;
                    }
                    TimeSpan Start_Time = Check_Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan End_Time = Check_Current_Club_Info.End_Time.Value.TimeOfDay;

                    // Only the date part of each picked value is kept, and the opening and closing
                    // times are added to it.
                    Start_Filter_Date = Convert.ToDateTime(Start_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Start_Time;
                    End_Filter_Date = Convert.ToDateTime(End_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + End_Time;
                    // A second run on an already widened window gives the same result: the end
                    // date then already lies after the start, so no further day is added.
                    if (End_Filter_Date <= Start_Filter_Date) End_Filter_Date = End_Filter_Date.AddDays(1);

                    List_Output_Orders = new ObservableCollection<Output_Product_Orders>(
                        db.Output_Product_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date)
                    );
                }
            });

            // Refreshes the list for the picked dates, using the same widening as the filter, then
            // writes it to a chosen file. A missing Club_Info row or missing times fail inside the
            // try and show as an export error.
            Export_Excel_Command = new RelayCommand<TextBlock>(p =>
            {
                return true;
            }, p =>
            {
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var Check_Current_Club_Info = db.Club_Info.SingleOrDefault();
                        TimeSpan Start_Time = Check_Current_Club_Info.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Check_Current_Club_Info.End_Time.Value.TimeOfDay;

                        Start_Filter_Date = Convert.ToDateTime(Start_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Start_Time;
                        End_Filter_Date = Convert.ToDateTime(End_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + End_Time;
                        if (End_Filter_Date <= Start_Filter_Date) End_Filter_Date = End_Filter_Date.AddDays(1);

                        List_Output_Orders = new ObservableCollection<Output_Product_Orders>(
                            db.Output_Product_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date)
                        );

                        var dialog = new Microsoft.Win32.SaveFileDialog();
                        // The default file name is built from the widened window, for example
                        // BaoCaoXuatKho_ followed by the start and end dates in yyyyMMdd form.
                        dialog.Filter = "Excel | *.xlsx | Excel 2003 | *.xls";
                        dialog.FileName = $"BaoCaoXuatKho_{Start_Filter_Date:yyyyMMdd}_{End_Filter_Date:yyyyMMdd}.xlsx";

                        // A cancelled or empty dialog shows a warning. The refreshed list and
                        // dates stay as set above.
                        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
                        {
                            MessageBox.Show("Đường dẫn không hợp lệ!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Gets the refreshed list, the widened window and the club info, so the
                        // file matches what the screen now shows.
                        OutputOrderExcelExporter.ExportToExcel(
                            List_Output_Orders,
                            Start_Filter_Date,
                            End_Filter_Date,
                            dialog.FileName,
                            Check_Current_Club_Info
                        );

                        MessageBox.Show($"✅ Xuất Excel thành công!\n\nTổng: {List_Output_Orders.Count} phiếu xuất\n\nFile: {dialog.FileName}",
                            "Thành công!", MessageBoxButton.OK, MessageBoxImage.Information);

                        try
                        {
                            // A failure to open the written file is ignored, since the export
                            // itself has already succeeded.
                            Process.Start(dialog.FileName);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("❌ Lỗi xuất Excel:\n" + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            #region "Add Output Order"
            // Creates one slip from the form and deducts its stock. Product and ingredient
            // deductions are saved together with the slip, or not at all.
            Add_Output_Command = new RelayCommand<object>((p) =>
            {
                // Enabled only when a name, a unit and a positive quantity are present. Unlike
                // Edit and Delete, no role is checked.
                if (string.IsNullOrEmpty(Product_Name) || string.IsNullOrEmpty(Unit_Product))
                    return false;
                if (Product_Quantity <= 0)
                    return false;

                return true;
            }, (p) =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // When a sale user id is set, that user's id and name are recorded on the
                    // slip; otherwise the login's are.
                    var User_Login = new LoginWindow();
                    var User_Login_VM = User_Login.DataContext as LoginWindowViewModels;

                    string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                    int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                    // Matches either the Korean or the Vietnamese name, case-insensitively. Two
                    // results are enough to detect a duplicate, so no more are fetched.
                    var product_matches = db.Product_Categorys.Where
                        (c => c.Kr_Product_Name.ToLower().Equals(Product_Name.ToLower()) || c.Vn_Product_Name.ToLower().Equals(Product_Name.ToLower())).Take(2).ToList();
                    if (product_matches.Count > 1)
                    {
                        MessageBox.Show($"⚠️ Tên sản phẩm '{Product_Name}' bị TRÙNG!", "Cảnh Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // No match leaves Id_Product null: the slip is still saved, but no product
                    // stock changes.
                    var product_category = product_matches.FirstOrDefault();

                    int? Id_Product = (product_category != null) ? product_category.Id : (int?)null;

                    // Warehouse_Type starts at 0, and a blank reason becomes the default text
                    // shown.
                    Output_Product_Orders Order = new Output_Product_Orders
                    {
                        Id_Product = Id_Product,
                        Product_Name = Product_Name,
                        Quantity = Product_Quantity,
                        Id_Staff = Id_Staff,
                        Staff_Name = Staff_Name,
                        Warehouse_Type = 0,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Unit_Product = Unit_Product,
                        Reason = Reason ?? "Xuất kho"
                    };

                    if (Selected_Inventory != null)
                    {
                        Order.Warehouse_Type = (byte)Selected_Inventory.Id_Inventory;
                    }

                    if (Id_Product.HasValue)
                    {
                        // A null stock makes this lifted comparison false, and the subtraction
                        // below then leaves the stock null.
                        if (product_category.Quantity < Product_Quantity)
                        {
                            MessageBox.Show($"⚠️ Không đủ hàng trong kho!\n\n" +
                                $"Tồn kho hiện tại: {product_category.Quantity}\n" +
                                $"Số lượng xuất: {Product_Quantity}",
                                "Cảnh Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // The change is only tracked here. It is written by the SaveChanges that
                        // also inserts the slip, so any return before that leaves the stock
                        // untouched.
                        product_category.Quantity -= Product_Quantity;
                    }

                    // The ingredient branch runs only while the picked suggestion's name still
                    // equals the typed text. Editing the text after picking cuts the link to the
                    // ingredient.
                    if (Selected_Suggestion_Product != null && Selected_Suggestion_Product.Id_Ingredient.HasValue && Selected_Suggestion_Product.Name_Product == Product_Name)
                    {
                        Order.Id_Ingredients = Selected_Suggestion_Product.Id_Ingredient;

                        var ingredient = db.Ingredients.FirstOrDefault(c => c.Id == Selected_Suggestion_Product.Id_Ingredient);
                        if (ingredient != null)
                        {
                            double ingCurrentQty = ingredient.Current_Quantity ?? 0;
                            var unitItem = List_Unit.FirstOrDefault(c => c.Unit_Name == Unit_Product);
                            double deductQty = 0;

                            // If the unit is not in List_Unit, unitItem is null and the unit is
                            // treated as unmatched.
                            if (unitItem != null && ingredient.Id_Unit_Ingredient == unitItem.Id)
                            {
                                // Ingredient stock is kept in the charge unit. For example, 2
                                // units with Quantity_Charge 1000 deduct 2000.
                                deductQty = Product_Quantity * ingredient.Quantity_Charge.Value;
                            }
                            else if (unitItem != null && ingredient.Id_Unit_Charge == unitItem.Id)
                            {
                                deductQty = Product_Quantity;
                            }
                            else
                            {
                                // For a unit matching neither of the ingredient's units, the user
                                // chooses: Yes deducts the raw quantity as if it were in the
                                // charge unit, and No aborts with nothing saved.
                                var result = MessageBox.Show($"⚠️ Đơn vị tính '{Unit_Product}' không phù hợp với NVL '{ingredient.Name_Ingredient}'.\n\n" +
                                    $"Đơn vị chuẩn: {ingredient.Name_Unit_Ingredient} hoặc {ingredient.Name_Unit_Charge}\n" +
                                    $"Quy đổi: 1 {ingredient.Name_Unit_Ingredient} = {ingredient.Quantity_Charge} {ingredient.Name_Unit_Charge}\n\n" +
                                    $"Chọn 'Yes' để xuất theo đơn vị nhỏ nhất.\n" +
                                    $"Chọn 'No' để hủy.",
                                    "Đơn Vị Tính Không Phù Hợp", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                                if (result == MessageBoxResult.Yes)
                                {
                                    deductQty = Product_Quantity;
                                }
                                else
                                {
                                    return;
                                }
                            }

                            // An ingredient shortfall aborts the whole slip. The product deduction
                            // made above is discarded with the context, because SaveChanges is
                            // never reached.
                            if (ingCurrentQty < deductQty)
                            {
                                MessageBox.Show($"⚠️ Không đủ NVL trong kho!\n\n" +
                                    $"Tồn kho hiện tại: {ingCurrentQty} {ingredient.Name_Unit_Charge}\n" +
                                    $"Số lượng cần xuất: {deductQty} {ingredient.Name_Unit_Charge}",
                                    "Cảnh Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                            ingredient.Current_Quantity = ingCurrentQty - deductQty;
                        }
                    }

                    // One SaveChanges inserts the slip and commits the tracked product and
                    // ingredient changes together.
                    db.Output_Product_Orders.Add(Order);
                    db.SaveChanges();

                    // The new slip is appended whatever the current filter window, so it shows
                    // until the next refresh.
                    List_Output_Orders.Add(Order);

                    // Clearing the name restarts the search timer. The next tick sees empty text
                    // and only hides the suggestions.
                    Product_Name = null;
                    Product_Quantity = 0;
                    Unit_Product = null;
                    Reason = null;
                    Selected_Suggestion_Product = null;
                    Show_Result_Products = Visibility.Hidden;

                    MessageBox.Show("✅ Xuất kho thành công!", "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
            #endregion

            #region "Edit Output Order"
            // Replaces a selected slip: the old quantities are returned to stock, the new ones are
            // deducted, and the slip's fields are overwritten in a single save.
            Edit_Output_Command = new RelayCommand<object>((p) =>
            {
                // Besides the Add conditions, a slip must be selected, and the logged-in user's
                // Role must be 1 or 2.
                if (string.IsNullOrEmpty(Product_Name) || string.IsNullOrEmpty(Unit_Product))
                    return false;
                if (Product_Quantity <= 0)
                    return false;
                if (Selected_Output_Item == null)
                    return false;
                try
                {
                    var User_Login_VM = Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;

                    int? Id_Staff = User_Login_VM.Id_Login;

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var staff = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (staff != null && ((int?)staff.Role == 1 || (int?)staff.Role == 2))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }, (p) =>
            {
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // As in Add, the recorded staff is the sale user when one is set. The
                        // permission check below still uses Id_Login.
                        var User_Login = new LoginWindow();
                        var User_Login_VM = User_Login.DataContext as LoginWindowViewModels;

                        string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                        int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                        var staff = db.Users.FirstOrDefault(c => c.Id == User_Login_VM.Id_Login);

                        if (staff == null || ((int?)staff.Role != 1 && (int?)staff.Role != 2))
                        {
                            MessageBox.Show("⛔ Bạn không có quyền sửa phiếu xuất!\n\n" +
                                "Chỉ Giám Đốc hoặc Quản Lý mới được phép sửa.",
                                "Không Có Quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // SingleOrDefault throws when two products share the name. The outer catch
                        // turns that into an error message, and nothing is saved.
                        var Current_Product = db.Product_Categorys
                            .Where(c =>
                                c.Kr_Product_Name.ToLower().Equals(Product_Name.ToLower()) ||
                                c.Vn_Product_Name.ToLower().Equals(Product_Name.ToLower())
                            ).SingleOrDefault();

                        int? New_Id_Product = (Current_Product == null) ? (int?)null : Current_Product.Id;

                        // The old quantity goes back to the old product first. A null on either
                        // side of this nullable addition gives null.
                        if (Selected_Output_Item.Id_Product.HasValue)
                        {
                            var oldProduct = db.Product_Categorys.FirstOrDefault(c => c.Id == Selected_Output_Item.Id_Product);
                            if (oldProduct != null)
                            {
                                oldProduct.Quantity = oldProduct.Quantity + Selected_Output_Item.Quantity;
                            }
                        }

                        // The old ingredient quantity is returned using the same unit rules as
                        // Delete: the own unit is multiplied by Quantity_Charge, the charge unit
                        // is added as is, and any other unit adds nothing.
                        if (Selected_Output_Item.Id_Ingredients.HasValue)
                        {
                            var oldIng = db.Ingredients.FirstOrDefault(c => c.Id == Selected_Output_Item.Id_Ingredients);
                            if (oldIng != null)
                            {
                                double oldCurrentQty = oldIng.Current_Quantity ?? 0;
                                var unitItem = List_Unit.FirstOrDefault(c => c.Unit_Name == Selected_Output_Item.Unit_Product);
                                if (oldIng.Id_Unit_Ingredient == unitItem.Id)
                                {
                                    oldCurrentQty = oldCurrentQty + ((double)Selected_Output_Item.Quantity.Value * oldIng.Quantity_Charge.Value);
                                }
                                else if (oldIng.Id_Unit_Charge == unitItem.Id)
                                {
                                    oldCurrentQty = oldCurrentQty + Selected_Output_Item.Quantity.Value;
                                }
                                oldIng.Current_Quantity = oldCurrentQty;
                            }
                        }

                        // Because the restore above runs first, editing a slip without changing
                        // its product checks against the restored stock. For example, stock 8 with
                        // an old slip of 5 and a new quantity of 6 becomes 13, passes, and ends at
                        // 7.
                        if (New_Id_Product.HasValue)
                        {
                            if (Current_Product.Quantity < Product_Quantity)
                            {
                                MessageBox.Show($"⚠️ Không đủ hàng trong kho!\n\n" +
                                    $"Tồn kho: {Current_Product.Quantity}\n" +
                                    $"Số lượng xuất: {Product_Quantity}",
                                    "Cảnh Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                                // Returning here discards the restores as well, since nothing has
                                // been saved yet.
                                return;
                            }
                            Current_Product.Quantity -= Product_Quantity;
                        }

                        // Unlike Add, this does not require the suggestion name to match the typed
                        // name, and it does not ask about a mismatched unit.
                        if (Selected_Suggestion_Product != null && Selected_Suggestion_Product.Id_Ingredient.HasValue)
                        {
                            var current_ingredient = db.Ingredients.FirstOrDefault(c => c.Id == Selected_Suggestion_Product.Id_Ingredient);
                            if (current_ingredient != null)
                            {
                                double newIngCurrentQty = current_ingredient.Current_Quantity ?? 0;
                                var unitItem = List_Unit.FirstOrDefault(c => c.Unit_Name == Unit_Product);
                                double deductQty = 0;

                                if (current_ingredient.Id_Unit_Ingredient == unitItem.Id)
                                {
                                    deductQty = Product_Quantity * current_ingredient.Quantity_Charge.Value;
                                }
                                else if (current_ingredient.Id_Unit_Charge == unitItem.Id)
                                {
                                    deductQty = Product_Quantity;
                                }
                                else
                                {
                                    // A unit matching neither of the ingredient's units deducts
                                    // the raw quantity, as if it were in the charge unit.
                                    deductQty = Product_Quantity;
                                }

                                if (newIngCurrentQty < deductQty)
                                {
                                    MessageBox.Show($"⚠️ Không đủ NVL trong kho!\n\n" +
                                        $"Tồn kho: {newIngCurrentQty}\n" +
                                        $"Cần xuất: {deductQty}",
                                        "Cảnh Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }
                                current_ingredient.Current_Quantity = newIngCurrentQty - deductQty;
                            }
                        }

                        // Without a selected warehouse, the slip keeps its stored Warehouse_Type.
                        if (Selected_Inventory != null)
                        {
                            Selected_Output_Item.Warehouse_Type = (byte)Selected_Inventory.Id_Inventory;
                        }

                        Selected_Output_Item.Id_Product = New_Id_Product;
                        Selected_Output_Item.Product_Name = Product_Name;
                        Selected_Output_Item.Quantity = Product_Quantity;
                        Selected_Output_Item.Id_Staff = Id_Staff;
                        Selected_Output_Item.Staff_Name = Staff_Name;
                        // The slip's date is reset to now, so after editing it belongs to the
                        // current business day.
                        Selected_Output_Item.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        Selected_Output_Item.Unit_Product = Unit_Product;
                        Selected_Output_Item.Reason = Reason ?? "Xuất kho";

                        // Selecting a slip always sets a suggestion, so Id_Ingredients is normally
                        // overwritten, with null for a product-only slip.
                        if (Selected_Suggestion_Product != null)
                        {
                            Selected_Output_Item.Id_Ingredients = Selected_Suggestion_Product.Id_Ingredient;
                        }

                        // Marking the list's slip object as Modified in this context makes
                        // SaveChanges write all of its columns along with the tracked stock
                        // changes.
                        db.Entry(Selected_Output_Item).State = EntityState.Modified;
                        db.SaveChanges();

                        MessageBox.Show("✅ Đã cập nhật phiếu xuất thành công!", "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);

                        // The selection is cleared before the other fields. Setting null skips the
                        // reload block in its setter, so the form is simply emptied.
                        Selected_Output_Item = null;
                        Product_Name = null;
                        Product_Quantity = 0;
                        Unit_Product = null;
                        Reason = null;
                        Selected_Suggestion_Product = null;
                        Show_Result_Products = Visibility.Hidden;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("❌ Lỗi khi sửa phiếu xuất:\n" + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            #endregion

            #region "Import Excel"

            // Always enabled. The async execute keeps the UI responsive while ImportFromExcel runs
            // on a worker thread.
            Import_Excel_Command = new RelayCommand<object>(p => true, async (p) =>
            {
                try
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "Excel Files|*.xlsx;*.xls",
                        Title = "Chọn file Excel để import phiếu xuất kho"
                    };

                    if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.FileName))
                    {
                        // Staff details are read on the UI thread before the background step,
                        // which receives them as plain arguments.
                        var User_Login = new LoginWindow();
                        var User_Login_VM = User_Login.DataContext as LoginWindowViewModels;

                        string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                        int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                        Window progressWindow = null;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A plain, non-modal window with a fixed message shows progress. It is
                            // closed after the import returns.
                            progressWindow = new Window
                            {
                                Title = "Import Excel",
                                Width = 400,
                                Height = 150,
                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                ResizeMode = ResizeMode.NoResize,
                                WindowStyle = WindowStyle.ToolWindow,
                                Content = new TextBlock
                                {
                                    Text = "⏳ Đang import phiếu xuất kho từ Excel...\nVui lòng đợi...",
                                    FontSize = 14,
                                    TextAlignment = TextAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(20)
                                }
                            };
                            progressWindow.Show();
                        });

                        // ImportFromExcel opens its own context and reports through ImportResult.
                        // The code after the await runs again on the UI thread.
                        var result = await Task.Run(() => ImportFromExcel(dialog.FileName, Id_Staff, Staff_Name));

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressWindow?.Close();
                        });

                        // The summary is shown before any refresh, including when nothing was
                        // imported.
                        ShowExportResult(result);

                        // The list is reloaded only when at least one row was saved. It shows the
                        // current business day, computed as in WindowLoaded, newest slips first.
                        if (result.SuccessCount > 0)
                        {
                            using (var db = new BilliardsDatabaseEntities())
                            {
                                var Check_Current_Club_Info = db.Club_Info.SingleOrDefault();
                                // Without a Club_Info row the refresh is skipped. Missing times
                                // throw and are reported by the catch below.
                                if (Check_Current_Club_Info != null)
                                {
                                    TimeSpan Start_Time = Check_Current_Club_Info.Start_Time.Value.TimeOfDay;
                                    TimeSpan End_Time = Check_Current_Club_Info.End_Time.Value.TimeOfDay;

                                    var Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Check_Current_Club_Info.Start_Time.Value.TimeOfDay)
                                        Check_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                                    DateTime Current_Date = Convert.ToDateTime(Check_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                                    DateTime Tomorrow_Date = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                                    Start_Filter_Date = Current_Date + Start_Time;
                                    End_Filter_Date = Tomorrow_Date + End_Time;

                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        List_Output_Orders = new ObservableCollection<Output_Product_Orders>(
                                            db.Output_Product_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date)
                                                .OrderByDescending(c => c.Created_Date)
                                                .ToList()
                                        );
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("❌ Lỗi khi import Excel:\n\n" + ex.Message, "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            #endregion
        }

        /// <summary>
        /// Reads slips from a workbook, checks each row against current stock, and saves all valid
        /// rows with one SaveChanges. Row problems become warnings or errors in the result rather
        /// than exceptions.
        /// </summary>
        private ImportResult ImportFromExcel(string filePath, int? idStaff, string staffName)
        {
            var result = new ImportResult();


            try
            {
                using (var package = new ExcelPackage(new FileInfo(filePath)))
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // With two or more sheets, the sheet named "Dữ Liệu" is preferred, falling
                        // back to Worksheets[1]. With a single sheet, Worksheets[0] is used.
                        var worksheet = package.Workbook.Worksheets.Count >= 2
                            ? package.Workbook.Worksheets["Dữ Liệu"] ?? package.Workbook.Worksheets[1]
                            : package.Workbook.Worksheets[0];

                        // A null Dimension means the sheet has no used cells.
                        if (worksheet == null || worksheet.Dimension == null)
                        {
                            result.Errors.Add("❌ File Excel không có dữ liệu!");
                            return result;
                        }

                        // The header must appear within the first 10 rows, and the data is read
                        // from the row after it.
                        int headerRow = FindHeaderRow(worksheet);
                        if (headerRow == -1)
                        {
                            result.Errors.Add("❌ Không tìm thấy dòng tiêu đề!");
                            return result;
                        }

                        var columnIndexes = GetColumnIndexes(worksheet, headerRow);
                        // Product, Type, Unit and Quantity columns are required. Reason and
                        // Inventory may be absent.
                        if (!ValidateColumns(columnIndexes, result))
                            return result;

                        int totalRows = worksheet.Dimension.Rows;
                        // Every row below the header counts, blank rows included, and those later
                        // count as skipped. For example, header row 1 with 13 used rows gives 12.
                        result.TotalRows = totalRows - headerRow;

                        for (int row = headerRow + 1; row <= totalRows; row++)
                        {
                            try
                            {
                                // The type is upper-cased, so "sp" and "nvl" are accepted.
                                string productName = worksheet.Cells[row, columnIndexes["Product"]].Value?.ToString()?.Trim();
                                string type = worksheet.Cells[row, columnIndexes["Type"]].Value?.ToString()?.Trim()?.ToUpper();
                                string unit = worksheet.Cells[row, columnIndexes["Unit"]].Value?.ToString()?.Trim();
                                string qtyStr = worksheet.Cells[row, columnIndexes["Quantity"]].Value?.ToString()?.Trim();
                                string reason = columnIndexes.ContainsKey("Reason") ? worksheet.Cells[row, columnIndexes["Reason"]].Value?.ToString()?.Trim() : null;
                                string inventory = columnIndexes.ContainsKey("Inventory") ? worksheet.Cells[row, columnIndexes["Inventory"]].Value?.ToString()?.Trim() : null;

                                // Name, unit and quantity are required. A missing reason uses the
                                // default and a missing warehouse uses 0.
                                if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(unit) || string.IsNullOrEmpty(qtyStr))
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Thiếu dữ liệu bắt buộc - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // Commas and dots are removed before parsing, so "1.000" and
                                // "1,000" both read as 1000. A numeric cell with a fractional
                                // part is rejected as invalid.
                                var qtyValue = worksheet.Cells[row, columnIndexes["Quantity"]].Value;
                                // Non-numeric text, values that overflow int, and zero or negative
                                // quantities are all skipped with a warning.
                                if ((qtyValue is double qtyNumber && qtyNumber % 1 != 0) || !int.TryParse(qtyStr.Replace(",", "").Replace(".", ""), out int qty) || qty <= 0)
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Số lượng không hợp lệ '{qtyStr}' - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                if (string.IsNullOrEmpty(type))
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Không có loại (SP/NVL) - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                if (type != "SP" && type != "NVL")
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Loại '{type}' không hợp lệ - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                int? Id_Product = null;
                                int? Id_Ingredient = null;

                                if (type == "SP")
                                {
                                    // Matches the Vietnamese or Korean name, case-insensitively,
                                    // and loads every match so that duplicates can be detected.
                                    var productQuery = db.Product_Categorys
                                        .Where(p => p.Vn_Product_Name.ToLower() == productName.ToLower() || p.Kr_Product_Name.ToLower() == productName.ToLower())
                                        .ToList();

                                    if (productQuery.Count > 1)
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: SP '{productName}' bị TRÙNG - Bỏ qua");
                                        result.SkippedCount++;
                                        continue;
                                    }

                                    if (productQuery.Count == 1)
                                    {
                                        Id_Product = productQuery[0].Id;
                                        // The stock entity stays tracked, so a later row for the
                                        // same product checks against the already reduced amount.
                                        // With stock 10, two rows of 6 give one success and one
                                        // skip.
                                        if (productQuery[0].Quantity < qty)
                                        {
                                            result.Warnings.Add($"⚠️ Dòng {row}: Không đủ hàng (Tồn: {productQuery[0].Quantity}, Xuất: {qty}) - Bỏ qua");
                                            result.SkippedCount++;
                                            continue;
                                        }
                                        productQuery[0].Quantity = (productQuery[0].Quantity ?? 0) - qty;
                                    }
                                    else
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: Không tìm thấy SP '{productName}' - Bỏ qua");
                                        result.SkippedCount++;
                                        continue;
                                    }
                                }
                                else if (type == "NVL")
                                {
                                    // Matches the plain ingredient name. The "NVL- " prefix used
                                    // in suggestions is not expected here.
                                    var ingQuery = db.Ingredients
                                        .Where(i => i.Name_Ingredient.ToLower() == productName.ToLower())
                                        .ToList();

                                    if (ingQuery.Count > 1)
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: NVL '{productName}' bị TRÙNG - Bỏ qua");
                                        result.SkippedCount++;
                                        continue;
                                    }

                                    if (ingQuery.Count == 1)
                                    {
                                        Id_Ingredient = ingQuery[0].Id;
                                        double ingCurrentQty = ingQuery[0].Current_Quantity ?? 0;
                                        // The unit is looked up in the database rather than in
                                        // List_Unit, so the import does not depend on WindowLoaded
                                        // having run.
                                        var unitItem = db.Unit_Product.FirstOrDefault(u => u.Unit_Name == unit);
                                        double deductQty = 0;

                                        // If the unit name matches no Unit_Product row, the
                                        // row is skipped.
                                        if (unitItem != null)
                                        {
                                            if (ingQuery[0].Id_Unit_Ingredient == unitItem.Id)
                                            {
                                                // A null Quantity_Charge counts as 1. For example, 3
                                                // in the ingredient's own unit with Quantity_Charge
                                                // 500 deducts 1500.
                                                deductQty = qty * (ingQuery[0].Quantity_Charge ?? 1);
                                            }
                                            else if (ingQuery[0].Id_Unit_Charge == unitItem.Id)
                                            {
                                                deductQty = qty;
                                            }
                                            else
                                            {
                                                // A known unit matching neither of the ingredient's
                                                // units deducts the raw quantity without asking,
                                                // unlike Add.
                                                deductQty = qty;
                                            }

                                            // As with products, the modified ingredient stays
                                            // tracked, so later rows see the reduced
                                            // Current_Quantity.
                                            if (ingCurrentQty < deductQty)
                                            {
                                                result.Warnings.Add($"⚠️ Dòng {row}: Không đủ NVL (Tồn: {ingCurrentQty}, Xuất: {deductQty}) - Bỏ qua");
                                                result.SkippedCount++;
                                                continue;
                                            }

                                            ingQuery[0].Current_Quantity = ingCurrentQty - deductQty;
                                        }
                                        else
                                        {
                                            result.Warnings.Add($"⚠️ Dòng {row}: Không tìm thấy ĐVT '{unit}' - Bỏ qua");
                                            result.SkippedCount++;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: Không tìm thấy NVL '{productName}' - Bỏ qua");
                                        result.SkippedCount++;
                                        continue;
                                    }
                                }

                                // Any value containing "bếp", compared case-insensitively, or
                                // exactly "1" maps to warehouse 1. Anything else, including a
                                // blank value, maps to 0.
                                byte warehouseType = 0;
                                if (!string.IsNullOrEmpty(inventory))
                                {
                                    if (inventory.ToLower().Contains("bếp") || inventory == "1")
                                    {
                                        warehouseType = 1;
                                    }
                                }

                                var newOrder = new Output_Product_Orders
                                {
                                    Id_Product = Id_Product,
                                    Id_Ingredients = Id_Ingredient,
                                    Product_Name = productName,
                                    Quantity = qty,
                                    Id_Staff = idStaff,
                                    Staff_Name = staffName,
                                    Warehouse_Type = warehouseType,
                                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                                    Unit_Product = unit,
                                    Reason = reason ?? "Xuất kho"
                                };

                                // The slip is only added to the context here and is written later,
                                // together with every other valid row.
                                db.Output_Product_Orders.Add(newOrder);

                                result.SuccessCount++;
                            }
                            catch (Exception ex)
                            {
                                // An unexpected failure in one row is recorded as an error for
                                // that row, and the loop continues with the next.
                                result.Errors.Add($"❌ Dòng {row}: Lỗi - {ex.Message}");
                                result.SkippedCount++;
                            }
                        }

                        // One SaveChanges writes all slips and stock changes. A file with no valid
                        // rows writes nothing.
                        if (result.SuccessCount > 0)
                        {
                            db.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in opening the file or in the final save end up here as a single
                // file-level error.
                result.Errors.Add($"❌ Lỗi đọc file Excel: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Builds a two-sheet workbook: an instruction sheet listing the columns, the known units
        /// and notes, then a data sheet whose headers ImportFromExcel recognizes.
        /// </summary>
        private void CreateExportTemplate(string filePath)
        {

            using (var package = new ExcelPackage())
            {
                package.Workbook.Properties.Author = "IxtaBex System";
                package.Workbook.Properties.Title = "Template Xuất Kho";
                package.Workbook.Properties.Created = DateTime.Now;

                // Unit names come from the database, sorted. Any database failure falls back to
                // the fixed list below, so a template can still be written.
                List<string> unitData = new List<string>();
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        unitData = db.Unit_Product.OrderBy(u => u.Unit_Name).Select(u => u.Unit_Name).ToList();
                    }
                }
                catch
                {
                    unitData = new List<string> { "Lon", "Chai", "Hộp", "Kg", "Gram", "Lít", "Gói" };
                }

                var wsInstruction = package.Workbook.Worksheets.Add("Hướng Dẫn");

                wsInstruction.Cells.Style.Font.Name = "Times New Roman";
                wsInstruction.Cells.Style.Font.Size = 11;

                int row = 1;

                // The title row spans columns A to G. The section headers below merge the same
                // range.
                wsInstruction.Cells[row, 1, row, 7].Merge = true;
                wsInstruction.Cells[row, 1].Value = "HƯỚNG DẪN XUẤT KHO";
                wsInstruction.Cells[row, 1].Style.Font.Size = 18;
                wsInstruction.Cells[row, 1].Style.Font.Bold = true;
                wsInstruction.Cells[row, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                wsInstruction.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsInstruction.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(192, 0, 0));
                wsInstruction.Cells[row, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
                row += 2;

                wsInstruction.Cells[row, 1, row, 7].Merge = true;
                wsInstruction.Cells[row, 1].Value = "📋 CỘT BẮT BUỘC:";
                wsInstruction.Cells[row, 1].Style.Font.Size = 14;
                wsInstruction.Cells[row, 1].Style.Font.Bold = true;
                wsInstruction.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsInstruction.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                row++;

                wsInstruction.Cells[row, 1].Value = "Tên Cột";
                wsInstruction.Cells[row, 2].Value = "Mô Tả";
                wsInstruction.Cells[row, 3].Value = "Ví Dụ";
                for (int c = 1; c <= 3; c++)
                {
                    wsInstruction.Cells[row, c].Style.Font.Bold = true;
                    wsInstruction.Cells[row, c].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    wsInstruction.Cells[row, c].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                    wsInstruction.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                }
                row++;

                // The six entries describe the data sheet's columns, in the order of its headers.
                var instructionData = new[]
                {
                    new { Col = "Tên Sản Phẩm", Desc = "Tên sản phẩm hoặc NVL (BẮT BUỘC)", Example = "Coca Cola 330ml" },
                    new { Col = "Loại", Desc = "SP (Sản Phẩm) hoặc NVL (Nguyên Vật Liệu) (BẮT BUỘC)", Example = "SP" },
                    new { Col = "ĐVT", Desc = "Đơn vị tính (BẮT BUỘC)", Example = "Lon" },
                    new { Col = "Số Lượng", Desc = "Số lượng xuất (BẮT BUỘC, phải > 0)", Example = "10" },
                    new { Col = "Lý Do", Desc = "Lý do xuất kho (có thể để trống)", Example = "Hỏng hóc" },
                    new { Col = "Kho", Desc = "Kho Bar hoặc Kho Bếp (hoặc 0/1)", Example = "Kho Bar" }
                };

                foreach (var item in instructionData)
                {
                    wsInstruction.Cells[row, 1].Value = item.Col;
                    wsInstruction.Cells[row, 2].Value = item.Desc;
                    wsInstruction.Cells[row, 3].Value = item.Example;
                    for (int c = 1; c <= 3; c++)
                    {
                        wsInstruction.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    row++;
                }

                row++;
                wsInstruction.Cells[row, 1, row, 7].Merge = true;
                wsInstruction.Cells[row, 1].Value = "📏 DANH SÁCH ĐƠN VỊ TÍNH CÓ THỂ SỬ DỤNG:";
                wsInstruction.Cells[row, 1].Style.Font.Size = 14;
                wsInstruction.Cells[row, 1].Style.Font.Bold = true;
                wsInstruction.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsInstruction.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                wsInstruction.Cells[row, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
                row++;

                wsInstruction.Cells[row, 1, row, 7].Merge = true;
                wsInstruction.Cells[row, 1].Value = "⚠️ Lưu ý: Phải nhập CHÍNH XÁC tên đơn vị (phân biệt hoa/thường)";
                wsInstruction.Cells[row, 1].Style.Font.Italic = true;
                wsInstruction.Cells[row, 1].Style.Font.Color.SetColor(System.Drawing.Color.Red);
                row++;

                // Units are laid out five per row, left to right. For example, 12 units fill rows
                // of 5, 5 and 2.
                int unitColumns = 5;
                int unitIndex = 0;

                for (int col = 1; col <= unitColumns; col++)
                {
                    wsInstruction.Cells[row, col].Value = $"Đơn Vị {col}";
                    wsInstruction.Cells[row, col].Style.Font.Bold = true;
                    wsInstruction.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    wsInstruction.Cells[row, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGreen);
                    wsInstruction.Cells[row, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    wsInstruction.Cells[row, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }
                row++;

                while (unitIndex < unitData.Count)
                {
                    for (int col = 1; col <= unitColumns; col++)
                    {
                        if (unitIndex < unitData.Count)
                        {
                            wsInstruction.Cells[row, col].Value = unitData[unitIndex];
                            wsInstruction.Cells[row, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                            wsInstruction.Cells[row, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            unitIndex++;
                        }
                    }
                    row++;
                }

                row++;
                wsInstruction.Cells[row, 1, row, 7].Merge = true;
                wsInstruction.Cells[row, 1].Value = "⚠️ LƯU Ý QUAN TRỌNG:";
                wsInstruction.Cells[row, 1].Style.Font.Size = 14;
                wsInstruction.Cells[row, 1].Style.Font.Bold = true;
                wsInstruction.Cells[row, 1].Style.Font.Color.SetColor(System.Drawing.Color.Red);
                wsInstruction.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsInstruction.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Yellow);
                row++;

                string[] notes = new string[]
                {
                    "1. HỆ THỐNG SẼ TỰ ĐỘNG TRỪ TỒN KHO khi xuất",
                    "2. Nếu không đủ hàng → HỆ THỐNG SẼ BỎ QUA và thông báo",
                    "3. Nếu tìm thấy >1 sản phẩm/NVL trùng tên → BỎ QUA",
                    "4. Cột 'Loại' BẮT BUỘC phải là 'SP' hoặc 'NVL'",
                    "5. Đơn vị tính phải CHÍNH XÁC như danh sách trên",
                    "6. Chỉ import từ Sheet 'Dữ Liệu' (Sheet thứ 2)"
                };

                foreach (var note in notes)
                {
                    wsInstruction.Cells[row, 1, row, 7].Merge = true;
                    wsInstruction.Cells[row, 1].Value = note;
                    wsInstruction.Cells[row, 1].Style.WrapText = true;
                    row++;
                }

                wsInstruction.Column(1).Width = 20;
                wsInstruction.Column(2).Width = 50;
                wsInstruction.Column(3).Width = 25;

                // The name "Dữ Liệu" is the one ImportFromExcel looks for first. Each header below
                // matches one GetColumnIndexes rule: Tên Sản Phẩm to Product, Loại to Type, ĐVT to
                // Unit, Số Lượng to Quantity, Lý Do to Reason, Kho to Inventory.
                var wsData = package.Workbook.Worksheets.Add("Dữ Liệu");
                wsData.Cells.Style.Font.Name = "Times New Roman";
                wsData.Cells.Style.Font.Size = 11;

                string[] headers = new[] { "Tên Sản Phẩm", "Loại", "ĐVT", "Số Lượng", "Lý Do", "Kho" };

                for (int c = 0; c < headers.Length; c++)
                {
                    wsData.Cells[1, c + 1].Value = headers[c];
                    wsData.Cells[1, c + 1].Style.Font.Bold = true;
                    wsData.Cells[1, c + 1].Style.Font.Size = 12;
                    wsData.Cells[1, c + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    wsData.Cells[1, c + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(192, 0, 0));
                    wsData.Cells[1, c + 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
                    wsData.Cells[1, c + 1].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    wsData.Cells[1, c + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }

                // The sample units prefer a known unit whose name contains "lon" or "kg". They
                // fall back to the first unit, or to fixed text when no units exist.
                string exampleUnit1 = unitData.Count > 0 ? unitData.FirstOrDefault(u => u.ToLower().Contains("lon")) ?? unitData[0] : "Lon";
                string exampleUnit2 = unitData.Count > 0 ? unitData.FirstOrDefault(u => u.ToLower().Contains("kg")) ?? unitData[0] : "Kg";

                // The three sample rows go through the same import checks as any other row. They
                // are skipped unless matching items and stock exist.
                var examples = new[]
                {
                        new { Product = "Coca Cola 330ml", Type = "SP", Unit = exampleUnit1, Qty = 5, Reason = "Hỏng hóc", Inventory = "Kho Bar" },
                        new { Product = "Bia Tiger 330ml", Type = "SP", Unit = exampleUnit1, Qty = 10, Reason = "Hết hạn", Inventory = "Kho Bar" },
                        new { Product = "Đường Trắng", Type = "NVL", Unit = exampleUnit2, Qty = 2, Reason = "Hỏng", Inventory = "Kho Bếp" }
                };

                row = 2;
                foreach (var example in examples)
                {
                    wsData.Cells[row, 1].Value = example.Product;
                    wsData.Cells[row, 2].Value = example.Type;
                    wsData.Cells[row, 3].Value = example.Unit;
                    wsData.Cells[row, 4].Value = example.Qty;
                    wsData.Cells[row, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                    wsData.Cells[row, 5].Value = example.Reason;
                    wsData.Cells[row, 6].Value = example.Inventory;

                    for (int c = 1; c <= 6; c++)
                    {
                        wsData.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    row++;
                }

                // Adds borders to five empty rows below the samples, as places to type more slips.
                for (int r = 0; r < 5; r++)
                {
                    for (int c = 1; c <= 6; c++)
                    {
                        wsData.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    row++;
                }

                // After AutoFit, each width is clamped to the range 15 to 40.
                for (int c = 1; c <= 6; c++)
                {
                    wsData.Column(c).AutoFit();
                    if (wsData.Column(c).Width < 15) wsData.Column(c).Width = 15;
                    if (wsData.Column(c).Width > 40) wsData.Column(c).Width = 40;
                }

                // Freezing at row 2 keeps the header row visible while scrolling.
                wsData.View.FreezePanes(2, 1);

                byte[] bin = package.GetAsByteArray();
                // WriteAllBytes replaces any existing file at the chosen path.
                File.WriteAllBytes(filePath, bin);
            }
        }

        /// <summary>
        /// Returns the first row, among the first 10, with a cell containing "tên" and either "sản
        /// phẩm" or "hàng", after lower-casing. It returns -1 when none is found or the sheet is
        /// empty.
        /// </summary>
        private int FindHeaderRow(ExcelWorksheet worksheet)
        {
            int rows = worksheet.Dimension?.Rows ?? 0;
            int cols = worksheet.Dimension?.Columns ?? 0;
            for (int r = 1; r <= Math.Min(10, rows); r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    string value = worksheet.Cells[r, c].Value?.ToString()?.ToLower() ?? "";
                    if (value.Contains("tên") && (value.Contains("sản phẩm") || value.Contains("hàng")))
                    {
                        return r;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps each recognized header to its column. The rules are tried in order, so "số lượng
        /// tồn kho" becomes Quantity rather than Inventory, and "loại kho" becomes Type. If two
        /// columns match the same rule, the later column wins.
        /// </summary>
        private Dictionary<string, int> GetColumnIndexes(ExcelWorksheet worksheet, int headerRow)
        {
            var indexes = new Dictionary<string, int>();
            int cols = worksheet.Dimension?.Columns ?? 0;

            for (int col = 1; col <= cols; col++)
            {
                string cellValue = worksheet.Cells[headerRow, col].Value?.ToString()?.ToLower()?.Trim() ?? "";

                if (cellValue.Contains("tên") && (cellValue.Contains("sản phẩm") || cellValue.Contains("hàng")))
                    indexes["Product"] = col;
                else if (cellValue.Contains("loại") || cellValue == "sp/nvl" || cellValue == "type")
                    indexes["Type"] = col;
                else if (cellValue.Contains("đvt") || cellValue.Contains("đơn vị"))
                    indexes["Unit"] = col;
                else if (cellValue.Contains("số") && cellValue.Contains("lượng"))
                    indexes["Quantity"] = col;
                else if (cellValue.Contains("lý do") || cellValue.Contains("reason"))
                    indexes["Reason"] = col;
                else if (cellValue.Contains("kho") || cellValue.Contains("inventory"))
                    indexes["Inventory"] = col;
            }

            return indexes;
        }

        private bool ValidateColumns(Dictionary<string, int> indexes, ImportResult result)
        {
            // Reason and Inventory are optional. All missing names are listed in a single error.
            var requiredCols = new[] { "Product", "Type", "Unit", "Quantity" };
            var missingCols = requiredCols.Where(c => !indexes.ContainsKey(c)).ToList();

            if (missingCols.Any())
            {
                result.Errors.Add($"❌ Thiếu các cột bắt buộc: {string.Join(", ", missingCols)}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Summarizes an import in one message box, listing at most 10 warnings and 5 errors plus a
        /// count of the rest.
        /// </summary>
        private void ShowExportResult(ImportResult result)
        {
            var message = new System.Text.StringBuilder();
            message.AppendLine("📊 KẾT QUẢ IMPORT XUẤT KHO");
            message.AppendLine("═══════════════════════════════");
            message.AppendLine($"📝 Tổng số dòng: {result.TotalRows}");
            message.AppendLine($"✅ Thành công: {result.SuccessCount}");
            message.AppendLine($"⚠️ Bỏ qua: {result.SkippedCount}");
            message.AppendLine();

            if (result.Warnings.Any())
            {
                message.AppendLine("⚠️ CẢNH BÁO:");
                foreach (var warning in result.Warnings.Take(10))
                {
                    message.AppendLine($"  • {warning}");
                }
                if (result.Warnings.Count > 10)
                {
                    message.AppendLine($"  ... và {result.Warnings.Count - 10} cảnh báo khác");
                }
                message.AppendLine();
            }

            if (result.Errors.Any())
            {
                message.AppendLine("❌ LỖI:");
                foreach (var error in result.Errors.Take(5))
                {
                    message.AppendLine($"  • {error}");
                }
                if (result.Errors.Count > 5)
                {
                    message.AppendLine($"  ... và {result.Errors.Count - 5} lỗi khác");
                }
            }

            // The icon is Warning if there are any errors, Information if at least one row
            // succeeded, and Error otherwise. For example, 0 successes with only warnings shows
            // Error.
            var icon = result.Errors.Any() ? MessageBoxImage.Warning :
                      result.SuccessCount > 0 ? MessageBoxImage.Information :
                      MessageBoxImage.Error;

            MessageBox.Show(message.ToString(), "Kết Quả Import", MessageBoxButton.OK, icon);
        }
        #endregion
    }
}
