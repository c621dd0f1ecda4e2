/*
 * Drives a product-ordering window for a billiards table or game. Product rows are read from the
 * shared data context into List_Product_Db and turned into cached display items in List_Menu,
 * which the user can filter by category or by a delayed, accent-insensitive search. The plus,
 * minus and quantity commands build unsaved lines in List_Product_Draft, priced from the normal or
 * the special price according to Is_Using_Special_Price. Submitting subtracts stock, merges the
 * lines into the unpaid order rows of the current game or table through a fresh database context,
 * can print tickets to printers configured in Fixed_Cost rows, then refreshes the home and detail
 * views and closes the window. Windowloaded or ReloadMenuAfterCommand must run before the menu and
 * search commands, because those commands read the List_Product_Db, the draft list and the caches
 * that these two methods set up.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using Table = Lorrovan.Models.Table;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// A single instance is shared through Instance and the private constructor, so the draft list,
    /// caches, selected table and game all outlive one window. This is why CloseWindowCommand and
    /// Windowloaded reset the draft and the displayed quantities each time.
    /// </summary>
    internal class AddProductToGameViewModels : BaseViewModels
    {
        /// <summary>
        /// Chooses which price the menu items and new draft lines use. Setting it re-prices every
        /// item currently in List_Menu through RefreshProductPrices. Draft lines that already exist
        /// keep the Price_Unit they were created with.
        /// </summary>
        private bool _Is_Using_Special_Price;
        public bool Is_Using_Special_Price
        {
            get => _Is_Using_Special_Price;
            set
            {
                _Is_Using_Special_Price = value;
                OnPropertyChanged("Is_Using_Special_Price");

                // Gọi hàm load lại price
                RefreshProductPrices();
            }
        }

        /// <summary>
        /// Filter_Normal_Price turns special pricing off, which re-prices the menu through the
        /// flag's setter, and updates the price label text.
        /// </summary>
        public ICommand Filter_Normal_Price { get; set; }
        public ICommand Filter_Special_Price { get; set; }

        private static AddProductToGameViewModels _instance;
        /// <summary>
        /// Creates the single instance lazily on first access. Every caller after that gets the
        /// same object and the same state.
        /// </summary>
        public static AddProductToGameViewModels Instance => _instance ?? (_instance = new AddProductToGameViewModels());

        private string _Search_Key_Show;
        public string Search_Key_Show
        {
            get => _Search_Key_Show;
            set
            {
                _Search_Key_Show = value;
                OnPropertyChanged("Search_Key_Show");
            }
        }

        /// <summary>
        /// GetIdTable falls back to this table's Id only when Current_Table_Home is null.
        /// </summary>
        private Table _Current_Table_Database;
        public Table Current_Table_Database
        {
            get => _Current_Table_Database;
            set
            {
                _Current_Table_Database = value;
                OnPropertyChanged("Current_Table_Database");
            }
        }

        /// <summary>
        /// Chooses how a submit merges. When it has a value, new lines join the unpaid rows of this
        /// game. When it is null, they join the unpaid rows of the table that have no game.
        /// </summary>
        private int? _Id_Game;
        public int? Id_Game
        {
            get => _Id_Game;
            set
            {
                _Id_Game = value;
                OnPropertyChanged("Id_Game");
            }
        }

        /// <summary>
        /// When set, this takes priority over Current_Table_Database in GetIdTable, and its
        /// Current_Table.Id becomes the table every order line is written to.
        /// </summary>
        private Cus_Table_Home _Current_Table_Home;
        public Cus_Table_Home Current_Table_Home
        {
            get => _Current_Table_Home;
            set
            {
                _Current_Table_Home = value;
                OnPropertyChanged("Current_Table_Home");
            }
        }

        /// <summary>
        /// Rebuilt by ReloadCategoryAfterCommand with an extra first entry whose Id is 0.
        /// Search_Prouct_By_Category treats 0 as "no category filter".
        /// </summary>
        private ObservableCollection<Menu_Categorys> _List_Category;
        public ObservableCollection<Menu_Categorys> List_Category
        {
            get => _List_Category;
            set
            {
                _List_Category = value;
                OnPropertyChanged("List_Category");
            }
        }

        public ICommand Windowloaded { get; set; }
        public ICommand CloseWindowCommand { get; set; }

        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders
        {
            get => _List_Output_Orders;
            set
            {
                _List_Output_Orders = value;
                OnPropertyChanged("List_Output_Orders");
            }
        }

        /// <summary>
        /// Saves the draft without printing. It is enabled only while the draft has at least one
        /// line.
        /// </summary>
        public ICommand Add_Product_To_Game_Command { get; set; }

        /// <summary>
        /// Saves the draft like Add_Product_To_Game_Command, also subtracts recipe ingredients, and
        /// prints tickets to the configured printers.
        /// </summary>
        public ICommand Add_Product_To_Game_Command_Printer { get; set; }

        public ICommand Add_Product_To_Game_Command_Printer_Tag { get; set; }

        public ICommand Product_Minus_Command { get; set; }

        public ICommand Add_Note_Product { get; set; }

        public ICommand Product_Plus_Command { get; set; }

        public ICommand Change_Multiple_Quantity { get; set; }

        /// <summary>
        /// Holds the unsaved order lines. The plus and quantity commands look a line up by
        /// Id_Product and update it rather than adding a second one. On submit, these same objects
        /// are added to the database context as new rows when they do not merge into an existing
        /// row.
        /// </summary>
        private ObservableCollection<Ouput_Orders> _List_Product_Draft;
        public ObservableCollection<Ouput_Orders> List_Product_Draft
        {
            get => _List_Product_Draft;
            set
            {
                _List_Product_Draft = value;
                OnPropertyChanged("List_Product_Draft");
            }
        }

        /// <summary>
        /// Filled from the database as a side effect of the CanExecute checks of the plus, minus
        /// and quantity commands whenever it is null. Each of those commands sets it back to null
        /// after Execute, so the next check fills it again.
        /// </summary>
        private Cus_Product_Category _Selected_Product_Category_Item;

        public Cus_Product_Category Selected_Product_Category_Item
        {
            get => _Selected_Product_Category_Item;
            set
            {
                _Selected_Product_Category_Item = value;
                OnPropertyChanged("Selected_Product_Category_Item");
            }
        }

        /// <summary>
        /// When assigned, its Load_All_Record is called after a successful submit so the detail
        /// view shows the new lines.
        /// </summary>
        private DetailTableNewVersionViewModel _Detail_Table_New_VM;
        public DetailTableNewVersionViewModel Detail_Table_New_VM
        {
            get => _Detail_Table_New_VM;
            set
            {
                _Detail_Table_New_VM = value;
                OnPropertyChanged("Detail_Table_New_VM");
            }
        }

        private string _Text_Display_Price;
        public string Text_Display_Price
        {
            get => _Text_Display_Price;
            set
            {
                _Text_Display_Price = value;
                OnPropertyChanged("Text_Display_Price");
            }
        }

        public ICommand Auto_Search_Product { get; set; }

        public ICommand Search_Prouct_By_Category { get; set; }

        /// <summary>
        /// Rows are ordered by descending Id. Menu loading, category filtering and search all walk
        /// this list in that order, so newer products come first.
        /// </summary>
        private ObservableCollection<Product_Categorys> _List_Product_Db;
        public ObservableCollection<Product_Categorys> List_Product_Db
        {
            get => _List_Product_Db;
            set
            {
                _List_Product_Db = value;
                OnPropertyChanged("List_Product_Db");
            }
        }

        private ObservableCollection<Cus_Product_Category> _List_Menu;
        public ObservableCollection<Cus_Product_Category> List_Menu
        {
            get => _List_Menu;
            set
            {
                _List_Menu = value;
                OnPropertyChanged("List_Menu");
            }
        }

        /// <summary>
        /// Maps a product Id to the display object shown in List_Menu. The same instance is reused
        /// across category switches, searches and reloads. Its Order_Quantity, Quantity and price
        /// are refreshed on reuse, while its names and image are not. InitializeProductCache
        /// replaces the whole dictionary.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, Cus_Product_Category> _productCache;
        /// <summary>
        /// The image string for each product Id is worked out only once per cache lifetime, so a
        /// changed Product_Image takes effect only after InitializeProductCache clears this
        /// dictionary.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, string> _imageCache;
        private string _fallbackImagePath;
        /// <summary>
        /// When the thread culture's language is "vi", menu items show the Vn name. Otherwise the
        /// Kr name is placed in the Vn_Product_Name field of the display item.
        /// </summary>
        private bool _isVietnamese;
        /// <summary>
        /// Replaced on every search keystroke after the previous source is cancelled, so only the
        /// latest delayed search runs. It is also cancelled on close so that a pending search
        /// cannot rebuild List_Menu afterwards.
        /// </summary>
        private System.Threading.CancellationTokenSource _searchCancellation;
        /// <summary>
        /// Holds the normalized product names by product Id for search. Unlike the product and
        /// image caches, InitializeProductCache does not clear it. Instead, GetSearchIndex rebuilds
        /// an entry when the raw name changes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ProductSearchIndex> _searchIndex =
            new System.Collections.Generic.Dictionary<int, ProductSearchIndex>();

        /// <summary>
        /// The Source fields keep the raw names that the Normalized fields were built from, so a
        /// change can be detected. A product with a null name needs no work: both Source and the
        /// name are null, they compare equal, and Normalized stays "", which is also what
        /// NormalizeForSearch returns for null.
        /// </summary>
        private sealed class ProductSearchIndex
        {
            public string SourceVn;
            public string SourceKr;
            public string NormalizedVn = "";
            public string NormalizedKr = "";
        }

        /// <summary>
        /// Only the commands and the empty caches are created here. List_Product_Db and List_Menu
        /// stay null until Windowloaded or ReloadMenuAfterCommand fills them.
        /// </summary>
        private AddProductToGameViewModels()
        {
            InitializeCommands();
            InitializeProductCache();
        }

        /// <summary>
        /// Returns the Id of the home table if there is one, otherwise the Id of the database
        /// table, otherwise 0. With neither table set, submitted lines get Id_Table 0, and the
        /// merge looks for unpaid rows with table 0.
        /// </summary>
        public int GetIdTable()
        {
            int Id_Table = 0;
            if (Current_Table_Home != null)
            {
                Id_Table = Current_Table_Home.Current_Table.Id;
            }
            else if (Current_Table_Database != null)
            {
                Id_Table = Current_Table_Database.Id;
            }
            return Id_Table;
        }

        /// <summary>
        /// Reloads menu categories and product data after a command is executed
        /// </summary>
        public void ReloadMenuAfterCommand()
        {
            // Reload product list from database to get fresh data
            List_Product_Db = new ObservableCollection<Product_Categorys>(
                DataProvider.Ins.Data.Product_Categorys.OrderByDescending(c => c.Id)
            );
            
            // Reload categories
            ReloadCategoryAfterCommand();
            
            // Reload product menu
            InitializeProductCache();
            // Runs after the cache reset, so every menu item is rebuilt from the fresh rows and
            // gets a new image and name. The draft list is left alone, so drafted products get
            // their Order_Quantity back from it in GetOrCreateCusProduct.
            LoadAllProducts();
        }

        /// <summary>
        /// Reloads/refreshes the category menu without affecting search functionality
        /// </summary>
        public void ReloadCategoryAfterCommand()
        {
            // A new collection is assigned instead of clearing the old one, so bindings receive
            // the new instance through the property-changed notification.
            List_Category = new ObservableCollection<Menu_Categorys>();
            List_Category.Add(new Menu_Categorys()
            {
                Id = 0,
                Vn_Category_Name = "Tất Cả",
                Kr_Category_Name = "Tất Cả",
            });
            // Real categories follow the "all" entry in ascending Id order.
            foreach (var item in DataProvider.Ins.Data.Menu_Categorys.OrderBy(c => c.Id))
            {
                List_Category.Add(item);
            }
        }

        /// <summary>
        /// Only the items currently shown are re-priced. Cached items outside the current view are
        /// re-priced later, when GetOrCreateCusProduct hands them out again and calls
        /// UpdateProductPrice.
        /// </summary>
        private void RefreshProductPrices()
        {
            if (List_Menu == null)
                return;

            foreach (var item in List_Menu)
            {
                UpdateProductPrice(item);
            }
        }

        /// <summary>
        /// Puts the price rule in one place. A passed-in database row avoids a linear search
        /// through List_Product_Db. Without one, the row is looked up by Id, and the method does
        /// nothing if no row is found. For example, with a price of 30000 and a special price of
        /// 25000, the flag on gives 25000. With a special price of 0 or null, the result is 30000
        /// whatever the flag.
        /// </summary>
        private void UpdateProductPrice(Cus_Product_Category product, Product_Categorys knownDbProduct = null)
        {
            if (product == null)
                return;

            var dbProduct = knownDbProduct ?? List_Product_Db?.FirstOrDefault(p => p.Id == product.Id);
            if (dbProduct == null)
                return;

            if (Is_Using_Special_Price && dbProduct.Special_Price.HasValue && dbProduct.Special_Price.Value > 0)
            {
                // Nếu là giá giảm giá
                product.Price_Ouput = dbProduct.Special_Price;
            }
            else
            {
                // Nếu là giá chung 
                product.Price_Ouput = dbProduct.Price_Ouput;
            }
        }

        /// <summary>
        /// Builds all command objects once per instance. Most of them are always enabled. The
        /// submit commands depend on the draft, and the plus, minus and quantity commands depend on
        /// a non-null parameter.
        /// </summary>
        private void InitializeCommands()
        {
            Filter_Normal_Price = new RelayCommand<object>(
                p => true,
                p =>
                {
                    try
                    {
                        // The setter re-prices the visible menu before the label changes.
                        Is_Using_Special_Price = false;
                        Text_Display_Price = "Đang Hiển Thị Theo Giá Chung !";
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Lỗi Filter_Normal_Price: {ex.Message}");
                    }
                }
            );

            Filter_Special_Price = new RelayCommand<object>(
                p => true,
                p =>
                {
                }
            );

            // Run both by the close button and at the end of each submit, so it must leave the
            // instance ready for the next opening of the window.
            CloseWindowCommand = new RelayCommand<object>(
                p => true,
                p =>
                {
                    // Stops a search that is still waiting for its delay, so it cannot replace
                    // List_Menu after the window has closed.
                    _searchCancellation?.Cancel();
                    // The draft is thrown away here, not saved. Anything not yet submitted is
                    // lost, and a submit must persist the lines before it calls this command.
                    List_Product_Draft = new ObservableCollection<Ouput_Orders>();
                    // Only the items currently shown are reset. Cached items outside the view get
                    // 0 later, because GetOrCreateCusProduct recomputes Order_Quantity from the
                    // now-empty draft.
                    foreach (var item in List_Menu)
                    {
                        if (item.Order_Quantity != 0)
                            item.Order_Quantity = 0;
                    }
                    // The command parameter is expected to be the window itself. With any other
                    // parameter, the state is still reset but no window closes.
                    var window = p as System.Windows.Window;
                    window?.Close();
                }
            );

            // The order of steps matters. The draft is emptied before the cache reset, so rebuilt
            // items start with an Order_Quantity of 0. List_Product_Db must be assigned before
            // LoadAllProducts, which walks it. The category list is filled before the menu so the
            // category bar appears even if the product load throws.
            Windowloaded = new RelayCommand<object>(
                p => true,
                p =>
                {
                    try
                    {
                        // Initialize collections
                        List_Product_Draft = new ObservableCollection<Ouput_Orders>();

                        // Initialize cache and settings
                        InitializeProductCache();

                        // Category menu là phần bắt buộc (không bọc try/catch riêng)
                        ReloadCategoryAfterCommand();

                        // Luôn load menu bên phải
                        List_Product_Db = new ObservableCollection<Product_Categorys>(
                            DataProvider.Ins.Data.Product_Categorys.OrderByDescending(c => c.Id)
                        );
                        LoadAllProducts();

                        // Update text price
                        Text_Display_Price ="Đang Hiển Thị Theo Giá Chung !";
                    }
                    catch (Exception ex)
                    {
                        // Errors are only written to the debug output, so the window stays open
                        // with whatever state was set before the failure.
                        System.Diagnostics.Debug.WriteLine($"Lỗi WindowLoaded: {ex.Message}");
                    }
                }
            );

            // The parameter is the category button, and its Tag holds the category Id. Tag 0 (the
            // "all" entry) lists every product. Any other value lists the products with that
            // Category_Id, at most 1000 of them.
            Search_Prouct_By_Category = new RelayCommand<object>(
                p => true,
                p =>
                {
                    try
                    {
                        var btn = p as System.Windows.Controls.Button;
                        // Convert.ToInt32 accepts a numeric Tag or a numeric string. A missing
                        // button or a non-numeric Tag throws, and the catch below only logs it.
                        int Category_Id = Convert.ToInt32(btn.Tag);

                        // Create new collection for search results
                        List_Menu = new ObservableCollection<Cus_Product_Category>();

                        // Filter products and build Cus_Product_Category objects
                        var filteredProducts = Category_Id != 0
                            ? List_Product_Db.Where(d => d.Category_Id == Category_Id)
                            : List_Product_Db;

                        // The counter is tested before it is incremented. Items 0 to 999 are
                        // added, and the loop stops at the 1001st.
                        int count = 0;
                        foreach (var product in filteredProducts)
                        {
                            if (count++ >= 1000) // Giới hạn số lượng item hiển thị
                            {
                                break;
                            }

                            var cusProduct = GetOrCreateCusProduct(product);
                            List_Menu.Add(cusProduct);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Lỗi Search_Prouct_By_Category: {ex.Message}");
                    }
                }
            );

            // Delays the search by 300 ms. Each keystroke cancels the previous delay, so typing
            // "ca" and then "cafe" within 300 ms runs only the "cafe" search.
            Auto_Search_Product = new RelayCommand<object>(
                p => true,
                p =>
                {
                    try
                    {
                        // Hủy bỏ command search cũ nếu còn đang chạy
                        _searchCancellation?.Cancel();
                        _searchCancellation = new System.Threading.CancellationTokenSource();
                        var token = _searchCancellation.Token;

                        // Lấy giá trị search text một cách an toàn
                        var textBox = p as System.Windows.Controls.TextBox;
                        // The text is read and trimmed now, on the UI thread, so the delayed
                        // search uses the text from this keystroke. A missing TextBox gives null,
                        // which lists all products.
                        var searchKey = textBox?.Text?.Trim();

                        // Tạo task với delay và cancellation token
                        System.Threading.Tasks.Task.Delay(300, token).ContinueWith(async t =>
                        {
                            if (t.IsCanceled || token.IsCancellationRequested)
                                return;

                            // Thực hiện search trên UI thread
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    // Checked again because a newer keystroke can cancel the token
                                    // after the dispatcher call was queued but before it runs.
                                    if (token.IsCancellationRequested)
                                        return;

                                    PerformSearch(searchKey, token);
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"Lỗi trong search: {ex.Message}");
                                }
                            });
                        }, System.Threading.Tasks.TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Lỗi Auto_Search_Product: {ex.Message}");
                    }
                }
            );

            // The command stays disabled until the draft has at least one line.
            Add_Product_To_Game_Command = new RelayCommand<object>(
                p =>
                {
                    if (this.List_Product_Draft.Count == 0)
                        return false;

                    return true;
                },
                p =>
                {
                    try
                    {
                        // The table Id is resolved once and used both for the table-level merge
                        // filter and for refreshing the home view afterwards.
                        int Id_Table = GetIdTable();

                        // A new context is created for this submit, apart from the shared
                        // DataProvider context used for reading. All stock and order changes below
                        // are saved through it.
                        using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                        {
                            ObservableCollection<Ouput_Orders> Bar = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Normal = new ObservableCollection<Ouput_Orders>();

                            if (List_Product_Draft.Count > 0)
                            {
                                foreach (Ouput_Orders Item in List_Product_Draft)
                                {
                                    // Cập nhật lại số lượng sản phẩm trong kho
                                    Product_Categorys Current_Product = db.Product_Categorys.Where(c => c.Id == Item.Id_Product).FirstOrDefault();
                                    // A draft line whose product row is missing subtracts no
                                    // stock, but the line itself is still saved below. SaveChanges
                                    // runs for each line, so earlier stock changes are already
                                    // committed if a later line fails.
                                    if (Current_Product != null)
                                    {
                                        Current_Product.Quantity -= Item.Product_Quantity;
                                        db.SaveChanges();

                                        db.Entry(Current_Product).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    if (Item.Active == 0)
                                    {
                                        Normal.Add(Item);
                                    }
                                    else if (Item.Active == 1)
                                    {
                                        Bar.Add(Item);
                                    }
                                    else
                                    {
                                        Normal.Add(Item);
                                        Bar.Add(Item);
                                    }
                                }
                            }

                            // With a game, each draft line is merged into the first unpaid row of
                            // that game with the same product. For example, a bill row for product
                            // 7 with quantity 2 and price 60000, plus a draft line with quantity 1
                            // and price 30000, becomes quantity 3 and price 90000. Lines with no
                            // matching row are inserted as new rows.
                            if (Id_Game != null)
                            {
                                // The unpaid rows are read into memory once. The rows stay tracked
                                // by this context, so changing their quantity and price is enough
                                // for SaveChanges to update them.
                                ObservableCollection<Ouput_Orders> List_Order_Bill = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == Id_Game && c.Paid_Date == null));

                                if (List_Order_Bill.Count != 0)
                                {
                                    foreach (var Item in List_Product_Draft)
                                    {
                                        var IsAlreadyExisit = List_Order_Bill.Where(c => c.Id_Product == Item.Id_Product).FirstOrDefault();
                                        if (IsAlreadyExisit != null)
                                        {
                                            IsAlreadyExisit.Product_Quantity = IsAlreadyExisit.Product_Quantity + Item.Product_Quantity;
                                            IsAlreadyExisit.Product_Price = IsAlreadyExisit.Product_Price + Item.Product_Price;
                                        }
                                        else
                                        {
                                            db.Ouput_Orders.Add(Item);
                                        }
                                        db.SaveChanges();
                                    }
                                }
                                else
                                {
                                    // When the game has no unpaid rows yet, every draft line is
                                    // inserted at once, and the draft objects themselves become
                                    // the new database rows.
                                    db.Ouput_Orders.AddRange(List_Product_Draft);

                                    for (int i = 0; i < List_Product_Draft.Count; i++)
                                    {
                                        db.Entry(this.List_Product_Draft[i]).State = System.Data.Entity.EntityState.Added;
                                    }
                                    db.SaveChanges();
                                }
                            }
                            else
                            {
                                // Without a game, only unpaid rows of this table that have no game
                                // take part in the merge, so lines for a game and lines for the
                                // bare table are never combined.
                                var List_Order_Bill = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game == null));

                                if (List_Order_Bill.Count != 0)
                                {
                                    foreach (var Item in List_Product_Draft)
                                    {
                                        var IsAlreadyExisit = new ObservableCollection<Ouput_Orders>(List_Order_Bill.Where(c => c.Id_Product == Item.Id_Product));

                                        if (IsAlreadyExisit.Count != 0)
                                        {
                                            IsAlreadyExisit[0].Product_Quantity = IsAlreadyExisit[0].Product_Quantity + Item.Product_Quantity;
                                            IsAlreadyExisit[0].Product_Price = IsAlreadyExisit[0].Product_Price + Item.Product_Price;
                                            // These rows are already tracked, and marking one as
                                            // Modified makes SaveChanges write every column of the
                                            // row.
                                            db.Entry(IsAlreadyExisit[0]).State = System.Data.Entity.EntityState.Modified;
                                        }
                                        else
                                        {
                                            db.Ouput_Orders.Add(Item);
                                            db.Entry(Item).State = System.Data.Entity.EntityState.Added;
                                        }
                                        db.SaveChanges();
                                    }
                                }
                                else
                                {
                                    db.Ouput_Orders.AddRange(List_Product_Draft);

                                    for (int i = 0; i < List_Product_Draft.Count; i++)
                                    {
                                        db.Entry(List_Product_Draft[i]).State = System.Data.Entity.EntityState.Added;
                                    }
                                    db.SaveChanges();
                                }
                            }
                        }

                        // The views are refreshed only after the context is disposed, so they read
                        // data that has already been saved.
                        HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);

                        if (Detail_Table_New_VM != null)
                        {
                            Detail_Table_New_VM.Load_All_Record();
                        }

                        System.Windows.Window mainWindow = System.Windows.Application.Current.MainWindow;
                        // The detail control is searched for only in the main window's visual
                        // tree. If it is hosted elsewhere or not loaded, nothing is found and this
                        // refresh is skipped.
                        DetailTableNewVersion detailVM = FindChild<DetailTableNewVersion>(mainWindow);

                        if (detailVM != null)
                        {
                            // Its load handler is called directly with a new event argument to run
                            // its order-loading logic again.
                            detailVM.Game_Orders_Loaded(detailVM, new System.Windows.RoutedEventArgs());
                        }

                        // Closing last clears the draft and the displayed quantities only after
                        // everything above has succeeded.
                        CloseWindowCommand.Execute(p);
                    }
                    catch (Exception ex)
                    {
                        // On any exception the window stays open and the draft is kept. Stock and
                        // order rows saved before the failure remain in the database.
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            );

            // Like the plain submit, this command is disabled while the draft is empty.
            Add_Product_To_Game_Command_Printer = new RelayCommand<object>(
                p =>
                {
                    if (this.List_Product_Draft.Count == 0)
                        return false;
                    return true;
                },
                p =>
                {
                    try
                    {
                        int Id_Table = GetIdTable();

                        using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                        {
                            // Each list collects the draft lines for one kind of ticket. The
                            // Active value of a line decides which lists receive it.
                            ObservableCollection<Ouput_Orders> Kitchen = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Service = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Bar = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Normal = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Service_Printer = new ObservableCollection<Ouput_Orders>();

                            if (List_Product_Draft.Count > 0)
                            {
                                foreach (Ouput_Orders Item in List_Product_Draft)
                                {
                                    // Xử lý ổn định kho
                                    var Current_Product = db.Product_Categorys.FirstOrDefault(c => c.Id == Item.Id_Product);
                                    // The product's recipe rows are read for each draft line. Each
                                    // recipe row lowers the ingredient's Current_Quantity by its
                                    // Use_Quantity. These changes are tracked and saved by the
                                    // next SaveChanges on this context.
                                    var productIngredients = db.ProductIngredients
                                                              .Where(c => c.Id_Product == Item.Id_Product)
                                                              .ToList();

                                    foreach (var ingredient in productIngredients)
                                    {
                                        try
                                        {
                                            var currentIngredient = db.Ingredients
                                                .FirstOrDefault(c => c.Id == ingredient.Id_Ingredient);
                                            
                                            // A recipe row whose ingredient no longer exists is
                                            // skipped. Any exception during the lookup is
                                            // swallowed, so a bad recipe row never blocks the
                                            // order.
                                            if (currentIngredient != null)
                                            {
                                                currentIngredient.Current_Quantity -= ingredient.Use_Quantity;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    if (Current_Product != null)
                                    {
                                        Current_Product.Quantity -= Item.Product_Quantity;
                                        db.SaveChanges();

                                        db.Entry(Current_Product).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // Active 0 goes to Normal, 1 to Service, 3 to Kitchen, 4 to
                                    // Bar and 5 to Service_Printer. Any other value, such as 2,
                                    // puts the line into all five lists, so it can appear on every
                                    // ticket below that is printed.
                                    if (Item.Active == 0)
                                    {
                                        Normal.Add(Item);
                                    }
                                    else if (Item.Active == 1)
                                    {
                                        Service.Add(Item);
                                    }
                                    else if (Item.Active == 3)
                                    {
                                        Kitchen.Add(Item);
                                    }
                                    else if (Item.Active == 4)
                                    {
                                        Bar.Add(Item);
                                    }
                                    else if (Item.Active == 5)
                                    {
                                        Service_Printer.Add(Item);
                                    }
                                    else
                                    {
                                        Kitchen.Add(Item);
                                        Service.Add(Item);
                                        Normal.Add(Item);
                                        Bar.Add(Item);
                                        Service_Printer.Add(Item);
                                    }
                                }
                            }

                            if (Id_Game != null)
                            {
                                // The merge for a game works as in the plain submit. Unpaid rows
                                // of the game absorb draft lines with the same product, and the
                                // other lines are inserted.
                                ObservableCollection<Ouput_Orders> List_Order_Bill = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == Id_Game && c.Paid_Date == null));

                                if (List_Order_Bill.Count != 0)
                                {
                                    foreach (var Item in List_Product_Draft)
                                    {
                                        // Tìm mục trong List_Order_Bill
                                        Ouput_Orders IsAlreadyExisit = List_Order_Bill.FirstOrDefault(c => c.Id_Product == Item.Id_Product);

                                        // When the line merges into an existing bill row, the
                                        // recipe is not deducted again, since the first loop
                                        // already deducted it.
                                        if (IsAlreadyExisit != null)
                                        {

                                            // Cập nhật product_quantity và product_price
                                            IsAlreadyExisit.Product_Quantity = IsAlreadyExisit.Product_Quantity + Item.Product_Quantity;
                                            IsAlreadyExisit.Product_Price = IsAlreadyExisit.Product_Price + Item.Product_Price;
                                        }
                                        else
                                        {
                                            db.Ouput_Orders.Add(Item);
                                        }

                                        db.SaveChanges();
                                    }
                                }
                                else
                                {
                                    db.Ouput_Orders.AddRange(List_Product_Draft);

                                    for (int i = 0; i < List_Product_Draft.Count; i++)
                                    {
                                        db.Entry(List_Product_Draft[i]).State = System.Data.Entity.EntityState.Added;
                                    }

                                    db.SaveChanges();
                                }
                            }
                            else
                            {
                                // Unlike the plain submit, unpaid rows with a quantity of 0 are
                                // left out here. A draft line for such a product is therefore
                                // inserted as a new row instead of reviving the zero row.
                                var List_Order_Bill = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game == null && c.Product_Quantity != 0));

                                if (List_Order_Bill.Count != 0)
                                {
                                    
                                    foreach (var Item in List_Product_Draft)
                                    {
                                        var IsAlreadyExisit = new ObservableCollection<Ouput_Orders>(List_Order_Bill.Where(c => c.Id_Product == Item.Id_Product));

                                        if (IsAlreadyExisit.Count != 0)
                                        {
                                            
                                            IsAlreadyExisit[0].Product_Quantity = IsAlreadyExisit[0].Product_Quantity + Item.Product_Quantity;
                                            IsAlreadyExisit[0].Product_Price = IsAlreadyExisit[0].Product_Price + Item.Product_Price;
                                            db.Entry(IsAlreadyExisit[0]).State = System.Data.Entity.EntityState.Modified;
                                        }
                                        else
                                        {
                                            // Vào list chính tạo mới
                                            db.Ouput_Orders.Add(Item);
                                            db.Entry(Item).State = System.Data.Entity.EntityState.Added;
                                        }

                                        db.SaveChanges();
                                    }
                                }
                                else
                                {
                                    db.Ouput_Orders.AddRange(List_Product_Draft);

                                    for (int i = 0; i < List_Product_Draft.Count; i++)
                                    {
                                        db.Entry(List_Product_Draft[i]).State = System.Data.Entity.EntityState.Added;
                                    }
                                    db.SaveChanges();
                                }
                            }

                            // Printer settings are read from Fixed_Cost rows. Reason_Price picks
                            // the role, Reason_Name is the print queue name, and Copy_Number is
                            // the number of copies, with 1 used when it is null. Codes 0, 1, 2, 4
                            // and 5 map to the variables below, and any other code fills
                            // Printer_Order_Large. When two rows share a code, the later row wins.
                            ObservableCollection<Fixed_Cost> List_Fixed_Cost = new ObservableCollection<Fixed_Cost>(db.Fixed_Cost);

                            string Printer_Bar = "";
                            string Printer_Bep = "";
                            string Printer_Thu_Ngan = "";
                            string Printer_Order_Large = "";
                            string Printer_Bar_Tag = "";
                            string Printer_Bep_Tag = "";
                            // With no matching Fixed_Cost row, each copy count stays at 1 and each
                            // printer name stays empty, and the empty name turns off the tickets
                            // that need that printer.
                            int Copy_Bar = 1;
                            int Copy_Bep = 1;
                            int Copy_Thu_Ngan = 1;
                            int Copy_Order_Large = 1;

                            if (List_Fixed_Cost.Count != 0)
                            {
                                foreach (Fixed_Cost Item in List_Fixed_Cost)
                                {
                                    if (Item.Reason_Price == 0)
                                    {
                                        Printer_Bar = Item.Reason_Name;
                                        Copy_Bar = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                    else if (Item.Reason_Price == 1)
                                    {
                                        Printer_Bep = Item.Reason_Name;
                                        Copy_Bep = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                    else if (Item.Reason_Price == 2)
                                    {
                                        Printer_Thu_Ngan = Item.Reason_Name;
                                        Copy_Thu_Ngan = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                    else if (Item.Reason_Price == 4)
                                    {
                                        Printer_Bar_Tag = Item.Reason_Name;
                                        Copy_Thu_Ngan = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                    else if (Item.Reason_Price == 5)
                                    {
                                        Printer_Bep_Tag = Item.Reason_Name;
                                        Copy_Thu_Ngan = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                    else
                                    {
                                        Printer_Order_Large = Item.Reason_Name;
                                        Copy_Order_Large = Item.Copy_Number != null ? Item.Copy_Number.Value : 1;
                                    }
                                }
                            }

                            // StoreName comes from the first Server_Accounts row and tablecolor
                            // from the current table's Background_Color. Both are null when those
                            // rows are missing, and both choose between the ticket-splitting
                            // branches below.
                            string StoreName = db.Server_Accounts.FirstOrDefault()?.Account_Name;
                            string tablecolor = db.Tables.Where(c => c.Id == Id_Table).FirstOrDefault()?.Background_Color;
                            ObservableCollection<Ouput_Orders> Printer_Lab_One = new ObservableCollection<Ouput_Orders>();
                            ObservableCollection<Ouput_Orders> Printer_Lab_Two = new ObservableCollection<Ouput_Orders>();
                            // The saved printCategory controls how Kitchen lines are split between
                            // the two Printer_Lab lists. 0 puts every Kitchen line whose product
                            // still exists into both lists. Any other value sends lines in that
                            // category to Printer_Lab_One and the rest to Printer_Lab_Two. With
                            // printCategory 5, a line in category 5 goes to One and a line in
                            // category 8 goes to Two.
                            var settingsBtn = ConfigManager.LoadConfig();
                            var printCategory = settingsBtn.printCategory;
                            if (StoreName == "tq3")
                            {
                                if(printCategory == 0)
                                {
                                    // Any is run against the database for each Kitchen line, so
                                    // this costs one query per line.
                                    Printer_Lab_One = new ObservableCollection<Ouput_Orders>(Kitchen.Where(o => db.Product_Categorys.Any(xp => xp.Id == o.Id_Product)).ToList());
                                    Printer_Lab_Two = new ObservableCollection<Ouput_Orders>(Kitchen.Where(o => db.Product_Categorys.Any(xp => xp.Id == o.Id_Product)).ToList());
                                }
                                else
                                {
                                    Printer_Lab_One = new ObservableCollection<Ouput_Orders>(Kitchen.Where(o => db.Product_Categorys.Any(xp => xp.Id == o.Id_Product && xp.Category_Id == printCategory)).ToList());
                                    Printer_Lab_Two = new ObservableCollection<Ouput_Orders>(Kitchen.Where(o => db.Product_Categorys.Any(xp => xp.Id == o.Id_Product && xp.Category_Id != printCategory)).ToList());
                                }
                                
                                if (Printer_Bar != null && Printer_Bar != "")
                                {
                                    // For tables of any other color, every Kitchen line goes to
                                    // Printer_Bar. For the two listed colors, only Printer_Lab_Two
                                    // goes to Printer_Bar, and Printer_Lab_One is sent to a tag
                                    // printer further down.
                                    if (tablecolor != "#FF004D40" && tablecolor != "#7D7C7C")
                                    {
                                        if (Kitchen.Count > 0)
                                        {
                                            PrintDialog Bar_Printing_Control = new PrintDialog();
                                            // Opening a queue by name on the local print server
                                            // throws if no printer has that name. The exception
                                            // reaches the outer catch after the orders have
                                            // already been saved.
                                            Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar);
                                            var fixedDocument = CreateFlowDocument(null, Kitchen, "BAR");
                                            // CreateFlowDocument returns null after showing its
                                            // own error message, and in that case this ticket is
                                            // skipped while the others still print.
                                            if (fixedDocument != null)
                                            {
                                                fixedDocument.Name = "FlowDoc";
                                                IDocumentPaginatorSource idpSource = fixedDocument;
                                                // The same paginator is sent Copy_Bar times, and
                                                // each call is a separate print job.
                                                for (int i = 0; i < Copy_Bar; i++)
                                                {
                                                    Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                                }
                                            }
                                        }
                                    }
                                    else 
                                    {
                                        if (Printer_Lab_Two.Count > 0)
                                        {
                                            PrintDialog Bar_Printing_Control = new PrintDialog();
                                            Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar);
                                            var fixedDocument = CreateFlowDocument(null, Printer_Lab_Two, "BAR");
                                            if (fixedDocument != null)
                                            {
                                                fixedDocument.Name = "FlowDoc";
                                                IDocumentPaginatorSource idpSource = fixedDocument;
                                                for (int i = 0; i < Copy_Bar; i++)
                                                {
                                                    Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                                }
                                            }
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    // With no bar printer set there is no queue to open, so no bar
                                    // ticket is printed and the other tickets still go out.
                                    if (Kitchen.Count > 0 && !string.IsNullOrEmpty(Printer_Bar))
                                    {
                                        PrintDialog Bar_Printing_Control = new PrintDialog();
                                        Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar);
                                        var fixedDocument = CreateFlowDocument(null, Kitchen, "BAR");
                                        if (fixedDocument != null)
                                        {
                                            fixedDocument.Name = "FlowDoc";
                                            IDocumentPaginatorSource idpSource = fixedDocument;
                                            for (int i = 0; i < Copy_Bar; i++)
                                            {
                                                Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Outside the "tq3" store, every Kitchen line goes to Printer_Bar
                                // with no split by category or table color.
                                if (Printer_Bar != null && Printer_Bar != "")
                                {
                                    if (Kitchen.Count > 0)
                                    {
                                        PrintDialog Bar_Printing_Control = new PrintDialog();
                                        Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar);
                                        var fixedDocument = CreateFlowDocument(null, Kitchen, "BAR");
                                        if (fixedDocument != null)
                                        {
                                            fixedDocument.Name = "FlowDoc";
                                            IDocumentPaginatorSource idpSource = fixedDocument;
                                            for (int i = 0; i < Copy_Bar; i++)
                                            {
                                                Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                            }
                                        }
                                    }
                                }
                            }

                            if (StoreName == "tq3")
                            {
                                // Printer_Lab_One is printed on a tag printer chosen by the table
                                // color. The first color uses Printer_Bar_Tag with the "TẦNG 3"
                                // zone label, and the second color uses Printer_Bep_Tag with "TẦNG
                                // 4". Tables of any other color print neither.
                                if (Printer_Bar_Tag != null && Printer_Bar_Tag != "" && tablecolor == "#FF004D40")
                                {
                                    if (Printer_Lab_One.Count > 0)
                                    {
                                        PrintDialog Bar_Printing_Control = new PrintDialog();
                                        Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar_Tag);
                                        var fixedDocument = CreateFlowDocument(null, Printer_Lab_One, "TẦNG 3");
                                        if (fixedDocument != null)
                                        {
                                            fixedDocument.Name = "FlowDoc";
                                            IDocumentPaginatorSource idpSource = fixedDocument;
                                            for (int i = 0; i < Copy_Bar; i++)
                                            {
                                                Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                            }
                                        }
                                    }
                                }
                                
                                if (Printer_Bep_Tag != null && Printer_Bep_Tag != "" && tablecolor == "#7D7C7C")
                                {
                                    if (Printer_Lab_One.Count > 0)
                                    {
                                        PrintDialog Bar_Printing_Control = new PrintDialog();
                                        Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bep_Tag);
                                        var fixedDocument = CreateFlowDocument(null, Printer_Lab_One, "TẦNG 4");
                                        if (fixedDocument != null)
                                        {
                                            fixedDocument.Name = "FlowDoc";
                                            IDocumentPaginatorSource idpSource = fixedDocument;
                                            for (int i = 0; i < Copy_Bar; i++)
                                            {
                                                Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // Service_Printer lines (Active 5) are printed only when both
                            // Printer_Bep and Printer_Thu_Ngan are set. A document is built for
                            // each queue, Copy_Bar copies go to Printer_Bep and a single copy goes
                            // to Printer_Thu_Ngan.
                            if (Printer_Bep != null && Printer_Bep != "" && Printer_Thu_Ngan != null && Printer_Thu_Ngan != "")
                            {
                                if (Service_Printer.Count > 0)
                                {
                                    PrintDialog Bep_Printing_Control = new PrintDialog();
                                    Bep_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bep);
                                    var fixedDocument = CreateFlowDocument(null, Service_Printer, "BẾP / THU NGÂN");
                                    if (fixedDocument != null)
                                    {
                                        fixedDocument.Name = "FlowDoc";
                                        IDocumentPaginatorSource idpSource = fixedDocument;

                                        for (int i = 0; i < Copy_Bar; i++)
                                        {
                                            Bep_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                        }
                                    }

                                    PrintDialog Thu_Ngan_Printing_Control = new PrintDialog();
                                    Thu_Ngan_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Thu_Ngan);
                                    var fixedDocument1 = CreateFlowDocument(null, Service_Printer, "BẾP / THU NGÂN");
                                    if (fixedDocument1 != null)
                                    {
                                        fixedDocument1.Name = "FlowDoc";
                                        IDocumentPaginatorSource idpSource = fixedDocument1;

                                        for (int i = 0; i < 1; i++)
                                        {
                                            Thu_Ngan_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                        }
                                    }
                                }
                            }
                            
                            // Normal lines (Active 0) are printed only when Printer_Bar and
                            // Printer_Thu_Ngan are both set. The same list is sent to both queues
                            // with the "BAR / THU NGÂN" zone label.
                            if (Printer_Bar != null && Printer_Bar != "" && Printer_Thu_Ngan != null && Printer_Thu_Ngan != "")
                            {
                                if (Normal.Count > 0)
                                {
                                    PrintDialog Bar_Printing_Control = new PrintDialog();
                                    Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bar);
                                    var fixedDocument = CreateFlowDocument(null, Normal, "BAR / THU NGÂN");
                                    if (fixedDocument != null)
                                    {
                                        fixedDocument.Name = "FlowDoc";
                                        IDocumentPaginatorSource idpSource = fixedDocument;

                                        for (int i = 0; i < Copy_Bar; i++)
                                        {
                                            Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                        }
                                    }

                                    PrintDialog Thu_Ngan_Printing_Control = new PrintDialog();
                                    Thu_Ngan_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Thu_Ngan);
                                    var fixedDocument1 = CreateFlowDocument(null, Normal, "BAR / THU NGÂN");
                                    if (fixedDocument1 != null)
                                    {
                                        fixedDocument1.Name = "FlowDoc";
                                        IDocumentPaginatorSource idpSource = fixedDocument1;

                                        for (int i = 0; i < Copy_Bar; i++)
                                        {
                                            Thu_Ngan_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                        }
                                    }
                                }
                            }
                            
                            // The label printer gets a separate tag document for each Kitchen
                            // line, and CreateFlowDocumentTag puts one label per unit into that
                            // document.
                            if (Printer_Order_Large != null && Printer_Order_Large != "")
                            {
                                if (Kitchen.Count > 0)
                                {
                                    foreach (Ouput_Orders Item in Kitchen)
                                    {
                                        PrintDialog Bar_Printing_Control = new PrintDialog();
                                        Bar_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Order_Large);
    
                                        var fixedDocument = CreateFlowDocumentTag(null, Item);
                                        if (fixedDocument != null)
                                        {
                                            fixedDocument.Name = "FlowDoc";
                                            IDocumentPaginatorSource idpSource = fixedDocument;
                                            Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
    
                                            for (int i = 0; i < Copy_Order_Large; i++)
                                            {
                                                Bar_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // Service lines (Active 1) go to Printer_Bep with Copy_Bep copies and
                            // the "BẾP" zone label.
                            if (Printer_Bep != null && Printer_Bep != "")
                            {
                                if (Service.Count > 0)
                                {
                                    PrintDialog Bep_Printing_Control = new PrintDialog();
                                    Bep_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Bep);
                                    var fixedDocument = CreateFlowDocument(null, Service, "BẾP");
                                    if (fixedDocument != null)
                                    {
                                        fixedDocument.Name = "FlowDoc";
                                        IDocumentPaginatorSource idpSource = fixedDocument;

                                        for (int i = 0; i < Copy_Bep; i++)
                                        {
                                            Bep_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                        }
                                    }
                                }
                            }
                            
                            // Bar lines (Active 4) go to Printer_Thu_Ngan with the "THU NGÂN" zone
                            // label.
                            if (Printer_Thu_Ngan != null && Printer_Thu_Ngan != "" && Bar.Count != 0)
                            {
                                PrintDialog Thu_Ngan_Printing_Control = new PrintDialog();
                                Thu_Ngan_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Thu_Ngan);
                                var fixedDocument = CreateFlowDocument(null, Bar, "THU NGÂN");
                                if (fixedDocument != null)
                                {
                                    fixedDocument.Name = "FlowDoc";
                                    IDocumentPaginatorSource idpSource = fixedDocument;

                                    for (int i = 0; i < Copy_Bep; i++)
                                    {
                                        Thu_Ngan_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                    }
                                }
                            }

                            if (Printer_Thu_Ngan != null && Printer_Thu_Ngan != "" && (Printer_Bep == null || Printer_Bep == "") && (Printer_Bar == null || Printer_Bar != ""))
                            {
                                PrintDialog Thu_Ngan_Printing_Control = new PrintDialog();
                                Thu_Ngan_Printing_Control.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Thu_Ngan);
                                // This ticket lists the whole draft rather than one routed list.
                                var fixedDocument = CreateFlowDocument(null, List_Product_Draft, "THU NGÂN");
                                if (fixedDocument != null)
                                {
                                    fixedDocument.Name = "FlowDoc";
                                    IDocumentPaginatorSource idpSource = fixedDocument;

                                    for (int i = 0; i < Copy_Thu_Ngan; i++)
                                    {
                                        Thu_Ngan_Printing_Control.PrintDocument(idpSource.DocumentPaginator, "");
                                    }
                                }
                            }
                        }

                        // The home view is refreshed only after the context is disposed, so it
                        // sees the saved rows. If printing threw above, none of the steps from
                        // here on run, and the window stays open with the draft unchanged even
                        // though the orders were saved.
                        HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);
                        CloseWindowCommand.Execute(p);

                        if (Detail_Table_New_VM != null)
                            Detail_Table_New_VM.Load_All_Record();

                        System.Windows.Window mainWindow = System.Windows.Application.Current.MainWindow;
                        DetailTableNewVersion detailVM = FindChild<DetailTableNewVersion>(mainWindow);

                        if (detailVM != null)
                        {
                            detailVM.Game_Orders_Loaded(detailVM, new System.Windows.RoutedEventArgs());
                        }

                        CloseWindowCommand.Execute(p);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            );

            // The CanExecute check preloads Selected_Product_Category_Item from the shared context
            // with the price the current flag selects. Execute does not read that item and sets it
            // back to null.
            Product_Plus_Command = new RelayCommand<Cus_Product_Category>(
                p =>
                {
                    if (p == null)
                        return false;

                    if (Selected_Product_Category_Item == null)
                    {
                        int Id_Product = p.Id;
                        var Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        int Price_Ouput = Product_Category_Item.Price_Ouput ?? 0;
                        if (Is_Using_Special_Price && Product_Category_Item.Special_Price.HasValue && Product_Category_Item.Special_Price.Value > 0)
                        {
                            Price_Ouput = Product_Category_Item.Special_Price.Value;
                        }

                        Selected_Product_Category_Item = new Cus_Product_Category
                        {
                            Id = Product_Category_Item.Id,
                            Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                            Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                            Price_Ouput = Price_Ouput,
                            Special_Price = Product_Category_Item.Special_Price,
                            Product_Image = Product_Category_Item.Product_Image,
                            Quantity = Product_Category_Item.Quantity,
                            Unit_Product = Product_Category_Item.Unit_Product,
                        };
                    }

                    return true;
                },
                p =>
                {
                    try
                    { 
                        int Id_Table = GetIdTable();

                        int Id_Product = p.Id;

                        // The count shown on the menu item goes up at once. The minus command
                        // later compares against this count to decide when to remove the draft
                        // line.
                        p.Order_Quantity += 1;

                        Product_Categorys Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        // Draft lines are matched by product Id, so repeated clicks grow one line
                        // instead of adding another.
                        var IsAlreadyExisit = List_Product_Draft.Where(c => c.Id_Product == Product_Category_Item.Id).FirstOrDefault();

                        // A new LoginWindow is created only to read its view model. A non-null
                        // Id_Sale chooses the sale staff's id and name, and otherwise the login's
                        // id and name are used.
                        LoginWindow loginWindow = new LoginWindow();
                        LoginWindowViewModels loginVM = loginWindow.DataContext as LoginWindowViewModels;

                        var Name_Staff = loginVM.Id_Sale != null ? loginVM.Name_Sale : loginVM.Name_Login;

                        var Id_Staff = loginVM.Id_Sale != null ? loginVM.Id_Sale : loginVM.Id_Login;

                        if (IsAlreadyExisit == null)
                        {
                            // A new line takes its unit and total price from the price shown on
                            // the menu item, which already follows the special-price flag. Active
                            // is copied from the product so the printing submit can send the line
                            // to the right ticket.
                            var order = new Ouput_Orders
                            {
                                Id_Product = Id_Product,
                                Id_Staff = Id_Staff,
                                Id_Table = Id_Table,
                                Active = Product_Category_Item.Active,
                                Id_Game = Id_Game,
                                Product_Name = Product_Category_Item.Vn_Product_Name,
                                Price_Unit = p.Price_Ouput ?? 0,
                                Product_Price = p.Price_Ouput ?? 0,
                                Product_Quantity = 1,
                                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                                Note = "",
                                Staff_Name = Name_Staff
                            };
                            List_Product_Draft.Add(order);
                        }
                        else
                        {
                            // An existing line adds its own stored Price_Unit for each click. A
                            // line with a unit price of 30000, quantity 2 and total 60000 becomes
                            // quantity 3 and total 90000, even if the price flag has changed since
                            // the line was created.
                            IsAlreadyExisit.Product_Quantity += 1;
                            IsAlreadyExisit.Product_Price = IsAlreadyExisit.Price_Unit + IsAlreadyExisit.Product_Price;
                        }


                        // Cleared so the next CanExecute check loads the item again.
                        Selected_Product_Category_Item = null;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            );

            // The parameter is the quantity TextBox. Its Tag must hold the product Id as a boxed
            // int, because of the direct cast, and its Text holds the requested quantity.
            Change_Multiple_Quantity = new RelayCommand<object>(
                p =>
                {
                    if (p == null)
                        return false;

                    var db = p as System.Windows.Controls.TextBox;

                    int FailureCount = 0;
                    bool result = Int32.TryParse(db.Text, out FailureCount);

                    // The enabled check also rewrites the text, so typing "abc" turns the box into
                    // "0" before Execute parses it.
                    if (result == false) db.Text = "0";

                    if (Selected_Product_Category_Item == null)
                    {
                        int Id_Product = (int)(p as System.Windows.Controls.TextBox).Tag;
                        var Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        int Price_Ouput = Product_Category_Item.Price_Ouput ?? 0;
                        if (Is_Using_Special_Price && Product_Category_Item.Special_Price.HasValue && Product_Category_Item.Special_Price.Value > 0)
                        {
                            Price_Ouput = Product_Category_Item.Special_Price.Value;
                        }

                        Selected_Product_Category_Item = new Cus_Product_Category
                        {
                            Id = Product_Category_Item.Id,
                            Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                            Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                            Price_Ouput = Price_Ouput,
                            Product_Image = Product_Category_Item.Product_Image,
                            Quantity = Product_Category_Item.Quantity,
                            Unit_Product = Product_Category_Item.Unit_Product,
                        };
                    }

                    return true;
                },
                p =>
                {
                    try
                    {

                        int Id_Table = GetIdTable();

                        int Id_Product = (int)(p as System.Windows.Controls.TextBox).Tag;

                        System.Windows.Controls.TextBox Sale_TextBox = p as System.Windows.Controls.TextBox;

                        // The typed number replaces the quantity instead of being added to it. A
                        // negative entry such as "-3" is reset to "0" in both the box and the
                        // value.
                        int Sale_Quantity = Convert.ToInt32(Sale_TextBox.Text);

                        if (Sale_Quantity < 0)
                        {
                            Sale_TextBox.Text = "0";
                            Sale_Quantity = Convert.ToInt32(Sale_TextBox.Text);
                        }

                        Product_Categorys Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        // The price comes from the database row and the current flag, not from the
                        // menu item, so it matches the pricing in use when the quantity is typed.
                        int Price_Ouput = Product_Category_Item.Price_Ouput ?? 0;
                        if (Is_Using_Special_Price && Product_Category_Item.Special_Price.HasValue && Product_Category_Item.Special_Price.Value > 0)
                        {
                            Price_Ouput = Product_Category_Item.Special_Price.Value;
                        }

                        var IsAlreadyExisit = List_Product_Draft.Where(c => c.Id_Product == Product_Category_Item.Id).FirstOrDefault();

                        LoginWindow loginWindow = new LoginWindow();
                        LoginWindowViewModels loginVM = loginWindow.DataContext as LoginWindowViewModels;


                        var Name_Staff = loginVM.Id_Sale != null ? loginVM.Name_Sale : loginVM.Name_Login;

                        var Id_Staff = loginVM.Id_Sale != null ? loginVM.Id_Sale : loginVM.Id_Login;

                        if (IsAlreadyExisit != null)
                        {
                            // A quantity of 0 removes the existing line. Any other value replaces
                            // the quantity and sets the total to unit price times quantity, so
                            // typing 4 at 25000 gives a total of 100000.
                            if (Sale_Quantity == 0)
                            {
                                List_Product_Draft.Remove(IsAlreadyExisit);
                            }
                            else
                            {
                                IsAlreadyExisit.Product_Quantity = Sale_Quantity;
                                IsAlreadyExisit.Product_Price = (int)Price_Ouput * Sale_Quantity;
                            }
                        }
                        else
                        {
                            var order = new Ouput_Orders
                            {
                                Id_Product = Id_Product,
                                Id_Staff = Id_Staff,
                                Id_Table = Id_Table,
                                Id_Game = Id_Game,
                                Note = "",
                                Active = Product_Category_Item.Active,
                                Product_Name = Product_Category_Item.Vn_Product_Name,
                                Price_Unit = Price_Ouput,
                                Product_Price = Price_Ouput * Sale_Quantity,
                                Product_Quantity = Sale_Quantity,
                                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                                Staff_Name = Name_Staff
                            };
                            List_Product_Draft.Add(order);
                        }

                        Selected_Product_Category_Item = null;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            );

            // Lowers the menu item's count and keeps it at 0 or above. The matching draft line
            // shrinks by one unit, or is removed when the count reaches 0.
            Product_Minus_Command = new RelayCommand<Cus_Product_Category>(
                p =>
                {
                    if (p == null)
                        return false;

                    if (Selected_Product_Category_Item == null)
                    {
                        int Id_Product = p.Id;
                        var Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        int Price_Ouput = Product_Category_Item.Price_Ouput ?? 0;
                        if (Is_Using_Special_Price && Product_Category_Item.Special_Price.HasValue && Product_Category_Item.Special_Price.Value > 0)
                        {
                            Price_Ouput = Product_Category_Item.Special_Price.Value;
                        }

                        Selected_Product_Category_Item = new Cus_Product_Category
                        {
                            Id = Product_Category_Item.Id,
                            Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                            Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                            Price_Ouput = Price_Ouput,
                            Product_Image = Product_Category_Item.Product_Image,
                            Quantity = Product_Category_Item.Quantity,
                            Unit_Product = Product_Category_Item.Unit_Product,
                        };
                    }

                    return true;
                },
                p =>
                {
                    try
                    {
                        int Id_Product = p.Id;
                        p.Order_Quantity -= 1;

                        // Keeping the count at 0 means pressing minus on an item with no order has
                        // no effect beyond this reset.
                        if (p.Order_Quantity < 0) p.Order_Quantity = 0;

                        Product_Categorys Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).FirstOrDefault();

                        var IsAlreadyExisit = List_Product_Draft.Where(c => c.Id_Product == Product_Category_Item.Id).FirstOrDefault();

                        // The amount subtracted is the item's current displayed price, not the
                        // line's stored Price_Unit.
                        int Price_Ouput = p.Price_Ouput ?? 0;

                        if (IsAlreadyExisit != null)
                        {
                            // Removal depends on the menu count, not on the line's own quantity.
                            // The plus command and GetOrCreateCusProduct keep the two equal, so a
                            // count going from 1 to 0 removes the line.
                            if (p.Order_Quantity <= 0)
                            {
                                List_Product_Draft.Remove(IsAlreadyExisit);
                            }
                            else
                            {
                                IsAlreadyExisit.Product_Quantity -= 1;
                                IsAlreadyExisit.Product_Price -= Price_Ouput;
                            }
                        }

                        Selected_Product_Category_Item = null;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            );
        }

        /// <summary>
        /// Runs on the UI thread. An empty key, or one that normalizes to nothing, falls back to
        /// loading all products in batches. Otherwise the method matches the normalized key against
        /// the normalized names, puts exact case-insensitive raw matches first, and keeps at most
        /// 50 results.
        /// </summary>
        private void PerformSearch(string searchKey, System.Threading.CancellationToken token)
        {
            string normalizedKey = NormalizeForSearch(searchKey);
            // The progressive load keeps the token, so another keystroke or closing the window
            // stops any batches still waiting.
            if (string.IsNullOrWhiteSpace(searchKey) || normalizedKey.Length == 0)
            {
                LoadAllProductsProgressive(token);
                return;
            }

            // Searching "cà phê" normalizes the key to "ca phe". "Cà Phê Sữa" matches both tests
            // and is ranked first. "Ca phe den" matches only after normalization and is ranked
            // after it. OrderByDescending is stable, so inside each group the list keeps its
            // descending-Id order before Take(50) cuts it.
            var filteredProducts = List_Product_Db
                .Where(c =>
                {
                    var index = GetSearchIndex(c);
                    return index.NormalizedVn.Contains(normalizedKey)
                        || index.NormalizedKr.Contains(normalizedKey);
                })
                .OrderByDescending(c =>
                    (!string.IsNullOrEmpty(c.Vn_Product_Name) && c.Vn_Product_Name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(c.Kr_Product_Name) && c.Kr_Product_Name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) >= 0)
                )
                .Take(50)
                .ToList();

            var searchResults = new System.Collections.Generic.List<Cus_Product_Category>(filteredProducts.Count);
            foreach (var product in filteredProducts)
            {
                searchResults.Add(GetOrCreateCusProduct(product));
            }

            // A single new collection replaces the menu, so the view updates once instead of once
            // per result.
            List_Menu = new ObservableCollection<Cus_Product_Category>(searchResults);
        }

        /// <summary>
        /// Creates the entry the first time it is needed. Each name is normalized again only when
        /// its raw text differs by ordinal comparison from the text saved in the entry, so repeated
        /// searches reuse earlier work.
        /// </summary>
        private ProductSearchIndex GetSearchIndex(Product_Categorys product)
        {
            if (!_searchIndex.TryGetValue(product.Id, out var index))
            {
                index = new ProductSearchIndex();
                _searchIndex[product.Id] = index;
            }

            if (!string.Equals(index.SourceVn, product.Vn_Product_Name, StringComparison.Ordinal))
            {
                index.SourceVn = product.Vn_Product_Name;
                index.NormalizedVn = NormalizeForSearch(product.Vn_Product_Name);
            }

            if (!string.Equals(index.SourceKr, product.Kr_Product_Name, StringComparison.Ordinal))
            {
                index.SourceKr = product.Kr_Product_Name;
                index.NormalizedKr = NormalizeForSearch(product.Kr_Product_Name);
            }

            return index;
        }

        /// <summary>
        /// Removes accents so that typed text matches names with or without diacritics. "  Đá Chanh
        /// " is trimmed, lowercased to "đá chanh", and decomposed so the accent becomes a separate
        /// non-spacing mark. The mark is dropped and 'đ', which has no decomposition, is mapped to
        /// 'd', giving "da chanh". Hangul syllables decompose into jamo letters rather than marks,
        /// so the final FormC step puts Korean names back together unchanged.
        /// </summary>
        private static string NormalizeForSearch(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var normalized = text.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                sb.Append(ch == 'đ' ? 'd' : ch);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Replaces both caches, so every later display item is rebuilt with a fresh image and
        /// name. The search index is kept. The fallback image path depends on the process's current
        /// directory, and the name language is read from the current thread's culture at this
        /// moment.
        /// </summary>
        private void InitializeProductCache()
        {
            // Khởi tạo cache và các collection cần thiết
            _productCache = new System.Collections.Generic.Dictionary<int, Cus_Product_Category>();
            _imageCache = new System.Collections.Generic.Dictionary<int, string>();
            _fallbackImagePath = System.IO.Path.Combine(Environment.CurrentDirectory, "Images\\MarlboroXanh.jpg");

            // Kiểm tra ngôn ngữ để chọn tên sản phẩm hiển thị
            _isVietnamese = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "vi";

        }

        /// <summary>
        /// Builds the whole list before assigning it, so the view gets one collection change
        /// instead of one notification per item. At most maxItems products are taken from the front
        /// of List_Product_Db.
        /// </summary>
        private void LoadAllProducts(int maxItems = 1000)
        {
            var newProducts = new System.Collections.Generic.List<Cus_Product_Category>();
            int count = 0;

            foreach (var product in List_Product_Db)
            {
                if (count++ >= maxItems) // Giới hạn số lượng item hiển thị
                {
                    break;
                }

                // Sử dụng cache để tạo hoặc lấy item
                var cusProduct = GetOrCreateCusProduct(product);
                newProducts.Add(cusProduct);
            }
            
            List_Menu = new ObservableCollection<Cus_Product_Category>(newProducts);
        }

        /// <summary>
        /// Shows all products without stalling the UI. The first batch is added at once, and each
        /// later batch is queued on the dispatcher at Background priority. With 1000 products and a
        /// batch of 40, that is 25 batches: 1 run directly and 24 queued.
        /// </summary>
        private void LoadAllProductsProgressive(System.Threading.CancellationToken token, int maxItems = 1000, int batchSize = 40)
        {
            var source = List_Product_Db.Take(maxItems).ToList();
            var menu = new ObservableCollection<Cus_Product_Category>();
            List_Menu = menu;
            int index = 0;

            void AddNextBatch()
            {
                // Stops when the token is cancelled or when List_Menu no longer refers to this
                // collection, meaning that a newer search or load has replaced it. The old batches
                // then stop adding to a collection that is no longer shown.
                if (token.IsCancellationRequested || List_Menu != menu)
                    return;

                var end = Math.Min(index + batchSize, source.Count);
                while (index < end)
                {
                    menu.Add(GetOrCreateCusProduct(source[index]));
                    index++;
                }

                // Each batch schedules the next one only while source items remain, so the chain
                // ends by itself.
                if (index < source.Count)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        new Action(AddNextBatch),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            }

            AddNextBatch();
        }

        /// <summary>
        /// Returns the single cached display object for a product, creating it if needed. On a
        /// cache hit, the ordered count is recomputed from the draft (0 when there is no draft
        /// line, or when its quantity is null), the stock quantity is copied, and the price is
        /// updated by the current flag. Names and image remain as they were when the object was
        /// created.
        /// </summary>
        private Cus_Product_Category GetOrCreateCusProduct(Product_Categorys product)
        {
            Cus_Product_Category cusProduct;

            // Kiểm tra cache trước
            if (_productCache.TryGetValue(product.Id, out cusProduct))
            {
                // Update thông tin Order_Quantity từ List_Product_Draft
                var orderItem = List_Product_Draft?.FirstOrDefault(z => z.Id_Product == product.Id);
                cusProduct.Order_Quantity = orderItem != null ? Convert.ToInt32(orderItem.Product_Quantity) : 0;
                // Refresh các thuộc tính đò có thể thay đổi
                cusProduct.Quantity = product.Quantity;
                UpdateProductPrice(cusProduct, product);
                return cusProduct;
            }

            // Tạo mới nếu chưa có trong cache
            if (!_imageCache.TryGetValue(product.Id, out var imagePath))
            {
                // A product without an image uses the fallback picture. The string form of the
                // loaded image source is what is stored and shown.
                imagePath = string.IsNullOrEmpty(product.Product_Image) 
                    ? LoadImage.LoadImageSource(_fallbackImagePath).ToString()
                    : LoadImage.LoadImageSource(product.Product_Image).ToString();
                
                _imageCache[product.Id] = imagePath;
            }

            // Applies the same price rule as UpdateProductPrice, so new and reused items agree.
            var priceOutput = product.Price_Ouput ?? 0;
            if (Is_Using_Special_Price && product.Special_Price.HasValue && product.Special_Price.Value > 0)
            {
                priceOutput = product.Special_Price.Value;
            }
            
            // The displayed name follows the culture chosen in InitializeProductCache, while
            // Kr_Product_Name always keeps the Kr name.
            cusProduct = new Cus_Product_Category
            {
                Id = product.Id,
                Vn_Product_Name = _isVietnamese ? product.Vn_Product_Name : product.Kr_Product_Name,
                Kr_Product_Name = product.Kr_Product_Name,
                Price_Ouput = priceOutput,
                Special_Price = product.Special_Price,
                Quantity = product.Quantity,
                Unit_Product = product.Unit_Product,
                Product_Image = imagePath,
                Order_Quantity = 0
            };

            // Check if product is in draft orders
            var draftOrder = List_Product_Draft?.FirstOrDefault(z => z.Id_Product == product.Id);
            if (draftOrder != null)
            {
                cusProduct.Order_Quantity = Convert.ToInt32(draftOrder.Product_Quantity);
            }

            // Cached only after the draft count is set, so later cache hits overwrite that count
            // with the current draft state anyway.
            _productCache[product.Id] = cusProduct;
            return cusProduct;
        }

        /// <summary>
        /// Builds one ticket for a list of order lines. The layout has a header with the club name
        /// and time, the table, staff and zone, a name-and-quantity table with a note row under
        /// each line that has a note, and a footer. On any exception it shows an error and returns
        /// null, and the callers then skip printing.
        /// </summary>
        private FlowDocument CreateFlowDocument(string Printer_Name, ObservableCollection<Ouput_Orders> List_Printer, string Zone)
        {
            FlowDocument mbFlowDocument = new FlowDocument();
            try
            {
                int Id_Table = GetIdTable();

                // The club and table are read through a new context for each ticket, separate from
                // the submit's context.
                using (var mbo = new BilliardsDatabaseEntities())
                {
                    // Lấy thông tin
                    var clubInfo = mbo.Club_Info.FirstOrDefault();
                    var tableInfo = mbo.Tables.FirstOrDefault(c => c.Id == Id_Table);

                    string clubName = clubInfo?.Club_Name ?? "";
                    int clubLogo = clubInfo?.Club_Logo != null ? Convert.ToInt32(clubInfo.Club_Logo) : 0;
                    // Club_Logo chooses the ticket width. 0 gives a page 270 wide, a 44-character
                    // break line and a 220-wide name column. Any other value gives 165, 32 and
                    // 130. The quantity column is 30 wide in both cases.
                    double pageWidth = clubLogo == 0 ? 270 : 165;
                    int breakLineWidth = clubLogo == 0 ? 44 : 32;

                    mbFlowDocument.PageWidth = pageWidth;
                    mbFlowDocument.ColumnWidth = pageWidth;
                    mbFlowDocument.MaxPageWidth = pageWidth;
                    mbFlowDocument.FontWeight = FontWeights.SemiBold;
                    mbFlowDocument.PagePadding = new Thickness(3);
                    mbFlowDocument.ColumnGap = 0;
                    mbFlowDocument.FontFamily = new System.Windows.Media.FontFamily("Courier New");

                    var section = new Section();

                    // ---- Tiêu đề quán ---- //
                    var paraClub = new Paragraph
                    {
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    paraClub.Inlines.Add(new Run(clubName.ToUpper()));

                    // ---- Tiêu đề chế biến ---- //
                    var paraAPhieu = new Paragraph
                    {
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 5, 0, 3)
                    };
                    paraAPhieu.Inlines.Add("PHIẾU CHẾ BIẾN");
                    paraAPhieu.Inlines.Add(new LineBreak());
                    paraAPhieu.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm")) 
                    { 
                        FontSize = 11, 
                        FontWeight = FontWeights.Normal
                    });
                    paraAPhieu.Inlines.Add(new LineBreak());
                    paraAPhieu.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineWidth));

                    // ---- Thông tin bàn & nhân viên ---- //
                    var paraTableInfo = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };

                    string tableName = tableInfo?.Vn_Table_Name ?? "Không xác định";
                    paraTableInfo.Inlines.Add(new Run("Tên Bàn: ") { FontSize = 11, FontWeight = FontWeights.Bold });
                    paraTableInfo.Inlines.Add(new Run(tableName) { FontSize = 16, FontWeight = FontWeights.ExtraBold });
                    paraTableInfo.Inlines.Add(new LineBreak());

                    // A new login window is created only to read the current staff name. Id_Sale
                    // chooses between the sale name and the login name, as in the order commands.
                    var loginWindow = new New_Login_Window();
                    var loginVM = loginWindow.DataContext as LoginWindowViewModels;
                    var staffName = loginVM.Id_Sale != null ? loginVM.Name_Sale : loginVM.Name_Login;
                    // A non-empty Printer_Name replaces the staff name on the ticket. Every caller
                    // in this class passes null.
                    if (!string.IsNullOrEmpty(Printer_Name))
                        staffName = Printer_Name;

                    paraTableInfo.Inlines.Add("Nhân Viên: " + staffName);
                    paraTableInfo.Inlines.Add(new LineBreak());
                    paraTableInfo.Inlines.Add("Khu Vực: " + Zone);
                    paraTableInfo.Inlines.Add(new LineBreak());
                    paraTableInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineWidth));
                    paraTableInfo.Inlines.Add(new LineBreak());
                    paraTableInfo.Inlines.Add("DANH SÁCH GỌI MÓN");

                    // ---- Bảng món ---- //
                    var table = new System.Windows.Documents.Table
                    {
                        CellSpacing = 0,
                        FontSize = 11,
                        Margin = new Thickness(0, 5, 0, 5),
                    };

                    double colNameWidth = clubLogo == 0 ? 220 : 130;
                    double colQtyWidth = 30;

                    table.Columns.Add(new TableColumn { Width = new GridLength(colNameWidth) });
                    table.Columns.Add(new TableColumn { Width = new GridLength(colQtyWidth) });

                    // Header bảng
                    var rowGroupHeader = new TableRowGroup();
                    var rowHeader = new TableRow { FontWeight = FontWeights.Bold };
                    rowHeader.Cells.Add(new TableCell(new Paragraph(new Run("Tên Món")) { Margin = new Thickness(0), FontSize = 11 })
                    { 
                        Padding = new Thickness(0,2,0,2),
                        BorderThickness = new Thickness(0,0,0,1),
                        BorderBrush = System.Windows.Media.Brushes.Black
                    });
                    rowHeader.Cells.Add(new TableCell(new Paragraph(new Run("SL")) { Margin = new Thickness(0), FontSize = 11, TextAlignment = TextAlignment.Right })
                    { 
                        Padding = new Thickness(5,2,0,2), 
                        BorderThickness = new Thickness(0,0,0,1), 
                        BorderBrush = System.Windows.Media.Brushes.Black,
                        TextAlignment = TextAlignment.Right 
                    });
                    rowGroupHeader.Rows.Add(rowHeader);
                    table.RowGroups.Add(rowGroupHeader);

                    // Nội dung bảng
                    var rowGroupBody = new TableRowGroup();

                    // A null or empty list prints a single placeholder row spanning both columns,
                    // so the table never has an empty body.
                    if (List_Printer != null && List_Printer.Count > 0)
                    {
                        foreach (var item in List_Printer)
                        {
                            string productName = item.Product_Name ?? "";
                            // A line whose Product_Quantity is null makes Value throw. The catch
                            // then shows the error and this ticket is not produced.
                            int quantity = item.Product_Quantity.Value;
                            string note = item.Note ?? "";

                            // Dòng sản phẩm chính
                            var row = new TableRow();
                            
                            // Cell tên sản phẩm
                            var cellName = new TableCell(new Paragraph(new Run(productName)
                            {
                                FontSize = 13,
                                FontWeight = FontWeights.SemiBold,
                            })
                            {
                                Margin = new Thickness(0),
                                TextAlignment = TextAlignment.Left,
                                LineHeight = 1
                            })
                            {
                                Padding = new Thickness(0, 2, 5, 2)
                            };
                            
                            // Cell số lượng
                            var cellQty = new TableCell(new Paragraph(new Run(quantity.ToString())
                            {
                                FontSize = 13,
                                FontWeight = FontWeights.SemiBold,
                            })
                            {
                                Margin = new Thickness(0),
                                TextAlignment = TextAlignment.Right
                            })
                            {
                                Padding = new Thickness(0, 2, 0, 2),
                                TextAlignment = TextAlignment.Right
                            };

                            row.Cells.Add(cellName);
                            row.Cells.Add(cellQty);
                            rowGroupBody.Rows.Add(row);

                            // Thêm ghi chú nếu có
                            if (!string.IsNullOrEmpty(note))
                            {
                                var rowNote = new TableRow();
                                var cellNote = new TableCell(new Paragraph(new Run("  → " + note)
                                {
                                    FontSize = 12,
                                    FontStyle = FontStyles.Italic,
                                    Foreground = System.Windows.Media.Brushes.Gray,
                                })
                                {
                                    Margin = new Thickness(0, 0, 0, 3),
                                    LineHeight = 1
                                })
                                {
                                    ColumnSpan = 2,
                                    Padding = new Thickness(0, 0, 0, 2)
                                };
                                rowNote.Cells.Add(cellNote);
                                rowGroupBody.Rows.Add(rowNote);
                            }
                        }
                    }
                    else
                    {
                        // Trường hợp không có item nào
                        var row = new TableRow();
                        var emptyCell = new TableCell(new Paragraph(new Run("(Không có món nào)") 
                        { 
                            FontStyle = FontStyles.Italic,
                            Foreground = System.Windows.Media.Brushes.Gray
                        }) 
                        { 
                            Margin = new Thickness(0), 
                            TextAlignment = TextAlignment.Center 
                        }) 
                        { 
                            ColumnSpan = 2, 
                            Padding = new Thickness(0, 5, 0, 5) 
                        };
                        row.Cells.Add(emptyCell);
                        rowGroupBody.Rows.Add(row);
                    }

                    table.RowGroups.Add(rowGroupBody);

                    // ---- Footer ---- //
                    var paraFooter = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    paraFooter.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineWidth));
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add(new Run("http://billiards-pos.example - 0000.00.000") { FontSize = 10 });

                    section.Blocks.Add(paraClub);
                    section.Blocks.Add(paraAPhieu);
                    section.Blocks.Add(paraTableInfo);
                    section.Blocks.Add(table);
                    section.Blocks.Add(paraFooter);

                    mbFlowDocument.Blocks.Add(section);

                    return mbFlowDocument;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Lỗi tạo phiếu chế biến: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Builds a label document with one paragraph per unit ordered, on a small page about 188
        /// by 113 device-independent units. A quantity of 3 gives labels marked "1 of 3", "2 of 3"
        /// and "3 of 3". A null quantity makes the loop condition false, so no labels are produced.
        /// </summary>
        private FlowDocument CreateFlowDocumentTag(string Printer_Name, Ouput_Orders Printer_Product)
        {
            FlowDocument mbFlowDocument = new FlowDocument();
            try
            {
                int Id_Table = GetIdTable();

                // Thông tin quán

                var Club_Info = DataProvider.Ins.Data.Club_Info.FirstOrDefault();
                var Table_Database = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).FirstOrDefault();

                string Club_Name = "";
                string Club_Address = "";
                string Club_Hotline = "";
                string Club_Website = "";
                int Club_Logo = 0;

                if (Club_Info != null)
                {
                    Club_Name = Club_Info.Club_Name == null ? "" : Club_Info.Club_Name;
                    Club_Address = Club_Info.Club_Address == null ? "" : Club_Info.Club_Address;
                    Club_Hotline = Club_Info.Club_Hotline == null ? "" : Club_Info.Club_Hotline;
                    Club_Website = Club_Info.Club_Website == null ? "" : Club_Info.Club_Website;
                    Club_Logo = Club_Info.Club_Logo == null ? 0 : Convert.ToInt32(Club_Info.Club_Logo);
                }

                mbFlowDocument.PageWidth = 188.16f;
                mbFlowDocument.PageHeight = 113.28f;
                mbFlowDocument.FontFamily = new System.Windows.Media.FontFamily("Arial");

                var section = new Section();

                for (int i = 1; i <= Printer_Product.Product_Quantity; i++)
                {
                    Paragraph Paragraph1 = new System.Windows.Documents.Paragraph();
                    Paragraph1.TextAlignment = System.Windows.TextAlignment.Left;

                    System.Windows.Controls.TextBlock Challenge_Lai_1 = new System.Windows.Controls.TextBlock();

                    Challenge_Lai_1.FontSize = 10;
                    Challenge_Lai_1.Text = PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString() + " " + PreciseClockService.Instance.CurrentTime.DateTime.ToString("HH:mm");
                    Paragraph1.Inlines.Add(Challenge_Lai_1);

                    // ---- 7. So luong mon/ban ---- //
                    Challenge_Lai_1 = new System.Windows.Controls.TextBlock();
                    Challenge_Lai_1.FontSize = 10;
                    if (Table_Database != null)
                    {
                        Challenge_Lai_1.Text = "Tên bàn  : " + Table_Database.Vn_Table_Name;
                    }
                    else
                    {
                        Challenge_Lai_1.Text = "Tên bàn  : " + "Không xác định";
                    }
                    Paragraph1.Inlines.Add(Challenge_Lai_1);
                    Paragraph1.Inlines.Add(new LineBreak());
                    Challenge_Lai_1 = new System.Windows.Controls.TextBlock();
                    Challenge_Lai_1.FontSize = 12;
                    Challenge_Lai_1.Text = Printer_Product.Product_Name;
                    Challenge_Lai_1.FontWeight = FontWeights.Bold;
                    Challenge_Lai_1.TextWrapping = System.Windows.TextWrapping.Wrap;
                    Paragraph1.Inlines.Add(Challenge_Lai_1);

                    Challenge_Lai_1 = new System.Windows.Controls.TextBlock();
                    Challenge_Lai_1.FontSize = 10;
                    Challenge_Lai_1.Text = " " + i.ToString() + " of " + Printer_Product.Product_Quantity.ToString();
                    Challenge_Lai_1.Width = 30;
                    Paragraph1.Inlines.Add(Challenge_Lai_1);

                    Challenge_Lai_1 = new System.Windows.Controls.TextBlock();
                    Challenge_Lai_1.FontSize = 11;
                    Challenge_Lai_1.Text = Printer_Product.Note;
                    Challenge_Lai_1.TextWrapping = System.Windows.TextWrapping.Wrap;
                    Paragraph1.Inlines.Add(Challenge_Lai_1);
                    Paragraph1.Inlines.Add(new LineBreak());
                    Challenge_Lai_1 = new System.Windows.Controls.TextBlock();
                    Challenge_Lai_1.FontSize = 10;
                    // Shows the line's total price, not the unit price, grouped by thousands in
                    // the current culture's format, so 90000 prints as "90,000 đ" under an English
                    // culture.
                    Challenge_Lai_1.Text = string.Format("{0:n0}", Printer_Product.Product_Price) + " đ";
                    Paragraph1.Inlines.Add(Challenge_Lai_1);

                    section.Blocks.Add(Paragraph1);
                }

                mbFlowDocument.Blocks.Add(section);

                return mbFlowDocument;
            }
            catch (Exception)
            {
                // Any error produces a general message and a null result, and the label loop in
                // the submit command then skips that line.
                System.Windows.MessageBox.Show("Có lỗi trong quá trình tạo hóa đơn !");
                return null;
            }
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first element of type T, checking
        /// each child before that child's descendants. It returns null for a null parent or when
        /// there is no match. Only the visual tree is searched, so content that is not loaded or
        /// not shown is not found.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;

                var childInChild = FindChild<T>(child);
                if (childInChild != null)
                    return childInChild;
            }
            return null;
        }

        /// <summary>
        /// Loads an image from an absolute file path and shrinks it to fit the limits while keeping
        /// its aspect ratio. A missing file, a relative path or a decode error returns null. For an
        /// 800 by 400 image with 200 limits, scaleX is 0.25 and scaleY is 0.5, so the scale is 0.25
        /// and the result is 200 by 100.
        /// </summary>
        public static System.Windows.Media.ImageSource LoadAndResizeImage(string imagePath, int maxWidth = 200, int maxHeight = 200)
        {
            try
            {
                if (!System.IO.File.Exists(imagePath))
                    return null;

                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not kept open, and
                // the frozen bitmap can be used from any thread.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                double scaleX = (double)maxWidth / bitmap.PixelWidth;
                double scaleY = (double)maxHeight / bitmap.PixelHeight;
                double scale = Math.Min(scaleX, scaleY);

                // A scale of 1 or more means the image already fits, so the original is returned
                // and never enlarged.
                if (scale >= 1) // ảnh nhỏ hơn allow, không scale
                    return bitmap;

                var transform = new System.Windows.Media.ScaleTransform(scale, scale);
                var scaledBitmap = new System.Windows.Media.Imaging.TransformedBitmap(bitmap, transform);
                scaledBitmap.Freeze();
                return scaledBitmap;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Lỗi LoadAndResizeImage: {ex.Message}");
                return null;
            }
        }
    }
}
