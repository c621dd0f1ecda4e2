/*
 * Sets up the commands behind the detail view of one table, where game rows and product rows share
 * a single list. The commands cover adding products, discounts and vouchers, fingerprint lookup of
 * customers and staff, deleting, returning and moving orders, spending accumulated points,
 * printing and checking out. Several CanExecute handlers do real work: they capture the ListView
 * passed as the parameter into ListView_Game_Orders or ListView_Output_Orders. Many Execute
 * handlers then read SelectedItems from ListView_Game_Orders, so those handlers depend on a
 * CanExecute query having run first with the list. Money is held in shared fields: Game_Money,
 * Product_Money, Discount, Discount_Product, A_Minus and Total_Money. Selection changes, vouchers
 * and point spending each rewrite these fields. Many commands open a modal window, fill in its
 * view model, and after ShowDialog returns either call Load_All_Record or re-run
 * Game_Orders_Loaded on the DetailTableNewVersion control found in the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Lorrovan.Models;
using Lorrovan.Services;
using Lorrovan.UserControlBilliards;
using Lorrovan.ViewModels.Helpers;
using TextBox = System.Windows.Controls.TextBox;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Các thuộc tính liên quan đến kết nối cổng COM 
        /// </summary>
        #region Các thuộc tính liên quan đến kết nối cổng COM 
        private System.IO.Ports.SerialPort _Serial_Port = new System.IO.Ports.SerialPort();
        #endregion
        /// <summary>
        /// A second SerialPort object, separate from _Serial_Port; a SerialPort created this way
        /// stays closed until Open is called on it.
        /// </summary>
        private System.IO.Ports.SerialPort _Serial_Port_On_Off = new System.IO.Ports.SerialPort();
        public int Check_Add_Product_Orther = 0;
        /// <summary>
        /// Thuộc tính chứa kiểu dữ liệu int để kiểm tra xem Discount mặc định đã bị thay đổi hay chưa
        /// Dùng để kiểm tra khi thay đổi Discount_Old
        /// </summary>
        internal int Discount_Event_Game_Old = 0;
        /// <summary>
        /// Thuộc tính chứa kiểu dữ liệu int để kiểm tra xem Discount mặc định đã bị thay đổi hay chưa
        /// Dùng để kiểm tra khi thay đổi Discount_Product_Old
        /// </summary>
        internal int Discount_Event_Product_Old = 0;

        /// <summary>
        /// Tracks the active discount source to prevent conflicts.
        /// </summary>
        private DiscountSource _discountSource = DiscountSource.None;

        /// <summary>
        /// Liệt kê giá trị của thuộc tính _Staff_Suggestions 
        /// thuộc tính sẽ hiển thị danh sách nhân viên khi thao tác lên menu cho khách
        /// </summary>
        #region Liệt kê giá trị của thuộc tính _Staff_Suggestions 
        private ObservableCollection<User> _List_Staff_Suggestions = new ObservableCollection<User>();
        #endregion

        /// <summary>
        /// Thuộc tính chứa kiểu dữ liệu int để kiểm tra xem Discount mặc định đã bị thay đổi hay chưa
        /// Dùng để kiểm tra khi thay đổi Discount
        /// </summary>
        internal int Discount_Old = 0;
        /// <summary>
        /// Thuộc tính chứa kiểu dữ liệu int để kiểm tra xem Discount_Product mặc định đã bị thay đổi hay chưa
        /// Dùng để kiểm tra khi thay đổi Discount_Product
        /// </summary>
        internal int Discount_Product_Old = 0;

        /// <summary>
        /// Only builds the command objects; their bodies run later. At that point they read the
        /// view model's current state, such as Id_Table, Selected_Game_Order_Item and
        /// ListView_Game_Orders, not the values present at construction.
        /// </summary>
        public DetailTableNewVersionViewModel()
        {
            #region ICommand
            // Always enabled; opens the product picker for this table, tied to the selected game
            // when there is one.
            Open_Menu_Product = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                try
                {
                    // Reads through the shared DataProvider context; FirstOrDefault gives null
                    // when Id_Table matches no row, which leads to the message branch below
                    // instead of opening the picker.
                    var Item_Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).FirstOrDefault();
                    // Id_Game stays null when nothing is selected or the selected row is a
                    // product; for a game row it is that row's Id, so products get attached to
                    // that game.
                    int? Id_Game = null;
                    if (Selected_Game_Order_Item != null)
                        if (!Selected_Game_Order_Item.Is_Product)
                            Id_Game = Selected_Game_Order_Item.Id;
                    if (Item_Table != null)
                    {
                        // Passing this view model lets the picker work with this table view; the
                        // first argument is null.
                        Add_Product_To_Game.ShowWindow(null, Item_Table, Id_Game, this);
                    }
                    else
                    {
                        MessageBox.Show("Bàn này đã không còn tồn tại nữa !");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a database error, ends here as a message box; the
                    // command does not rethrow.
                    MessageBox.Show(ex.Message);
                }
            });

            // The CanExecute half rewrites a blank discount box to "0" each time WPF queries it,
            // and always returns true.
            Change_Discount_Game = new RelayCommand<object>((p) =>
            {
                try
                {
                    // With a parameter that is not a TextBox, the cast gives null and .Text
                    // throws; the empty catch swallows that, so the command stays enabled.
                    if ((p as TextBox).Text.Trim() == "")
                    {
                        (p as TextBox).Text = "0";
                    }
                }
                catch (Exception)
                {
                }
                return true;
            }, (p) =>
            {
                // Plain sum of the current parts, with no tax, fee or rounding. Example:
                // Game_Money 120000, Product_Money 30000, Discount_Product 5000, Discount 10000
                // and A_Minus 0 give Total_Money 135000.
                Total_Money = Game_Money + Product_Money - Discount_Product - Discount - A_Minus;
            });

            Add_Give_Money_Command = new RelayCommand<object>((p) => true, (p) =>
            {
                // Change owed is the amount given minus the total. With Give_Money 200000 and
                // Total_Money 135000, Rep_Money is 65000; it goes negative when too little is
                // given.
                Rep_Money = Give_Money - Total_Money;
            });

            // Prints a provisional bill, but only after a login with module 6 has left a printer
            // name in the login view model.
            Print_Bill_Command = new RelayCommand<object>((p) => true, async (p) =>
            {
                try
                {
                    // Open_Element_Affter_Login_Success is set to null, so this login has no
                    // follow-up screen; isPrint and Module_Access 6 tell the login window that
                    // this is a print request.
                    New_Login_Window User_Login_Window = new New_Login_Window();
                    LoginWindowViewModels LoginWindowVM = User_Login_Window.DataContext as LoginWindowViewModels;
                    LoginWindowVM.isPrint = true;
                    LoginWindowVM.Open_Element_Affter_Login_Success = null;
                    LoginWindowVM.Module_Access = 6;
                    // ShowDialog blocks until the login window closes; the Printer_Name it leaves
                    // behind decides below whether anything is printed.
                    User_Login_Window.ShowDialog();
                    // Fixed_Cost rows serve as printer settings here: Reason_Price picks the role
                    // (0, 1 or 2) and Reason_Name holds the printer name.
                    var Check_List_Printer = new ObservableCollection<Fixed_Cost>(DataProvider.Ins.Data.Fixed_Cost);
                    string Printer_Bar = "";
                    string Printer_Kitchen = "";
                    string Printer_Cash = "";
                    if (Check_List_Printer.Count != 0)
                    {
                        // When several rows share the same Reason_Price, the last one enumerated
                        // overwrites the earlier names.
                        foreach (var Item in Check_List_Printer)
                        {
                            if (Item.Reason_Price == 0)
                            {
                                Printer_Bar = Item.Reason_Name;
                            }
                            else if (Item.Reason_Price == 1)
                            {
                                Printer_Kitchen = Item.Reason_Name;
                            }
                            else if (Item.Reason_Price == 2)
                            {
                                Printer_Cash = Item.Reason_Name;
                            }
                        }

                    }
                    // With no printer rows at all, the bill goes to the PrintDialog's default
                    // queue.
                    if (Check_List_Printer.Count == 0)
                    {
                        System.Windows.Controls.PrintDialog Print_Dialog = new System.Windows.Controls.PrintDialog();
                        // The document is built with the provisional heading; the remaining
                        // arguments are empty strings and nulls.
                        var doc = await CreateBillDocumentAsync(LoginWindowVM.Printer_Name, "Tạm Tính", "", "", null, null, null);
                        doc.Name = "FlowDoc";

                        IDocumentPaginatorSource idpSource = doc;
                        // Prints only when login supplied a printer name, then clears it, so a
                        // later print needs a new login.
                        if (LoginWindowVM.Printer_Name != null)
                        {
                            Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
                            LoginWindowVM.Printer_Name = null;
                        }
                    }
                    else
                    {
                        // With printer rows present but no cash printer name, this branch prints
                        // nothing.
                        if (Printer_Cash != null && Printer_Cash != "")
                        {
                            PrintDialog Print_Dialog = new PrintDialog();
                            // Opens the cash printer's queue by name on the local print server; a
                            // name that does not exist there throws, and the outer catch shows it.
                            Print_Dialog.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Cash);
                            var doc = await CreateBillDocumentAsync(LoginWindowVM.Printer_Name, "Tạm Tính", "", "", null, null, null);
                            doc.Name = "FlowDoc";

                            IDocumentPaginatorSource idpSource = doc;
                            if (LoginWindowVM.Printer_Name != null)
                            {
                                Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
                                LoginWindowVM.Printer_Name = null;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });

            // Applies a voucher typed by the user to the games and products currently selected in
            // the list.
            Voucher_Code_Enter = new RelayCommand<string>((p) =>
            {
                return true;
            }, (p) =>
            {
                try
                {
                    // Blank or whitespace input does nothing: no lookup, no message, no change to
                    // the money fields.
                    if (!string.IsNullOrWhiteSpace(p))
                    {
                        // Uses its own short-lived context, separate from the shared DataProvider
                        // one, and disposes it at the end of the block.
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            string Code_Voucher = p;
                            // The code is upper-cased before comparison, so input "ab12" and input
                            // "AB12" look up the same stored code.
                            Code_Voucher = Code_Voucher.ToUpper();
                            DateTime Current_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            // Any staff selection is cleared before the lookup, whether or not a
                            // voucher is then found.
                            ClearStaffSelection();
                            // Only a voucher whose Voucher_Expried is strictly later than now
                            // matches. If two valid rows share the code, SingleOrDefault throws
                            // and the outer catch shows the message.
                            Selected_Voucher = db.Vouchers.Where(c => c.Voucher_Code == Code_Voucher && c.Voucher_Expried > Current_Date).SingleOrDefault();
                            // Rebuilt from scratch on every entry, from unpaid game rows only;
                            // each row's Quantity counts as minutes. For example, unpaid games of
                            // 45 and 30 give 75.
                            Total_All_Minutes = 0;
                            foreach (var Item in ListView_Game_Orders.SelectedItems)
                            {
                                if ((!(Item as Game_And_Product_Orders).Is_Payment) && (!(Item as Game_And_Product_Orders).Is_Product))
                                {
                                    try
                                    {
                                        // Quantity.Value throws for a row with no quantity; the
                                        // catch lets that row add nothing.
                                        Total_All_Minutes += (Item as Game_And_Product_Orders).Quantity.Value;
                                    }
                                    catch (Exception)
                                    {
                                        Total_All_Minutes = Total_All_Minutes;
                                    }

                                }
                            }
                            //===============================//
                            //Kiểm tra voucher có tồn tại hay không
                            if (Selected_Voucher != null)
                            {
                                // Đồng bộ UI với nguồn giảm giá
                                Selected_User_Item = null; // Đồng bộ với _discountSource = Voucher
                                // A found voucher replaces the customer and event selections
                                // instead of adding to them.
                                Selected_Event_Discount_Item = null; // Đồng bộ với _discountSource = Voucher

                                // The previous source is cleared before Voucher is recorded; the
                                // failed-lookup branch below checks this value before it removes
                                // anything.
                                ClearDiscountSource(); // Cho Voucher
                                _discountSource = DiscountSource.Voucher;

                                // Remaining amounts are read with .Value, so a voucher with a null
                                // remainder throws here and the outer catch shows it.
                                int Discount_Game = Selected_Voucher.Remain_Discount_Game.Value;
                                int Discount_Product = Selected_Voucher.Remain_Discount_Product.Value;
                                bool isUsed = false;

                                // Kiểm tra Voucher Class
                                if (Selected_Voucher.Voucher_Class == 1)
                                {
                                    // For Voucher_Class 1, any Accumulates row whose Campaign_Id
                                    // equals this voucher's Id counts as a previous use. More than
                                    // one such row makes SingleOrDefault throw.
                                    var Check_Use_Voucher = db.Accumulates.Where(c => c.Campaign_Id == Selected_Voucher.Id).SingleOrDefault();
                                    if (Check_Use_Voucher != null)
                                    {
                                        MessageBox.Show("Voucher Đã Được Sử Dụng Rồi !");
                                        isUsed = true;
                                    }
                                }

                                // A used voucher leaves Discount and Discount_Product unchanged,
                                // but the totals are still recomputed below.
                                if (!isUsed)
                                {
                                    // Type 1 carries money amounts for games and for products. Any
                                    // other type carries a time allowance that is applied to game
                                    // money only.
                                    if (Selected_Voucher.Voucher_Type == 1)
                                    {
                                        Discount = VoucherGameDiscount(Discount_Game);
                                        this.Discount_Product = VoucherProductDiscount(Discount_Product);
                                    }
                                    else
                                    {
                                        // The allowance is compared directly with
                                        // Total_All_Minutes, so both values are treated in the
                                        // same unit.
                                        int Voucher_Hour = Selected_Voucher.Remain_Discount_Hours.Value;
                                        if (Total_All_Minutes > Voucher_Hour)
                                        {
                                            // Runs only when Total_All_Minutes is larger than the
                                            // allowance. Integer division truncates: Game_Money
                                            // 100000 over 75 minutes gives 1333, and an allowance
                                            // of 60 then gives 79980 before RoundUpToThousand.
                                            int Unit_Price_PerMinute = Game_Money / Total_All_Minutes;
                                            Discount = RoundUpToThousand(Unit_Price_PerMinute * Voucher_Hour);
                                        }
                                        else
                                        {
                                            // When the selected time fits inside the allowance,
                                            // the whole game money is discounted.
                                            Discount = Game_Money;
                                        }
                                        // Caps the discount at Game_Money, so rounding up can
                                        // never produce a discount larger than the game charge.
                                        Discount = Math.Min(Discount, Game_Money);
                                    }
                                }

                                // Totals are recomputed from the new discount values before the
                                // clamp below.
                                ApplyTaxAndServiceFee();

                                // Keeps Total_Money from dropping below zero when the discounts
                                // exceed the charges.
                                Total_Money = Total_Money < 0 ? 0 : Total_Money;
                            }
                            else
                            {
                                // A failed lookup always drops the selected voucher. The previous
                                // discount is removed only when the voucher was the active source,
                                // so a customer or event discount set earlier survives a mistyped
                                // code.
                                Selected_Voucher = null;
                                if (_discountSource == DiscountSource.Voucher)
                                {
                                    ClearDiscountSource();
                                    _discountSource = DiscountSource.None;

                                    // Reset voucher nhưng tính lại tiền
                                    ApplyTaxAndServiceFee();
                                }
                                // Shown both when no voucher has the code and when it has expired,
                                // because the query cannot tell these cases apart.
                                MessageBox.Show("Không tìm thấy Voucher hoặc Voucher đã hết hạn sử dụng !");
                            }

                        }

                        //===============================//
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // Enabled only while a row is selected. It asks for confirmation, then hands the row's
            // id to a password window that performs the deletion.
            Delete_Game_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    // Choosing No ends the command without opening the password window or
                    // reloading.
                    var Check_Delete_Game = MessageBox.Show("Bạn chắc chắn xóa game này ? ", "Xóa", MessageBoxButton.YesNo);
                    if (Check_Delete_Game == MessageBoxResult.Yes)
                    {
                        int Game_Id = 0;
                        bool isProduct = false;
                        // Game rows are looked up in Game_Orders and product rows in Ouput_Orders,
                        // by the same row Id.
                        if (Selected_Game_Order_Item.Is_Product == false)
                        {
                            var Game_Order = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Selected_Game_Order_Item.Id).SingleOrDefault();
                            if (Game_Order != null)
                            {
                                Game_Id = Game_Order.Id;
                                isProduct = false;
                            }
                        }
                        else
                        {
                            // If neither lookup finds a row, Game_Id stays 0 and isProduct stays
                            // false, and the password window still opens with those values.
                            var Product_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Selected_Game_Order_Item.Id).SingleOrDefault();
                            if (Product_Orders != null)
                            {
                                Game_Id = Product_Orders.Id;
                                isProduct = true;
                            }
                        }
                        Input_Password_Delete_Game Input_Password_Delete_Game_Window = new Input_Password_Delete_Game();
                        InputPasswordWindowVM InputPasswordWindowVM = Input_Password_Delete_Game_Window.DataContext as InputPasswordWindowVM;
                        // The password window's view model receives the row id and its kind before
                        // the window is shown, so it knows what to act on.
                        InputPasswordWindowVM.Id_Game = Game_Id;
                        InputPasswordWindowVM.Is_Product = isProduct;
                        Input_Password_Delete_Game_Window.ShowDialog();
                        // Reloads after the dialog closes, whether or not anything was deleted.
                        Load_All_Record();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });

            // All the work happens in CanExecute: each query with a non-null parameter stores that
            // ListView as ListView_Game_Orders, which other commands read selections from. The
            // execute body is empty.
            Selected_All_Game = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                ListView_Game_Orders = p as ListView;
                return true;
            }, (p) =>
            {
            });

            // Enabled only while the fingerprint reader reports ready, so the re-initialise branch
            // inside runs only if readiness changes between the CanExecute query and execution.
            IdentifyCustomerCommand = new RelayCommand<object>(
    (p) => ZKFingerManager.Instance.IsReady,
    async (p) =>
    {
        try
        {
            // ✅ Khởi tạo thiết bị nếu chưa sẵn sàng
            if (!ZKFingerManager.Instance.IsReady)
            {
                // Declining to initialise ends the command without showing the identify dialog.
                var initResult = MessageBox.Show(
                    "Máy quét vân tay chưa sẵn sàng!\n\n" +
                    "Bạn có muốn khởi tạo lại không?",
                    "Cảnh báo",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (initResult == MessageBoxResult.Yes)
                {
                    // When initialisation fails, a message is shown and the command stops before
                    // any scan is attempted.
                    bool initialized = await ZKFingerManager.Instance.InitializeAsync();
                    if (!initialized)
                    {
                        MessageBox.Show(
                            "Không thể khởi tạo máy quét vân tay!",
                            "Lỗi",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // ✅ Tạo dialog và CancellationTokenSource
            FingerprintIdentifyDialog identifyDialog = null;
            // Declared outside the dispatcher call so that the scan below can use the token
            // created on the UI thread.
            CancellationTokenSource cts = null;

            // ✅ Dispatch vào UI thread để hiển thị dialog
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The dialog is owned by the main window, so it stays above the main window while
                // the scan runs.
                identifyDialog = new FingerprintIdentifyDialog();
                identifyDialog.Owner = Application.Current.MainWindow;

                // The token source cancels itself after 30 seconds. The dialog holds the same
                // source, so closing it and the timeout both act on one token; an
                // OperationCanceledException is handled by the first catch.
                cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                identifyDialog.SetCancellationTokenSource(cts);

                // Show, not ShowDialog, so the scan below can start while the dialog is open.
                identifyDialog.Show();
            });

            // Gọi trực tiếp (async)
            var result = await ZKFingerManager.Instance.IdentifyFingerprintAsync(cts.Token);

            // On success the customer is loaded into the customer list on the UI thread; on
            // failure only the dialog shows the reason and score.
            if (result.Success)
            {
                // ✅ Hiển thị thành công
                identifyDialog?.ShowSuccess(result.Customer, result.Score);

                // ✅ Dispatch để tìm game và hiển thị customer
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The dialog's IsSuccess and IdentifiedCustomer decide whether the customer is
                    // loaded, not result.Customer directly.
                    if (identifyDialog.IsSuccess && identifyDialog.IdentifiedCustomer != null)
                    {
                        using (var context = new BilliardsDatabaseEntities())
                        {
                            // The filter is on the customer Id, so Result holds at most one
                            // customer.
                            var Result = new ObservableCollection<Customer>(
                                context.Customers.Where(c => c.Id == identifyDialog.IdentifiedCustomer.Id));

                            // Replaces the list rather than adding to it, so only the identified
                            // customer is offered.
                            List_Users = new ObservableCollection<Cus_Customers>();

                            foreach (var Item in Result)
                            {
                                Cus_Customers Cus = new Cus_Customers();
                                Cus.Customer = Item;

                                // The newest Accumulates row by Created_Date holds the current
                                // balance. With no rows the balance shown is 0.
                                var Acc = context.Accumulates
                                    .Where(c => c.Id_Customer == Item.Id)
                                    .OrderByDescending(c => c.Created_Date)
                                    .FirstOrDefault();

                                if (Acc != null)
                                {
                                    // A_Current is read with .Value; a null balance on the newest
                                    // row throws and ends in the general catch.
                                    Cus.Accumulate = Acc.A_Current.Value;
                                }
                                else
                                {
                                    Cus.Accumulate = 0;
                                }

                                // Profile images are expected under an Images folder of the
                                // current working directory, named by the customer's Accounnt
                                // value.
                                Cus.Image_Profile = System.Environment.CurrentDirectory + @"\Images\" + Item.Accounnt;
                                List_Users.Add(Cus);
                            }
                        }

                        // Selecting the first entry makes the identified customer the current one.
                        // If the Id matched no row, indexing throws, Invoke rethrows, and the
                        // general catch shows it.
                        Selected_User_Item = List_Users[0];
                    }
                });
            }
            else
            {
                // ✅ Hiển thị thất bại
                identifyDialog?.ShowFailure(result.Message, result.Score);
            }
        }
        catch (OperationCanceledException)
        {
            // Covers both the 30-second timeout and a cancellation started from the dialog.
            MessageBox.Show(
                "⏱️ Đã hủy xác thực vân tay!",
                "Thông báo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"❌ Lỗi: {ex.Message}",
                "Lỗi",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // The full exception, with its stack trace, goes to the debug output only; the user
            // sees just the message.
            System.Diagnostics.Debug.WriteLine($"[ERROR] Identify failed: {ex}");
        }
    });

            // Identifies a staff member by fingerprint and selects them. Unlike the customer
            // command, the dialog is created directly and is closed on error.
            IdentifyStaffCommand = new RelayCommand<object>(
    (p) => ZKFingerManager.Instance.IsReady,
    async (p) =>
    {
        // Declared before the try so that both catch blocks can close the dialog.
        FingerprintIdentifyDialog identifyDialog = null;

        try
        {
            // Same 30-second limit as the customer scan; the dialog holds this source, so it can
            // cancel the scan.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            identifyDialog = new FingerprintIdentifyDialog();
            identifyDialog.Owner = Application.Current.MainWindow;
            identifyDialog.SetCancellationTokenSource(cts);
            // Show, not ShowDialog, so the awaited scan below runs while the dialog is open.
            identifyDialog.Show();

            var result = await ZKFingerManager.Instance.IdentifyFingerprintAsync(cts.Token);

            // A failed match leaves the dialog open with the reason and score, and nothing is
            // selected.
            if (!result.Success)
            {
                identifyDialog.ShowFailure(result.Message, result.Score);
                return;
            }

            // ✅ Kiểm tra loại và UserID trực tiếp từ VerifyResult
            if (!result.IsUser || !result.UserId.HasValue)
            {
                // Only a match flagged as a user with a UserId is accepted; a customer's
                // fingerprint stops here.
                identifyDialog.ShowFailure("Vân tay này không phải của nhân viên", result.Score);
                return;
            }

            // Tìm User theo ID
            using (var db = new BilliardsDatabaseEntities())
            {
                // A new context is opened only for this lookup; a UserId with no matching row ends
                // with a failure message in the dialog.
                var staff = db.Users.FirstOrDefault(c => c.Id == result.UserId.Value);

                if (staff == null)
                {
                    identifyDialog.ShowFailure("Không tìm thấy nhân viên", result.Score);
                    return;
                }

                // The success view takes a Customer, so the staff name is wrapped in a temporary
                // Customer with only Real_Name set; that object is never added to the context.
                identifyDialog.ShowSuccess(
                    new Customer { Real_Name = staff.Real_Name },
                    result.Score);

                // Selection happens after the success message, so the staff member appears as
                // selected once the dialog shows the match.
                Selected_Staff_Item = staff;
            }
        }
        catch (OperationCanceledException)
        {
            // The dialog is closed before the message, so the message is not left behind the
            // dialog.
            identifyDialog?.Close();
            MessageBox.Show("⏱️ Đã hủy xác thực vân tay!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            identifyDialog?.Close();
            MessageBox.Show($"❌ Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    });

            // Enabled only for a game row that has its Game_Order_Item; product rows and null
            // parameters disable it.
            Add_Event_Current_Game = new RelayCommand<Game_And_Product_Orders>((p) =>
            {
                if (p == null) return false;
                if (p.Is_Product) return false; // Chỉ áp dụng cho game
                if (p.Game_Order_Item == null) return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // Mở cửa sổ SelectEventForGameWindow
                    var window = new UserControlBilliards.SelectEventForGameWindow();
                    // If the window's DataContext is some other type, viewModel is null; the
                    // window still opens, but nothing is passed in and no reload follows.
                    var viewModel = window.DataContext as SelectEventForGameViewModels;

                    // Truyền Game_Order_Id và Serial_Port
                    if (viewModel != null && p.Game_Order_Item != null)
                    {
                        // The event window gets the game order id and the on/off serial port
                        // before it is shown, so it can act on that game.
                        viewModel.Game_Order_Id = p.Game_Order_Item.Id;
                        viewModel.Serial_Port = Serial_Port_On_Off;
                    }

                    // Modal: the reload check below runs only after the window closes.
                    window.ShowDialog();

                    // Nếu đã xác nhận, reload dữ liệu
                    if (viewModel != null && viewModel.IsConfirmed)
                    {
                        // Reloads only when the window reports a confirmed choice, so cancelling
                        // leaves the table view as it was.
                        Load_All_Record();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi khi thêm khuyến mãi: {ex.Message}",
                                  "Lỗi",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);
                }
            });

            // Đổi giờ bắt đầu của game đang chọn (như ở chi tiết bàn cũ), rồi nạp lại bàn
            Change_Start_Time_Command = new RelayCommand<object>((p) =>
            {
                // Needs a selected row with a Game_Order_Item, which excludes product rows.
                if (Selected_Game_Order_Item == null || Selected_Game_Order_Item.Game_Order_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                Change_Start_Time CST = new Change_Start_Time();
                ChangeStartTimeViewModels CSVM = CST.DataContext as ChangeStartTimeViewModels;
                // The start-time window receives the game order's Id before it opens, so it edits
                // that game.
                CSVM.Id_Game = Selected_Game_Order_Item.Game_Order_Item.Id;
                CST.ShowDialog();
                // Reloads after the window closes, whether or not the time was changed.
                Load_All_Record();
            });

            // The CanExecute half keeps the first ListView it is given and ignores later ones;
            // execution runs Load_Table_Detail.
            WindowLoaded = new RelayCommand<object>(p =>
            {
                if (ListView_Ouput_Orders == null) ListView_Ouput_Orders = p as ListView;
                return true;
            }, Load_Table_Detail);


            // Enabled only when the selected row is a product and at most one product is selected.
            // Game rows in the selection do not count: one product plus two games is allowed, two
            // products are not.
            Return_Product_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                else
                {
                    if (Selected_Game_Order_Item.Is_Product == false)
                    {
                        return false;
                    }

                    int p_Count = 0;
                    // Reads ListView_Game_Orders, so it relies on the list having been captured by
                    // an earlier CanExecute query.
                    foreach (Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        if (Item.Is_Product)
                        {
                            p_Count++;
                        }
                    }
                    if (p_Count > 1)
                        return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    Minus_Quantity Minus_Quantity_Window = new Minus_Quantity();
                    MinusQuantityViewModels MinusQuantityVM = Minus_Quantity_Window.DataContext as MinusQuantityViewModels;
                    // A product row without Output_Order_Item throws here; the catch turns that
                    // into a prompt to choose a product.
                    MinusQuantityVM.Id_Ouput_Orders = Selected_Game_Order_Item.Output_Order_Item.Id;
                    Minus_Quantity_Window.ShowDialog();
                    // The table is reloaded first; then the loaded handler of the
                    // DetailTableNewVersion control in the main window is run again so the control
                    // refreshes its list.
                    Load_All_Record();
                    Window mainwindow = Application.Current.MainWindow;
                    DetailTableNewVersion Detail_Table_User_Control = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(mainwindow);
                    if (Detail_Table_User_Control != null)
                    {
                        Detail_Table_User_Control.Game_Orders_Loaded(Detail_Table_User_Control, new RoutedEventArgs());
                    }
                }
                catch
                {
                    MessageBox.Show("Vui lòng chọn sản phẩm cần trả !");
                }

            });

            // Row-level variant of the return command: it receives the row itself instead of
            // reading the selection.
            Return_Product_Current = new RelayCommand<Game_And_Product_Orders>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // When returning products is switched off, a warning owned by the main window
                    // is shown and nothing else happens.
                    if (isReturnProduct == false)
                    {
                        Window mainWindow = Application.Current?.MainWindow;

                        MessageBox.Show(mainWindow,
                            "Chức Năng Trả Sản Phẩm Hiện Tại Chưa Được Kích Hoạt\nVui Lòng Liên Hệ Với Chủ Câu Lạc Bộ Của Bạn",
                            "Cảnh báo",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        return;
                    }

                    Minus_Quantity Minus_Quantity_Window = new Minus_Quantity();
                    MinusQuantityViewModels MinusQuantityVM = Minus_Quantity_Window.DataContext as MinusQuantityViewModels;
                    // The row's Output_Order_Item Id identifies the order line whose quantity the
                    // window reduces.
                    MinusQuantityVM.Id_Ouput_Orders = p.Output_Order_Item.Id;
                    Minus_Quantity_Window.ShowDialog();
                    // Refresh order as above: reload the records, then re-run the control's loaded
                    // handler.
                    Load_All_Record();
                    Window mainwindow = Application.Current.MainWindow;
                    DetailTableNewVersion Detail_Table_User_Control = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(mainwindow);
                    if (Detail_Table_User_Control != null)
                    {
                        Detail_Table_User_Control.Game_Orders_Loaded(Detail_Table_User_Control, new RoutedEventArgs());
                    }
                }
                catch
                {
                    MessageBox.Show("Vui lòng chọn sản phẩm cần trả !");
                }

            });

            // Live customer search on each text change; an empty box clears the current customer
            // and its discounts.
            Auto_Search_User = new RelayCommand<object>((p) => true, (p) =>
            {
                try
                {
                    string Search_User_Key = (p as TextBox).Text;

                    if (string.IsNullOrEmpty(Search_User_Key))
                    {
                        // An empty key drops the list, the selected customer and the event
                        // discount, then recalculates the money fields without them.
                        List_Users = new ObservableCollection<Cus_Customers>();
                        Selected_User_Item = null;
                        Selected_Event_Discount_Item = null;
                        Calculater_Money();
                    }
                    else
                    {
                        // Lấy danh sách khách hàng khớp từ khóa
                        var list = new ObservableCollection<Customer>(
                            DataProvider.Ins.Data.Customers
                                .Where(c => c.Real_Name.Contains(Search_User_Key) ||
                                            c.Number_Phone.Contains(Search_User_Key) ||
                                            c.Display_Name.Contains(Search_User_Key))
                                .OrderByDescending(c => c.Id)
                                .Skip(0).Take(2));

                        // The list is rebuilt from the query results; a key with no matches leaves
                        // it empty. Matching covers real name, phone number and display name, and
                        // only the two customers with the highest Id are kept.
                        List_Users = new ObservableCollection<Cus_Customers>();

                        foreach (var Item in list)
                        {
                            Cus_Customers Cus = new Cus_Customers();
                            Cus.Customer = Item;

                            var Acc = DataProvider.Ins.Data.Accumulates
                                .Where(c => c.Id_Customer == Item.Id)
                                .OrderByDescending(c => c.Created_Date)
                                .FirstOrDefault();

                            // Balance comes from the newest Accumulates row by Created_Date, or 0
                            // when the customer has none.
                            Cus.Accumulate = Acc != null ? Acc.A_Current.Value : 0;
                            // Image path: the Images folder of the current working directory plus
                            // the customer's Accounnt value.
                            Cus.Image_Profile = Environment.CurrentDirectory + @"\Images\" + Item.Accounnt;

                            List_Users.Add(Cus);
                        }
                    }

                }
                catch (Exception)
                {
                }
            });

            //LỆNH XỬ LÍ DUY NHẤT CHO SỰ THAY ĐỔI LỰA CHỌN
            Game_Orders_Selection_Changed = new RelayCommand<object>((p) =>
            {
                // Each CanExecute query has side effects: it stores the ListView and replaces
                // List_Users with an empty list, so any customer search results disappear whenever
                // WPF re-queries this command.
                if (p == null)
                    return false;
                ListView_Game_Orders = p as ListView;
                List_Users = new ObservableCollection<Cus_Customers>();
                return true;
            }, (p) =>
            {
                try
                {
                    // Luôn clear mã giảm giá khi có thay đổi
                    ResetAllPricing();

                    // Tính Game_Money và Product_Money
                    var items = ListView_Game_Orders.SelectedItems.Cast<Game_And_Product_Orders>().ToList();
                    // Game and product money are recomputed from the current selection after all
                    // discounts are reset, so a discount never carries over to a different set of
                    // rows.
                    Game_Money = BillingHelper.CalculateGameMoney(items);
                    Product_Money = BillingHelper.CalculateProductMoney(items);

                    // Luôn tính thuế và phí dịch vụ
                    ApplyTaxAndServiceFee();

                    // Logs the final total, formatted with thousands separators, to the debug
                    // output.
                    System.Diagnostics.Debug.WriteLine($"[Game_Orders_Selection_Changed] Total_Money = {Total_Money:N0}đ");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Lỗi tính toán: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            // Games and products share one list here: the product money of the selection is computed there.
            Ouput_Orders_Selection_Changed = new RelayCommand<object>((p) => Game_Orders_Selection_Changed.CanExecute(p), (p) => { Game_Orders_Selection_Changed.Execute(p); });
            // Products are added to the game through the product picker window.
            Add_Product_To_Game_Command = new RelayCommand<object>((p) => true, (p) => { Open_Menu_Product.Execute(p); });

            // Disabled while any selected game row is still running (no End_Time) or when no row
            // is selected; product rows never block it.
            Normal_Checkout_Command = new RelayCommand<object>((p) =>
            {
                if (ListView_Game_Orders != null)
                {
                    foreach (Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        if (Item.End_Time == null && Item.Is_Product != true)
                        {
                            return false;
                        }
                    }
                }
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, async (p) =>
            {
                try
                {
                    // Login with module 6 and isPrint set, the same request used for printing.
                    New_Login_Window UserLoginWindow = new New_Login_Window();
                    LoginWindowViewModels LoginWindowVM = UserLoginWindow.DataContext as LoginWindowViewModels;
                    LoginWindowVM.Module_Access = 6;
                    LoginWindowVM.isPrint = true;
                    UserLoginWindow.ShowDialog();
                    // The table is settled only after a successful login, which clears isPrint.
                    // This path asks for module 6 and prints the bill; the path without printing
                    // asks for module 11.
                    if (!LoginWindowVM.isPrint) await PaymentWindowEnter();
                    // Cleared whether or not the payment ran.
                    Selected_Game_Order_Item = null;
                    {
                        // Logic trả sản phẩm
                        string Ouput_List = "";
                        // Copies the selection first, so the loop below works on a fixed list of
                        // rows.
                        var SelectedItemsListView = new List<Game_And_Product_Orders>();
                        foreach (Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            SelectedItemsListView.Add(Item);
                        }
                        foreach (var Item in SelectedItemsListView)
                        {
                            if (Item.Is_Product)
                            {
                                // Reads the shared DataProvider context; only product orders whose
                                // Output_Status is 0 are added to the list.
                                var OutputOrder = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Item.Id && c.Output_Status == 0).FirstOrDefault();
                                using (BilliardsDatabaseEntities entities = new BilliardsDatabaseEntities())
                                {
                                    entities.SaveChanges();
                                }
                                if (OutputOrder != null)
                                {
                                    // Each listed product adds one line: an Item_Name of Tea
                                    // appends "+ Tea" and a newline.
                                    Ouput_List += $"+ {Item.Item_Name}\n";
                                }

                            }
                        }

                        if (Ouput_List != "")
                        {
                            // One pass per Fixed_Cost row; each pass rebuilds the shop name and
                            // table name.
                            var List_Printer = new ObservableCollection<Fixed_Cost>(DataProvider.Ins.Data.Fixed_Cost);
                            foreach (var Item in List_Printer)
                            {
                                string Shop_Name_Get = "";
                                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                                {
                                    // The shop name comes from the Club_Info row with Id 1 when it
                                    // exists, and from a fixed fallback name otherwise.
                                    if (db.Club_Info.Any(c => c.Id == 1))
                                    {
                                        var shopName = db.Club_Info.FirstOrDefault(c => c.Id == 1);
                                        if (shopName != null) Shop_Name_Get += $"{shopName.Club_Name}";
                                    }
                                    else Shop_Name_Get = "Billbbo - Quản lý Bida";
                                }

                                //============================================================//
                                string Table_Name = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).Select(c => c.Vn_Table_Name).FirstOrDefault();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // The same gate as the printing checkout: no running game in the selection and a
            // selected row.
            Normal_Checkout_Without_Print_Command = new RelayCommand<object>((p) =>
            {
                if (ListView_Game_Orders != null)
                {
                    foreach (Lorrovan.Models.Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        if (Item.End_Time == null && Item.Is_Product != true)
                        {
                            return false;
                        }
                    }
                }
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, async (p) =>
            {
                try
                {
                    New_Login_Window User_Login_Window = new New_Login_Window();
                    LoginWindowViewModels LoginWindowVM = User_Login_Window.DataContext as LoginWindowViewModels;
                    // Module 11 without isPrint, the request for settling without a bill.
                    LoginWindowVM.Module_Access = 11;
                    LoginWindowVM.isPrint = false;
                    // The login view model is shared and keeps the staff signed in before: a
                    // successful login here sets Id_Login again; a closed window puts it back.
                    int signedIn = LoginWindowVM.Id_Login;
                    // Zeroing Id_Login before the dialog shows whether this login succeeded: a
                    // non-zero value afterwards means someone signed in just now.
                    LoginWindowVM.Id_Login = 0;
                    User_Login_Window.ShowDialog();
                    // Payment runs only after a fresh login; otherwise the earlier staff id is put
                    // back.
                    if (LoginWindowVM.Id_Login != 0) await Payment_Order();
                    else LoginWindowVM.Id_Login = signedIn;
                    // Cleared whether or not the payment ran.
                    Selected_Game_Order_Item = null;
                    {
                        // Logic trả sản phẩm
                        string Ouput_List = "";
                        // Snapshot of the selection, so the loop below works on a fixed list of
                        // rows.
                        var SelectedItemsListView = new List<Models.Game_And_Product_Orders>();
                        foreach (Models.Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            SelectedItemsListView.Add(Item);
                        }
                        foreach (var Item in SelectedItemsListView)
                        {
                            if (Item.Is_Product)
                            {
                                // Read before the update below from the shared context, so the
                                // status check sees the old value: a row at status 0 is still
                                // listed even though it is set to 2 next.
                                var Output_Order = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Item.Id && c.Output_Status == 0).FirstOrDefault();
                                using (BilliardsDatabaseEntities entities = new BilliardsDatabaseEntities())
                                {
                                    // Every row with this Id is marked with status 2 in a separate
                                    // context and saved at once.
                                    foreach (var Row in entities.Ouput_Orders.Where(c => c.Id == Item.Id)) Row.Output_Status = 2;
                                    entities.SaveChanges();
                                }
                                if (Output_Order != null)
                                {
                                    // Each product still at status 0 adds one line to the receipt
                                    // text.
                                    Ouput_List += $"+ {Item.Item_Name}\n";
                                }

                            }
                        }

                        if (Ouput_List != "")
                        {
                            // The receipt goes to every Fixed_Cost row that has a non-blank
                            // Reason_Name, whatever its Reason_Price, so the same product list
                            // prints once per configured printer.
                            var List_Printer = new ObservableCollection<Lorrovan.Models.Fixed_Cost>(Models.DataProvider.Ins.Data.Fixed_Cost);
                            foreach (var Item in List_Printer)
                            {
                                string Shop_Name_Get = "";
                                using (Models.BilliardsDatabaseEntities db = new Models.BilliardsDatabaseEntities())
                                {
                                    // Shop name from the Club_Info row with Id 1, or the fixed
                                    // fallback name when that row is missing.
                                    if (db.Club_Info.Where(c => c.Id == 1).Any())
                                    {
                                        var Check = db.Club_Info.Where(c => c.Id == 1).FirstOrDefault();
                                        if (Check != null) Shop_Name_Get += $"{Check.Club_Name}";
                                    }
                                    else Shop_Name_Get = "Billbbo - Quản lý Bida";
                                }
                                //============================================================//
                                string Table_Name = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).Select(c => c.Vn_Table_Name).FirstOrDefault();
                                // Reason_Name holds the printer name; blank names are skipped.
                                var Printer_Name = Item.Reason_Name;
                                if (!string.IsNullOrWhiteSpace(Printer_Name))
                                {
                                    // Takes the time from the clock service, not DateTime.Now, so
                                    // the receipt is stamped with the application's clock.
                                    DateTime Current = PreciseClockService.Instance.CurrentTime.DateTime;
                                    // The staff name is the one who logged in for this checkout.
                                    var staff = LoginWindowVM.Id_Sale == null ? LoginWindowVM.Name_Login : LoginWindowVM.Name_Sale;
                                    // The staff name is the sale name when Id_Sale is set, and the
                                    // login name otherwise.
                                    var printDoc = CreateProductReceipt(Shop_Name_Get, Table_Name, Ouput_List, Current, staff);
                                    // Sent straight to the named printer without a print dialog;
                                    // the loop waits for each print before moving to the next
                                    // printer.
                                    await SilentPrintHelper.PrintDocumentDirectlyAsync(printDoc, Printer_Name);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // Same gate as the other checkouts: every selected game must have ended and a row must
            // be selected; the work is done by CK_Checkout.
            CK_Checkout_Command = new RelayCommand<object>((p) =>
            {
                if (ListView_Game_Orders != null)
                {
                    foreach (Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        if (Item.End_Time == null && Item.Is_Product != true)
                        {
                            return false;
                        }
                    }
                }
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, CK_Checkout);

            // Spends the selected customer's accumulated points against the game charge and
            // recalculates discounts, points earned and the total.
            Add_A_Minus_Command = new RelayCommand<object>((p) => true, (p) =>
            {
                try
                {
                    // A blank box is set to "0" before the checks below run.
                    if (string.IsNullOrEmpty((p as TextBox).Text)) (p as TextBox).Text = "0";
                    // With no customer selected, nothing is spent and A_Minus is reset to 0.
                    if (Selected_User_Item != null)
                    {
                        int GameMoney = 0;
                        int ProductMoney = 0;
                        // Sums Total_Price per kind from the selection; a row without a price
                        // throws, and the catch shows it.
                        foreach (Game_And_Product_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            if (Item.Is_Product)
                            {
                                ProductMoney += Item.Total_Price.Value;
                            }
                            else
                            {
                                GameMoney += Item.Total_Price.Value;
                            }
                        }
                        // The game part used below is the rounded Game_Money property, while the
                        // product part is the sum just taken from the selection.
                        GameMoney = RoundUpToThousand(Game_Money);
                        // Integer percentages that truncate: game money 120000 at 10 gives 12000,
                        // and product money 30000 at 5 gives 1500.
                        Discount = GameMoney * Selected_User_Item.Customer.Discount.Value / 100;
                        Discount_Product = ProductMoney * Selected_User_Item.Customer.Discount_Product.Value / 100;
                        // Spending more than the balance is refused, and the box is reset to the
                        // full balance.
                        if (A_Minus > Selected_User_Item.Accumulate)
                        {
                            MessageBox.Show("Tích lũy hiện tại không đủ !");
                            (p as TextBox).Text = Selected_User_Item.Accumulate.ToString();
                        }
                        else
                        {
                            // Points only offset game money after its discount; going below zero
                            // is refused, and the box is set to the largest amount that can still
                            // be used.
                            int Total_Money_After_Minus = GameMoney - Discount - A_Minus;
                            if (Total_Money_After_Minus < 0)
                            {
                                MessageBox.Show("Bạn sử dụng thừa tiền thích lũy");
                                (p as TextBox).Text = (GameMoney - Discount).ToString();
                            }
                            else
                            {
                                // Points earned are a percentage of what remains on the game
                                // charge. For example (120000 - 12000 - 8000) at 2 gives 2000.
                                A_Plus = (GameMoney - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                                // With the figures above, the total is 120000 + 30000 - 12000 -
                                // 1500 - 8000 = 128500 before RoundUpToThousand.
                                Total_Money = GameMoney + ProductMoney - Discount - Discount_Product - A_Minus;
                                Total_Money = RoundUpToThousand(Total_Money);
                            }
                        }
                    }
                    else
                    {
                        A_Minus = 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });

            // Enabled while a row is selected; moves the selected orders to another table through
            // the transfer window.
            Transform_Table_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    var Transform_Table_Window = new Transform_Table();
                    TransformTableViewModels Transform_Table_VM = Transform_Table_Window.DataContext as TransformTableViewModels;
                    // The window receives the live ListView and both order collections, so it
                    // works on the current selection. It also gets both serial ports.
                    Transform_Table_VM.List_Game_Orders = ListView_Game_Orders;
                    Transform_Table_VM.Id_Table = Id_Table;
                    Transform_Table_VM.List_Game_Order_Item = List_Game_Orders;
                    Transform_Table_VM.List_Ouput_Order_Item = List_Output_Orders;
                    Transform_Table_VM.Serial_Port = Serial_Port;
                    Transform_Table_VM.Serial_Port_On_Off = Serial_Port_On_Off;
                    Transform_Table_Window.ShowDialog();
                    // The selection is cleared before the reload, so no row from the old table
                    // stays selected.
                    Selected_Game_Order_Item = null;
                    Load_All_Record();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // Enabled while a row is selected; attaches a customer to the selected rows through
            // the search window.
            Add_Customer_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    Search_Customer Search_Customer_Window = new Search_Customer();
                    SearchCustomerViewModels SearchCustomerVM = Search_Customer_Window.DataContext as SearchCustomerViewModels;
                    // The search window gets the ListView itself and reads the selection from it.
                    SearchCustomerVM.List_Game_Orders = ListView_Game_Orders;
                    Search_Customer_Window.ShowDialog();
                    // After the window closes, the selection is cleared and the control's loaded
                    // handler runs again to refresh the list.
                    Selected_Game_Order_Item = null;
                    Window mainwindow = Application.Current.MainWindow;
                    DetailTableNewVersion Detail_Table_User_Control = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(mainwindow);
                    if (Detail_Table_User_Control != null)
                    {
                        Detail_Table_User_Control.Game_Orders_Loaded(Detail_Table_User_Control, new RoutedEventArgs());
                    }
                }
                catch
                {
                    // Any failure during the window or the refresh ends with this prompt to select
                    // a game first.
                    MessageBox.Show("Vui Lòng Chọn Game Cần Thêm Khách Trước !");
                }
            });

            // Same pattern as the customer command, using the staff search window.
            Add_Staff_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Game_Order_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    Search_Staff_Window Search_Customer_Window = new Search_Staff_Window();
                    SearchStaffViewModels SearchStaffVM = Search_Customer_Window.DataContext as SearchStaffViewModels;
                    // The staff window gets the ListView itself and reads the selection from it.
                    SearchStaffVM.List_Game_Orders = ListView_Game_Orders;
                    Search_Customer_Window.ShowDialog();
                    // The selection is cleared and the control's list is refreshed the same way as
                    // after adding a customer.
                    Selected_Game_Order_Item = null;
                    Window mainwindow = Application.Current.MainWindow;
                    DetailTableNewVersion Detail_Table_User_Control = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(mainwindow);
                    if (Detail_Table_User_Control != null)
                    {
                        Detail_Table_User_Control.Game_Orders_Loaded(Detail_Table_User_Control, new RoutedEventArgs());
                    }
                }
                catch
                {
                    // Any failure ends with a prompt to select an item first.
                    MessageBox.Show("Vui Lòng Chọn Đồ Cần Thêm Nhân Viên Trước !");
                }
            });
            #endregion
        }
    }
}
