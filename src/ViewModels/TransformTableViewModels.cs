/*
 * Moves selected unpaid games and product orders from one table to another, and keeps the table
 * timers and displays in step. The view sets Id_Table and List_Game_Orders. WindowLoaded then
 * fills List_Tables with the other tables, and Transform_Table_Command reads the selected rows and
 * Selected_Table_Item. The command checks the target, then rewrites the Id_Table of each game and
 * product inside one serializable transaction. It re-reads the rows to confirm each selected one
 * landed on the target, then commits or rolls back. After a commit it asks HomePageMVVM2025 to
 * move the timer and refresh both tables, then closes the window passed as the command parameter.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// All state here belongs to one window instance, except isTransform, which is static and so is
    /// shared by every instance.
    /// </summary>
    class TransformTableViewModels : BaseViewModels
    {
        /// <summary>
        /// The transfer command raises this busy flag before any checks. Its finally block clears
        /// it, so the flag drops on every exit path, including early returns and caught errors.
        /// </summary>
        private bool isLoading;
        public bool IsLoading
        {
            get => isLoading;
            set
            {
                isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Each instance creates its own SerialPort, which is not open. The transfer command sends
        /// its hardware commands through HomePageMVVM2025, not through this property.
        /// </summary>
        private System.IO.Ports.SerialPort _Serial_Port = new System.IO.Ports.SerialPort();
        public System.IO.Ports.SerialPort Serial_Port
        {
            get { return _Serial_Port; }
            set
            {
                _Serial_Port = value;
                OnPropertyChanged("Serial_Port");
            }
        }

        /// <summary>
        /// Follows the same pattern as Serial_Port: a fresh, closed port for each instance, with
        /// change notification when it is replaced.
        /// </summary>
        private System.IO.Ports.SerialPort _Serial_Port_On_Off = new System.IO.Ports.SerialPort();
        public System.IO.Ports.SerialPort Serial_Port_On_Off
        {
            get { return _Serial_Port_On_Off; }
            set
            {
                _Serial_Port_On_Off = value;
                OnPropertyChanged("Serial_Port_On_Off");
            }
        }

        /// <summary>
        /// The view assigns this. The command casts every selected item to Game_And_Product_Orders,
        /// so a selected row of any other type throws InvalidCastException, which the outer catch
        /// reports.
        /// </summary>
        public ListView List_Game_Orders;
        private ObservableCollection<Table> _List_Tables;
        private Table _Selected_Table_Item;

        ObservableCollection<Cus_Game_Orders> List_Order_Remove = new ObservableCollection<Cus_Game_Orders>();
        public ObservableCollection<Cus_Game_Orders> List_Game_Order_Item;
        ObservableCollection<Cus_Ouput_Orders> List_Ouput_Remove = new ObservableCollection<Cus_Ouput_Orders>();
        public ObservableCollection<Cus_Ouput_Orders> List_Ouput_Order_Item;

        /// <summary>
        /// Id of the source table. It must be set before WindowLoaded runs, because the table list
        /// leaves it out. It must also be set before a transfer, because every source-side query
        /// and the Id_Table_Transform stamp use it. If it stays 0, the list shows every table and
        /// the source queries match rows whose Id_Table is 0.
        /// </summary>
        public int Id_Table;
        /// <summary>
        /// The target table the user picks. If it is null, the transfer stops with a warning. Its
        /// Id is read again at each use throughout the command.
        /// </summary>
        public Table Selected_Table_Item
        {
            get => _Selected_Table_Item;
            set
            {
                _Selected_Table_Item = value;
                OnPropertyChanged("Selected_Table_Item");
            }
        }

        public ObservableCollection<Table> List_Tables
        {
            get => _List_Tables;
            set
            {
                _List_Tables = value;
                OnPropertyChanged("List_Tables");
            }
        }

        public ICommand WindowLoaded { get; set; }
        public ICommand Transform_Table_Command { get; set; }

        public TransformTableViewModels()
        {
            // Can always execute. Opens a short-lived context and loads every table except the
            // source.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                using (var billiardsDatabase = new BilliardsDatabaseEntities())
                {
                    this.List_Tables = new ObservableCollection<Table>();
                    // The ObservableCollection constructor enumerates the query at once. The rows
                    // are therefore loaded before the using block disposes the context.
                    this.List_Tables = new ObservableCollection<Table>(billiardsDatabase.Tables.Where(c => c.Id != this.Id_Table));
                }
            });
            // Enabled while at least one row is selected. If List_Game_Orders is still null, the
            // null-conditional gives null, and null != 0 is true, so the command is enabled
            // anyway. The execute body later reads List_Game_Orders.SelectedItems directly, and
            // that exception lands in the outer catch.
            Transform_Table_Command = new RelayCommand<object>((p) => { return List_Game_Orders?.SelectedItems.Count != 0; }, async (p) =>
            {
                // The busy flag goes up first. Every return below still passes through the finally
                // block that clears it.
                IsLoading = true;
                Debug.WriteLine("════════════════════════════════════════");
                Debug.WriteLine("[TRANSFORM] BẮT ĐẦU CHUYỂN BÀN");
                Debug.WriteLine($"  Từ bàn: {Id_Table}");
                Debug.WriteLine($"  Đến bàn: {Selected_Table_Item?.Id}");
                try
                {
                    // The null check must come first, because the next guard and the busy-table
                    // query both read Selected_Table_Item.Id.
                    if (Selected_Table_Item == null)
                    {
                        MessageBox.Show("⚠️ Vui lòng chọn bàn đích!",
                            "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // Rejects a target equal to the source. WindowLoaded normally keeps the source
                    // out of List_Tables, so this is a second check.
                    if (Selected_Table_Item.Id == Id_Table)
                    {
                        MessageBox.Show("⚠️ Không thể chuyển sang cùng bàn!",
                            "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // One context serves the whole transfer. The busy check, the transaction and
                    // the post-save checks all use it, so entities loaded here stay tracked until
                    // this using block ends.
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // KIỂM TRA BÀN ĐÍCH CÓ ĐANG CHƠI K
                        var gameDangChoi = db.Game_Orders
                            .Where(c => c.End_Time == null && c.Id_Table == Selected_Table_Item.Id)
                            .OrderByDescending(c => c.Created_Date)
                            .FirstOrDefault();

                        // isChange becomes true when any selected game row has no Game_Order_Item,
                        // or has one with no End_Time, meaning a game that is still running.
                        // Product rows and finished games never set it.
                        bool isChange = false;
                        if (List_Game_Orders != null)
                        {
                            foreach (Game_And_Product_Orders selectedItem in List_Game_Orders.SelectedItems)
                            {
                                if (!selectedItem.Is_Product && (selectedItem.Game_Order_Item == null || !selectedItem.Game_Order_Item.End_Time.HasValue))
                                {
                                    isChange = true;
                                    break;
                                }
                            }
                        }

                        // The transfer is refused only when both conditions hold: the target has a
                        // game with no End_Time, and the selection includes a running game.
                        // Example: the target has a running game and the selection is two
                        // products, so isChange stays false and the transfer goes ahead.
                        if (gameDangChoi != null && isChange == true)
                        {
                            Debug.WriteLine("[TRANSFORM] ❌ Bàn đích có game đang chơi!");
                            MessageBox.Show(
                                $"❌ KHÔNG THỂ CHUYỂN!\n\n" +
                                $"Bàn {Selected_Table_Item.Vn_Table_Name} đang có game chơi.\n\n" +
                                $"Vui lòng:\n" +
                                $"1. Kết thúc game ở bàn đích, HOẶC\n" +
                                $"2. Chọn bàn khác",
                                "Lỗi chuyển bàn", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // LẤY DANH SÁCH ITEMS
                        var selectedItems = List_Game_Orders.SelectedItems.Cast<Game_And_Product_Orders>().ToList();
                        var itemsGame = selectedItems.Where(i => !i.Is_Product).ToList();
                        var itemsProduct = selectedItems.Where(i => i.Is_Product).ToList();

                        Debug.WriteLine($"  Tổng items: {selectedItems.Count}");
                        Debug.WriteLine($"  Game items: {itemsGame.Count}");
                        Debug.WriteLine($"  Product items: {itemsProduct.Count}");

                        // LẤY BÀN NGUỒN VÀ ĐÍCH
                        var tableSource = db.Tables.SingleOrDefault(c => c.Id == Id_Table);
                        var tableTarget = db.Tables.SingleOrDefault(c => c.Id == Selected_Table_Item.Id);

                        if (tableSource == null || tableTarget == null)
                        {
                            MessageBox.Show("❌ Bàn nguồn hoặc bàn đích không tồn tại!",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // BIẾN ĐỂ TÍNH TOÁN
                        int so_Phut_Choi = 0; // Phút chơi đến lúc chuyển
                        // so_Phut_Choi is shared across the game loop, so afterwards it holds the
                        // minutes of the last running game processed. update_table_timer tells
                        // TransferTimerAsync whether any game rows were selected, whether or not
                        // they were actually moved.
                        bool update_table_timer = itemsGame.Count > 0;

                        // ✅ BẮT ĐẦU TRANSACTION
                        using (var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                        {
                            try
                            {
                                Debug.WriteLine("[TRANSFORM] 🔒 Transaction started");

                                // IDENTIFY AFFECTED GAMES FIRST
                                var gameIdsBeingTransferred = itemsGame
                                    .Where(g => g.Game_Order_Item != null)
                                    .Select(g => g.Game_Order_Item.Id)
                                    .ToHashSet();

                                // Limits the detach step to products the user selected. Unselected
                                // products on games that stay behind are left alone.
                                var selectedProductIds = itemsProduct
                                    .Where(c => c.Output_Order_Item != null)
                                    .Select(c => c.Output_Order_Item.Id)
                                    .ToList();

                                System.Diagnostics.Debug.WriteLine($"  Game IDs being transferred: {string.Join(", ", gameIdsBeingTransferred)}");

                                // Unpaid games currently on the source table, read from the
                                // database. Example: the source holds unpaid games 10, 11 and 12
                                // and the user selected game 11, so gamesNotTransferred is [10,
                                // 12].
                                var allGamesInSource = db.Game_Orders
                                    .Where(g => g.Id_Table == Id_Table && g.Paid_Date == null)
                                    .Select(g => g.Id)
                                    .ToList();

                                System.Diagnostics.Debug.WriteLine($"  All unpaid games in source table: {string.Join(", ", allGamesInSource)}");

                                var gamesNotTransferred = allGamesInSource
                                    .Where(gameId => !gameIdsBeingTransferred.Contains(gameId))
                                    .ToList();

                                // Selected unpaid products attached to source games that stay
                                // behind get their game link cleared. That way a product moved to the
                                // destination cannot keep pointing at a game that is still on the
                                // source table.
                                if (gamesNotTransferred.Count > 0)
                                {
                                    Debug.WriteLine($"  ⚠️ {gamesNotTransferred.Count} game(s) NOT being transferred");

                                    // GET ALL PRODUCTS IN THESE GAMES
                                    var productsInNonTransferredGames = db.Ouput_Orders
                                        .Where(o => gamesNotTransferred.Contains((int)o.Id_Game) && o.Paid_Date == null && selectedProductIds.Contains(o.Id))
                                        .ToList();

                                    if (productsInNonTransferredGames.Count > 0)
                                    {
                                        Debug.WriteLine($"  🔧 Detaching {productsInNonTransferredGames.Count} products from games NOT transferred...");

                                        foreach (var product in productsInNonTransferredGames)
                                        {
                                            Debug.WriteLine($"     - Product #{product.Id} ({product.Product_Name}) detached from Game #{product.Id_Game}");
                                            product.Id_Game = null;  // ← SET NULL TO REMOVE FROM THIS GAME
                                            // Setting the state to Modified marks every property
                                            // of the row as changed, so SaveChanges writes all its
                                            // columns, not just Id_Game.
                                            db.Entry(product).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // TRANSFER GAMES FIRST
                                foreach (Game_And_Product_Orders selectedItem in itemsGame)
                                {
                                    var gameItem = selectedItem.Game_Order_Item;

                                    // A null entity is also left out of the post-save check, and
                                    // an Id of 0 matches no row there. Both are therefore skipped
                                    // with only a debug line.
                                    if (gameItem == null || gameItem.Id == 0)
                                    {
                                        Debug.WriteLine($"  ⚠️ Invalid Game_Order_Item");
                                        continue;
                                    }

                                    // The paid test uses the list row's copy, not the database. A
                                    // paid game stays on the source, but its id still goes into
                                    // the post-save check. That check finds it off the target and
                                    // rolls back the whole transfer, so selecting a paid game row
                                    // cancels everything.
                                    if (gameItem.Paid_Date != null)
                                    {
                                        Debug.WriteLine($"  ⚠️ Game #{gameItem.Id} đã thanh toán - Bỏ qua");
                                        continue;
                                    }

                                    // RELOAD GAME FROM DB
                                    var gameInDb = db.Game_Orders.FirstOrDefault(g => g.Id == gameItem.Id);
                                    if (gameInDb == null)
                                    {
                                        Debug.WriteLine($"  ❌ Game #{gameItem.Id} không tồn tại trong DB!");
                                        continue;
                                    }

                                    // SAVE INFO BEFORE UPDATE
                                    if (gameInDb.End_Time == null && gameInDb.Start_Time != null)
                                    {
                                        DateTime thoi_gian_chuyen = PreciseClockService.Instance.CurrentTime.DateTime;
                                        int so_phut_danh_dem_gio = 0;
                                        // The newest Event_Register row whose Id_Customer equals
                                        // the game id supplies a number of minutes through its
                                        // Id_Staff field, and that number is added to Start_Time.
                                        // If there is no such row, or Id_Staff is null, the offset
                                        // is 0.
                                        var hoi_gio_tu_dat_ban = db.Event_Register
                                            .Where(e => e.Id_Customer == gameInDb.Id)
                                            .OrderByDescending(e => e.Created_Date)
                                            .FirstOrDefault();
                                        if (hoi_gio_tu_dat_ban != null)
                                        {
                                            so_phut_danh_dem_gio = hoi_gio_tu_dat_ban.Id_Staff ?? 0;
                                        }
                                        var film_gio_bao_nhieu_tien = gameInDb.Start_Time.Value.AddMinutes(so_phut_danh_dem_gio);
                                        // The int cast truncates the minutes toward zero. Example:
                                        // Start_Time 14:00 with an offset of 10 gives 14:10; a
                                        // transfer at 15:35:40 gives 85.67 minutes, which becomes
                                        // 85.
                                        so_Phut_Choi = (int)(thoi_gian_chuyen - film_gio_bao_nhieu_tien).TotalMinutes;
                                        // Price_Game is passed through as stored, or 0 when null.
                                        // No price is calculated at this step.
                                        int so_Tien_Chuyen_Bang = gameInDb.Price_Game ?? 0;

                                        // Runs before this game row is updated and before
                                        // SaveChanges. It receives only plain values, with no
                                        // context or transaction argument.
                                        GamePriceCalculatorWithTransferHistory.SaveTransferHistory(
                                            gameId: gameInDb.Id,
                                            fromTableId: Id_Table,
                                            toTableId: Selected_Table_Item.Id,
                                            transferTime: thoi_gian_chuyen,
                                            minutesAtTransfer: so_Phut_Choi,
                                            priceAtTransfer: so_Tien_Chuyen_Bang
                                        );

                                        Debug.WriteLine($"  ✅ Saved transfer history: Game #{gameInDb.Id}");
                                        Debug.WriteLine($"     From: Table {Id_Table}");
                                        Debug.WriteLine($"     To: Table {Selected_Table_Item.Id}");
                                        Debug.WriteLine($"     At: {so_Phut_Choi}min, {so_Tien_Chuyen_Bang:N0}đ");

                                        // SAVE TIMER INFO
                                        int tong_phut = (int)so_Phut_Choi;
                                        // The hh\:mm format keeps only the hours within a day. 85
                                        // minutes gives "01:25", while 1500 minutes (25 hours)
                                        // gives "01:00" because the day count is dropped. The copy
                                        // without the colon is "0125".
                                        string thoi_gian_choi = TimeSpan.FromMinutes(tong_phut).ToString(@"hh\:mm");
                                        string thoi_gian_choi_dua = thoi_gian_choi.Replace(":", "");

                                        // {0:00} pads a table id to two digits. With source 3,
                                        // target 7 and 85 minutes, the three messages are "*03Z#",
                                        // "*07W0125#" and "*07T01:25#".
                                        string message_timer_lai_cu = string.Format("*{0:00}Z#", Id_Table);
                                        string message_timer_lai_cu_di_LCD = string.Format("*{0:00}W{1}#", tableTarget.Id, thoi_gian_choi_dua);
                                        string message_timer_lai_cu_di_den = string.Format("*{0:00}T{1}#", tableTarget.Id, thoi_gian_choi);

                                        // Each link is checked on its own, so commands go out
                                        // wired, wireless, both or neither, depending on which
                                        // ports are open. If no port is open, nothing is sent and
                                        // the transfer continues. These sends happen before
                                        // SaveChanges and commit, so a later rollback does not
                                        // recall them.
                                        if (HomePageMVVM2025.Instance.serialWire?.IsOpen == true)
                                        {
                                            HomePageMVVM2025.Instance._serialWiredSender.SendCommand(tableSource.Table_Mac);
                                            HomePageMVVM2025.Instance._serialWiredSender.SendCommand(tableTarget.Mobile_Mac);
                                            System.Diagnostics.Debug.WriteLine("  ✅ Sent WIRED commands");
                                        }
                                        if (HomePageMVVM2025.Instance.serialWireless?.IsOpen == true)
                                        {
                                            HomePageMVVM2025.Instance._serialWireLessSender.SendCommand(tableSource.Table_Mac);
                                            // Wireless order: the source Table_Mac, then the T
                                            // message for the target, then the Z message for the
                                            // source, then the W message for the target.
                                            HomePageMVVM2025.Instance._serialWireLessSender.SendCommand(message_timer_lai_cu_di_den);
                                            HomePageMVVM2025.Instance._serialWireLessSender.SendCommand(message_timer_lai_cu);
                                            HomePageMVVM2025.Instance._serialWireLessSender.SendCommand(message_timer_lai_cu_di_LCD);
                                            System.Diagnostics.Debug.WriteLine("  ✅ Sent WIRELESS commands");
                                        }
                                    }

                                    // UPDATE GAME
                                    gameInDb.Id_Table = Selected_Table_Item.Id;
                                    gameInDb.Id_Table_Transform = Id_Table;
                                    db.Entry(gameInDb).State = EntityState.Modified;

                                    Debug.WriteLine($"  ✅ Updated Game #{gameInDb.Id}: Table {Id_Table} → {Selected_Table_Item.Id}");

                                    // Set for each moved item. Because the field is static, every
                                    // instance sees the value.
                                    isTransform = true;
                                }

                                // ✅ RECOMPUTE: Find games STILL in source after game transfer
                                var allGamesAfterTransfer = db.Game_Orders
                                    .Where(g => g.Id_Table == Id_Table && g.Paid_Date == null)
                                    .Select(g => g.Id)
                                    .ToList();

                                System.Diagnostics.Debug.WriteLine($"  All unpaid games in source table: {string.Join(", ", allGamesAfterTransfer)}");

                                var gamesNotTransferredAgain = allGamesAfterTransfer
                                    .Where(gameId => !gameIdsBeingTransferred.Contains(gameId))
                                    .ToList();

                                if (gamesNotTransferredAgain.Count > 0)
                                {
                                    Debug.WriteLine($"  ⚠️ {gamesNotTransferredAgain.Count} game(s) NOT being transferred");

                                    // GET ALL PRODUCTS IN THESE GAMES
                                    var productsInNonTransferredGames = db.Ouput_Orders
                                        .Where(o => gamesNotTransferredAgain.Contains((int)o.Id_Game) && o.Paid_Date == null && selectedProductIds.Contains(o.Id))
                                        .ToList();

                                    if (productsInNonTransferredGames.Count > 0)
                                    {
                                        Debug.WriteLine($"  🔧 Detaching {productsInNonTransferredGames.Count} products from games NOT transferred...");

                                        foreach (var product in productsInNonTransferredGames)
                                        {
                                            Debug.WriteLine($"     - Product #{product.Id} ({product.Product_Name}) detached from Game #{product.Id_Game}");
                                            product.Id_Game = null;  // ← SET NULL TO REMOVE FROM THIS GAME
                                            db.Entry(product).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // TRANSFER PRODUCTS
                                foreach (Game_And_Product_Orders selectedItem in itemsProduct)
                                {
                                    var outputItem = selectedItem.Output_Order_Item;

                                    if (outputItem == null || outputItem.Id == 0)
                                    {
                                        Debug.WriteLine($"  ⚠️ Invalid Ouput_Order_Item");
                                        continue;
                                    }

                                    if (outputItem.Paid_Date != null)
                                    {
                                        Debug.WriteLine($"  ⚠️ Product #{outputItem.Id} đã thanh toán - Bỏ qua");
                                        continue;
                                    }

                                    // RELOAD FROM DB
                                    var productInDb = db.Ouput_Orders.FirstOrDefault(o => o.Id == outputItem.Id);
                                    if (productInDb == null)
                                    {
                                        Debug.WriteLine($"  ❌ Product #{outputItem.Id} không tồn tại trong DB!");
                                        continue;
                                    }

                                    // ✅ LOG IN RELATIONSHIP (for debugging)
                                    if (productInDb.Id_Game != null)
                                    {
                                        Debug.WriteLine($"  ✅ Product #{productInDb.Id} giữ nguyên Game #{productInDb.Id_Game} (game chuyển cùng)");
                                    }
                                    else
                                    {
                                        Debug.WriteLine($"  ℹ️ Product #{productInDb.Id} không thuộc game nào");
                                    }

                                    // UPDATE TABLE
                                    productInDb.Id_Table = Selected_Table_Item.Id;
                                    productInDb.Id_Table_Transform = Id_Table;
                                    db.Entry(productInDb).State = EntityState.Modified;

                                    Debug.WriteLine($"  ✅ Updated Product #{productInDb.Id}: Table {Id_Table} → {Selected_Table_Item.Id}");

                                    isTransform = true;
                                }

                                // SAVE
                                db.SaveChanges();
                                Debug.WriteLine("[TRANSFORM] ✅ SaveChanges completed");

                                // This check runs after SaveChanges on the same connection, so it
                                // sees the uncommitted writes. If any selected game is still off
                                // the target table, the transfer is rolled back rather than partly
                                // committed.
                                var gameIds = itemsGame
                                    .Where(g => g.Game_Order_Item != null)
                                    .Select(g => g.Game_Order_Item.Id)
                                    .ToList();

                                var gamesNotTransferred_Final = db.Game_Orders
                                    .Where(g => gameIds.Contains(g.Id) && g.Id_Table != Selected_Table_Item.Id)
                                    .Select(g => g.Id)
                                    .ToList();

                                if (gamesNotTransferred_Final.Count > 0)
                                {
                                    Debug.WriteLine($"  ❌ {gamesNotTransferred_Final.Count} games NOT TRANSFERRED: {string.Join(", ", gamesNotTransferred_Final)}");
                                    transaction.Rollback();
                                    MessageBox.Show(
                                        $"❌ LỖI CHUYỂN BÀN!\n\n" +
                                        $"{gamesNotTransferred_Final.Count} game KHÔNG được chuyển.\n\n" +
                                        $"IDs: {string.Join(", ", gamesNotTransferred_Final)}",
                                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // The same check for products. Rows with a null Output_Order_Item
                                // are not checked.
                                var productIds = itemsProduct
                                    .Where(c => c.Output_Order_Item != null)
                                    .Select(c => c.Output_Order_Item.Id)
                                    .ToList();

                                var productsNotTransferred = db.Ouput_Orders
                                    .Where(o => productIds.Contains(o.Id) && o.Id_Table != Selected_Table_Item.Id)
                                    .Select(o => o.Id)
                                    .ToList();

                                if (productsNotTransferred.Count > 0)
                                {
                                    Debug.WriteLine($"  ❌ {productsNotTransferred.Count} products NOT TRANSFERRED: {string.Join(", ", productsNotTransferred)}");
                                    transaction.Rollback();
                                    MessageBox.Show(
                                        $"❌ LỖI CHUYỂN BÀN!\n\n" +
                                        $"{productsNotTransferred.Count} sản phẩm KHÔNG được chuyển.\n\n" +
                                        $"IDs: {string.Join(", ", productsNotTransferred)}",
                                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // COMMIT
                                transaction.Commit();
                                Debug.WriteLine("[TRANSFORM] ✅ Transaction COMMITTED");
                                Debug.WriteLine($"  Games transferred: {gameIds.Count}");
                                Debug.WriteLine($"  Products transferred: {productIds.Count}");
                                // Thông báo chuyển bàn
                                NotificationEvents.TableTransferred(Id_Table, Selected_Table_Item.Id, gameIds.Count, productIds.Count, NotificationEvents.CurrentStaff());
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                Debug.WriteLine($"[TRANSFORM] ❌ ROLLBACK: {ex.Message}");
                                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                                MessageBox.Show(
                                    $"❌ LỖI CHUYỂN BÀN!\n\n{ex.Message}\n\nĐã HỦY thao tác.",
                                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }

                        //CẬP NHẬT ĐỒNG HỒ 
                        await HomePageMVVM2025.Instance.TransferTimerAsync(Id_Table, Selected_Table_Item.Id, update_table_timer);

                        // REFRESH UI
                        HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);
                        HomePageMVVM2025.Instance.RefreshTableDatabase(Selected_Table_Item.Id);
                        Debug.WriteLine("[TRANSFORM] ✅ UI refreshed");
                        Debug.WriteLine("════════════════════════════════════════");

                        (p as Window)?.Close();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[TRANSFORM] ❌ FATAL ERROR: {ex.Message}");
                    MessageBox.Show(
                        $"❌ LỖI NGHIÊM TRỌNG!\n\n{ex.Message}",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            });

        }

        /// <summary>
        /// Static, so the value carries over across windows. This class only ever sets it to true.
        /// </summary>
        public static bool isTransform = false;
    }
}
