/*
 * Runs the till handover between staff and the closing of a working day. WindowLoaded stores the
 * host window, clears the inputs and lists the users a shift can be handed to. CheckOut_Command
 * and FinishCheckOut_Command then check the receiver's password, derive a time window from the
 * club's opening hours, total sales and purchase orders in it, print a slip and add a
 * CheckOut_Historys row. The bound amounts, note and selected receiver are shared by both commands
 * and by the two slip builders, which query again on their own context. Each command prints before
 * saving, so a slip's shift still starts at the earlier handover.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using OfficeOpenXml.FormulaParsing.Excel.Functions.Math;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Management;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Forms = System.Windows.Forms;
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Both commands need WindowLoaded to have run first, because they close This_Window after
    /// saving. Their money figures are read through DataProvider.Ins.Data, while each slip builder
    /// opens a separate BilliardsDatabaseEntities context and computes its figures again from the
    /// database.
    /// </summary>
    internal class CheckOutViewModels : BaseViewModels
    {
        private ObservableCollection<User> _List_User_Sales;
        private User _Selected_User_Sale_Item;
        private Int32 _Current_Money;
        private Int32 _Current_Wallet_Money;
        /// <summary>
        /// Set only from the WindowLoaded parameter. The window is closed only after a successful
        /// save, so a wrong password, an already closed day or a day with no handover leaves it
        /// open for another try.
        /// </summary>
        private Window This_Window;
        private String _Checkout_Note;
        /// <summary>
        /// Counted cash typed by the staff. Both commands add it to Current_Wallet_Money and
        /// subtract the computed totals to get Final_Money, store it as Staff_Current_Money in the
        /// history row, and print it in the typed-amounts section of either slip.
        /// </summary>
        public Int32 Current_Money { get { return _Current_Money; } set { _Current_Money = value; OnPropertyChanged("Current_Money"); } }
        /// <summary>
        /// Card or wallet amount typed by the staff. Besides entering Final_Money, it is copied as
        /// it stands into Computer_Wallet_Money of the saved history row and printed on both slips.
        /// </summary>
        public Int32 Current_Wallet_Money { get { return _Current_Wallet_Money; } set { _Current_Wallet_Money = value; OnPropertyChanged("Current_Wallet_Money"); } }
        /// <summary>
        /// Free text stored with the history row. FinishCheckOut_Command saves it with "/&amp;"
        /// appended, and that marker on the newest row is what blocks a second day end.
        /// </summary>
        public String Checkout_Note { get { return _Checkout_Note; } set { _Checkout_Note = value; OnPropertyChanged("Checkout_Note"); } }

        /// <summary>
        /// Replaced on each window load with the users whose Role is 1, 2 or 3. The receiver picked
        /// from this list is the account whose password both commands check.
        /// </summary>
        public ObservableCollection<User> List_User_Sales { get { return _List_User_Sales; } set { _List_User_Sales = value; OnPropertyChanged("List_User_Sales"); } }
        /// <summary>
        /// The receiving user. Both commands stay disabled while it is null. The typed password is
        /// checked against this user's Account, and the slips print its Real_Name, or N/A when it
        /// is null.
        /// </summary>
        public User Selected_User_Sale_Item { get { return _Selected_User_Sale_Item; } set { _Selected_User_Sale_Item = value; OnPropertyChanged("Selected_User_Sale_Item"); } }
        public ICommand WindowLoaded { get; set; }
        public ICommand CheckOut_Command { get; set; }
        public ICommand FinishCheckOut_Command { get; set; }
        /// <summary>
        /// Creates the three commands. Their lambdas read the bound properties when they run, not
        /// when they are created, so later edits in the window are always seen.
        /// </summary>
        public CheckOutViewModels()
        {
            // Enabled only when the view passes a non-null parameter, which the execute part
            // treats as the host Window. A parameter of another type leaves This_Window null.
            WindowLoaded = new RelayCommand<object>(parameter => {
                if (parameter == null)
                    return false;
                return true;
            }, parameter =>
            {
                This_Window = parameter as Window;
                // Clearing first means a reopened window starts with no receiver, zero amounts and
                // no note. This also keeps both commands disabled until a receiver is chosen
                // again.
                ResetAllInput();
                LoginWindow login_Window = new LoginWindow();
                LoginWindowViewModels newContext = login_Window.DataContext as LoginWindowViewModels;

                // The query runs here and its rows are copied into a new ObservableCollection,
                // which raises one List_User_Sales change for the bound list.
                List_User_Sales = new ObservableCollection<User>(DataProvider.Ins.Data.Users.Where(c => c.Role == 3 || c.Role == 1 || c.Role == 2));
            });

            // Enabled only when a receiver is selected and the PasswordBox passed as parameter
            // holds a non-empty password. The same PasswordBox is read again when the command
            // runs, for the password check.
            CheckOut_Command = new RelayCommand<object>(parameter =>
            {
               string curent_password= (parameter as PasswordBox).Password;
                if (Selected_User_Sale_Item == null || string.IsNullOrEmpty(curent_password) )
                    return false;
                else if(string.IsNullOrEmpty(Current_Money.ToString()))
                {
                    return false;
                }    
                return true;
            }, parameter =>
            {
                // Records a mid-day handover. It totals sales over the whole working day and
                // subtracts purchase orders since the last handover. It compares that result with
                // the typed amounts, prints a handover slip and saves a history row naming the
                // receiver.
                Int32? Id_Staff;
                CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                var Club_Infos = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                var Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();

                // Only the time-of-day parts of the club's Start_Time and End_Time are used. The
                // stored date parts play no role in the window.
                var Start_Time = Club_Info.Start_Time.Value.TimeOfDay;
                var End_Time = Club_Info.End_Time.Value.TimeOfDay;

                DateTime Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                // Before opening time, the current moment still belongs to the previous working
                // day, so the anchor date moves back one day. For example, with opening at 08:00,
                // a run at 01:30 anchors to the previous day and a run at 15:00 to today.
                if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Info.Start_Time.Value.TimeOfDay)
                    Check_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                // Ngày bắt đầu.
                DateTime Start_Date = Convert.ToDateTime(Check_Date.ToShortDateString(), cultureInfo.DateTimeFormat);
                // Ngày kết thúc.
                DateTime End_Date = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), cultureInfo.DateTimeFormat);


                // End_Date starts as the day after the anchor and moves back to the anchor day
                // when the closing time is 23:59 or later than opening. So 08:00–23:00 stays
                // within one day, while 08:00–02:00 keeps the end on the next day.
                TimeSpan timeSpan23h59 = new TimeSpan(23, 59, 0);

                if (End_Time == timeSpan23h59 || End_Time > Start_Time)
                {
                    End_Date = End_Date.AddDays(-1);
                }
                // Ngay Clb hoạt động.
                DateTime Start_DateTime = Start_Date + Start_Time;
                // With opening 08:00 and closing 02:00, a run at 01:30 gives a window from 08:00
                // on the previous day to 02:00 today. A run at 15:00 gives 08:00 today to 02:00
                // tomorrow.
                DateTime End_DateTime = End_Date + End_Time;
                // Tiền nhập hàng.
                Int32 Input_Order_Money = 0;
                // Tiền nhập hàng kể từ lần giao ca trước.
                Int32 Total_Money_Up = 0;

                // The history search runs one hour past closing, so a handover saved shortly after
                // the window end still counts as the latest one for this working day.
                var Last_Date_Checkout_Up = End_DateTime.AddHours(1);

                // Sorted newest first by Id, so element 0 is the most recently inserted handover
                // in the window. Its Created_Date marks where the current shift began.
                var Check_Up_Money = new ObservableCollection<CheckOut_Historys>(DataProvider.Ins.Data.CheckOut_Historys.Where(c => c.Created_Date >= Start_DateTime && c.Created_Date <= Last_Date_Checkout_Up).OrderByDescending(c => c.Id));
                var Start_Check = Start_DateTime;

                // With no earlier handover in the window, the shift is taken to start at opening
                // time.
                if (Check_Up_Money.Count != 0)
                {
                    Start_Check = Check_Up_Money[0].Created_Date.Value;
                }

                // Sales are totalled from opening to closing of the whole working day, not from
                // Start_Check. Only the purchase orders below are limited to the current shift.
                // The last argument 0 disables the staff filter, so every staff's records count.
                var Result_Money = Get_Total_Money_From_Accumulates_By_Date(Start_DateTime, End_DateTime, 0,0);
                DateTime Now_Check = PreciseClockService.Instance.CurrentTime.DateTime;
                // Every staff's purchase orders from the last handover up to now are summed into
                // Total_Money_Up. Rows with a null Price_Order add nothing.
                var Input_Orders_1 = new ObservableCollection<Input_Orders>(DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_Check && c.Created_Date <= Now_Check));
               foreach (Input_Orders input_Order in Input_Orders_1)
                {
                    if (input_Order.Price_Order != null)
                        Total_Money_Up += input_Order.Price_Order.Value;
                }

                // The typed password is read from the PasswordBox passed as command parameter and
                // compared by plain equality with the stored Password of the selected account.
                String Password = (parameter as PasswordBox).Password;
                LoginWindow login_Window = new LoginWindow();
                LoginWindowViewModels newContext = login_Window.DataContext as LoginWindowViewModels;
                String Name_Staff;
                // The giving staff comes from the DataContext of a newly built LoginWindow. It
                // uses Id_Sale and Name_Sale when Id_Sale is set, otherwise the logged-in Id_Login
                // and Name_Login.
                if (newContext.Id_Sale == null)
                {
                    Id_Staff = newContext.Id_Login;
                    Name_Staff = newContext.Name_Login;
                }    
                else
                {
                    Id_Staff = newContext.Id_Sale;
                    Name_Staff = newContext.Name_Sale;

                }    

                // Xác Minh User đăng nhập.
                User Checker_user = DataProvider.Ins.Data.Users.Where(c =>c.Account== Selected_User_Sale_Item.Account && c.Password == Password).SingleOrDefault();
                // A null result means no user has the selected account with the typed password.
                // Everything below, including printing and saving, happens only after such a
                // match.
                if (Checker_user != null)
                {
                   //Nhập ăn theo ca luôn, mới đúng. không có ngày chồng chéo.
                    var Input_Orders = new ObservableCollection<Input_Orders>(DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_DateTime && c.Created_Date <= End_DateTime && c.Id_Staff == Id_Staff));
                    // Input_Order_Money totals only this staff's purchase orders within the whole
                    // working-day window, skipping rows without a Price_Order.
                    foreach (Input_Orders input_Order in Input_Orders)
                    {
                        if (input_Order.Price_Order != null)
                            Input_Order_Money += input_Order.Price_Order.Value;
                    }

                    var Result_Money_After_Check = Get_Total_Money_From_Accumulates_By_Date(Start_Check, Check_Date, 0, 0);

                    // Computes the typed amounts minus sales minus purchases. For example,
                    // 1,500,000 cash plus 200,000 wallet against sales of 1,800,000 and purchases
                    // of 300,000 gives 1,700,000 − 1,800,000 − 300,000 = −400,000.
                    Int32 Final_Money = (Current_Money + Current_Wallet_Money) - Result_Money.Total_Money_From_Accumulate_Money - Total_Money_Up;

                    Int32 Top_Over_Money =0;
                    Int32 Top_Loss_Money =0;

                    // A positive result is taken as excess and a negative one as shortage. Zero
                    // leaves both at zero. The shortage keeps its negative sign.
                    if (Final_Money > 0)
                    {
                        Top_Over_Money = Final_Money;
                    }
                    else if (Final_Money < 0)
                    {
                        Top_Loss_Money = Final_Money;
                    }
                    else
                    {
                        Top_Over_Money = 0;
                        Top_Loss_Money = 0;
                    }

                    // Tìm ông Last.
                    var Last_Check = new CheckOut_Historys
                    {
                        Id_Staff = Id_Staff,
                        Computer_Current_Money = Result_Money.Total_Money_From_Accumulate_Money - Total_Money_Up,
                        Computer_Wallet_Money = Current_Wallet_Money,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Lost_Money = 0,
                        Excess_Money = 0,
                        Id_Staff_Transform = Checker_user.Id,
                        Name_Staff_Transform = Checker_user.Real_Name,
                        Checkout_Note = Checkout_Note,
                        Staff_Current_Money = Current_Money,
                        Staff_Name = Name_Staff
                    };
                    // Fixed_Cost rows carry printer choices here: Reason_Price picks a slot, and
                    // for the last slot Reason_Name is used as a print queue name.
                    var Fixed_Costs = new ObservableCollection<Fixed_Cost>(DataProvider.Ins.Data.Fixed_Cost);
                    String Printer_Name_0 = "";
                    String Printer_Name_1 = "";
                    String Printer_Final = "";
                    if(Fixed_Costs.Count!=0)
                    {
                        // Reason_Price 0 and 1 fill the first two names, and any other value fills
                        // Printer_Final. When several rows share a slot, the last one read wins.
                        foreach (Fixed_Cost _Fixed_Cost in Fixed_Costs)
                        {
                            if (_Fixed_Cost.Reason_Price == 0)
                            {
                                Printer_Name_0 = _Fixed_Cost.Reason_Name;
                            }
                            else
                            {
                                if (_Fixed_Cost.Reason_Price == 1)
                                {
                                    Printer_Name_1 = _Fixed_Cost.Reason_Name;
                                }
                                else
                                {
                                    Printer_Final = _Fixed_Cost.Reason_Name;
                                }    
                            }
                           
                        }
                    }
                    try
                    {
                        // With no Fixed_Cost rows, the slip goes to the print dialog's default
                        // queue. With rows present, it is printed only when some row gave
                        // Printer_Final a name.
                        if (Fixed_Costs.Count == 0)
                        {
                            PrintDialog pd = new PrintDialog();
                            // The giving staff's name and id go to the slip builder. The builder
                            // works out its own time window from the database instead of reusing
                            // the values computed above.
                            FlowDocument doc = CreateFlowDocumentCheckout("PHIẾU GIAO CA", Name_Staff, Id_Staff);                                                                                    
                            doc.Name = "FlowDoc";
                            IDocumentPaginatorSource idpSource = doc;
                            // PrintDocument is called without showing the dialog, so the slip goes
                            // straight to the selected or default queue.
                            pd.PrintDocument(idpSource.DocumentPaginator, "");
                        }
                        else
                        {
                            // A Printer_Final name is required here. Rows that fill only slots 0
                            // and 1 lead to no slip at all.
                            if (Printer_Final != null&& Printer_Final!="")
                            {
                                PrintDialog pd = new PrintDialog();
                                // The queue is opened by name on the local print server. A failure
                                // to open it lands in the catch below.
                                pd.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Final);
                                FlowDocument doc = CreateFlowDocumentCheckout("PHIẾU GIAO CA", Name_Staff, Id_Staff);
                                doc.Name = "FlowDoc";
                                IDocumentPaginatorSource idpSource = doc;
                                pd.PrintDocument(idpSource.DocumentPaginator, "");
                            }
                           
                        }
                    }
                    catch(Exception ex)
                    {
                        // A print failure is only shown, and execution continues, so the history
                        // row is still saved. If the slip builder returns null after its own
                        // error, the doc.Name assignment throws into this catch as well.
                        MessageBox.Show(ex.Message);    
                    }    

                    // The sale identity on that LoginWindowViewModels instance is cleared and the
                    // bottom bar's staff name is emptied before the row is saved.
                    LoginWindowViewModels Change_login_Sale = newContext;
                    Change_login_Sale.Id_Sale = null;
                    Change_login_Sale.Name_Sale = null;
                    BottomBarViewModels.Instance.Name_Of_Staff = "";
                    // Saving comes after printing, so the slip, which reads handovers from the
                    // database, still starts its shift at the previous handover rather than this
                    // one.
                    DataProvider.Ins.Data.CheckOut_Historys.Add(Last_Check);
                    DataProvider.Ins.Data.SaveChanges();
                    // The window closes only on this path, after the row is stored.
                    This_Window.Close();
                }
                else
                {
                    // On a wrong password, nothing is printed or saved and the window stays open.
                    MessageBox.Show("Mật khẩu người được giao bị sai !");
                }
            });

            // Same enabling rule as CheckOut_Command: a receiver must be selected and the
            // PasswordBox parameter must hold a non-empty password.
            FinishCheckOut_Command = new RelayCommand<object>(parameter =>
            {
                string curent_password = (parameter as PasswordBox).Password;
                if (Selected_User_Sale_Item == null || string.IsNullOrEmpty(curent_password))
                    return false;
                else if (string.IsNullOrEmpty(Current_Money.ToString()))
                {
                    return false;
                }
                return true;
            }, parameter =>
            {
                #region
                // Closes the working day. It refuses when the newest history row already carries
                // the day-end marker or when no handover exists in the window. Otherwise it totals
                // from the last handover to closing, prints an end-of-day slip and saves a marked
                // history row.
                Int32? Id_Staff;
                CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                var Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();

                var Start_Time = Club_Info.Start_Time.Value.TimeOfDay;
                var End_Time = Club_Info.End_Time.Value.TimeOfDay;

                // The anchor date is chosen differently from CheckOut_Command. A time up to
                // closing, or before opening, belongs to the previous day; any later time belongs
                // to today.
                DateTime Current_DateTime= PreciseClockService.Instance.CurrentTime.DateTime;

                DateTime Check_Date;

                if (Current_DateTime.TimeOfDay <= End_Time)
                {
                    // Buổi đêm
                    Check_Date = Current_DateTime.AddDays(-1).Date;
                }
                else
                {
                    if (Current_DateTime.TimeOfDay < Start_Time)
                    {
                        Check_Date = Current_DateTime.AddDays(-1).Date;
                    }
                    else
                    {
                        // Buổi sáng
                        Check_Date = Current_DateTime.Date;
                    }

                }



                // The end always lies one day after the anchor. With opening 08:00 and closing
                // 02:00, a run at 01:00 or at 03:00 gives yesterday 08:00 to today 02:00, and a
                // run at 10:00 gives today 08:00 to tomorrow 02:00.
                DateTime Start_DateTime = Check_Date + Start_Time;
                DateTime End_DateTime = Check_Date.AddDays(1) + End_Time;

                String Password = (parameter as PasswordBox).Password;
                LoginWindow login_Window = new LoginWindow();
                LoginWindowViewModels newContext = login_Window.DataContext as LoginWindowViewModels;
                String Name_Staff;
                // Same identity rule as the handover: the sale identity when Id_Sale is set,
                // otherwise the login identity.
                if (newContext.Id_Sale == null)
                {
                    Id_Staff = newContext.Id_Login;
                    Name_Staff = newContext.Name_Login;
                }
                else
                {
                    Id_Staff = newContext.Id_Sale;
                    Name_Staff = newContext.Name_Sale;

                }
                // Xác Minh User đăng nhập.
                User Checker_user = DataProvider.Ins.Data.Users.Where(c => c.Account == Selected_User_Sale_Item.Account && c.Password == Password).SingleOrDefault();
                if (Checker_user != null)
                {
                    // Takes the newest history row across all time, not just this window. If its
                    // note contains "/&", the day was already closed, and no new day end is
                    // allowed until a later row without the marker exists.
                    var Last_Checkout_History = DataProvider.Ins.Data.CheckOut_Historys.OrderByDescending(c => c.Created_Date).FirstOrDefault();

                    // Trường hợp: đã kết thúc ca
                    if (Last_Checkout_History != null && !string.IsNullOrEmpty(Last_Checkout_History.Checkout_Note))
                    {
                        if (Last_Checkout_History.Checkout_Note.Contains("/&"))
                        {
                            MessageBox.Show("Đã kết thúc ngày làm việc trước đó rồi. Vui lòng bắt đầu ca mới!", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // The latest handover inside this working day's window gives the start of the
                    // final shift.
                    var Last_Check = DataProvider.Ins.Data.CheckOut_Historys.Where(c => c.Created_Date >= Start_DateTime && c.Created_Date <= End_DateTime).OrderByDescending(c => c.Created_Date).FirstOrDefault();

                    // Trường hợp: vẫn chưa chốt ca mới mà đã kết thúc ngày
                    if (Last_Check == null && Current_DateTime > End_DateTime)
                    {
                        // After closing with no handover in the window, rows saved between closing
                        // and now are accepted too, so a handover made after hours still serves as
                        // the start.
                        var Last_Checkout_History_Staff = DataProvider.Ins.Data.CheckOut_Historys.Where(c => c.Created_Date >= Start_DateTime && c.Created_Date <= Current_DateTime).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                        if (Last_Checkout_History_Staff != null)
                        {
                            Last_Check = Last_Checkout_History_Staff;
                        }
                    }
                    // Without any handover there is no start point. The day cannot be closed,
                    // nothing is printed or saved, and the window stays open.
                    if (Last_Check == null)
                    {
                        MessageBox.Show("Chưa có ca nào được giao. Chưa thể kết thúc ngày làm việc !", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // The handover's Created_Date opens the final shift; a null date would
                        // make .Value throw.
                        DateTime Start_Check_DateTime = Last_Check.Created_Date.Value;
                        // The end is capped at closing, so sales after closing are left out of the
                        // shift and reported separately below.
                        DateTime End_Check_DateTime = Current_DateTime > End_DateTime ? End_DateTime : Current_DateTime;


                        int Total_Money_Up = 0;

                        // Sales over the final shift, from the last handover to the capped end,
                        // with staff id 0 so every staff's records count.
                        var Result_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Check_DateTime, End_Check_DateTime, 0, 0);

                        // Tính dựa vào thông tin giao ca kể từ thằng lấy trừ đi thằng mua hàng - 

                        var Input_Orders_1 = new ObservableCollection<Input_Orders>(DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_Check_DateTime && c.Created_Date <= End_Check_DateTime));
                        // Every staff's purchase orders in the same span feed Total_Money_Up. It
                        // is subtracted in Final_Money and in the stored Computer_Current_Money.
                        foreach (Input_Orders input_Order in Input_Orders_1)
                        {
                            if (input_Order.Price_Order != null)
                                Total_Money_Up += input_Order.Price_Order.Value;
                        }
                        // Tiền Mua Hàng- Rời rời
                        var Input_Orders = new ObservableCollection<Input_Orders>(DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_Check_DateTime && c.Created_Date <= End_Check_DateTime && c.Id_Staff == Id_Staff));
                        // The same span limited to this staff's purchase orders. The sum goes to
                        // the last argument of CreateFlowDocument.
                        int Input_Order_Money = 0;
                        foreach (Input_Orders input_Order in Input_Orders)
                        {
                            if (input_Order.Price_Order != null)
                                Input_Order_Money += input_Order.Price_Order.Value;
                        }

                        var Result_Money_After_Check = Get_Total_Money_From_Accumulates_By_Date(Start_Check_DateTime, End_Check_DateTime, 0, 0);

                        // Kiểm tra xem có phát sinh gì giữa thời gian End_DateTime và Current_DateTime nữa không;
                        Int32 Total_Money_UP_NEXT_DAY = 0;
                        // Sales from closing to now are totalled only when the run comes after
                        // closing. A positive total triggers a notice with the amount and the two
                        // times.
                        if (Current_DateTime > End_DateTime)
                        {
                            var Result_Money_After_Check_NEXT_DAY = Get_Total_Money_From_Accumulates_By_Date(End_DateTime, Current_DateTime, 0, 0);
                            Total_Money_UP_NEXT_DAY = Result_Money_After_Check_NEXT_DAY.Total_Money_From_Accumulate_Money;
                            if (Total_Money_UP_NEXT_DAY > 0)
                            {
                                // {0:n0} prints the amount with thousands separators and no
                                // decimals in the current culture. The times show hours and
                                // minutes only.
                                MessageBox.Show(string.Format("Lưu ý: Có {0:n0} VNĐ phát sinh từ {1:HH:mm} đến {2:HH:mm} (ngày hôm sau).", Total_Money_UP_NEXT_DAY, End_DateTime, Current_DateTime),
                                    "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }

                        // Same formula as the handover: typed cash plus wallet, minus shift sales,
                        // minus shift purchases. The after-closing amount is not part of it.
                        Int32 Final_Money = (Current_Money + Current_Wallet_Money) - Result_Money.Total_Money_From_Accumulate_Money - Total_Money_Up;

                        Int32 Top_Over_Money = 0;
                        Int32 Top_Loss_Money = 0;

                        if (Final_Money > 0)
                        {
                            Top_Over_Money = Final_Money;
                        }
                        else if (Final_Money < 0)
                        {
                            Top_Loss_Money = Final_Money;
                        }

                        // Ghi nhận lịch sử ca.
                        var Last_Check_History = new CheckOut_Historys
                        {
                            Id_Staff = Id_Staff,
                            Computer_Current_Money = Result_Money.Total_Money_From_Accumulate_Money - Total_Money_Up,
                            Computer_Wallet_Money = Current_Wallet_Money,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Lost_Money = 0,
                            Excess_Money = 0,
                            Id_Staff_Transform = Checker_user.Id,
                            Name_Staff_Transform = Checker_user.Real_Name,
                            Checkout_Note = Checkout_Note + "/&",
                            Staff_Current_Money = Current_Money,
                            Staff_Name = Name_Staff
                        };

                        var Fixed_Costs = new ObservableCollection<Fixed_Cost>(DataProvider.Ins.Data.Fixed_Cost);
                        // Only a Fixed_Cost row with Reason_Price 2 names the printer here, and
                        // the first such row wins. Without one, the print dialog's default queue
                        // is used, so the day-end slip is sent even when no printer row exists.
                        String Printer_Final = Fixed_Costs.FirstOrDefault(c => c.Reason_Price == 2)?.Reason_Name;

                        try
                        {
                            if (!string.IsNullOrEmpty(Printer_Final))
                            {
                                PrintDialog pd = new PrintDialog();
                                pd.PrintQueue = new System.Printing.PrintQueue(new System.Printing.PrintServer(), Printer_Final);
                                // Arguments are matched by position. Total_Money_Up fills the
                                // parameter named Input_Order_Money, Total_Money_UP_NEXT_DAY fills
                                // the one named Total_Money_Up, and Input_Order_Money fills
                                // Input_Product_Money.
                                FlowDocument doc = CreateFlowDocument("PHIẾU KẾT THÚC", Name_Staff, Result_Money, Result_Money_After_Check, Total_Money_Up, Total_Money_UP_NEXT_DAY, Input_Order_Money);
                                doc.Name = "FlowDoc";
                                IDocumentPaginatorSource idpSource = doc;
                                pd.PrintDocument(idpSource.DocumentPaginator, "");
                            }
                            else
                            {
                                PrintDialog pd = new PrintDialog();
                                FlowDocument doc = CreateFlowDocument("PHIẾU KẾT THÚC", Name_Staff, Result_Money, Result_Money_After_Check, Total_Money_Up, Total_Money_UP_NEXT_DAY, Input_Order_Money);
                                doc.Name = "FlowDoc";
                                IDocumentPaginatorSource idpSource = doc;
                                pd.PrintDocument(idpSource.DocumentPaginator, "");
                            }
                        }
                        catch (Exception ex)
                        {
                            // As in the handover, a print or build failure is shown and the
                            // day-end row is still saved afterwards.
                            MessageBox.Show(ex.Message);
                        }

                        // The sale identity is cleared through two references to the same
                        // LoginWindowViewModels object, and the bottom bar's staff name is
                        // emptied.
                        LoginWindowViewModels _newContext = newContext;
                        _newContext.Id_Sale = null;
                        newContext.Name_Sale = null;
                        BottomBarViewModels.Instance.Name_Of_Staff = "";
                        // The saved row carries the note with "/&" appended, and the check at the
                        // top of this command looks for that marker on the next run. A later
                        // handover row without the marker lifts the block again.
                        DataProvider.Ins.Data.CheckOut_Historys.Add(Last_Check_History);

                        DataProvider.Ins.Data.SaveChanges();
                        This_Window.Close();
                    }    
                }
                else
                {
                    MessageBox.Show("Mật khẩu người được giao bị sai !");
                }
                #endregion
            });
        }

        /// <summary>
        /// Builds the handover slip. It opens its own context and recomputes the working-day window
        /// as CheckOut_Command does. It takes the latest saved handover as the shift start and the
        /// current time as the end. It then lists game and product income, purchases, card and
        /// cash, and the typed amounts. If anything throws, it shows a message and returns null.
        /// </summary>
        private FlowDocument CreateFlowDocumentCheckout(String Title, String Printer_Name, int? Id_Staff)
        {
            var doc = new FlowDocument();
            try
            {
                using (var context = new BilliardsDatabaseEntities())
                {
                    var clubInfo = context.Club_Info.SingleOrDefault();
                    string Name_Club = clubInfo?.Club_Name ?? "";
                    // Club_Logo is converted to an int and used only as a layout switch. 0 selects
                    // a 270-wide page with 44-character separator lines and long labels; any other
                    // value selects a 165-wide page with 32-character lines and abbreviated
                    // labels.
                    int Club_Logo = (clubInfo != null && clubInfo.Club_Logo != null)
                        ? Convert.ToInt32(clubInfo.Club_Logo)
                        : 0;

                    // Dynamic Size
                    double Size = (Club_Logo == 0) ? 270 : 165;
                    int LineLength = (Club_Logo == 0) ? 44 : 32;

                    doc.PageWidth = Size;
                    doc.ColumnWidth = Size;
                    doc.MaxPageWidth = Size;
                    doc.FontWeight = FontWeights.SemiBold;
                    doc.PagePadding = new Thickness(3);
                    doc.ColumnGap = 0;
                    doc.FontFamily = new FontFamily("Courier New");

                    var section = new Section();

                    // === Calculation Logic ===
                    CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    // A missing Club_Info row or null times throw here and end in the catch, so
                    // the slip is not built.
                    var Start_Time = clubInfo.Start_Time.Value.TimeOfDay;
                    var End_Time = clubInfo.End_Time.Value.TimeOfDay;
                    
                    // Same window rule as CheckOut_Command: with opening 08:00 and closing 02:00,
                    // a run at 01:30 gives yesterday 08:00 to today 02:00.
                    DateTime Check_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    if (Check_Date.TimeOfDay < Start_Time) Check_Date = Check_Date.AddDays(-1);
                    
                    DateTime Start_Date = Convert.ToDateTime(Check_Date.ToShortDateString(), cultureInfo.DateTimeFormat);
                    DateTime End_Date = Convert.ToDateTime(Check_Date.AddDays(1).ToShortDateString(), cultureInfo.DateTimeFormat);
                    
                    TimeSpan timeSpan23h59 = new TimeSpan(23, 59, 0);
                    if (End_Time == timeSpan23h59 || End_Time > Start_Time)
                    {
                        End_Date = End_Date.AddDays(-1);
                    }
                    
                    DateTime startDateTime = Start_Date + Start_Time;
                    DateTime End_DateTime = End_Date + End_Time;
                    
                    DateTime currentDateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                    DateTime checkoutFinish = End_DateTime;

                    // Get Start Check Time
                    var lastCheckout = context.CheckOut_Historys
                        .Where(c => c.Created_Date >= startDateTime && c.Created_Date <= checkoutFinish)
                        .OrderByDescending(c => c.Created_Date).FirstOrDefault();
                    // This runs before the new handover is saved, so the newest row found is the
                    // previous handover, and its time opens the shift on the slip. With none,
                    // opening time is used. Rows after closing are not searched, unlike the
                    // one-hour allowance in CheckOut_Command.
                    DateTime startCheckDateTime = (lastCheckout != null) ? lastCheckout.Created_Date.Value : startDateTime;

                    // === Header: CLUB Name and Title ===
                    var paraHeader = new Paragraph
                    {
                         FontSize = 13, Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold
                    };
                    // The header shows the club name in capitals, the title and the print time.
                    // The time comes from PreciseClockService rather than the machine clock.
                    paraHeader.Inlines.Add(new Run(Name_Club.ToUpper()));
                    paraHeader.Inlines.Add(new LineBreak());
                    paraHeader.Inlines.Add(new Run(Title) { FontSize = 14 });
                    paraHeader.Inlines.Add(new LineBreak());
                    paraHeader.Inlines.Add(new Run(currentDateTime.ToString("dd/MM/yyyy HH:mm")) { FontSize = 11, FontWeight = FontWeights.Normal });
                    
                    // === Staff Info (Checkout Handover) ===
                    var paraStaff = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 3, 0, 3), TextAlignment = TextAlignment.Left
                    };
                    paraStaff.Inlines.Add($"Người Giao: {Printer_Name}");
                    paraStaff.Inlines.Add(new LineBreak());
                    paraStaff.Inlines.Add($"Người Nhận: {Selected_User_Sale_Item?.Real_Name ?? "N/A"}");
                    paraStaff.Inlines.Add(new LineBreak());
                    // The printed shift runs from that start to the current time, not to closing.
                    paraStaff.Inlines.Add($"Thời gian ca: {startCheckDateTime:dd/MM HH:mm} - {currentDateTime:dd/MM HH:mm}");
                    paraStaff.Inlines.Add(new LineBreak());
                    // Each section ends with a separator from BillPrintingHelpers.CreateBreakLine
                    // at the width chosen above.
                    paraStaff.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));

                    section.Blocks.Add(paraHeader);
                    section.Blocks.Add(paraStaff);

                    DateTime Current_Start_Check = startCheckDateTime; // Start of shift
                    DateTime Current_End_Check = currentDateTime;      // Now

                    #region Section 1: Game/Product from Accumulates (Aggregated)
                    
                    // The slip's figures cover only the current shift, unlike CheckOut_Command's
                    // sales total, which spans the whole working day.
                    var accumulatesGroup = context.Accumulates.Where(c => c.Created_Date >= Current_Start_Check && c.Created_Date <= Current_End_Check).ToList();
                    
                    // Game and product amounts add each record's tax and pass through
                    // RoundUpToThousand one record at a time, so rounding applies before summing.
                    // The discounts are summed as stored.
                    int Accumulate_Total_Game = accumulatesGroup.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Game.GetValueOrDefault() + a.Taxt_Game.GetValueOrDefault()));
                    int Accumulate_Total_Product = accumulatesGroup.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Product.GetValueOrDefault() + a.Taxt_Product.GetValueOrDefault()));
                    int Accumulate_Discount_Game = accumulatesGroup.Sum(a => a.Discount.GetValueOrDefault());
                    int Accumulate_Discount_Product = accumulatesGroup.Sum(a => a.Discount_Product.GetValueOrDefault());
                    
                    // Count distinct games from Accumulates within shift
                    var shiftAccGameStr = new List<int>();
                    // Id_Game is read as "gameIds/orderIds:amount", with comma-separated lists
                    // before and after the slash. Only the game ids before the slash are gathered
                    // here, and rows without ':' are skipped.
                    foreach (var acc in accumulatesGroup)
                    {
                        if (acc.Id_Game.Contains(":"))
                        {
                            var parts = acc.Id_Game.Split(':');
                            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                            {
                                var p0 = parts[0].Split('/');
                                if (p0.Length > 0 && !string.IsNullOrEmpty(p0[0]))
                                {
                                    // int.Parse throws on any non-numeric entry, which sends the
                                    // whole slip to the catch. Empty or blank entries from doubled
                                    // commas are filtered out first.
                                    shiftAccGameStr.AddRange(p0[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));
                                }
                            }
                        }
                    }
                    // A game id that appears in several records is counted once; for example,
                    // lists "3,5" and "5,7" give 3 distinct games.
                    int Accumulate_Distinct_Game_Count = shiftAccGameStr.Distinct().Count();

                    #endregion

                    #region Section 2: Game Money (From Accumulates)
                    // === Game Money Section ===
                    var Game_Memo = "";
                    var paraGame1 = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraGame1.Inlines.Add(new Run("TIỀN GIỜ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraGame1.Inlines.Add(new LineBreak());
                    // PadRight aligns the discount column in the monospaced font: 20 characters
                    // for the long labels, 16 for the short ones. Longer amounts push the column
                    // to the right.
                    Game_Memo = (Club_Logo == 0) ?
                            string.Format("Tiền Giờ: {0:n0}", Accumulate_Total_Game).PadRight(20) + string.Format("| Giảm Giờ: {0:n0}", Accumulate_Discount_Game) :
                            string.Format("TG: {0:n0}", Accumulate_Total_Game).PadRight(16) + string.Format("| GG: {0:n0}", Accumulate_Discount_Game);
                    paraGame1.Inlines.Add(Game_Memo);
                    paraGame1.Inlines.Add(new LineBreak());
                    paraGame1.Inlines.Add($"  Gồm {Accumulate_Distinct_Game_Count} Games");
                    paraGame1.Inlines.Add(new LineBreak());
                    paraGame1.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraGame1);
                    #endregion

                    #region Section 3: Product Money (From Accumulates)
                    // === Product Money Section (Aggregated, no categories) ===
                    var paraProduct = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraProduct.Inlines.Add(new Run("TIỀN ĐỒ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraProduct.Inlines.Add(new LineBreak());
                    
                    string Product_Memo = (Club_Logo == 0) ?
                        string.Format("Tiền Đồ: {0:n0}", Accumulate_Total_Product).PadRight(20) + string.Format("| Giảm Đồ: {0:n0}", Accumulate_Discount_Product) :
                        string.Format("TĐ: {0:n0}", Accumulate_Total_Product).PadRight(16) + string.Format("| GĐ: {0:n0}", Accumulate_Discount_Product);
                    paraProduct.Inlines.Add(Product_Memo);
                    paraProduct.Inlines.Add(new LineBreak());
                    
                    // Product Breakdown logic
                    var shiftAccProdStr = new List<int>();
                    foreach (var acc in accumulatesGroup)
                    {
                        if (acc.Id_Game.Contains(":"))
                        {
                            var parts = acc.Id_Game.Split(':');
                            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                            {
                                var p0 = parts[0].Split('/');
                                if (p0.Length > 1 && !string.IsNullOrEmpty(p0[1]))
                                {
                                     // The ids after the slash are Ouput_Orders ids. They are
                                     // collected only when the part before ':' has a slash
                                     // followed by a non-empty list.
                                     shiftAccProdStr.AddRange(p0[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));                               }
                            }
                        }
                    }
                    // The id list is sent into the query as a Contains filter, so one database
                    // query fetches all sold lines of the shift. Products are then grouped by name
                    // with quantities summed, largest quantity first.
                    var groupedShiftProds = context.Ouput_Orders.Where(o => shiftAccProdStr.Contains(o.Id)).GroupBy(o => o.Product_Name).Select(g => new { ProductName = g.Key, Quantity = g.Sum(x => x.Product_Quantity) }).OrderByDescending(x => x.Quantity).ToList();
                    
                    foreach(var prod in groupedShiftProds)
                    {
                        paraProduct.Inlines.Add($"  {prod.Quantity}x {prod.ProductName}");
                        paraProduct.Inlines.Add(new LineBreak());
                    }
                    // An empty list prints a grey italic placeholder instead of nothing.
                    if (groupedShiftProds.Count == 0)
                    {
                        paraProduct.Inlines.Add(new Run("  (Chưa có sản phẩm nào)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
                        paraProduct.Inlines.Add(new LineBreak());
                    }

                    paraProduct.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraProduct);
                    #endregion

                    // === Finishing Product Money Section (Input Orders) ===
                    var inputOrders = context.Input_Orders.Where(i => i.Created_Date >= Current_Start_Check && i.Created_Date <= Current_End_Check).ToList();
                    
                    // Group by Product Name, Sum Quantity and TotalPrice
                    var groupedFinishProducts = inputOrders
                        .GroupBy(i => i.Product_Name)
                        .Select(g => new { 
                            ProductName = g.Key, 
                            Quantity = g.Sum(x => x.Product_Quantity),
                            TotalPrice = g.Sum(x => x.Price_Order)
                        })
                        .OrderByDescending(x => x.Quantity)
                        .ToList();
                        
                    // Purchases are grouped by product name for display. The total sums
                    // Price_Order with nulls counted as zero and covers all staff, not only the
                    // giver.
                    var Total_Product_Inc_Tax = groupedFinishProducts.Sum(x => x.TotalPrice.GetValueOrDefault());

                    var paraProductFinish = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraProductFinish.Inlines.Add(new Run("MUA ĐỒ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraProductFinish.Inlines.Add(new LineBreak());
                    paraProductFinish.Inlines.Add($"Mua Đồ: {Total_Product_Inc_Tax:n0}");
                    paraProductFinish.Inlines.Add(new LineBreak());
                    
                    foreach(var prod in groupedFinishProducts)
                    {
                        paraProductFinish.Inlines.Add($"  {prod.Quantity}x {prod.ProductName}");
                        paraProductFinish.Inlines.Add(new LineBreak());
                    }
                    if (groupedFinishProducts.Count == 0)
                    {
                        paraProductFinish.Inlines.Add(new Run("  (Chưa mua hàng nào)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
                        paraProductFinish.Inlines.Add(new LineBreak());
                    }
                    paraProductFinish.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    
                    section.Blocks.Add(paraProductFinish);

                    #region Section 4: Footer (Summary)
                    // === Footer: Total Summary (From Accumulates) ===
                    var paraFooter = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Left };
                    
                    paraFooter.Inlines.Add(new Run("TỔNG KẾT CỦA CA") { FontWeight = FontWeights.Bold });
                    paraFooter.Inlines.Add(new LineBreak());
                    // Total revenue sums Total_Price as stored, without the per-record rounding
                    // used for the game and product amounts.
                    var Total_Revenue_All = accumulatesGroup.Sum(a => a.Total_Price.GetValueOrDefault()); // Including Product + Game
                    paraFooter.Inlines.Add(new Run($"Tổng Doanh Thu: {Total_Revenue_All:n0}") { FontWeight = FontWeights.Bold, FontSize = 12 });
                    paraFooter.Inlines.Add(new LineBreak());
                    
                    // Card & Cash (money after ':' in Id_Game)
                    var Total_Card_Money = 0;
                    var Total_Cash_Money = 0;
                    // Card and cash here come from the amount after ':' in Id_Game, not from
                    // Total_Price. A record with Play_Date set counts as card, otherwise as cash.
                    // For example, "3/12:150000" with Play_Date set adds 150,000 to card.
                    foreach (var a in accumulatesGroup)
                    {
                        if (a.Id_Game.Contains(":"))
                        {
                            var parts = a.Id_Game.Split(':');
                            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                            {
                                int money = int.Parse(parts[1]);
                                if (a.Play_Date != null) Total_Card_Money += money;
                                else Total_Cash_Money += money;
                            }
                        }
                    }
                    paraFooter.Inlines.Add($"Tiền CK: {Total_Card_Money:n0}");
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add($"Tiền Mặt: {Total_Cash_Money:n0}");
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraFooter);
                    #endregion

                    #region Section 5: Footer (Input)
                    // === Footer Input Section ===
                    var paraFooterInput = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left };
                    paraFooterInput.Inlines.Add(new Run("THÔNG TIN NHẬP CỦA CA") { FontWeight = FontWeights.Bold });
                    paraFooterInput.Inlines.Add(new LineBreak());
                    // The amounts and note typed in the window are printed as entered, so the slip
                    // shows the counted figures next to the computed ones. The note line appears
                    // only when the note is non-empty.
                    paraFooterInput.Inlines.Add($"Tiền Mặt: {Current_Money:n0}");
                    paraFooterInput.Inlines.Add(new LineBreak());
                    paraFooterInput.Inlines.Add($"Tiền Thẻ: {Current_Wallet_Money:n0}");
                    paraFooterInput.Inlines.Add(new LineBreak());
                    
                    if (!string.IsNullOrEmpty(Checkout_Note)) 
                    {
                        paraFooterInput.Inlines.Add($"Ghi Chú: {Checkout_Note}");
                        paraFooterInput.Inlines.Add(new LineBreak());
                    }
                    
                    paraFooterInput.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraFooterInput);
                    #endregion

                    // Footer
                    var footer = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    footer.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                    footer.Inlines.Add(new LineBreak());
                    footer.Inlines.Add(new Run("http://shop.example - 0900.00.000") { FontSize = 10 });

                    section.Blocks.Add(footer);

                    // The single section holds every block in the order added, so rearranging the
                    // Add calls reorders the printed slip.
                    doc.Blocks.Add(section);
                    return doc;
                }
            }
            catch (Exception ex)
            {
                // Any failure while building, such as a missing club row or a bad id, shows a
                // message and returns null to the caller.
                MessageBox.Show($"Lỗi tạo phiếu giao ca: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }



        /// <summary>
        /// Builds the end-of-day slip from its own context. It covers the final shift from the last
        /// handover to the capped end, then adds optional after-closing sales, club-wide totals for
        /// the whole working day and the typed amounts. It returns null after a message on any
        /// error.
        /// </summary>
        private FlowDocument CreateFlowDocument(
            String Title, 
            String Printer_Name, 
            Infomation_CheckOut_Money Result_Money, 
            Infomation_CheckOut_Money Result_Money_Staff, 
            Int32 Input_Order_Money, 
            Int32 Total_Money_Up, 
            Int32 Input_Product_Money)
        {
            var doc = new FlowDocument();
            try
            {
                using (var context = new BilliardsDatabaseEntities())
                {
                    var clubInfo = context.Club_Info.SingleOrDefault();
                    string Name_Club = clubInfo?.Club_Name ?? "";
                    int Club_Logo = (clubInfo != null && clubInfo.Club_Logo != null) 
                        ? Convert.ToInt32(clubInfo.Club_Logo) 
                        : 0;

                    // Dynamic Size
                    double Size = (Club_Logo == 0) ? 270 : 165;
                    int LineLength = (Club_Logo == 0) ? 44 : 32;

                    doc.PageWidth = Size;
                    doc.ColumnWidth = Size;
                    doc.MaxPageWidth = Size;
                    doc.FontWeight = FontWeights.SemiBold;
                    doc.PagePadding = new Thickness(3);
                    doc.ColumnGap = 0;
                    doc.FontFamily = new FontFamily("Courier New");

                    var section = new Section();

                    // === Calculation Logic ===
                     CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                    var Start_Time = clubInfo.Start_Time.Value.TimeOfDay;
                    var End_Time = clubInfo.End_Time.Value.TimeOfDay;
                    
                    // Same anchor-date rule as FinishCheckOut_Command, so the slip's window
                    // matches the one the command used for its totals.
                    var Current_DateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                    DateTime Check_Date;
                    // Day Shift Logic
                    if (Current_DateTime.TimeOfDay <= End_Time)
                    {
                        // Night Shift
                        Check_Date = Current_DateTime.AddDays(-1).Date;
                    }
                    else
                    {
                        if (Current_DateTime.TimeOfDay < Start_Time)
                        {
                            Check_Date = Current_DateTime.AddDays(-1).Date;
                        }
                        else
                        {
                            Check_Date = Current_DateTime.Date;
                        }
                    }

                    DateTime startDateTime = Check_Date + Start_Time;
                    DateTime endDateTime = Check_Date.AddDays(1) + End_Time;
                      // isNextDay2 is true when the run comes after the window's closing time. It
                      // caps the shift end, widens the handover search and enables the
                      // after-closing section.
                      bool isNextDay2 = Current_DateTime > endDateTime; // Current time is after the end of the working day
                      
                      // Get Last Checkout Point
                      var lastCheckout = context.CheckOut_Historys
                          .Where(c => c.Created_Date >= startDateTime && c.Created_Date <= endDateTime)
                          .OrderByDescending(c => c.Created_Date).FirstOrDefault();
                      // Mirrors the command's fallback: with no handover before closing, one saved
                      // between closing and now is accepted as the shift start.
                      if (lastCheckout == null && isNextDay2)
                      {
                          lastCheckout = context.CheckOut_Historys
                              .Where(c => c.Created_Date >= startDateTime && c.Created_Date <= Current_DateTime)
                              .OrderByDescending(c => c.Created_Date).FirstOrDefault();
                      }
                      
                    // Without any handover the shift starts at opening time, though
                    // FinishCheckOut_Command stops earlier in that case.
                    DateTime startCheckDateTime = (lastCheckout != null) ? lastCheckout.Created_Date.Value : startDateTime;

                    // === Header: CLUB Name and Title ===
                    var paraHeader = new Paragraph
                    {
                         FontSize = 13, Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold
                    };
                    paraHeader.Inlines.Add(new Run(Name_Club.ToUpper()));
                    paraHeader.Inlines.Add(new LineBreak());
                    paraHeader.Inlines.Add(new Run(Title) { FontSize = 14 });
                    paraHeader.Inlines.Add(new LineBreak());
                    paraHeader.Inlines.Add(new Run(Current_DateTime.ToString("dd/MM/yyyy HH:mm")) { FontSize = 11, FontWeight = FontWeights.Normal });
                    
                    // === Staff Info ===
                    var paraStaff = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 3, 0, 3), TextAlignment = TextAlignment.Left
                    };
                    paraStaff.Inlines.Add($"Người Giao: {Printer_Name}");
                    paraStaff.Inlines.Add(new LineBreak());
                    paraStaff.Inlines.Add($"Người Nhận: {Selected_User_Sale_Item?.Real_Name ?? "N/A"}");
                    paraStaff.Inlines.Add(new LineBreak());
                    // The printed range ends at closing when the run is after hours, otherwise at
                    // the current time, matching endCheckDateTime below.
                    paraStaff.Inlines.Add($"Thời gian ca: {startCheckDateTime:dd/MM HH:mm} - {(isNextDay2?endDateTime:Current_DateTime):dd/MM HH:mm}");
                    paraStaff.Inlines.Add(new LineBreak());
                    paraStaff.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));

                    section.Blocks.Add(paraHeader);
                    section.Blocks.Add(paraStaff);

                    // === Game & Product Income Section (Detailed) ===
                    DateTime endCheckDateTime = isNextDay2 ? endDateTime : Current_DateTime;
                    
                    // Get Accumulates for the shift
                    var accumulatesGroup = context.Accumulates
                        .Where(c => c.Created_Date >= startCheckDateTime && c.Created_Date <= endCheckDateTime).ToList();

                    // Same per-record tax-and-rounding rule as the handover slip, over records
                    // from the shift start to endCheckDateTime.
                    int Accumulate_Total_Game = accumulatesGroup.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Game.GetValueOrDefault() + a.Taxt_Game.GetValueOrDefault()));
                    int Accumulate_Total_Product = accumulatesGroup.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Product.GetValueOrDefault() + a.Taxt_Product.GetValueOrDefault()));
                    int Accumulate_Discount_Game = accumulatesGroup.Sum(a => a.Discount.GetValueOrDefault());
                    int Accumulate_Discount_Product = accumulatesGroup.Sum(a => a.Discount_Product.GetValueOrDefault());

                    // Count distinct games from Accumulates within shift
                    var shiftAccGameStr = new List<int>();
                    foreach (var acc in accumulatesGroup)
                    {
                        if (acc.Id_Game.Contains(":"))
                        {
                            var parts = acc.Id_Game.Split(':');
                            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                            {
                                var p0 = parts[0].Split('/');
                                if (p0.Length > 0 && !string.IsNullOrEmpty(p0[0]))
                                {
                                    shiftAccGameStr.AddRange(p0[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));
                                }
                            }
                        }
                    }
                    int Accumulate_Distinct_Game_Count = shiftAccGameStr.Distinct().Count();
                    
                    // Accumulate Card/Cash logic from Accumulates
                    int Revenue_Card = accumulatesGroup.Where(a => a.Play_Date != null).Sum(a => a.Total_Price.GetValueOrDefault());
                    // On this slip, card and cash split each record's Total_Price by whether
                    // Play_Date is set. The handover slip instead reads the amount after ':' in
                    // Id_Game.
                    int Revenue_Cash = accumulatesGroup.Where(a => a.Play_Date == null).Sum(a => a.Total_Price.GetValueOrDefault());
                    
                    var Game_Memo = "";
                    var paraGame1 = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraGame1.Inlines.Add(new Run("TIỀN GIỜ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraGame1.Inlines.Add(new LineBreak());
                    Game_Memo = (Club_Logo == 0) ?
                            string.Format("Tiền Giờ: {0:n0}", Accumulate_Total_Game).PadRight(20) + string.Format("| Giảm Giờ: {0:n0}", Accumulate_Discount_Game) :
                            string.Format("TG: {0:n0}", Accumulate_Total_Game).PadRight(16) + string.Format("| GG: {0:n0}", Accumulate_Discount_Game);
                    paraGame1.Inlines.Add(Game_Memo);
                    paraGame1.Inlines.Add(new LineBreak());
                    paraGame1.Inlines.Add($"  Gồm {Accumulate_Distinct_Game_Count} Games");
                    paraGame1.Inlines.Add(new LineBreak());
                    paraGame1.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraGame1);

                    // === Product Money Section (Aggregated, no categories) ===
                    var paraProduct = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraProduct.Inlines.Add(new Run("TIỀN ĐỒ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraProduct.Inlines.Add(new LineBreak());
                    
                    string Product_Memo = (Club_Logo == 0) ?
                        string.Format("Tiền Đồ: {0:n0}", Accumulate_Total_Product).PadRight(20) + string.Format("| Giảm Đồ: {0:n0}", Accumulate_Discount_Product) :
                        string.Format("TĐ: {0:n0}", Accumulate_Total_Product).PadRight(16) + string.Format("| GĐ: {0:n0}", Accumulate_Discount_Product);
                    paraProduct.Inlines.Add(Product_Memo);
                    paraProduct.Inlines.Add(new LineBreak());
                    
                    // Product Breakdown logic
                    var shiftAccProdStr = new List<int>();
                    foreach (var acc in accumulatesGroup)
                    {
                        if (acc.Id_Game.Contains(":"))
                        {
                            var parts = acc.Id_Game.Split(':');
                            if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                            {
                                var p0 = parts[0].Split('/');
                                if (p0.Length > 1 && !string.IsNullOrEmpty(p0[1]))
                                {
                                     shiftAccProdStr.AddRange(p0[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));                               }
                            }
                        }
                    }
                    // Products sold in the final shift are resolved from the order ids after the
                    // slash, grouped by name and listed by summed quantity, largest first.
                    var groupedShiftProds = context.Ouput_Orders.Where(o => shiftAccProdStr.Contains(o.Id)).GroupBy(o => o.Product_Name).Select(g => new { ProductName = g.Key, Quantity = g.Sum(x => x.Product_Quantity) }).OrderByDescending(x => x.Quantity).ToList();
                    foreach(var prod in groupedShiftProds)
                    {
                        paraProduct.Inlines.Add($"  {prod.Quantity}x {prod.ProductName}");
                        paraProduct.Inlines.Add(new LineBreak());
                    }
                    if (groupedShiftProds.Count == 0)
                    {
                        paraProduct.Inlines.Add(new Run("  (Chưa có sản phẩm nào)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
                        paraProduct.Inlines.Add(new LineBreak());
                    }
                    paraProduct.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraProduct);

                    // === Finishing Product Money Section (Input Orders) ===
                    var inputOrders = context.Input_Orders.Where(i => i.Created_Date >= startCheckDateTime && i.Created_Date <= endCheckDateTime).ToList();
                    
                    // Grouping for Display (Qty, Name, Amount)
                    var groupedFinishProducts = inputOrders
                        .GroupBy(i => i.Product_Name)
                        .Select(g => new { 
                            ProductName = g.Key, 
                            Quantity = g.Sum(x => x.Product_Quantity),
                            TotalPrice = g.Sum(x => x.Price_Order)
                        })
                        .OrderByDescending(x => x.Quantity)
                        .ToList();

                    var Total_Product_Inc_Tax = groupedFinishProducts.Sum(x => x.TotalPrice.GetValueOrDefault());

                    var paraProductFinish = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left
                    };
                    paraProductFinish.Inlines.Add(new Run("MUA ĐỒ CỦA CA") { FontWeight = FontWeights.Bold });
                    paraProductFinish.Inlines.Add(new LineBreak());
                    paraProductFinish.Inlines.Add($"Mua Đồ: {Total_Product_Inc_Tax:n0}");
                    paraProductFinish.Inlines.Add(new LineBreak());
                    
                    foreach(var prod in groupedFinishProducts)
                    {
                        // Format: {Qty}x {Name}
                        paraProductFinish.Inlines.Add($"  {prod.Quantity}x {prod.ProductName}");
                        paraProductFinish.Inlines.Add(new LineBreak());
                    }
                    if (groupedFinishProducts.Count == 0)
                    {
                        paraProductFinish.Inlines.Add(new Run("  (Chưa mua hàng nào)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
                        paraProductFinish.Inlines.Add(new LineBreak());
                    }
                    paraProductFinish.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    
                    section.Blocks.Add(paraProductFinish);
                    // === Footer: Total Summary (From Accumulates) ===
                    var paraFooter = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Left };
                    
                    // Here total revenue is rounded record by record through RoundUpToThousand
                    // before summing. The card and cash lines that follow are not rounded.
                    int Total_Revenue_All_Shift = accumulatesGroup.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Price.GetValueOrDefault()));

                    paraFooter.Inlines.Add(new Run("TỔNG KẾT CA") { FontWeight = FontWeights.Bold });
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add(new Run($"Tổng Doanh Thu: {Total_Revenue_All_Shift:n0}") { FontWeight = FontWeights.Bold, FontSize = 12 });
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add($"Tiền CK: {Revenue_Card:n0}");
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add($"Tiền Mặt: {Revenue_Cash:n0}");
                    paraFooter.Inlines.Add(new LineBreak());
                    paraFooter.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraFooter);

                    // === Next Day Budget (If any) ===
                    if (isNextDay2 && Total_Money_Up > 0)
                    {
                     // Shown only after closing and only when the value passed as Total_Money_Up
                     // is positive; from FinishCheckOut_Command, that value is the after-closing
                     // sales total. Records strictly after closing up to now are broken down the
                     // same way as the shift.
                     var accumulatesNextDay = context.Accumulates.Where(c => c.Created_Date > endDateTime && c.Created_Date <= Current_DateTime).ToList();

                     // Calc Next Day Breakdown
                     int Next_Game = accumulatesNextDay.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Game.GetValueOrDefault() + a.Taxt_Game.GetValueOrDefault()));
                     int Next_Prod = accumulatesNextDay.Sum(a => DetailTableNewVersionViewModel.RoundUpToThousand(a.Total_Product.GetValueOrDefault() + a.Taxt_Product.GetValueOrDefault()));
                     int Next_Card = accumulatesNextDay.Where(a => a.Play_Date != null).Sum(a => a.Total_Price.GetValueOrDefault());
                     int Next_Cash = accumulatesNextDay.Where(a => a.Play_Date == null).Sum(a => a.Total_Price.GetValueOrDefault());
                     
                     // Next Day Game Distinct
                     var nextDayAccGames = new List<int>();
                         foreach (var acc in accumulatesNextDay)
                         {
                             if (acc.Id_Game.Contains(":")) {
                             var parts = acc.Id_Game.Split(':');
                             if(parts.Length > 0) {
                                 var sub = parts[0].Split('/');
                                 // Entries here are parsed even when the part before ':' is empty.
                                 // An empty list yields no ids once blank entries are filtered.
                                 if(sub.Length > 0) nextDayAccGames.AddRange(sub[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));
                             }
                         }
                     }
                     int Next_Distinct_Games = nextDayAccGames.Distinct().Count();

                     // Next Day Products Breakdown
                     var nextDayProdIds = new List<int>();
                     foreach (var acc in accumulatesNextDay)
                     {
                         if (acc.Id_Game.Contains(":"))
                         {
                             var parts = acc.Id_Game.Split(':');
                             if(parts.Length > 0) {
                                 var sub = parts[0].Split('/');
                                 // Order ids after the slash are collected only when a slash is
                                 // present.
                                 if(sub.Length > 1)
                                 nextDayProdIds.AddRange(sub[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse));
                             }
                         }
                     }
                     // The same Contains filter turns after-closing order ids into product names
                     // and summed quantities.
                     var groupedNextProds = context.Ouput_Orders
                         .Where(o => nextDayProdIds.Contains(o.Id))
                         .GroupBy(o => o.Product_Name)
                         .Select(g => new { ProductName = g.Key, Quantity = g.Sum(x => x.Product_Quantity) })
                         .OrderByDescending(x => x.Quantity).ToList();

                         var paraNextDay = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Left };
                         paraNextDay.Inlines.Add(new Run("TIỀN NGÀY HÔM SAU") { FontWeight = FontWeights.Bold, Foreground = Brushes.DarkOrange });
                         paraNextDay.Inlines.Add(new Run($" ({endDateTime:HH:mm}-{Current_DateTime:HH:mm})") { FontSize = 9, FontStyle = FontStyles.Italic });
                         paraNextDay.Inlines.Add(new LineBreak());
                         paraNextDay.Inlines.Add($"Tiền Giờ: {Next_Game:n0}");
                         paraNextDay.Inlines.Add(new LineBreak());
                     paraNextDay.Inlines.Add($"  Gồm {Next_Distinct_Games} Games");
                     paraNextDay.Inlines.Add(new LineBreak());
                     paraNextDay.Inlines.Add($"Tiền Đồ: {Next_Prod:n0}");
                     paraNextDay.Inlines.Add(new LineBreak());
                     foreach(var prod in groupedNextProds)
                     {
                         paraNextDay.Inlines.Add($"  {prod.Quantity}x {prod.ProductName}");
                         paraNextDay.Inlines.Add(new LineBreak());
                     }
                     // The bold total prints the passed-in Total_Money_Up, not the sum of the game
                     // and product figures above it.
                     paraNextDay.Inlines.Add(new Run($"Tổng: {Total_Money_Up:n0}") { FontWeight = FontWeights.Bold });
                         paraNextDay.Inlines.Add(new LineBreak());
                         paraNextDay.Inlines.Add($"Tiền CK: {Next_Card:n0}");
                         paraNextDay.Inlines.Add(new LineBreak());
                         paraNextDay.Inlines.Add($"Tiền Mặt: {Next_Cash:n0}");
                         paraNextDay.Inlines.Add(new LineBreak());
                         paraNextDay.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                         
                         section.Blocks.Add(paraNextDay);
                    }

                    // === Footer: Club Wide Finance ===
                    // Calculate Club Wide (All Accumulates)
                    var allAccumulates = context.Accumulates
                        .Where(c => c.Created_Date >= startDateTime && c.Created_Date <= endDateTime).ToList();
                    
                    // The club-wide block covers the whole working day from opening to closing,
                    // regardless of handovers. It includes every staff's sales and purchases.
                    int All_Total_Price = allAccumulates.Sum(a => a.Total_Price.GetValueOrDefault());
                    int All_Card = allAccumulates.Where(a => a.Play_Date != null).Sum(a => a.Total_Price.GetValueOrDefault());
                    int All_Cash = allAccumulates.Where(a => a.Play_Date == null).Sum(a => a.Total_Price.GetValueOrDefault());
                    // The rows are loaded first and summed in memory, with null prices counting as
                    // zero.
                    int All_Input = context.Input_Orders
                        .Where(i => i.Created_Date >= startDateTime && i.Created_Date <= endDateTime)
                        .ToList().Sum(i => i.Price_Order.GetValueOrDefault());

                    var paraClubWide = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Left };
                    paraClubWide.Inlines.Add(new Run("TỔNG KẾT TOÀN CLB") { FontWeight = FontWeights.Bold });
                    paraClubWide.Inlines.Add(new LineBreak());
                    paraClubWide.Inlines.Add(new Run($"Tổng Doanh Thu: {All_Total_Price:n0}") { FontWeight = FontWeights.Bold, FontSize = 12 });
                    paraClubWide.Inlines.Add(new LineBreak());
                    paraClubWide.Inlines.Add($"Tiền CK: {All_Card:n0}");
                    paraClubWide.Inlines.Add(new LineBreak());
                    paraClubWide.Inlines.Add($"Tiền Mặt: {All_Cash:n0}");
                    paraClubWide.Inlines.Add(new LineBreak());
                    paraClubWide.Inlines.Add($"Mua Đồ: {All_Input:n0}");
                    paraClubWide.Inlines.Add(new LineBreak());
                    paraClubWide.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraClubWide);

                    // === Footer Input Section ===
                    var paraFooterInput = new Paragraph { FontSize = 11, Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Left };
                    paraFooterInput.Inlines.Add(new Run("THÔNG TIN NHẬP") { FontWeight = FontWeights.Bold });
                    paraFooterInput.Inlines.Add(new LineBreak());
                    // The typed cash, card amount and optional note end the slip before the fixed
                    // footer.
                    paraFooterInput.Inlines.Add($"Tiền Mặt: {Current_Money:n0}");
                    paraFooterInput.Inlines.Add(new LineBreak());
                    paraFooterInput.Inlines.Add($"Tiền Thẻ: {Current_Wallet_Money:n0}");
                    paraFooterInput.Inlines.Add(new LineBreak());
                    if (!string.IsNullOrEmpty(Checkout_Note)) 
                    {
                        paraFooterInput.Inlines.Add($"Ghi Chú: {Checkout_Note}");
                        paraFooterInput.Inlines.Add(new LineBreak());
                    }
                    paraFooterInput.Inlines.Add(BillPrintingHelpers.CreateBreakLine(LineLength));
                    section.Blocks.Add(paraFooterInput);

                    // Footer
                    var footer = new Paragraph
                    {
                        FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    footer.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                    footer.Inlines.Add(new LineBreak());
                    footer.Inlines.Add(new Run("http://shop.example - 0900.00.000") { FontSize = 10 });

                    section.Blocks.Add(footer);
                    doc.Blocks.Add(section);
                    return doc;
                }
            }
            catch (Exception ex)
            {
                // On any error, the message names the day-end slip and null goes back to
                // FinishCheckOut_Command.
                MessageBox.Show($"Lỗi tạo phiếu kết thúc: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }


        /// <summary>
        /// Clears the receiver, both amounts and the note. With Selected_User_Sale_Item null, both
        /// commands report themselves disabled.
        /// </summary>
        public void ResetAllInput()
        {
            Selected_User_Sale_Item = null;
            Current_Money = 0;
            Current_Wallet_Money = 0;
            Checkout_Note = null;
        }
        /// <summary>
        /// Totals Accumulate rows created between the two bounds, both inclusive. Each row's
        /// Id_Game is split as "gameIds/orderIds:amount". Order ids are looked up in Ouput_Orders
        /// for product money; the amount goes to card when Play_Date is set and to cash otherwise;
        /// amount minus product money becomes game money. Id_Staff 0 means all staff.
        /// </summary>
        public Infomation_CheckOut_Money Get_Total_Money_From_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int? Id_Staff)
        {
            // COUNTER22 counts processed records. The other accumulators map to the result: tUDG
            // to cash, Tong_Tien_Trước to card, tUP to game, Tong_Tien_Tra_Sau to product, tDG to
            // the overall amount, and Tong_Tien_Tu_ACCC to the A_Minus sum.
            Int32 COUNTER22 = 0;
            Int32 tUDG = 0;
            Int32 tUP = 0;
            Int32 tDG = 0;
            Int32 Tong_Tien_Tra_Sau = 0;
            Int32 Tong_Tien_Giam_Gio = 0;
            Int32 Tong_Tien_Giam_San_Pham = 0;
            Int32 Tong_Tien_Trước = 0;
            Int32 Tong_Tien_Tu_ACCC = 0;

            ObservableCollection<Accumulate> accumulates;
            // Id_Staff 0 drops the staff filter; any other value keeps only records whose Id_Staff
            // equals it. Ordering by Play_Paid does not change any sum.
            if (Id_Staff == 0)
            {
                accumulates = new ObservableCollection<Accumulate>(DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).OrderByDescending(c => c.Play_Paid));
            }
            else
            {
                accumulates = new ObservableCollection<Accumulate>(DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Staff == Id_Staff).OrderByDescending(c => c.Play_Paid));
            }

            // One try surrounds the whole loop. An exception on any record stops processing and
            // shows a message, and the totals gathered up to that record are still returned.
            try
            {
                foreach (Accumulate accumulate in accumulates)
                {
                    COUNTER22++;
                    Int32 Id_Accumulate = accumulate.Id;
                    Int32 Total_Income = 0;
                    Int32 Total_Income_Product = 0;
                    Int32 Total_Income_With_Product = 0;

                    // Rows whose Id_Game lacks ':' are skipped entirely and add neither money nor
                    // discounts.
                    if (accumulate.Id_Game.Contains(":"))
                    {
                        var MergerString = accumulate.Id_Game.Split(':');
                        if (MergerString.Length != 0)
                        {
                            if (MergerString[0].Length != 0)
                            {
                                String accumulate_ProductString = MergerString[0];
                                var Split_ProductString = accumulate_ProductString.Split('/');
                                // The part before ':' must contain a slash; without one, index 1
                                // is out of range and the loop ends through the catch. An empty
                                // order list after the slash is skipped.
                                if (Split_ProductString[1].Length != 0)
                                {
                                    var FlatArray = Split_ProductString[1].Split(',');
                                    for (int i6 = 0; i6 < FlatArray.Length; i6++)
                                    {
                                        // Each order id is looked up with its own query, and ids
                                        // with no matching row are ignored. Each row found adds
                                        // its Product_Price to both the record's product total and
                                        // the overall product total.
                                        int d_Id_Product = Convert.ToInt32(FlatArray[i6]);
                                        var singleOrder = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == d_Id_Product).SingleOrDefault();
                                        if (singleOrder != null)
                                        {
                                            Int32 d_Id_Customer = Convert.ToInt32(singleOrder.Id_Customer);

                                            Total_Income_Product += Convert.ToInt32(singleOrder.Product_Price);
                                            Tong_Tien_Tra_Sau += Convert.ToInt32(singleOrder.Product_Price);
                                        }
                                    }
                                }
                            }
                            // The amount after ':' is the record's paid total: with Play_Date set
                            // it counts as card, otherwise as cash. An empty amount leaves
                            // Total_Income_With_Product at zero.
                            if (MergerString[1].Length != 0)
                            {
                                if (accumulate.Play_Date != null)
                                {
                                    Tong_Tien_Trước += Convert.ToInt32(MergerString[1]);
                                }
                                else
                                {
                                    tUDG += Convert.ToInt32(MergerString[1]);
                                }
                                Total_Income_With_Product = Convert.ToInt32(MergerString[1]);
                            }
                        }

                        // Game money is the record's amount minus its product money. For
                        // "3,5/12,14:150000" with orders 12 and 14 priced 20,000 and 30,000,
                        // product money is 50,000 and game money is 100,000.
                        tUP += Total_Income_With_Product - Total_Income_Product;
                        // Tiền giảm giờ.
                        Tong_Tien_Giam_Gio += Convert.ToInt32(accumulate.Discount);
                        // Tiền giảm sản phẩm.
                        Tong_Tien_Giam_San_Pham += Convert.ToInt32(accumulate.Discount_Product);
                        // Tiền trả trước.
                        Tong_Tien_Tu_ACCC += Convert.ToInt32(accumulate.A_Minus);

                        // Every parsed record adds its full amount to tDG, which is returned as
                        // Total_Money_From_Accumulate_Money, the sales figure both commands use.
                        // An empty amount here makes Convert.ToInt32 throw into the catch.
                        tDG += Convert.ToInt32(MergerString[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception itself is not shown; the message only warns that the slip may be
                // computed wrongly.
                MessageBox.Show("Có lỗi rồi. Phiếu Gia Ca Có Thể Tính Sai Nhé !");
            }

            // The result is built after the loop in every case and carries whatever was summed
            // before any error.
            var Ket_Qua = new Infomation_CheckOut_Money
            {
                Total_Card_Money = Tong_Tien_Trước,
                Total_Cash_Money = tUDG,
                Total_Discount_Game_Money = Tong_Tien_Giam_Gio,
                Total_Discount_Product_Money = Tong_Tien_Giam_San_Pham,
                Total_Game_Money = tUP,
                Total_Product_Money = Tong_Tien_Tra_Sau,
                Total_Use_Accumulate_Money = Tong_Tien_Tu_ACCC,
                Total_Money_From_Accumulate_Money = tDG
            };
            return Ket_Qua;
        }

    }
}
