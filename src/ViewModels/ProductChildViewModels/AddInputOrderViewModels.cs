/*
 * Records stock purchase orders in a WPF window. Bound properties hold one order being edited, and
 * commands list, add, edit, delete, export and bulk-import orders. Each database command opens and
 * disposes its own Entity Framework context, while the two suggestion searches read through
 * DataProvider.Ins.Data. Typing in the supplier or product box goes through a setter that restarts
 * a 300 ms DispatcherTimer; its tick runs a background query that fills a suggestion list. Adding,
 * editing, deleting and importing also change the linked product or ingredient stock in the same
 * SaveChanges as the order row. WindowLoaded must run first because it fills the inventory, unit
 * and order lists that the other commands read.
 */
using Lorrovan.Models;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lorrovan.ViewModels.ProductChildViewModels
{
    /// <summary>
    /// Change notification comes from OnPropertyChanged in BaseViewModels. Every settable property
    /// below raises it under its own name, so a binding refreshes whenever a command or another
    /// setter assigns the property rather than its backing field.
    /// </summary>
    internal class AddInputOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Restarted by the Suppier_Name setter on each real change, so only the text left standing
        /// for 300 ms reaches PerformSupplierSearchAsync.
        /// </summary>
        private DispatcherTimer _searchSupplierTimer;
        /// <summary>
        /// Restarted by the Product_Name setter and stopped by the two product selection setters,
        /// so a picked suggestion does not trigger a new search.
        /// </summary>
        private DispatcherTimer _searchProductTimer;
        /// <summary>
        /// Both searches share this one source. Starting a supplier search cancels a product search
        /// that is still running, and the reverse. Each search cancels the old source and then
        /// replaces it before querying.
        /// </summary>
        private CancellationTokenSource _searchCancellationTokenSource;
        private Inventory _Selected_Inventory;
        private string _Product_Name;
        private string _Suppier_Name;
        private string _Unit_Product;
        private int _Price_Unit;
        private int _Product_Quantity;
        private int _Price_Order;
        /// <summary>
        /// Supplier chosen in the filter box. The sentinel with Id 0 that WindowLoaded puts first
        /// means no supplier filter.
        /// </summary>
        private Supplier _Supplier_Name_Filter;
        private Visibility _Show_Result_Panel;
        private Visibility _Show_Result_Suppliers;
        private Visibility _Show_Result_Products = Visibility.Visible;
        private ObservableCollection<Unit_Product> _List_Unit;
        private ObservableCollection<Inventory> _List_Inventory;
        private ObservableCollection<Supplier> _List_Supplier;
        /// <summary>
        /// Filter choices: the Id 0 sentinel followed by every supplier. This list stays separate
        /// from List_Supplier, which holds only the suggestions for the typed supplier name.
        /// </summary>
        private ObservableCollection<Supplier> _List_Supplier_Filter;
        private ObservableCollection<Input_Orders> _List_Input_Orders;
        private ObservableCollection<Product_Categorys> _List_Product;
        /// <summary>
        /// Suggestions for the product box, mixing catalogue products, ingredients shown with an
        /// "NVL- " prefix, and names typed on earlier orders.
        /// </summary>
        private ObservableCollection<Suggestion_Product> _List_Suggestion_Product;
        private Supplier _Selected_Supplier_Item;
        private Input_Orders _Selected_Input_Item;
        /// <summary>
        /// Captured once at construction. Its date format turns a DateTime into its short date
        /// string and back, which drops the time of day before the opening or closing time is
        /// added.
        /// </summary>
        private System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// Both filter bounds start at the clock's current time until WindowLoaded or a filter
        /// command replaces them with a business-day window.
        /// </summary>
        private DateTime _Start_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;
        private DateTime _End_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;
        private Product_Categorys _Selected_Product_Item;
        private Suggestion_Product _Selected_Suggestion_Product;
        /// <summary>
        /// Chosen storage location. Its Id_Inventory, 0 or 1 in the list that WindowLoaded builds,
        /// is written to an order's Paid_Or_No, and 0 is used when nothing is chosen.
        /// </summary>
        public Inventory Selected_Inventory
        {
            get => _Selected_Inventory;
            set
            {
                _Selected_Inventory = value;
                OnPropertyChanged(nameof(Selected_Inventory));
            }
        }
        

        public string Product_Name
        {
            get => _Product_Name;
            set
            {
                // Only a real change restarts the debounce timer. Stop followed by Start resets
                // the 300 ms interval, so typing three characters quickly gives one search for all
                // three. Assigning the same value does nothing, which lets code reassign an
                // unchanged name without causing a search.
                if (_Product_Name != value)
                {
                    _Product_Name = value;
                    OnPropertyChanged(nameof(Product_Name));
                    _searchProductTimer?.Stop();
                    _searchProductTimer?.Start();
                }
            }
        }

        public string Suppier_Name
        {
            get => _Suppier_Name;
            set
            {
                // Same debounce as Product_Name: each real change pushes the supplier search back
                // by another 300 ms.
                if (_Suppier_Name != value)
                {
                    _Suppier_Name = value;
                    OnPropertyChanged(nameof(Suppier_Name));
                    _searchSupplierTimer?.Stop();
                    _searchSupplierTimer?.Start();
                }
            }
        }

        public string Unit_Product
        {
            get => _Unit_Product;
            set
            {
                _Unit_Product = value;
                OnPropertyChanged(nameof(Unit_Product));
            }
        }

        public Supplier Supplier_Name_Filter
        {
            get => _Supplier_Name_Filter;
            set
            {
                _Supplier_Name_Filter = value;
                OnPropertyChanged(nameof(Supplier_Name_Filter));
            }
        }

        

        /// <summary>
        /// Price_Unit and Product_Quantity do not update Price_Order. The total changes only when
        /// Auto_Caculate_Total runs or an order is loaded, so a typed total can differ from unit
        /// price times quantity.
        /// </summary>
        public int Price_Unit
        {
            get => _Price_Unit;
            set
            {
                _Price_Unit = value; OnPropertyChanged(nameof(Price_Unit));
            }
        }

        public int Product_Quantity
        {
            get => _Product_Quantity;
            set
            {
                _Product_Quantity = value; OnPropertyChanged(nameof(Product_Quantity));
            }
        }

        public int Price_Order
        {
            get => _Price_Order;
            set
            {
                _Price_Order = value;
                OnPropertyChanged(nameof(Price_Order));
            }
        }

        public Visibility Show_Result_Panel
        {
            get => _Show_Result_Panel;
            set
            {
                _Show_Result_Panel = value;
                OnPropertyChanged(nameof(Show_Result_Panel));
            }
        }

        /// <summary>
        /// Controls the supplier suggestion popup. The search sets it to Visible only when it found
        /// at least one match, and picking a supplier hides it.
        /// </summary>
        public Visibility Show_Result_Suppliers
        {
            get => _Show_Result_Suppliers;
            set
            {
                _Show_Result_Suppliers = value;
                OnPropertyChanged(nameof(Show_Result_Suppliers));
            }
        }

        public Visibility Show_Result_Products
        {
            get => _Show_Result_Products;
            set
            {
                _Show_Result_Products = value;
                OnPropertyChanged(nameof(Show_Result_Products));
            }
        }

        public ObservableCollection<Inventory> List_Inventory
        {
            get => _List_Inventory;
            set
            {
                _List_Inventory = value;
                OnPropertyChanged(nameof(List_Inventory));
            }
        }

        public ObservableCollection<Unit_Product> List_Unit
        {
            get => _List_Unit;
            set
            {
                _List_Unit = value;
                OnPropertyChanged(nameof(List_Unit));
            }
        }

        public ObservableCollection<Supplier> List_Supplier_Filter
        {
            get => _List_Supplier_Filter;
            set
            {
                _List_Supplier_Filter = value;
                OnPropertyChanged(nameof(List_Supplier_Filter));
            }
        }

        public ObservableCollection<Supplier> List_Supplier
        {
            get => _List_Supplier;
            set
            {
                _List_Supplier = value;
                OnPropertyChanged(nameof(List_Supplier));
            }
        }

        public ObservableCollection<Input_Orders> List_Input_Orders
        {
            get => _List_Input_Orders;
            set
            {
                _List_Input_Orders = value;
                OnPropertyChanged(nameof(List_Input_Orders));
            }
        }

        public Suggestion_Product Selected_Suggestion_Product
        {
            get => _Selected_Suggestion_Product;
            set
            {
                _Selected_Suggestion_Product = value;
                OnPropertyChanged(nameof(Selected_Suggestion_Product));

                // Only a suggestion with a name is applied. The backing field is written directly
                // instead of going through the Product_Name setter, so the debounce timer is not
                // restarted. The timer is also stopped, which drops a search queued by the last
                // keystroke, and the change is announced by hand. Assigning null, as the clearing
                // code does, only stores the value.
                if (_Selected_Suggestion_Product != null && !string.IsNullOrEmpty(_Selected_Suggestion_Product.Name_Product))
                {
                    _searchProductTimer?.Stop();
                    _Product_Name = _Selected_Suggestion_Product.Name_Product;
                    Show_Result_Products = Visibility.Hidden;
                    OnPropertyChanged(nameof(Product_Name));
                }
            }
        }

        public ObservableCollection<Suggestion_Product> List_Suggestion_Product
        {
            get => _List_Suggestion_Product;
            set
            {
                _List_Suggestion_Product = value;
                OnPropertyChanged(nameof(List_Suggestion_Product));
            }
        }

        public ObservableCollection<Product_Categorys> List_Product
        {
            get => _List_Product;
            set
            {
                _List_Product = value;
                OnPropertyChanged(nameof(List_Product));
            }
        }

        public Supplier Selected_Supplier_Item
        {
            get => _Selected_Supplier_Item;
            set
            {
                _Selected_Supplier_Item = value;
                OnPropertyChanged(nameof(Selected_Supplier_Item));

                // Mirrors the product suggestion setter. Writing _Suppier_Name directly and
                // stopping the timer keeps the picked name from starting another supplier search.
                if (_Selected_Supplier_Item != null && !string.IsNullOrEmpty(_Selected_Supplier_Item.Supplier_Name))
                {
                    _searchSupplierTimer?.Stop();
                    _Suppier_Name = _Selected_Supplier_Item.Supplier_Name;
                    Show_Result_Suppliers = Visibility.Hidden;
                    OnPropertyChanged(nameof(Suppier_Name));
                }
            }
        }

        /// <summary>
        /// Selecting a row copies the order into the edit fields. Supplier and product are looked
        /// up by id and the unit by exact name. When a lookup finds nothing, the text stored on the
        /// order is used instead, so orders entered by hand still load.
        /// </summary>
        public Input_Orders Selected_Input_Item
        {
            get => _Selected_Input_Item;
            set
            {
                _Selected_Input_Item = value;
                OnPropertyChanged(nameof(Selected_Input_Item));

                if (Selected_Input_Item != null)
                {
                    try
                    {
                        // ✅ KẾT NỐI VÀ TỰ ĐỘNG SELECT COMBOBOXES KHI LOAD DATA
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // Tìm Supplier theo ID
                            var s_item = db.Suppliers.Where(c => c.Id == Selected_Input_Item.Id_Supplier).FirstOrDefault();

                            // Tìm Product theo ID
                            var p_item = db.Product_Categorys.Where(c => c.Id == Selected_Input_Item.Id_Product).FirstOrDefault();

                            // Tìm Unit theo Name
                            var u_item = db.Unit_Product.Where(c => c.Unit_Name == Selected_Input_Item.Unit_Product).FirstOrDefault();

                            // Force update UI trên UI Thread
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // ✅ SUPPLIER
                                if (s_item != null)
                                {
                                    // Setting the selected supplier first writes the name and
                                    // stops the supplier timer. The Suppier_Name assignment that
                                    // follows then sees an equal value and does nothing.
                                    Selected_Supplier_Item = s_item;
                                    Suppier_Name = s_item.Supplier_Name;
                                }
                                else
                                {
                                    // In this branch the name goes through the Suppier_Name
                                    // setter. That starts the supplier debounce timer, and nothing
                                    // later stops it, so a supplier search for the stored name
                                    // runs 300 ms later.
                                    Selected_Supplier_Item = null;
                                    Suppier_Name = Selected_Input_Item.Suppier_Name;
                                }

                                // ✅ PRODUCT
                                if (p_item != null)
                                {
                                    // Selected_Product_Item sets Product_Name through its setter,
                                    // which restarts the product timer. The
                                    // Selected_Suggestion_Product assignment at the end stops that
                                    // timer again, so the order of these steps decides whether a
                                    // suggestion popup opens after loading.
                                    Selected_Product_Item = p_item;
                                    Product_Name = p_item.Vn_Product_Name;
                                }
                                else
                                {
                                    Selected_Product_Item = null;
                                    Product_Name = Selected_Input_Item.Product_Name;
                                }

                                // ✅ UNIT (Text input)
                                if (u_item != null)
                                {
                                    Unit_Product = u_item.Unit_Name;
                                }
                                else
                                {
                                    Unit_Product = Selected_Input_Item.Unit_Product;
                                }

                                //Paid or No
                                if(Selected_Input_Item.Paid_Or_No != null)
                                {
                                    // Paid_Or_No stores an inventory id, so the matching entry of
                                    // List_Inventory becomes selected. A null List_Inventory or an
                                    // id with no match gives null. A null Paid_Or_No skips this
                                    // step and leaves the previous selection in place.
                                    Selected_Inventory = List_Inventory?.FirstOrDefault(x => x.Id_Inventory == Selected_Input_Item.Paid_Or_No.Value);
                                }

                                // Set các giá trị numeric
                                Product_Quantity = Selected_Input_Item.Product_Quantity ?? 0;
                                // Missing numeric values load as 0. A quantity of 0 keeps
                                // Edit_Order_Command disabled until a positive quantity is
                                // entered.
                                Price_Unit = Selected_Input_Item.Price_Unit ?? 0;
                                Price_Order = Selected_Input_Item.Price_Order ?? 0;

                                // The suggestion is rebuilt from the order so that
                                // Edit_Order_Command writes the same Id_Ingredients back; an
                                // ingredient id takes precedence over a product id. The suggestion
                                // setter also copies Name_Product into Product_Name. A non-empty
                                // stored Product_Name therefore ends up in the product box,
                                // replacing the catalogue name set above.
                                if (Selected_Input_Item.Id_Ingredients != null)
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Ingredient = Selected_Input_Item.Id_Ingredients,
                                        Name_Product = Selected_Input_Item.Product_Name,
                                        Id_Product = (int?)null
                                    };
                                }
                                else if (Selected_Input_Item.Id_Product != null)
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Product = Selected_Input_Item.Id_Product,
                                        Name_Product = Selected_Input_Item.Product_Name,
                                        Id_Ingredient = (int?)null
                                    };
                                }
                                // Nếu cả 2 đều null → Nhập tay mới
                                else
                                {
                                    Selected_Suggestion_Product = new Suggestion_Product
                                    {
                                        Id_Product = (int?)null,
                                        Name_Product = Selected_Input_Item.Product_Name,
                                        Id_Ingredient = (int?)null
                                    };
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure during the lookups is logged and shown. Selected_Input_Item
                        // stays set, and fields assigned before the failure keep their new values.
                        Debug.WriteLine($"[Selected_Input_Item] Error: {e.Message}");
                        MessageBox.Show(
                            $"⚠️ Lỗi khi tải thông tin đơn hàng:\n\n{e.Message}",
                            "Lỗi",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
        }

        public DateTime Start_Filter_Date
        {
            get => _Start_Filter_Date;
            set
            {
                _Start_Filter_Date = value;
                OnPropertyChanged(nameof(Start_Filter_Date));
            }
        }

        public DateTime End_Filter_Date
        {
            get => _End_Filter_Date;
            set
            {
                _End_Filter_Date = value;
                OnPropertyChanged(nameof(End_Filter_Date));
            }
        }

        public Product_Categorys Selected_Product_Item
        {
            get => _Selected_Product_Item;
            set
            {
                _Selected_Product_Item = value;
                OnPropertyChanged(nameof(Selected_Product_Item));

                // Picking from the catalogue list goes through the Product_Name setter, unlike the
                // suggestion setter. The debounce timer restarts, and the search that runs 300 ms
                // later can show the list again.
                if (Selected_Product_Item != null)
                {
                    // Gán trực tiếp không đợi autocomplete
                    Product_Name = Selected_Product_Item.Vn_Product_Name;
                    Show_Result_Products = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Command properties are assigned once in the constructor. Each command checks its own
        /// preconditions in its CanExecute delegate, and several of those read the database.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Create_Import_Template_Command { get; set; }
        public ICommand Auto_Search_Supplier { get; set; }
        public ICommand Auto_Search_Product { get; set; }
        public ICommand Click_Selected_Supplier { get; set; }
        public ICommand Input_Order_Filter { get; set; }
        public ICommand Add_Order_Command { get; set; }
        public ICommand Edit_Order_Command { get; set; }
        public ICommand Import_Excel_Command { get; set; }
        public ICommand Auto_Caculate_Total { get; set; }
        public ICommand Export_Excel { get; set; }
        public ICommand Delete_Order_Command { get; set; }
        /// <summary>
        /// Runs one supplier name query for the given text off the UI thread and shows at most 20
        /// matches. Null or empty text clears and hides the list without a query. The task never
        /// faults: cancellation is ignored and other exceptions are only logged.
        /// </summary>
        private async Task PerformSupplierSearchAsync(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                Show_Result_Suppliers = Visibility.Hidden;
                List_Supplier = new ObservableCollection<Supplier>();
                return;
            }

            try
            {
                // Cancel previous search if still running
                _searchCancellationTokenSource?.Cancel();
                // The previous token is cancelled before the source is replaced. An older query
                // that has not started yet stops at its ThrowIfCancellationRequested, and one that
                // already finished has its results dropped by the IsCancellationRequested check
                // below.
                _searchCancellationTokenSource = new CancellationTokenSource();
                var token = _searchCancellationTokenSource.Token;

                // ✅ Run search on background thread (non-UI)
                var results = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // A substring match on the name, capped by Take(20) before the rows are
                    // fetched.
                    return DataProvider.Ins.Data.Suppliers
                        .Where(c => c.Supplier_Name.Contains(searchText))
                        .Take(20) // Limit results
                        .ToList();
                }, token);

                // Update UI only if search wasn't cancelled
                if (!token.IsCancellationRequested)
                {
                    // If a newer search of either kind has started, this token is cancelled and
                    // the results are dropped. Dispatcher.Invoke runs the update on the UI thread
                    // wherever the await resumed. The list is replaced rather than edited in
                    // place.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        List_Supplier = new ObservableCollection<Supplier>(results);
                        Show_Result_Suppliers = results.Count > 0 ? Visibility.Visible : Visibility.Hidden;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Search was cancelled - ignore
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PerformSupplierSearchAsync] Error: {ex.Message}");
            }
        }


        #region PerformProductSearchAsync
        /// <summary>
        /// Builds up to 20 product suggestions from three sources: catalogue products, ingredients,
        /// and names typed by hand on earlier orders with no product or ingredient id. Matching
        /// lowercases both sides and tests for a substring. Each source is capped at 10 rows before
        /// merging, and cancellation is checked between the queries.
        /// </summary>
        private async Task PerformProductSearchAsync(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                Show_Result_Products = Visibility.Hidden;
                List_Suggestion_Product = new ObservableCollection<Suggestion_Product>();
                return;
            }

            try
            {
                _searchCancellationTokenSource?.Cancel();
                _searchCancellationTokenSource = new CancellationTokenSource();
                var token = _searchCancellationTokenSource.Token;

                // ✅ Run search on background thread
                var results = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();

                    // Convert searchText to lowercase once
                    string lowerSearchText = searchText.ToLower();

                    // Query Product_Categorys (có ID)
                    var products = DataProvider.Ins.Data.Product_Categorys
                        .Where(z => z.Vn_Product_Name.ToLower().Contains(lowerSearchText))
                        .Select(z => new Suggestion_Product
                        {
                            Id_Product = z.Id,  // ✅ int? - có ID
                            Name_Product = z.Vn_Product_Name,
                            Id_Ingredient = (int?)null
                        })
                        .Take(10)
                        .ToList();

                    // Checked between the three queries, so a newer keystroke skips the remaining
                    // ones.
                    token.ThrowIfCancellationRequested();

                    // Query Ingredient (có ID)
                    var ingredients = DataProvider.Ins.Data.Ingredients
                .Where(z => z.Name_Ingredient.ToLower().Contains(lowerSearchText))
                .Select(z => new Suggestion_Product
                {
                    Id_Product = (int?)null,  // ✅ null
                    Name_Product = "NVL- " + z.Name_Ingredient,  // ✅ Hiển thị: "NVL- Tên NVL"
                    Id_Ingredient = z.Id  // ✅ int? - có ID
                })
                .Take(10)
                .ToList();

                    token.ThrowIfCancellationRequested();

                    // Query Input_Orders (KHÔNG CÓ ID - nhập tay trước đây)
                    var manualProducts = DataProvider.Ins.Data.Input_Orders
                        .Where(z => z.Product_Name.ToLower().Contains(lowerSearchText)
                            && z.Id_Product == null
                            && z.Id_Ingredients == null)
                        .Select(z => new Suggestion_Product
                        {
                            Id_Product = (int?)null,  // ✅ int? - NULL (nhập tay)
                            Name_Product = z.Product_Name,
                            Id_Ingredient = (int?)null
                        })
                        .Take(10)
                        .ToList();

                    // Names already covered by a product or ingredient that has an id are
                    // collected, so a hand-typed name equal to one of them is not offered a second
                    // time. The set ignores case and trims names, and ingredient names go in
                    // without their display prefix.
                    token.ThrowIfCancellationRequested();

                    // ✅ Loại bỏ manualProducts trùng tên với products/ingredients đã có ID
                    var productNamesWithId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var p in products)
                    {
                        if (!string.IsNullOrEmpty(p.Name_Product))
                            productNamesWithId.Add(p.Name_Product.Trim());
                    }

                    foreach (var i in ingredients)
                    {
                        if (!string.IsNullOrEmpty(i.Name_Product))
                        {
                            // Example: an ingredient shown as "NVL- Salt" adds "Salt" to the set,
                            // so an old hand-typed "salt " is filtered out below.
                            string nameWithoutPrefix = i.Name_Product.Replace("NVL- ", "").Trim();
                            productNamesWithId.Add(nameWithoutPrefix);
                        }
                    }

                    // Grouping collapses what remains. An ingredient id wins over a product id,
                    // which wins over the trimmed name. Hand-typed rows repeat once per old order,
                    // so ten orders with one name collapse to one suggestion. Because Take(10) ran
                    // before this, those repeats can leave fewer than ten distinct hand-typed
                    // names. The first item of each group is kept, and at most 20 groups are
                    // returned.
                    var filteredManualProducts = manualProducts
                        .Where(x => !productNamesWithId.Contains(x.Name_Product?.Trim() ?? ""))
                        .ToList();

                    // ✅ Combine với grouping để loại bỏ trùng lặp
                    var combinedResults = products
                        .Concat(ingredients)
                        .Concat(filteredManualProducts)
                        .GroupBy(x =>
                        {
                            // Group by combination of name to detect duplicates
                            // Ưu tiên ID NVL > ID sản phẩm > tên
                            if (x.Id_Ingredient.HasValue && x.Id_Ingredient.Value > 0)
                                return $"ING_{x.Id_Ingredient.Value}";
                            else if (x.Id_Product.HasValue && x.Id_Product.Value > 0)
                                return $"PRD_{x.Id_Product.Value}";
                            else
                                return "NAME_" + x.Name_Product?.Trim();
                        })
                        .Select(g => g.First())  // Lấy item đầu tiên trong group
                        .Take(20)
                        .ToList();

                    return combinedResults;
                }, token);

                // Update UI only if search wasn't cancelled
                if (!token.IsCancellationRequested)
                {
                    // Uses the same stale-result guard as the supplier search. Replacing the
                    // collection makes the popup show only the latest results.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        List_Suggestion_Product = new ObservableCollection<Suggestion_Product>(results);
                        Show_Result_Products = results.Count > 0 ? Visibility.Visible : Visibility.Hidden;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Search was cancelled - ignore
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PerformProductSearchAsync] Error: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Wires the two debounce timers and creates every command. The constructor does not query
        /// the database; the lists stay null until WindowLoaded runs.
        /// </summary>
        public AddInputOrderViewModels()
        {
            // Initialize debounce timers
            _searchSupplierTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The tick stops the timer first, so each burst of typing fires it once. It then
            // searches for the text current at tick time, not the text from when the timer
            // started.
            _searchSupplierTimer.Tick += async (s, e) =>
            {
                _searchSupplierTimer.Stop();
                await PerformSupplierSearchAsync(Suppier_Name);
            };

            _searchProductTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _searchProductTimer.Tick += async (s, e) =>
            {
                _searchProductTimer.Stop();
                await PerformProductSearchAsync(Product_Name);
            };

            // Enabled only when the parameter is an Input_Orders and the signed-in user has Role
            // 1. The role is read from the database on every evaluation. Any failure, including a
            // missing login view model in the resources, disables the command.
            Delete_Order_Command = new RelayCommand<object>((p) => 
            {
                if (p == null || !(p is Input_Orders))
                    return false;

                // ✅ CHỈ GIÁM ĐỐC MỚI ĐƯỢC XÓA (Role = 1)
                try
                {
                    // The signed-in staff id is read from the shared login view model in the
                    // application resources, so no window is created on each requery.
                    LoginWindowViewModels User_Login_VM = Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
                    int? Id_Staff = User_Login_VM.Id_Login;

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // Id_Staff can be null when nobody is signed in. The lookup then finds no
                        // user and the command stays disabled.
                        var User = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (User == null || User.Role != 1)
                            return false; // CHỈ ROLE = 1 (GIÁM ĐỐC) MỚI ĐƯỢC XÓA
                    }
                }
                catch
                {
                    return false;
                }

                return true;

            }, (p) =>
            {
                try
                {
                    Input_Orders orderToDelete = p as Input_Orders;
                    if (orderToDelete == null)
                    {
                        MessageBox.Show("❌ Không xác định được đơn hàng cần xóa!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The role is checked again when the command runs. Here the login view model
                    // is taken from a new LoginWindow's DataContext rather than from the
                    // application resource that CanExecute uses.
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        LoginWindow login_Window = new LoginWindow();
                        LoginWindowViewModels User_Login_VM = login_Window.DataContext as LoginWindowViewModels;
                        int? Id_Staff = User_Login_VM.Id_Login;

                        var User = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (User == null || User.Role != 1)
                        {
                            MessageBox.Show("⛔ Bạn không có quyền xóa đơn hàng!\n\nChỉ Giám Đốc mới được phép xóa đơn nhập hàng.", 
                                "Không Có Quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // ✅ XÁC NHẬN NGHIÊM TRỌNG
                        var confirmResult = MessageBox.Show(
                            $"⚠️ BẠN CHẮC CHẮN MUỐN XÓA ĐơN HÀNG NÀY?\n\n" +
                            $"📦 Sản phẩm: {orderToDelete.Product_Name}\n" +
                            $"🏢 Nhà cung cấp: {orderToDelete.Suppier_Name}\n" +
                            $"📊 Số lượng: {orderToDelete.Product_Quantity} {orderToDelete.Unit_Product}\n" +
                            $"💰 Thành tiền: {orderToDelete.Price_Order:N0}đ\n" +
                            $"📅 Ngày nhập: {orderToDelete.Created_Date:dd/MM/yyyy HH:mm}\n" +
                            $"👤 Người nhập: {orderToDelete.Staff_Name}\n\n" +
                            $"⚠️ Hành động này KHÔNG THỂ HOÀN TÁC!",
                            "Xác Nhận Xóa Đơn Hàng",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Any answer but Yes leaves the order and stock untouched.
                        if (confirmResult != MessageBoxResult.Yes)
                            return;

                        // ✅ TRỪ TỒN KHO SẢN PHẨM
                        if (orderToDelete.Id_Product != null)
                        {
                            // Deleting an order reverses its stock effect. Product stock is
                            // reduced but floored at zero: stock 5 and an order of 8 leave 0, not
                            // -3.
                            var product = db.Product_Categorys
                                .Where(c => c.Id == orderToDelete.Id_Product)
                                .FirstOrDefault();

                            if (product != null)
                            {
                                int quantityToSubtract = orderToDelete.Product_Quantity ?? 0;
                                int currentQty = product.Quantity ?? 0;

                                // Trừ số lượng, không được âm
                                product.Quantity = Math.Max(0, currentQty - quantityToSubtract);

                                Debug.WriteLine($"[Delete_Order] Trừ tồn kho: {product.Vn_Product_Name} " +
                                    $"({currentQty} - {quantityToSubtract} = {product.Quantity})");
                            }
                        }

                        // ✅ TRỪ TỒN KHO NGUYÊN VẬT LIỆU (NẾU LÀ NVL)
                        if (orderToDelete.Id_Ingredients != null)
                        {
                            var ingredient = db.Ingredients
                                .Where(c => c.Id == orderToDelete.Id_Ingredients)
                                .FirstOrDefault();

                            if (ingredient != null)
                            {
                                // Ingredient stock is converted the way Add_Order_Command added
                                // it. An order in the ingredient unit counts Quantity_Charge per
                                // item, and one in the charge unit counts one per item. Example:
                                // Quantity_Charge 1000, 2 items in the ingredient unit and a
                                // current 5000 leave 3000. No floor at zero applies, and a unit
                                // matching neither id leaves the amount unchanged.
                                double currentQty = ingredient.Current_Quantity ?? 0;

                                // List_Unit is filled by WindowLoaded. The unit is matched by
                                // exact name against the order's stored Unit_Product.
                                Unit_Product unit1 = List_Unit.Where(c => c.Unit_Name == orderToDelete.Unit_Product).FirstOrDefault();

                                if (unit1 != null && ingredient.Id_Unit_Ingredient == unit1.Id)
                                {
                                    currentQty = currentQty - (orderToDelete.Product_Quantity.Value * ingredient.Quantity_Charge.Value);
                                }
                                else if (unit1 != null && ingredient.Id_Unit_Charge == unit1.Id)
                                {
                                    currentQty = currentQty - orderToDelete.Product_Quantity.Value;
                                }

                                ingredient.Current_Quantity = currentQty;
                            }
                        }

                        // ✅ XÓA ĐƠN HÀNG
                        var orderInDb = db.Input_Orders.Where(c => c.Id == orderToDelete.Id).FirstOrDefault();

                        // The stock changes above are only tracked until this point. The single
                        // SaveChanges writes them together with the removal. If the order row is
                        // already gone, nothing is saved and the stock edits are discarded with
                        // the context.
                        if (orderInDb != null)
                        {
                            db.Input_Orders.Remove(orderInDb);
                            db.SaveChanges();

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Removes the instance passed as the command parameter, which is
                                // the row shown in the bound list.
                                List_Input_Orders.Remove(orderToDelete);
                            });

                            MessageBox.Show(
                                $"✅ Đã xóa đơn hàng thành công!\n\n" +
                                $"📦 Sản phẩm: {orderToDelete.Product_Name}\n" +
                                $"💰 Thành tiền: {orderToDelete.Price_Order:N0}đ\n" +
                                $"📉 Đã trừ tồn kho: {orderToDelete.Product_Quantity} {orderToDelete.Unit_Product}",
                                "Xóa Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show("❌ Không tìm thấy đơn hàng trong database!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The stack trace is cut to its first 300 characters. Math.Min keeps Substring
                    // in range for shorter traces, and a null trace gives length 0.
                    MessageBox.Show($"❌ Lỗi khi xóa đơn hàng:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace?.Substring(0, Math.Min(300, ex.StackTrace?.Length ?? 0))}",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Always enabled. The template is written only when the dialog returns true with a
            // file name, and then the user is offered to open it. A failure to open is reported
            // separately from a failure to write.
            Create_Import_Template_Command = new RelayCommand<object>((p) => 
            { 
                return true; 
            }, (p) => 
            {
                try
                {
                    SaveFileDialog saveDialog = new SaveFileDialog
                    {
                        Filter = "Excel Files|*.xlsx",
                        Title = "Lưu file Template Import Đơn Hàng",
                        FileName = "Template_Import_DonHang.xlsx"
                    };

                    if (saveDialog.ShowDialog() == true && !string.IsNullOrEmpty(saveDialog.FileName))
                    {
                        CreateImportTemplate(saveDialog.FileName);

                        var result = MessageBox.Show(
                            $"✅ Đã tạo file template thành công!\n\n" +
                            $"📁 Đường dẫn: {saveDialog.FileName}\n\n" +
                            $"📋 File gồm 2 sheet:\n" +
                            $"   • Sheet 1: Hướng dẫn chi tiết\n" +
                            $"   • Sheet 2: Dữ liệu mẫu\n\n" +
                            $"Bạn có muốn mở file ngay không?",
                            "Tạo Template Thành Công",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(saveDialog.FileName);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"⚠️ Không thể mở file:\n{ex.Message}", "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ Lỗi khi tạo file template:\n\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Must run before the other commands. It builds the two fixed inventories, the unit
            // list, the supplier filter list and the first list of orders. Ids 0 and 1 here are
            // the values stored in Paid_Or_No and produced by the import's Kho column.
            WindowLoaded = new RelayCommand<Window>((p) => { return true; }, (p) =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    List_Inventory = new ObservableCollection<Inventory>();
                    Inventory Bar = new Inventory { Id_Inventory = 0, Name_Inventory = "Kho Bar/Thu Ngân" };
                    Inventory Kitchen = new Inventory { Id_Inventory = 1, Name_Inventory = "Kho Bếp" };
                    List_Inventory.Add(Bar);
                    List_Inventory.Add(Kitchen);

                    // Khởi tạo Combobox
                    Selected_Supplier_Item = null;
                    Selected_Product_Item = null;
                    Selected_Product_Item = null;

                    // Every unit row is loaded. The delete, add and edit commands match units
                    // against this list by exact name.
                    List_Unit = new ObservableCollection<Unit_Product>(db.Unit_Product);

                    // A sentinel with Id 0 goes first. Input_Order_Filter and Export_Excel treat
                    // Id 0 as no supplier filter.
                    Supplier Temp = new Supplier() { Supplier_Name = "Chọn nhà cung cấp", Id = 0 };
                    List_Supplier_Filter = new ObservableCollection<Supplier>();
                    List_Supplier_Filter.Add(Temp);

                    ObservableCollection<Supplier> ListSupplier = new ObservableCollection<Supplier>(db.Suppliers);
                    foreach (var item in ListSupplier)
                    {
                        List_Supplier_Filter.Add(item);
                    }

                    // Computes the business day that contains now. Example: opening 10:00 and
                    // closing 02:00. At 01:30 on day D the time is before opening, so the day is
                    // D-1 and the window runs from D-1 10:00 to D 02:00. At 11:00 on D it runs
                    // from D 10:00 to D+1 02:00.
                    try
                    {
                        //Get Open-Close Full Day
                        Club_Info Open_CloseTime = db.Club_Info.SingleOrDefault();
                        // SingleOrDefault gives null when no Club_Info row exists and throws when
                        // there are several. Either case, or a null opening or closing time, lands
                        // in the catch below, and List_Input_Orders then stays unset.
                        TimeSpan timeSpan_Start = Open_CloseTime.Start_Time.Value.TimeOfDay;
                        TimeSpan timeSpan_End = Open_CloseTime.End_Time.Value.TimeOfDay;
                        DateTime Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Open_CloseTime.Start_Time.Value.TimeOfDay)
                            Check_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                        // Formatting the date to the culture's short date string and parsing it
                        // back yields midnight of that date. The opening and closing times are
                        // then added to it.
                        DateTime checkDate = Convert.ToDateTime(Check_Date.ToShortDateString(), Current_Culture.DateTimeFormat);//Day
                        DateTime Tomorrow_checkDate = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);//Day
                        Start_Filter_Date = checkDate + timeSpan_Start;//Time start by hour + : + minute + : +second (Day)
                        End_Filter_Date = Tomorrow_checkDate + timeSpan_End;//Time end by hour + : + minute + : +second (Day)

                        // Both bounds are inclusive, so an order stamped exactly at opening or
                        // closing time is listed.
                        List_Input_Orders = new ObservableCollection<Input_Orders>(db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date));
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Cần Thiết Lập Thời Gian Mở Cửa, Đóng Cửa !");
                    }
                }
            });

            // Keeps only the date parts the user picked and adds the opening and closing times. If
            // the end is not after the start, it moves one day later. Example: both dates D,
            // opening 10:00, closing 02:00: the end D 02:00 is not after D 10:00, so it becomes
            // D+1 02:00. Unlike WindowLoaded, a missing Club_Info is not caught here.
            Input_Order_Filter = new RelayCommand<TextBlock>((p) => { return true; }, (p) =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    Club_Info Open_CloseTime = db.Club_Info.SingleOrDefault();
                    TimeSpan timeSpan_Start = Open_CloseTime.Start_Time.Value.TimeOfDay;
                    TimeSpan timeSpan_End = Open_CloseTime.End_Time.Value.TimeOfDay;
                    Start_Filter_Date = Convert.ToDateTime(Start_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + timeSpan_Start;//Time start by hour + : + minute + : +second (Day)
                    End_Filter_Date = Convert.ToDateTime(End_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + timeSpan_End; //Time end by hour + : + minute + : +second (Day)
                    if (End_Filter_Date <= Start_Filter_Date) End_Filter_Date = End_Filter_Date.AddDays(1);

                    if (Supplier_Name_Filter != null)
                    {
                        if (Supplier_Name_Filter.Id == 0)
                        {
                            List_Input_Orders = new ObservableCollection<Input_Orders>(db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date));
                        }
                        else
                        {
                            // A real supplier matches orders by stored name or by supplier id.
                            // Hand-entered orders whose name equals the supplier's name are
                            // included even without an id.
                            List_Input_Orders = new ObservableCollection<Input_Orders>(db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date &&
                            (c.Suppier_Name == Supplier_Name_Filter.Supplier_Name || c.Id_Supplier == Supplier_Name_Filter.Id)));
                        }
                    }
                    else
                    {
                        // A null filter, before anything is chosen, lists all suppliers' orders,
                        // the same as the Id 0 sentinel.
                        List_Input_Orders = new ObservableCollection<Input_Orders>(db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date));
                    }
                }
            });

            // Applies the same window and supplier filter as Input_Order_Filter before exporting,
            // so the file holds exactly the rows then shown. The bound list is replaced even if
            // the save dialog is cancelled afterwards.
            Export_Excel = new RelayCommand<TextBlock>((p) => { return true; }, (p) =>
            {
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        Club_Info clubInfo = db.Club_Info.SingleOrDefault();
                        TimeSpan timeSpan_Start = clubInfo.Start_Time.Value.TimeOfDay;
                        TimeSpan timeSpan_End = clubInfo.End_Time.Value.TimeOfDay;

                        Start_Filter_Date = Convert.ToDateTime(Start_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + timeSpan_Start;
                        End_Filter_Date = Convert.ToDateTime(End_Filter_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + timeSpan_End;
                        if (End_Filter_Date <= Start_Filter_Date) End_Filter_Date = End_Filter_Date.AddDays(1);

                        // Filter data
                        if (Supplier_Name_Filter != null)
                        {
                            if (Supplier_Name_Filter.Id == 0)
                            {
                                List_Input_Orders = new ObservableCollection<Input_Orders>(
                                    db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date));
                            }
                            else
                            {
                                List_Input_Orders = new ObservableCollection<Input_Orders>(
                                    db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date &&
                                    c.Created_Date <= End_Filter_Date &&
                                    (c.Suppier_Name == Supplier_Name_Filter.Supplier_Name || c.Id_Supplier == Supplier_Name_Filter.Id)));
                            }
                        }
                        else
                        {
                            List_Input_Orders = new ObservableCollection<Input_Orders>(
                                db.Input_Orders.Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date));
                        }

                        // Show save dialog
                        Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                        sfd.Filter = "Excel | *.xlsx | Excel 2003 | *.xls";
                        // The default file name carries both adjusted bounds in yyyyMMdd form.
                        sfd.FileName = $"BaoCaoNhapHang_{Start_Filter_Date:yyyyMMdd}_{End_Filter_Date:yyyyMMdd}.xlsx";

                        // Cancelling the dialog also reaches the else branch below and shows its
                        // message.
                        if (sfd.ShowDialog() == true && !string.IsNullOrEmpty(sfd.FileName))
                        {
                            // Export to Excel
                            Helpers.InputOrderExcelExporter.ExportToExcel(
                                List_Input_Orders,
                                Start_Filter_Date,
                                End_Filter_Date,
                                sfd.FileName,
                                clubInfo,
                                Supplier_Name_Filter);

                            // Calculate total
                            decimal totalAmount = (decimal)List_Input_Orders.Sum(x => x.Price_Order ?? 0);

                            // The message reports the row count and the total computed just above.
                            // A null Price_Order counts as 0, and the int sum becomes decimal only
                            // after summing.
                            MessageBox.Show(
                                $"✅ Xuất Excel thành công!\n\n" +
                                $"Tổng: {List_Input_Orders.Count} đơn\n" +
                                $"Tổng tiền: {totalAmount:N0}đ\n\n" +
                                $"File: {sfd.FileName}",
                                "Thành công!",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            // Mở file
                            try
                            {
                                // A failure to open the written file is ignored, since the export
                                // itself has finished.
                                System.Diagnostics.Process.Start(sfd.FileName);
                            }
                            catch { }
                        }
                        else
                        {
                            MessageBox.Show("Đường dẫn không hợp lệ!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ Lỗi xuất Excel:\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Always enabled. Sets the total to unit price times quantity, for example 8000 × 24 =
            // 192000. Int multiplication is unchecked by default, so a result above int.MaxValue
            // wraps around, and a negative total disables Add_Order_Command and
            // Edit_Order_Command.
            Auto_Caculate_Total = new RelayCommand<object>((p) => 
            { 
                return true; 
            }, (p) => 
            { 
                Price_Order = Price_Unit * Product_Quantity; 
            });

            Auto_Search_Supplier = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Debounced search is triggered by the Suppier_Name setter
            });

            // Choosing is done by the Selected_Supplier_Item setter (name filled in, suggestions hidden).
            Click_Selected_Supplier = new RelayCommand<object>((p) => true, (p) => { Selected_Supplier_Item = p as Supplier ?? Selected_Supplier_Item; });

            Auto_Search_Product = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                // Debounced search is triggered by the Product_Name setter
            });

            // Requires supplier, product and unit text, a quantity above zero, a unit price of
            // zero or more, and a non-negative total. Example: quantity 0 keeps the command
            // disabled even when everything else is filled in.
            Add_Order_Command = new RelayCommand<object>((p) =>
            {
                //Check Check_Product
                if (!(!string.IsNullOrEmpty(Suppier_Name) && !string.IsNullOrEmpty(Product_Name)) || string.IsNullOrEmpty(Unit_Product))
                    return false;
                else if (!(Product_Quantity > 0 && Price_Unit >= 0) || Price_Order < 0)
                    return false;

                return true;
            }, (p) =>
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Staff identity comes from a new LoginWindow's DataContext. When a sale user
                    // id is present, that user's name and id are recorded; otherwise the login
                    // user's are.
                    LoginWindow login_Window = new LoginWindow();
                    LoginWindowViewModels User_Login_VM = login_Window.DataContext as LoginWindowViewModels;
                    string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                    int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                    //check column 2
                    Product_Categorys Check_Temp_Product = null;
                    // A product is linked only when exactly one product has the typed name in
                    // either name column, compared in lower case. Two matches make SingleOrDefault
                    // throw InvalidOperationException. The order is then saved without Id_Product
                    // and with no stock change.
                    try
                    {
                        Check_Temp_Product = db.Product_Categorys.Where(c => c.Kr_Product_Name.ToLower().Equals(Product_Name.ToLower()) || c.Vn_Product_Name.ToLower().Equals(Product_Name.ToLower())).SingleOrDefault();
                    }
                    catch (InvalidOperationException)
                    {
                        Check_Temp_Product = null;
                    }
                    int? Check_Product = null;
                    if (Check_Temp_Product != null)
                        Check_Product = Check_Temp_Product.Id;

                    //check column 3
                    int? Check_Supplier = null;
                    // The supplier is matched by substring, so typing "ab" links a supplier named
                    // "abc" when it is the only match. Several matches throw and leave Id_Supplier
                    // null. Suppier_Name keeps the typed text either way.
                    try
                    {
                        Supplier Check_Temp_Supplier = db.Suppliers.Where(c => c.Supplier_Name.ToLower().Contains(Suppier_Name.ToLower())).SingleOrDefault();
                        Check_Supplier = Check_Temp_Supplier?.Id;
                    }
                    catch (Exception e)
                    {
                        Check_Supplier = null;
                    }

                    //set value from layout
                    Input_Orders NewItem = new Input_Orders()
                    {
                        Id_Product = Check_Product,//Product_Translate
                        Product_Name = Product_Name,
                        Price_Unit = Price_Unit,
                        Product_Quantity = Product_Quantity,
                        Price_Order = Price_Order,
                        Id_Supplier = Check_Supplier,
                        Suppier_Name = Suppier_Name,
                        Id_Staff = Id_Staff,
                        Staff_Name = Staff_Name,
                        Paid_Or_No = 0,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Unit_Product = Unit_Product,
                    };

                    if (Selected_Inventory != null)
                    {
                        // Replaces the initializer's 0 with the chosen inventory id.
                        NewItem.Paid_Or_No = (byte?)Selected_Inventory.Id_Inventory;
                    }
                    else
                    {
                        NewItem.Paid_Or_No = 0;
                    }

                    // Adds the bought quantity to the linked product's stock. The change is only
                    // tracked here and is stored by the SaveChanges below.
                    if (Check_Product != null)
                    {
                        Check_Temp_Product.Quantity = Check_Temp_Product.Quantity + Product_Quantity;
                    }

                    // ✅ Lưu Id_Ingredients từ Suggestion_Product (NVL)
                    if (Selected_Suggestion_Product != null && Selected_Suggestion_Product.Name_Product == Product_Name)
                    {
                        // The suggestion applies only while the product box still shows its name,
                        // so editing the text after picking drops the ingredient link. A catalogue
                        // product suggestion carries a null Id_Ingredient, so Id_Ingredients stays
                        // null and the ingredient lookup finds nothing.
                        NewItem.Id_Ingredients = Selected_Suggestion_Product.Id_Ingredient;

                        //Set Quantity
                        Ingredient ingredient = db.Ingredients.Where(c => c.Id == Selected_Suggestion_Product.Id_Ingredient).FirstOrDefault();
                        if (ingredient != null)
                        {
                            double Quantity_Ing = ingredient.Current_Quantity ?? 0;
                            // Converts to the ingredient's stock unit. An item in
                            // Id_Unit_Ingredient counts Quantity_Charge, and an item in
                            // Id_Unit_Charge counts one. Example: Quantity_Charge 1000 and a stock
                            // of 500; buying 3 in the ingredient unit gives 3500, and buying 3 in
                            // the charge unit gives 503.
                            Unit_Product unit1 = List_Unit.Where(c => c.Unit_Name == Unit_Product).FirstOrDefault();

                            if (unit1 != null && ingredient.Id_Unit_Ingredient == unit1.Id)
                            {
                                Quantity_Ing = Quantity_Ing + (Product_Quantity * ingredient.Quantity_Charge.Value);
                            }
                            else if (unit1 != null && ingredient.Id_Unit_Charge == unit1.Id)
                            {
                                Quantity_Ing = Quantity_Ing + (Product_Quantity);
                            }
                            else
                            {
                                // Any other unit asks the user. Yes adds the raw quantity as if it
                                // were in the charge unit. No returns before SaveChanges, so
                                // neither the order nor the product stock change above is stored.
                                var unitConfirm = MessageBox.Show(
                                    $"⚠️ Đơn vị tính bạn chọn không phù hợp với nguyên vật liệu này.\n\n" +
                                    $"Bạn có muốn thêm vào không?\n\n" +
                                    $"Chọn 'Yes' thì thêm theo số lượng quy đổi nhỏ nhất.\n" +
                                    $"1 {ingredient.Name_Unit_Ingredient}=> {ingredient.Quantity_Charge} {ingredient.Name_Unit_Charge}\n" +
                                    $"Chọn 'No' để hủy và chọn lại đơn vị tính.",
                                    "Đơn Vị Tính Không Phù Hợp",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);

                                if (unitConfirm == MessageBoxResult.Yes)
                                {
                                    Quantity_Ing = Quantity_Ing + Product_Quantity;
                                }
                                else
                                {
                                    return;
                                }
                            }

                            ingredient.Current_Quantity = Quantity_Ing;
                        }
                    }

                    // The new order, the product stock and the ingredient stock are written
                    // together by one SaveChanges.
                    db.Input_Orders.Add(NewItem);
                    db.SaveChanges();

                    // The new row is appended to the visible list whether or not its time falls
                    // inside the current filter window.
                    List_Input_Orders.Add(NewItem);

                    // Xóa data đang thao tác
                    Product_Name = null;
                    // Product_Name was cleared just above and Suppier_Name is cleared below
                    // through their setters, which restart the debounce timers. 300 ms later each
                    // search gets null, empties its suggestion list and hides it.
                    Price_Unit = 0;
                    Price_Order = 0;
                    Product_Quantity = 0;
                    Suppier_Name = null;
                    Unit_Product = null;
                    Selected_Product_Item = null;
                    Selected_Supplier_Item = null;

                    // Hide suggestions
                    Selected_Suggestion_Product = null;
                    Show_Result_Suppliers = Visibility.Hidden;
                    Show_Result_Products = Visibility.Hidden;
                }
            });

            // Uses the same field rules as Add_Order_Command, plus a selected order and a
            // signed-in user with Role 1 or 2, read from the database on every evaluation. Any
            // failure disables the command.
            Edit_Order_Command = new RelayCommand<object>((p) =>
            {
                //Check Check_Product
                if (!(!string.IsNullOrEmpty(Suppier_Name) && !string.IsNullOrEmpty(Product_Name)) || string.IsNullOrEmpty(Unit_Product))
                    return false;
                else if (!(Product_Quantity > 0 && Price_Unit >= 0) || Price_Order < 0)
                    return false;
                else if (Selected_Input_Item == null)
                    return false;

                // ✅ GIÁM ĐỐC & MANAGER ĐƯỢC SỬA (Role = 1 hoặc 2)
                try
                {
                    LoginWindowViewModels User_Login_VM = Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
                    int? Id_Staff = User_Login_VM.Id_Login;

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var User = db.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (User == null || (User.Role != 1 && User.Role != 2))
                            return false; // CHỈ ROLE 1 (GIÁM ĐỐC) HOẶC ROLE 2 (MANAGER)
                    }
                }
                catch
                {
                    return false;
                }

                return true;
            }, (p) =>
            {
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        LoginWindow login_Window = new LoginWindow();
                        LoginWindowViewModels User_Login_VM = login_Window.DataContext as LoginWindowViewModels;
                        string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                        int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                        // Permission is checked with the login id even when a sale user is
                        // recorded as the editor.
                        var User = db.Users.Where(c => c.Id == User_Login_VM.Id_Login).FirstOrDefault();
                        if (User == null || (User.Role != 1 && User.Role != 2))
                        {
                            MessageBox.Show("⛔ Bạn không có quyền sửa đơn hàng!\n\nChỉ Giám Đốc hoặc Quản Lý mới được phép sửa đơn nhập hàng.", 
                                "Không Có Quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        //check column 2
                        Product_Categorys Check_Temp_Product = db.Product_Categorys.Where(c => c.Kr_Product_Name.ToLower().Equals(Product_Name.ToLower()) || c.Vn_Product_Name.ToLower().Equals(Product_Name.ToLower())).SingleOrDefault();
                        // Unlike Add_Order_Command, the product lookup above is not wrapped, so a
                        // name shared by two products throws. The outer catch then reports it
                        // before anything is saved.
                        int? Check_Product = null;
                        if (Check_Temp_Product != null)
                            Check_Product = Check_Temp_Product.Id;

                        //check column 3
                        int? Check_Supplier = null;
                        try
                        {
                            Supplier Check_Temp_Supplier = db.Suppliers.Where(c => c.Supplier_Name.ToLower().Contains(Suppier_Name.ToLower())).SingleOrDefault();
                            Check_Supplier = Check_Temp_Supplier?.Id;
                        }
                        catch (Exception e)
                        {
                            Check_Supplier = null;
                        }

                        //Set Quantity Kho NVL
                        Ingredient ingredient = db.Ingredients.Where(c => c.Id == Selected_Suggestion_Product.Id_Ingredient).FirstOrDefault();
                        // Ingredient stock moves by the difference between the new and old
                        // quantity. The old value is read from Selected_Input_Item before its
                        // Product_Quantity is overwritten further down; after that assignment the
                        // difference would be zero. Example: old 5, new 8, Quantity_Charge 1000 in
                        // the ingredient unit adds 3000; in the charge unit it adds 3.
                        if (ingredient != null)
                        {
                            double Quantity_Ing = ingredient.Current_Quantity ?? 0;
                            Unit_Product unit1 = List_Unit.Where(c => c.Unit_Name == Unit_Product).FirstOrDefault();

                            if (unit1 != null && ingredient.Id_Unit_Ingredient == unit1.Id)
                            {
                                Quantity_Ing = Quantity_Ing + ((Product_Quantity - Selected_Input_Item.Product_Quantity.Value) * ingredient.Quantity_Charge.Value);
                            }
                            else if (unit1 != null && ingredient.Id_Unit_Charge == unit1.Id)
                            {
                                Quantity_Ing = Quantity_Ing + (Product_Quantity) - Selected_Input_Item.Product_Quantity.Value;
                            }
                            else
                            {
                                // The same unit prompt as when adding. No returns before
                                // SaveChanges, so the order keeps its stored values.
                                var unitConfirm = MessageBox.Show(
                                    $"⚠️ Đơn vị tính bạn chọn không phù hợp với nguyên vật liệu này.\n\n" +
                                    $"Bạn có muốn thêm vào không?\n\n" +
                                    $"Chọn 'Yes' thì thêm theo số lượng quy đổi nhỏ nhất.\n" +
                                    $"1{ingredient.Name_Unit_Ingredient}=> {ingredient.Quantity_Charge} {ingredient.Name_Unit_Charge}\n" +
                                    $"Chọn 'No' để hủy và chọn lại đơn vị tính.",
                                    "Đơn Vị Tính Không Phù Hợp",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);

                                if (unitConfirm == MessageBoxResult.Yes)
                                {
                                    Quantity_Ing = Quantity_Ing + Product_Quantity - Selected_Input_Item.Product_Quantity.Value;
                                }
                                else
                                {
                                    return;
                                }
                            }

                            ingredient.Current_Quantity = Quantity_Ing;
                        }

                        //Set Quantity
                        if (Check_Product != null)
                        {
                            // Product stock moves by the same difference, so lowering an order
                            // from 8 to 5 removes 3 from stock.
                            Check_Temp_Product.Quantity = Check_Temp_Product.Quantity + (Product_Quantity - Selected_Input_Item.Product_Quantity);
                        }

                        // Set Paid_Or_No - thu ngân thanh toán hay bếp thanh toán
                        if (Selected_Inventory != null)
                        {
                            Selected_Input_Item.Paid_Or_No = (byte?)Selected_Inventory.Id_Inventory;
                        }
                        else
                        {
                            Selected_Input_Item.Paid_Or_No = 0;
                        }

                        //set value from layout
                        Selected_Input_Item.Id_Product = Check_Product;
                        // The edit fields are written onto the selected entity, the same instance
                        // shown in the list, so the row updates in place once saved.
                        Selected_Input_Item.Product_Name = Product_Name;
                        Selected_Input_Item.Price_Unit = Price_Unit;
                        Selected_Input_Item.Product_Quantity = Product_Quantity;
                        Selected_Input_Item.Price_Order = Price_Order;
                        Selected_Input_Item.Id_Supplier = Check_Supplier;
                        Selected_Input_Item.Suppier_Name = Suppier_Name;
                        Selected_Input_Item.Id_Staff = Id_Staff;
                        Selected_Input_Item.Staff_Name = Staff_Name;
                        Selected_Input_Item.Unit_Product = Unit_Product;

                        //Update Id_Ingredients from Selected_Suggestion_Product
                        if (Selected_Suggestion_Product != null)
                        {
                            // A null suggestion leaves the stored ingredient link as it was.
                            Selected_Input_Item.Id_Ingredients = Selected_Suggestion_Product.Id_Ingredient;
                        }

                        //Save data
                        db.Entry(Selected_Input_Item).State = System.Data.Entity.EntityState.Modified;
                        // Selected_Input_Item came from a context that is already disposed.
                        // Setting its state to Modified attaches it to this context and marks
                        // every column for update, so this SaveChanges writes the order together
                        // with the tracked stock changes.
                        db.SaveChanges();

                        MessageBox.Show("✅ Đã cập nhật đơn hàng thành công!", "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);

                        // Xóa data đang thao tác
                        Selected_Input_Item = null;
                        // Selected_Input_Item is cleared first; its setter does no loading on
                        // null. The remaining fields are reset as after an add.
                        Product_Name = null;
                        Price_Unit = 0;
                        Price_Order = 0;
                        Product_Quantity = 0;
                        Suppier_Name = null;
                        Unit_Product = null;
                        Selected_Product_Item = null;
                        Selected_Supplier_Item = null;
                        Selected_Suggestion_Product = null;

                        // Hide suggestions
                        Show_Result_Suppliers = Visibility.Hidden;
                        Show_Result_Products = Visibility.Hidden;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show($"❌ Lỗi khi sửa đơn hàng:\n{e.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // An async handler. The file is read on a worker thread while a plain progress window
            // stays open. Then the results are shown, and if at least one row was added the list
            // is reloaded for the current business day, newest first. The reload replaces any date
            // or supplier filter the user had applied.
            Import_Excel_Command = new RelayCommand<object>((p) => { return true; }, async (p) =>
            {
                try
                {
                    // 1. Mở dialog chọn file Excel
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        Filter = "Excel Files|*.xlsx;*.xls",
                        Title = "Chọn file Excel để import đơn hàng"
                    };

                    if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
                        return;

                    // 2. Lấy thông tin user
                    LoginWindow User_Login = new LoginWindow();
                    // Staff identity is read on the UI thread before the background step, because
                    // WPF windows must be created on an STA thread and ImportFromExcel takes the
                    // identity as arguments.
                    LoginWindowViewModels User_Login_VM = User_Login.DataContext as LoginWindowViewModels;
                    string Staff_Name = User_Login_VM.Id_Sale == null ? User_Login_VM.Name_Login : User_Login_VM.Name_Sale;
                    int? Id_Staff = User_Login_VM.Id_Sale == null ? User_Login_VM.Id_Login : User_Login_VM.Id_Sale;

                    // 3. Show loading (simple message)
                    Window progressWindow = null;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A plain window with only a text block, shown modeless so the await below
                        // can proceed. It is closed after the import returns.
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
                                Text = "⏳ Đang import dữ liệu từ Excel...\nVui lòng đợi...",
                                FontSize = 14,
                                TextAlignment = TextAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(20)
                            }
                        };
                        progressWindow.Show();
                    });

                    // 4. Import Excel
                    ImportResult result = await Task.Run(() =>
                    {
                        // ImportFromExcel opens its own context and catches its own exceptions.
                        // Problems come back in the result's Warnings and Errors lists.
                        return ImportFromExcel(dialog.FileName, Id_Staff, Staff_Name);
                    });

                    // 5. Đóng loading
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressWindow?.Close();
                    });

                    // 6. Hiển thị kết quả
                    ShowImportResult(result);

                    // 7. Refresh data
                    if (result.SuccessCount > 0)
                    {
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            Club_Info Open_CloseTime = db.Club_Info.SingleOrDefault();
                            // Here a missing Club_Info row skips the reload instead of throwing.
                            // The window follows the same business-day rule as WindowLoaded.
                            if (Open_CloseTime != null)
                            {
                                TimeSpan Start_Time = Open_CloseTime.Start_Time.Value.TimeOfDay;
                                TimeSpan End_Time = Open_CloseTime.End_Time.Value.TimeOfDay;
                                DateTime Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Open_CloseTime.Start_Time.Value.TimeOfDay)
                                    Check_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                                DateTime Current_Date = Convert.ToDateTime(Check_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                                DateTime Tomorrow_Date = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                                Start_Filter_Date = Current_Date + Start_Time;
                                End_Filter_Date = Tomorrow_Date + End_Time;

                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // Orders are sorted newest first, unlike the other loads,
                                    // which keep database order.
                                    List_Input_Orders = new ObservableCollection<Input_Orders>(
                                        db.Input_Orders
                                            .Where(c => c.Created_Date >= Start_Filter_Date && c.Created_Date <= End_Filter_Date)
                                            .OrderByDescending(c => c.Created_Date));
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ Lỗi khi import Excel:\n\n{ex.Message}\n\n{ex.StackTrace?.Substring(0, Math.Min(300, ex.StackTrace?.Length ?? 0))}",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

        }

        #region Import Datemo
        /// <summary>
        /// Reads one worksheet and validates each row below the header. For each valid row it
        /// stages an Input_Orders row plus the matching stock change. Skipped rows add Warnings and
        /// failures add Errors. Nothing reaches the database until the single SaveChanges at the
        /// end, and a failure there is recorded in Errors with none of the rows stored.
        /// </summary>
        private ImportResult ImportFromExcel(string filePath, int? idStaff, string staffName)
        {
            ImportResult result = new ImportResult();


            try
            {
                using (var package = new ExcelPackage(new FileInfo(filePath)))
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // ✅ SEARCH TÊN SHEET "Dữ Liệu"
                        ExcelWorksheet worksheet = null;

                        // Tìm sheet theo tên 
                        if (package.Workbook.Worksheets.Count >= 2)
                        {
                            // With two or more sheets, the sheet named as in the template is
                            // preferred, falling back to the one at index 1. A single-sheet
                            // workbook uses index 0.
                            worksheet = package.Workbook.Worksheets["Dữ Liệu"] ??
                                       package.Workbook.Worksheets[1]; // Fallback to second sheet
                        }
                        else
                        {
                            worksheet = package.Workbook.Worksheets[0];
                        }

                        // Dimension is null for a sheet with no cells.
                        if (worksheet == null || worksheet.Dimension == null)
                        {
                            result.Errors.Add("❌ File Excel không có dữ liệu!");
                            return result;
                        }

                        // ✅ TỰ ĐỘNG TÌM HEADER ROW
                        int headerRow = FindHeaderRow(worksheet);
                        if (headerRow == -1)
                        {
                            result.Errors.Add("❌ Không tìm thấy dòng tiêu đề trong file Excel!\n" +
                                "Cần có cột: Nhà Cung Cấp, Tên Sản Phẩm, Loại (SP/NVL), ĐVT, Số Lượng, Đơn Giá");
                            return result;
                        }

                        // ✅ TỰ ĐỘNG TÌM INDEX CÁC CỘT
                        var columnIndexes = GetColumnIndexes(worksheet, headerRow);

                        // Stops before any row is read when a required column header is missing.
                        // ValidateColumns has already added the messages.
                        if (!ValidateColumns(columnIndexes, result))
                        {
                            return result;
                        }

                        int rowCount = worksheet.Dimension.Rows;
                        // Counts every row below the header up to the last used row, including
                        // rows later skipped. Example: header on row 1 and last row 16 give 15.
                        result.TotalRows = rowCount - headerRow;

                        // ✅ BẮT ĐẦU TỪ SAU HEADER
                        for (int row = headerRow + 1; row <= rowCount; row++)
                        {
                            try
                            {
                                // ✅ LẤY DỮ LIỆU THEO INDEX
                                int supplierCol = columnIndexes.ContainsKey("Supplier") ? columnIndexes["Supplier"] : -1;
                                // Supplier and Kho are optional columns. -1 marks an absent
                                // column, which yields null for that value.
                                int invetoryCol = columnIndexes.ContainsKey("Inventory") ? columnIndexes["Inventory"] : -1;
                                string supplierName = supplierCol > 0 ? worksheet.Cells[row, supplierCol].Value?.ToString()?.Trim() : null;
                                string productName = worksheet.Cells[row, columnIndexes["Product"]].Value?.ToString()?.Trim();
                                // Type is trimmed and upper-cased, so "sp" and " nvl" are
                                // accepted.
                                string type = worksheet.Cells[row, columnIndexes["Type"]].Value?.ToString()?.Trim()?.ToUpper();
                                string unit = worksheet.Cells[row, columnIndexes["Unit"]].Value?.ToString()?.Trim();
                                string quantity = worksheet.Cells[row, columnIndexes["Quantity"]].Value?.ToString()?.Trim();
                                string price = worksheet.Cells[row, columnIndexes["Price"]].Value?.ToString()?.Trim();
                                string inventory = invetoryCol > 0 ? worksheet.Cells[row, invetoryCol].Value?.ToString()?.Trim() : null;
                                // Validate dữ liệu bắt buộc
                                if (string.IsNullOrEmpty(productName) ||
                                    string.IsNullOrEmpty(unit) ||
                                    string.IsNullOrEmpty(quantity) ||
                                    string.IsNullOrEmpty(price))
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Thiếu dữ liệu bắt buộc - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // Parse số lượng và giá
                                object quantityValue = worksheet.Cells[row, columnIndexes["Quantity"]].Value;
                                // A numeric cell with a fraction, such as 2.5, is rejected before
                                // parsing. Text has commas and dots removed, so "8,000" and
                                // "8.000" both parse to 8000. A quantity of zero or less skips the
                                // row.
                                if ((quantityValue is double quantityNumber && quantityNumber != Math.Floor(quantityNumber)) ||
                                    !int.TryParse(quantity.Replace(",", "").Replace(".", ""), out int qty) || qty <= 0)
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Số lượng không hợp lệ '{quantity}' - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // Price uses the same separator removal and accepts 0.
                                if (!int.TryParse(price.Replace(",", "").Replace(".", ""), out int unitPrice) || unitPrice < 0)
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Đơn giá không hợp lệ '{price}' - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // The line total is quantity times unit price, for example 24 ×
                                // 8000 = 192000.
                                int totalPrice = qty * unitPrice;

                                // ✅ XÁC ĐỊNH SẢN PHẨM HOẶC NVL
                                if (string.IsNullOrEmpty(type))
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Không có loại (SP/NVL) - Bỏ qua sản phẩm '{productName}'");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // Only the two codes are accepted, so a typo in the Loại column
                                // skips the row rather than guessing its kind.
                                if (type != "SP" && type != "NVL")
                                {
                                    result.Warnings.Add($"⚠️ Dòng {row}: Loại '{type}' không hợp lệ (chỉ chấp nhận SP hoặc NVL) - Bỏ qua");
                                    result.SkippedCount++;
                                    continue;
                                }

                                // Find Supplier (optional)
                                int? supplierId = null;
                                // A case-insensitive substring test that takes the first match, so
                                // several matching suppliers do not block the row. No match leaves
                                // Id_Supplier null but keeps the name.
                                if (!string.IsNullOrEmpty(supplierName))
                                {
                                    var supplier = db.Suppliers.FirstOrDefault(s =>
                                        s.Supplier_Name.ToLower().Contains(supplierName.ToLower()));
                                    supplierId = supplier?.Id;
                                }

                                // Find Product hoặc Ingredient theo TYPE
                                int? idProduct = null;
                                int? idIngredient = null;

                                if (type == "SP")
                                {
                                    // ✅ TÌM CHÍNH XÁC - TRÁNH TRÙNG TÊN
                                    var productLower = productName.ToLower();
                                    // SP rows link to a product only on an exact, case-insensitive
                                    // match of either name. More than one match skips the row.
                                    // Exactly one match adds the quantity to its stock. No match
                                    // saves the order with only its typed name.
                                    var matchingProducts = db.Product_Categorys
                                        .Where(p => p.Vn_Product_Name.ToLower() == productLower ||
                                               p.Kr_Product_Name.ToLower() == productLower)
                                        .ToList();

                                    if (matchingProducts.Count > 1)
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: SP '{productName}' bị TRÙNG ({matchingProducts.Count} sản phẩm) - Cần kiểm tra lại!");
                                        result.SkippedCount++;
                                        continue;
                                    }

                                    if (matchingProducts.Count == 1)
                                    {
                                        idProduct = matchingProducts[0].Id;
                                        matchingProducts[0].Quantity = (matchingProducts[0].Quantity ?? 0) + qty;
                                    }
                                    // Nếu không tìm thấy → Gọi nhập tay
                                }
                                else if (type == "NVL")
                                {
                                    // ✅ TÌM CHÍNH XÁC - TRÁNH TRÙNG TÊN
                                    var ingLower = productName.ToLower();
                                    // NVL rows follow the same rule against ingredient names: more
                                    // than one match skips the row, exactly one updates stock, and
                                    // none leaves the order without an ingredient id.
                                    var matchingIngredients = db.Ingredients
                                        .Where(i => i.Name_Ingredient.ToLower() == ingLower)
                                        .ToList();

                                    if (matchingIngredients.Count > 1)
                                    {
                                        result.Warnings.Add($"⚠️ Dòng {row}: NVL '{productName}' bị TRÙNG ({matchingIngredients.Count} nguyên liệu) - Cần kiểm tra lại!");
                                        result.SkippedCount++;
                                        continue;
                                    }

                                    if (matchingIngredients.Count == 1)
                                    {
                                        var ingredient = matchingIngredients[0];
                                        idIngredient = ingredient.Id;

                                        // Update quantity
                                        double currentQty = ingredient.Current_Quantity ?? 0;
                                        // The unit name is compared exactly, as the template tells
                                        // users. An unknown unit skips the row.
                                        var unit1 = db.Unit_Product.FirstOrDefault(u => u.Unit_Name == unit);

                                        // Converts as Add_Order_Command does, except that a
                                        // missing Quantity_Charge counts as 1 and a mismatched
                                        // unit adds the raw quantity with a warning instead of
                                        // asking. Example: 4 items in the ingredient unit with
                                        // Quantity_Charge 250 add 1000.
                                        if (unit1 != null)
                                        {
                                            if (ingredient.Id_Unit_Ingredient == unit1.Id)
                                            {
                                                currentQty = currentQty + (qty * (ingredient.Quantity_Charge ?? 1));
                                            }
                                            else if (ingredient.Id_Unit_Charge == unit1.Id)
                                            {
                                                currentQty = currentQty + qty;
                                            }
                                            else
                                            {
                                                result.Warnings.Add($"⚠️ Dòng {row}: Đơn vị '{unit}' không phù hợp với NVL '{productName}' - Sẽ tính theo đơn vị nhỏ nhất");
                                                currentQty = currentQty + qty;
                                            }

                                            ingredient.Current_Quantity = currentQty;
                                        }
                                        else
                                        {
                                            // An unknown unit skips the row before any stock
                                            // change, because the assignment above runs only when
                                            // the unit was found.
                                            result.Warnings.Add($"⚠️ Dòng {row}: Không tìm thấy ĐVT '{unit}' - Bỏ qua");
                                            result.SkippedCount++;
                                            continue;
                                        }
                                    }
                                    // Nếu không tìm thấy → Gọi nhập tay
                                }

                                // ✅ Xác định Inventory từ cột "Kho"
                                byte Paid_Or_No = 0;
                                // Kho text containing "bếp" or equal to "1" selects inventory 1.
                                // Text containing "bar" or equal to "0" selects 0. Anything else,
                                // or an empty cell, stays 0.
                                if (!string.IsNullOrEmpty(inventory))
                                {
                                    if (inventory.ToLower().Contains("bếp") || inventory == "1")
                                        Paid_Or_No = 1;
                                    else if (inventory.ToLower().Contains("bar") || inventory == "0")
                                        Paid_Or_No = 0;
                                }

                                // Create Input_Orders

                                Input_Orders newOrder = new Input_Orders()
                                {
                                    Id_Product = idProduct,
                                    Id_Ingredients = idIngredient,
                                    Product_Name = productName,
                                    Price_Unit = unitPrice,
                                    Product_Quantity = qty,
                                    Price_Order = totalPrice,
                                    Id_Supplier = supplierId,
                                    Suppier_Name = supplierName ?? "",
                                    Id_Staff = idStaff,
                                    Staff_Name = staffName,
                                    Paid_Or_No = Paid_Or_No, // ✅ Kho từ Excel: 0=Bar, 1=Bếp
                                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                                    Unit_Product = unit,
                                };

                                // The order is only staged here. SuccessCount counts staged rows,
                                // not stored ones.
                                db.Input_Orders.Add(newOrder);
                                result.SuccessCount++;
                            }
                            catch (Exception ex)
                            {
                                // A failure on one row is recorded and the loop continues. Stock
                                // changes made on tracked entities before the failure stay staged.
                                result.Errors.Add($"❌ Dòng {row}: Lỗi - {ex.Message}");
                                result.SkippedCount++;
                            }
                        }

                        // Save all changes
                        if (result.SuccessCount > 0)
                        {
                            // One SaveChanges for the whole file, run only when at least one row
                            // was staged.
                            db.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add($"❌ Lỗi đọc file Excel: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Writes a two-sheet workbook. One sheet describes the columns, the known unit names and
        /// the rules. The other holds a header row with the texts GetColumnIndexes recognises, ten
        /// sample rows and five empty bordered rows. A renamed header must keep the keywords
        /// GetColumnIndexes and FindHeaderRow look for, or importing the template fails.
        /// </summary>
        private void CreateImportTemplate(string filePath)
        {

            using (var package = new ExcelPackage())
            {
                package.Workbook.Properties.Author = "BilBo System";
                package.Workbook.Properties.Title = "Template Import Đơn Hàng";
                package.Workbook.Properties.Created = DateTime.Now;

                // ✅ LOAD UNIT LIST TRƯỚC
                List<string> unitList = new List<string>();
                // Unit names come from the database sorted by name. A database failure falls back
                // to a fixed list. An empty table leaves the list empty, so no units are listed
                // and the sample rows use literal names.
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        unitList = db.Unit_Product.OrderBy(u => u.Unit_Name).Select(u => u.Unit_Name).ToList();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[CreateImportTemplate] Lỗi load Unit_Product: {ex.Message}");
                    // Fallback: hardcode
                    unitList = new List<string> { "Lon", "Chai", "Hộp", "Kg", "Gram", "Lít", "Gói" };
                }

                // ✅ SHEET 1: HƯỚNG DẪN
                var instructionSheet = package.Workbook.Worksheets.Add("Hướng Dẫn");
                instructionSheet.Cells.Style.Font.Name = "Times New Roman";
                instructionSheet.Cells.Style.Font.Size = 11;

                // Title
                int currentRow = 1;
                // The title merges columns 1 to 7 of its row, and each section heading below
                // merges the same span.
                instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                instructionSheet.Cells[currentRow, 1].Value = "HƯỚNG DẪN IMPORT ĐƠN HÀNG";
                instructionSheet.Cells[currentRow, 1].Style.Font.Size = 18;
                instructionSheet.Cells[currentRow, 1].Style.Font.Bold = true;
                instructionSheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                instructionSheet.Cells[currentRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                instructionSheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
                instructionSheet.Cells[currentRow, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);

                currentRow += 2;

                // Section 1: Column Descriptions
                instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                instructionSheet.Cells[currentRow, 1].Value = "📋 CỘT BẮT BUỘC:";
                instructionSheet.Cells[currentRow, 1].Style.Font.Size = 14;
                instructionSheet.Cells[currentRow, 1].Style.Font.Bold = true;
                instructionSheet.Cells[currentRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                instructionSheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                currentRow++;

                // Table headers
                instructionSheet.Cells[currentRow, 1].Value = "Tên Cột";
                instructionSheet.Cells[currentRow, 2].Value = "Mô Tả";
                instructionSheet.Cells[currentRow, 3].Value = "Ví Dụ";

                for (int col = 1; col <= 3; col++)
                {
                    instructionSheet.Cells[currentRow, col].Style.Font.Bold = true;
                    instructionSheet.Cells[currentRow, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    instructionSheet.Cells[currentRow, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                    instructionSheet.Cells[currentRow, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                }
                currentRow++;

                // Column details
                var columns = new[]
                {
            new { Col = "Nhà Cung Cấp", Desc = "Tên nhà cung cấp (có thể để trống)", Example = "Coca-Cola Việt Nam" },
            new { Col = "Tên Sản Phẩm", Desc = "Tên sản phẩm hoặc nguyên vật liệu (BẮT BUỘC)", Example = "Coca Cola 330ml" },
            new { Col = "Loại", Desc = "SP (Sản Phẩm) hoặc NVL (Nguyên Vật Liệu) (BẮT BUỘC)", Example = "SP" },
            new { Col = "ĐVT", Desc = "Đơn vị tính (BẮT BUỘC) - Xem danh sách bên dưới", Example = "Lon" },
            new { Col = "Số Lượng", Desc = "Số lượng nhập (BẮT BUỘC, phải > 0)", Example = "24" },
            new { Col = "Đơn Giá", Desc = "Đơn giá một đơn vị (BẮT BUỘC, >= 0)", Example = "8000" },
            new { Col = "Kho", Desc = "Kho Bar hoặc Kho Bếp (hoặc 0/1)", Example = "Kho Bar" }
        };

                foreach (var col in columns)
                {
                    instructionSheet.Cells[currentRow, 1].Value = col.Col;
                    instructionSheet.Cells[currentRow, 2].Value = col.Desc;
                    instructionSheet.Cells[currentRow, 3].Value = col.Example;

                    for (int c = 1; c <= 3; c++)
                    {
                        instructionSheet.Cells[currentRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    currentRow++;
                }

                currentRow++;

                // Section 2: Unit List
                instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                instructionSheet.Cells[currentRow, 1].Value = "📏 DANH SÁCH ĐƠN VỊ TÍNH CÓ THỂ SỬ DỤNG:";
                instructionSheet.Cells[currentRow, 1].Style.Font.Size = 14;
                instructionSheet.Cells[currentRow, 1].Style.Font.Bold = true;
                instructionSheet.Cells[currentRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                instructionSheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                instructionSheet.Cells[currentRow, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
                currentRow++;

                instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                instructionSheet.Cells[currentRow, 1].Value = "⚠️ Lưu ý: Phải nhập CHÍNH XÁC tên đơn vị dưới đây (phân biệt hoa/thường)";
                instructionSheet.Cells[currentRow, 1].Style.Font.Italic = true;
                instructionSheet.Cells[currentRow, 1].Style.Font.Color.SetColor(System.Drawing.Color.Red);
                currentRow++;

                // ✅ DISPLAY UNIT LIST
                int columnsPerRow = 5;
                // Units are laid out five per row, so 12 units fill rows of 5, 5 and 2 under the
                // numbered header row.
                int unitIndex = 0;

                // Header row for unit list
                for (int i = 1; i <= columnsPerRow; i++)
                {
                    instructionSheet.Cells[currentRow, i].Value = $"Đơn Vị {i}";
                    instructionSheet.Cells[currentRow, i].Style.Font.Bold = true;
                    instructionSheet.Cells[currentRow, i].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    instructionSheet.Cells[currentRow, i].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGreen);
                    instructionSheet.Cells[currentRow, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    instructionSheet.Cells[currentRow, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }
                currentRow++;

                // Display units in grid
                while (unitIndex < unitList.Count)
                {
                    for (int col = 1; col <= columnsPerRow && unitIndex < unitList.Count; col++)
                    {
                        instructionSheet.Cells[currentRow, col].Value = unitList[unitIndex];
                        instructionSheet.Cells[currentRow, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        instructionSheet.Cells[currentRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        unitIndex++;
                    }
                    currentRow++;
                }

                currentRow++;

                // Section 3: Important Notes
                instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                instructionSheet.Cells[currentRow, 1].Value = "⚠️ LƯU Ý QUAN TRỌNG:";
                instructionSheet.Cells[currentRow, 1].Style.Font.Size = 14;
                instructionSheet.Cells[currentRow, 1].Style.Font.Bold = true;
                instructionSheet.Cells[currentRow, 1].Style.Font.Color.SetColor(System.Drawing.Color.Red);
                instructionSheet.Cells[currentRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                instructionSheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Yellow);
                currentRow++;

                var notes = new[]
                {
            "1. Cột 'Loại' BẮT BUỘC phải là 'SP' (Sản Phẩm) hoặc 'NVL' (Nguyên Vật Liệu)",
            "2. Nếu tìm thấy >1 sản phẩm/NVL trùng tên → HỆ THỐNG SẼ BỎ QUA và thông báo",
            "3. Kho: 'Kho Bar' hoặc 0 = Kho Bar/Thu Ngân; 'Kho Bếp' hoặc 1 = Kho Bếp",
            "4. Số lượng và đơn giá có thể dùng dấu phẩy phân cách hàng nghìn (VD: 8,000)",
            "5. Đơn vị tính phải CHÍNH XÁC như trong danh sách phía trên (phân biệt hoa/thường)",
            "6. Chỉ import dữ liệu từ Sheet 'Dữ Liệu' (Sheet thứ 2)",
            "7. Dòng đầu tiên phải là tiêu đề cột (hệ thống tự động tìm)",
            "8. Các dòng thiếu dữ liệu bắt buộc sẽ được bỏ qua"
        };

                foreach (var note in notes)
                {
                    instructionSheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                    instructionSheet.Cells[currentRow, 1].Value = note;
                    instructionSheet.Cells[currentRow, 1].Style.WrapText = true;
                    currentRow++;
                }

                // Set column widths
                instructionSheet.Column(1).Width = 20;
                instructionSheet.Column(2).Width = 50;
                instructionSheet.Column(3).Width = 25;

                // ✅ SHEET 2: DỮ LIỆU MẪU
                var dataSheet = package.Workbook.Worksheets.Add("Dữ Liệu");
                // This sheet's name is the one ImportFromExcel looks up first.
                dataSheet.Cells.Style.Font.Name = "Times New Roman";
                dataSheet.Cells.Style.Font.Size = 11;

                // ✅ HEADER ROW
                string[] headers = new[]
                {
            "Nhà Cung Cấp", "Tên Sản Phẩm", "Loại", "ĐVT", "Số Lượng", "Đơn Giá", "Kho"
        };

                // Header texts sit in row 1, which FindHeaderRow finds through the product column.
                for (int i = 0; i < headers.Length; i++)
                {
                    dataSheet.Cells[1, i + 1].Value = headers[i];
                    dataSheet.Cells[1, i + 1].Style.Font.Bold = true;
                    dataSheet.Cells[1, i + 1].Style.Font.Size = 12;
                    dataSheet.Cells[1, i + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    dataSheet.Cells[1, i + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                    dataSheet.Cells[1, i + 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
                    dataSheet.Cells[1, i + 1].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    dataSheet.Cells[1, i + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }

                // ✅ SAMPLE DATA - Lấy unit name từ danh sách thực tế
                string unitLon = unitList.Count > 0 ? unitList.FirstOrDefault(u => u.ToLower().Contains("lon")) ?? unitList[0] : "Lon";
                string unitKg = unitList.Count > 0 ? unitList.FirstOrDefault(u => u.ToLower().Contains("kg")) ?? unitList[0] : "Kg";
                string unitHop = unitList.Count > 0 ? unitList.FirstOrDefault(u => u.ToLower().Contains("hộp") || u.ToLower().Contains("hop")) ?? unitList[0] : "Hộp";
                string unitGoi = unitList.Count > 0 ? unitList.FirstOrDefault(u => u.ToLower().Contains("gói") || u.ToLower().Contains("goi")) ?? unitList[0] : "Gói";
                string unitChai = unitList.Count > 0 ? unitList.FirstOrDefault(u => u.ToLower().Contains("chai")) ?? unitList[0] : "Chai";

                var sampleData = new[]
                {
            // Format: Nhà Cung Cấp | Tên Sản Phẩm | Loại (SP/NVL) | ĐVT | Số Lượng | Đơn Giá | Kho
            new { Supplier = "Coca-Cola Việt Nam", Product = "Coca Cola 330ml", Type = "SP", Unit = unitLon, Qty = 24, Price = 8000, Inventory = "Kho Bar" },
            new { Supplier = "Công ty TNHH ABC", Product = "Bia Tiger 330ml", Type = "SP", Unit = unitLon, Qty = 48, Price = 12000, Inventory = "Kho Bar" },
            new { Supplier = "NCC Thực Phẩm XYZ", Product = "Đường Trắng", Type = "NVL", Unit = unitKg, Qty = 10, Price = 15000, Inventory = "Kho Bếp" },
            new { Supplier = "Vinamilk", Product = "Sữa Tươi TH True Milk", Type = "SP", Unit = unitHop, Qty = 20, Price = 25000, Inventory = "Kho Bar" },
            new { Supplier = "NCC Gia Vị 247", Product = "Muối I-ốt", Type = "NVL", Unit = unitGoi, Qty = 5, Price = 8000, Inventory = "Kho Bếp" },
            new { Supplier = "Pepsi Việt Nam", Product = "Pepsi 330ml", Type = "SP", Unit = unitLon, Qty = 36, Price = 7500, Inventory = "Kho Bar" },
            new { Supplier = "NCC Rau Củ Sạch", Product = "Cà Chua", Type = "NVL", Unit = unitKg, Qty = 15, Price = 20000, Inventory = "Kho Bếp" },
            new { Supplier = "Heineken Việt Nam", Product = "Bia Heineken 330ml", Type = "SP", Unit = unitLon, Qty = 30, Price = 15000, Inventory = "Kho Bar" },
            new { Supplier = "NCC Thực Phẩm 123", Product = "Gạo ST25", Type = "NVL", Unit = unitKg, Qty = 50, Price = 35000, Inventory = "Kho Bếp" },
            new { Supplier = "", Product = "Nước Khoáng Lavie", Type = "SP", Unit = unitChai, Qty = 100, Price = 5000, Inventory = "0" }
        };

                // Sample rows start on row 2, directly under the header.
                int dataRow = 2;
                foreach (var item in sampleData)
                {
                    dataSheet.Cells[dataRow, 1].Value = item.Supplier;
                    dataSheet.Cells[dataRow, 2].Value = item.Product;
                    dataSheet.Cells[dataRow, 3].Value = item.Type; // ← SP hoặc NVL
                    dataSheet.Cells[dataRow, 4].Value = item.Unit;
                    dataSheet.Cells[dataRow, 5].Value = item.Qty;
                    dataSheet.Cells[dataRow, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                    dataSheet.Cells[dataRow, 6].Value = item.Price;
                    dataSheet.Cells[dataRow, 6].Style.Numberformat.Format = "#,##0";
                    dataSheet.Cells[dataRow, 6].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                    dataSheet.Cells[dataRow, 7].Value = item.Inventory;

                    for (int c = 1; c <= 7; c++)
                    {
                        dataSheet.Cells[dataRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }

                    dataRow++;
                }

                // ✅ ADD EMPTY ROWS FOR USER INPUT (5 DOng trống)
                for (int emptyRow = 0; emptyRow < 5; emptyRow++)
                {
                    for (int col = 1; col <= 7; col++)
                    {
                        dataSheet.Cells[dataRow, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    dataRow++;
                }

                // Auto-fit columns
                for (int col = 1; col <= 7; col++)
                {
                    // AutoFit runs first, then each width is clamped to between 15 and 40.
                    dataSheet.Column(col).AutoFit();
                    // Set minimum width
                    if (dataSheet.Column(col).Width < 15)
                        dataSheet.Column(col).Width = 15;
                    if (dataSheet.Column(col).Width > 40)
                        dataSheet.Column(col).Width = 40;
                }

                // Freeze header row
                dataSheet.View.FreezePanes(2, 1);

                // ✅ SAVE WITH .GetAsByteArray()
                byte[] bytes = package.GetAsByteArray();
                // WriteAllBytes creates the file, or overwrites one already at the chosen path.
                File.WriteAllBytes(filePath, bytes);
            }
        }

        /// <summary>
        /// Returns the first row among the first 10 that has any cell which, lower-cased, contains
        /// "tên" together with "sản phẩm" or "hàng". Only the product header identifies the row.
        /// Returns -1 when no row matches or the sheet is empty.
        /// </summary>
        private int FindHeaderRow(ExcelWorksheet worksheet)
        {
            int maxRow = worksheet.Dimension?.Rows ?? 0;
            int maxCol = worksheet.Dimension?.Columns ?? 0;

            // Tìm trong 10 dòng đầu tiên
            for (int row = 1; row <= Math.Min(10, maxRow); row++)
            {
                // Check tất cả các cột
                for (int col = 1; col <= maxCol; col++)
                {
                    string cellValue = worksheet.Cells[row, col].Value?.ToString()?.ToLower() ?? "";

                    // Nếu có chứa "tên" và "sản phẩm" hoặc "hàng" thì là header
                    if (cellValue.Contains("tên") && (cellValue.Contains("sản phẩm") || cellValue.Contains("hàng")))
                    {
                        return row;
                    }
                }
            }

            return -1; // Không tìm thấy
        }

        /// <summary>
        /// Maps each recognised header to its 1-based column by keyword. The tests form an ordered
        /// else-if chain, so each column gets at most one key, and a key found in two columns keeps
        /// the later column. Example: "Đơn Giá" fails the unit test, which needs "đvt" or "đơn vị",
        /// and lands on Price.
        /// </summary>
        private Dictionary<string, int> GetColumnIndexes(ExcelWorksheet worksheet, int headerRow)
        {
            var indexes = new Dictionary<string, int>();
            int maxCol = worksheet.Dimension?.Columns ?? 0;

            for (int col = 1; col <= maxCol; col++)
            {
                string header = worksheet.Cells[headerRow, col].Value?.ToString()?.ToLower()?.Trim() ?? "";

                if (header.Contains("nhà") && header.Contains("cấp"))
                    indexes["Supplier"] = col;
                else if (header.Contains("tên") && (header.Contains("sản phẩm") || header.Contains("hàng")))
                    indexes["Product"] = col;
                else if (header.Contains("loại") || header == "sp/nvl" || header == "type")
                    indexes["Type"] = col;
                else if (header.Contains("đvt") || header.Contains("đơn vị"))
                    indexes["Unit"] = col;
                else if (header.Contains("số") && header.Contains("lượng"))
                    indexes["Quantity"] = col;
                else if (header.Contains("đơn") && header.Contains("giá"))
                    indexes["Price"] = col;
                else if (header.Contains("kho") || header.Contains("inventory"))
                    indexes["Inventory"] = col;
            }

            return indexes;
        }

        /// <summary>
        /// Supplier and Inventory are optional. The other five keys must all be present, otherwise
        /// both messages go to Errors and the import stops.
        /// </summary>
        private bool ValidateColumns(Dictionary<string, int> indexes, ImportResult result)
        {
            var required = new[] { "Product", "Type", "Unit", "Quantity", "Price" };
            var missing = required.Where(c => !indexes.ContainsKey(c)).ToList();

            if (missing.Any())
            {
                result.Errors.Add($"❌ Thiếu các cột bắt buộc: {string.Join(", ", missing)}");
                result.Errors.Add($"📋 Cần có: Nhà Cung Cấp, Tên Sản Phẩm, Loại (SP/NVL), ĐVT, Số Lượng, Đơn Giá");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists at most 10 warnings and 5 errors; for example, 13 warnings show 10 plus a line
        /// counting the other 3. The icon is Warning when any error exists, Information when rows
        /// were added without errors, and Error when nothing was added and no error was recorded.
        /// </summary>
        private void ShowImportResult(ImportResult result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine($"📊 KẾT QUẢ IMPORT EXCEL");
            message.AppendLine("═══════════════════════════════");
            message.AppendLine($"📝 Tổng số dòng: {result.TotalRows}");
            message.AppendLine($"✅ Thành công: {result.SuccessCount}");
            message.AppendLine($"⚠️ Bỏ qua: {result.SkippedCount}");
            message.AppendLine();

            if (result.Warnings.Any())
            {
                message.AppendLine($"⚠️ CẢNH BÁO:");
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
                message.AppendLine($"❌ LỖI:");
                foreach (var error in result.Errors.Take(5))
                {
                    message.AppendLine($"  • {error}");
                }
                if (result.Errors.Count > 5)
                {
                    message.AppendLine($"  ... và {result.Errors.Count - 5} lỗi khác");
                }
            }

            MessageBoxImage icon = result.Errors.Any() ? MessageBoxImage.Warning :
                                  result.SuccessCount > 0 ? MessageBoxImage.Information :
                                  MessageBoxImage.Error;

            MessageBox.Show(message.ToString(), "Kết Quả Import",
                MessageBoxButton.OK, icon);
        }
        #endregion
    }
}
