/*
 * Backs a settings screen with bindable copies of shop options, club details, printer routing
 * rows, one bank account, a print note, an employee discount event and test-data controls, and
 * writes each back through commands. WindowLoaded must run before the other commands, since it
 * assigns config and fills the lists they use. Data goes to three stores: the settings object read
 * and written by ConfigManager, entity tables reached through DataProvider.Ins.Data with
 * SaveChanges, and tables reached through DbCreator with SQL text built in place. Picked QR images
 * are copied into an Images folder under the working directory, and a bank catalogue arrives
 * asynchronously from a web API.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    /// <summary>
    /// Each property setter raises OnPropertyChanged with its own name written as a string, so
    /// renaming a property also needs that string changed or bound views stop updating.
    /// </summary>
    internal class AddFixedCostViewModels : BaseViewModels
    {
        /// <summary>
        /// Settings object assigned in WindowLoaded and shared by the employee-event, QR2 and
        /// club-info code. It stays null until that command runs, which is why the two
        /// employee-event commands test it in CanExecute.
        /// </summary>
        private AppConfig config;

        /// <summary>
        /// Turned on in WindowLoaded only when the first server account's name equals the literal
        /// tested there; every load resets it to false first.
        /// </summary>
        private bool _showPrintCategory;
        public bool showPrintCategory
        {
            get => _showPrintCategory;
            set { _showPrintCategory = value; OnPropertyChanged("showPrintCategory"); }
        }

        /// <summary>
        /// Copy count for a printer routing row; the add and edit commands turn a null here into 1
        /// before saving.
        /// </summary>
        private int? _Copy_Number;

        public int? Copy_Number
        {
            get { return _Copy_Number; }
            set { _Copy_Number = value; OnPropertyChanged("Copy_Number"); }
        }

        private bool _isDisplayNote;

        public bool isDisplayNote
        {
            get { return _isDisplayNote; }
            set { _isDisplayNote = value; OnPropertyChanged("isDisplayNote"); }
        }

        private bool _isDisplayNoPrint;

        public bool isDisplayNoPrint
        {
            get { return _isDisplayNoPrint; }
            set { _isDisplayNoPrint = value; OnPropertyChanged("isDisplayNoPrint"); }
        }

        //  tắt mở nút trả trà- trả hàng
        private bool _isReturnProduct;

        public bool isReturnProduct
        {
            get { return _isReturnProduct; }
            set { _isReturnProduct = value; OnPropertyChanged("isReturnProduct"); }
        }

        private bool _isTotalMoneyNotRound;

        public bool isTotalMoneyNotRound
        {
            get { return _isTotalMoneyNotRound; }
            set { _isTotalMoneyNotRound = value; OnPropertyChanged("isTotalMoneyNotRound"); }
        }

        private bool _isMinusInputMoney;

        public bool isMinusInputMoney
        {
            get { return _isMinusInputMoney; }
            set { _isMinusInputMoney = value; OnPropertyChanged("isMinusInputMoney"); }
        }

        private bool _isAllowInputCustomer;

        public bool isAllowInputCustomer
        {
            get { return _isAllowInputCustomer; }
            set { _isAllowInputCustomer = value; OnPropertyChanged("isAllowInputCustomer"); }
        }


        private bool _isPOSVAT;

        public bool isPOSVAT
        {
            get { return _isPOSVAT; }
            set { _isPOSVAT = value; OnPropertyChanged("isPOSVAT"); }
        }

        private bool _isUseCleaning;
        public bool isUseCleaning
        {
            get { return _isUseCleaning; }
            set { _isUseCleaning = value; OnPropertyChanged("isUseCleaning"); }
        }

        /// <summary>
        /// Backing fields for the club-info form. As the load and save code shows,
        /// _Club_Director_Phone holds the file name of the first QR image inside the Images folder,
        /// and _Club_Logo holds the selected paper-width id as text.
        /// </summary>
        private string _Club_Name;
        private string _Club_Address;
        private string _Club_Hotline;
        private string _Club_Director_Phone;
        private string _Club_Logo;
        private string _Txt_Note_Print;
        private string _Club_Website;

        private bool _isDisplayQR2;

        public bool isDisplayQR2
        {
            get { return _isDisplayQR2; }
            set { _isDisplayQR2 = value; OnPropertyChanged("isDisplayQR2"); }
        }


        public string Txt_Note_Print
        {
            get { return _Txt_Note_Print; }
            set { _Txt_Note_Print = value; OnPropertyChanged("Txt_Note_Print"); }
        }

        /// <summary>
        /// Mirrors Club_Info.Tax: loading sets it true when Tax is non-null and non-zero, and
        /// saving writes 1 or 0 back.
        /// </summary>
        private bool _isPrintTemp;

        public bool isPrintTemp
        {
            get { return _isPrintTemp; }
            set { _isPrintTemp = value; OnPropertyChanged("isPrintTemp"); }
        }

        private bool _roudUpOver1Cents;

        public bool roudUpOver1Cents
        {
            get { return _roudUpOver1Cents; }
            set { _roudUpOver1Cents = value; OnPropertyChanged("roudUpOver1Cents"); }
        }

        private bool _allowDiscountGame;

        public bool allowDiscountGame
        {
            get { return _allowDiscountGame; }
            set { _allowDiscountGame = value; OnPropertyChanged("allowDiscountGame"); }
        }
        private bool _allowMinusProduct;

        public bool allowMinusProduct
        {
            get { return _allowMinusProduct; }
            set { _allowMinusProduct = value; OnPropertyChanged("allowMinusProduct"); }
        }

        private int _serviceFeeGame;

        public int serviceFeeGame
        {
            get { return _serviceFeeGame; }
            set { _serviceFeeGame = value; OnPropertyChanged("serviceFeeGame"); }
        }

        private int _serviceFeeProduct;

        public int serviceFeeProduct
        {
            get { return _serviceFeeProduct; }
            set { _serviceFeeProduct = value; OnPropertyChanged("serviceFeeProduct"); }
        }

        private int _printCategory;

        public int printCategory
        {
            get { return _printCategory; }
            set { _printCategory = value; OnPropertyChanged("printCategory"); }
        }

        private bool _allowDiscountProduct;

        public bool allowDiscountProduct
        {
            get { return _allowDiscountProduct; }
            set { _allowDiscountProduct = value; OnPropertyChanged("allowDiscountProduct"); }
        }

        private bool _isEnabledDiscount;
        public bool isEnabledDiscount
        {
            get { return _isEnabledDiscount; }
            set { _isEnabledDiscount = value; OnPropertyChanged("isEnabledDiscount"); }
        }

        private bool _useFingerPrinter;

        public bool useFingerPrinter
        {
            get { return _useFingerPrinter; }
            set { _useFingerPrinter = value; OnPropertyChanged("useFingerPrinter"); }
        }

        private bool _isEnableQRWindow;

        public bool isEnableQRWindow
        {
            get { return _isEnableQRWindow; }
            set { _isEnableQRWindow = value; OnPropertyChanged("isEnableQRWindow"); }
        }

        private bool _isEnableQRPrint;

        public bool isEnableQRPrint
        {
            get { return _isEnableQRPrint; }
            set { _isEnableQRPrint = value; OnPropertyChanged("isEnableQRPrint"); }
        }

        private bool _isPrintBeforePayment;

        public bool isPrintBeforePayment
        {
            get { return _isPrintBeforePayment; }
            set { _isPrintBeforePayment = value; OnPropertyChanged("isPrintBeforePayment"); }
        }

        private BankingAccount _Selected_Banking_Account;

        public BankingAccount Selected_Banking_Account
        {
            get { return _Selected_Banking_Account; }
            // Choosing a saved account fills the edit form. The bank with the same name is looked
            // up in List_Banking and the account number and holder name are copied. If the
            // catalogue has not loaded yet or no bank matches, Selected_Banking keeps its previous
            // value; SingleOrDefault throws if two catalogue banks share the name.
            set { _Selected_Banking_Account = value; OnPropertyChanged("Selected_Banking_Account"); if (Selected_Banking_Account != null) { ObjectBanking ob = List_Banking?.Where(c => c.name == Selected_Banking_Account.name).SingleOrDefault(); if (ob != null) { Selected_Banking = ob; } accountNum = Selected_Banking_Account.accountNum; accountName = Selected_Banking_Account.accountName; } }
        }

        private ObservableCollection<BankingAccount> _List_Banking_Account;

        public ObservableCollection<BankingAccount> List_Banking_Account
        {
            get { return _List_Banking_Account; }
            set { _List_Banking_Account = value; OnPropertyChanged("List_Banking_Account"); }
        }

        private ObjectBanking _Selected_Banking;

        public ObjectBanking Selected_Banking
        {
            get { return _Selected_Banking; }
            set { _Selected_Banking = value; OnPropertyChanged("Selected_Banking"); }
        }


        /// <summary>
        /// Bank catalogue filled by LoadBankListAsync; null until that call succeeds.
        /// </summary>
        private List<ObjectBanking> _List_Banking;

        public List<ObjectBanking> List_Banking
        {
            get { return _List_Banking; }
            set { _List_Banking = value; OnPropertyChanged("List_Banking"); }
        }

        public List<string> _List_Printer_Name;

        /// <summary>
        /// Names of printers installed on this machine, rebuilt on each load and offered for
        /// routing rows.
        /// </summary>
        public List<string> List_Printer_Name
        {
            get { return _List_Printer_Name; }
            set { _List_Printer_Name = value; OnPropertyChanged("List_Printer_Name"); }
        }

        private Cus_Printer _Selected_Cus_Printer;

        public Cus_Printer Selected_Cus_Printer
        {
            get { return _Selected_Cus_Printer; }
            set
            {
                _Selected_Cus_Printer = value;
                OnPropertyChanged("Selected_Cus_Printer");
                // Choosing a routing row copies its printer name and area into the edit fields.
                // The area is looked up by id in List_Printer_Area, so a row whose area is absent
                // from the current list (ids 4 and 5 when those areas were not added) leaves
                // Selected_Area null, which disables Add and Edit.
                if (Selected_Cus_Printer != null)
                {
                    Selected_Printer_Name = Selected_Cus_Printer.Printer_Name;
                    Selected_Area = List_Printer_Area.Where(c => c.Id_Area == Convert.ToInt32(Selected_Cus_Printer.Printer_Area)).SingleOrDefault();
                }
            }
        }

        private Printer_Type _Selected_Printer_Item;

        public Printer_Type Selected_Printer_Item
        {
            get { return _Selected_Printer_Item; }
            set { _Selected_Printer_Item = value; OnPropertyChanged("Selected_Printer_Item"); }
        }

        /// <summary>
        /// Display rows built from Fixed_Cost records. Each row's Id is the Fixed_Cost key, which
        /// edit and delete use to find the record again.
        /// </summary>
        private ObservableCollection<Cus_Printer> _List_Cus_Printer;

        public ObservableCollection<Cus_Printer> List_Cus_Printer
        {
            get { return _List_Cus_Printer; }
            set { _List_Cus_Printer = value; OnPropertyChanged("List_Cus_Printer"); }
        }


        private Product_Area _Selected_Area;
        private ObservableCollection<Product_Area> _List_Printer_Area;

        /// <summary>
        /// The chosen area's Id_Area is what gets stored in Fixed_Cost.Reason_Price.
        /// </summary>
        public Product_Area Selected_Area
        {
            get { return _Selected_Area; }
            set { _Selected_Area = value; OnPropertyChanged("Selected_Area"); }
        }

        public ObservableCollection<Product_Area> List_Printer_Area
        {
            get { return _List_Printer_Area; }
            set { _List_Printer_Area = value; OnPropertyChanged("List_Printer_Area"); }
        }

        private string _Selected_Printer_Name;

        public string Selected_Printer_Name
        {
            get { return _Selected_Printer_Name; }
            set { _Selected_Printer_Name = value; OnPropertyChanged("Selected_Printer_Name"); }
        }


        private ObservableCollection<Printer_Type> _List_Printer;

        public ObservableCollection<Printer_Type> List_Printer
        {
            get { return _List_Printer; }
            set { _List_Printer = value; OnPropertyChanged("List_Printer"); }
        }

        private ObservableCollection<Fixed_Cost> _List_Reason;

        /// <summary>
        /// Fixed_Cost records loaded at startup. Add appends to it, but the grid shows
        /// List_Cus_Printer.
        /// </summary>
        public ObservableCollection<Fixed_Cost> List_Reason
        {
            get { return _List_Reason; }
            set { _List_Reason = value; OnPropertyChanged("List_Reason"); }
        }

        private DateTime _Start_Money_Time;

        /// <summary>
        /// Opening time. On load only its time of day is kept, moved onto today's date.
        /// </summary>
        public DateTime Start_Money_Time
        {
            get { return _Start_Money_Time; }
            set { _Start_Money_Time = value; OnPropertyChanged("Start_Money_Time"); }
        }

        private DateTime _End_Money_Time;

        public DateTime End_Money_Time
        {
            get { return _End_Money_Time; }
            set { _End_Money_Time = value; OnPropertyChanged("End_Money_Time"); }
        }

        private string _Reason_Name;

        /// <summary>
        /// Reset by the edit command after saving. The routing commands read Selected_Printer_Name
        /// and Selected_Area instead.
        /// </summary>
        public string Reason_Name
        {
            get { return _Reason_Name; }
            set { _Reason_Name = value; OnPropertyChanged("Reason_Name"); }
        }

        private int? _Reason_Price;

        public int? Reason_Price
        {
            get { return _Reason_Price; }
            set { _Reason_Price = value; OnPropertyChanged("Reason_Price"); }
        }


        private double? _Tax_Game;

        /// <summary>
        /// Nullable, so an empty box saves as null. Only the update branch of the club-info command
        /// copies these tax values to Club_Info.
        /// </summary>
        public double? Tax_Game
        {
            get { return _Tax_Game; }
            set { _Tax_Game = value; OnPropertyChanged("Tax_Game"); }
        }

        private double? _Tax_Product;

        public double? Tax_Product
        {
            get { return _Tax_Product; }
            set { _Tax_Product = value; OnPropertyChanged("Tax_Product"); }
        }

        public string Club_Name
        {
            get { return _Club_Name; }
            set { _Club_Name = value; OnPropertyChanged("Club_Name"); }
        }

        private string _image_QR;

        /// <summary>
        /// Full path of the first QR image, built from the Images folder under the working
        /// directory plus Club_Director_Phone; image_QR2 is built the same way from config.QR2Url.
        /// </summary>
        public string image_QR
        {
            get { return _image_QR; }
            set { _image_QR = value; OnPropertyChanged("image_QR"); }
        }
        private string _image_QR2;

        public string image_QR2
        {
            get { return _image_QR2; }
            set { _image_QR2 = value; OnPropertyChanged("image_QR2"); }
        }


        public string Club_Address
        {
            get { return _Club_Address; }
            set { _Club_Address = value; OnPropertyChanged("Club_Address"); }
        }

        private string _accountNum;

        /// <summary>
        /// Edit-form value for the bank account. The add, edit and delete CanExecute checks read
        /// it, so it must be non-blank for those commands to enable.
        /// </summary>
        public string accountNum
        {
            get { return _accountNum; }
            set { _accountNum = value; OnPropertyChanged("accountNum"); }
        }

        private string _accountName;

        public string accountName
        {
            get { return _accountName; }
            set { _accountName = value; OnPropertyChanged("accountName"); }
        }
        public string Club_Hotline
        {
            get { return _Club_Hotline; }
            set { _Club_Hotline = value; OnPropertyChanged("Club_Hotline"); }
        }

        public string Club_Director_Phone
        {
            get { return _Club_Director_Phone; }
            set { _Club_Director_Phone = value; OnPropertyChanged("Club_Director_Phone"); }
        }

        public string Club_Logo
        {
            get { return _Club_Logo; }
            set { _Club_Logo = value; OnPropertyChanged("Club_Logo"); }
        }

        public string Club_Website
        {
            get { return _Club_Website; }
            set { _Club_Website = value; OnPropertyChanged("Club_Website"); }
        }

        public ICommand Browse_Image_Command { get; set; }

        public ICommand Browse_Image_Command_2 { get; set; }
        public ICommand Delete_QR_Code_2 { get; set; }

        // ---- Khuyến mãi riêng cho nhân viên ----
        private string _EmpEventName;
        /// <summary>
        /// Fields of the single employee discount event kept in config.eventForEmp. LoadEmpEvents
        /// fills them, and SaveEmpEvent checks and writes them.
        /// </summary>
        public string EmpEventName
        {
            get => _EmpEventName;
            set { _EmpEventName = value; OnPropertyChanged("EmpEventName"); }
        }

        private int? _EmpEventProductPercent;
        /// <summary>
        /// SaveEmpEvent rejects null and accepts only 0 to 100 inclusive for both percentages.
        /// </summary>
        public int? EmpEventProductPercent
        {
            get => _EmpEventProductPercent;
            set { _EmpEventProductPercent = value; OnPropertyChanged("EmpEventProductPercent"); }
        }

        private int? _EmpEventGamePercent;
        public int? EmpEventGamePercent
        {
            get => _EmpEventGamePercent;
            set { _EmpEventGamePercent = value; OnPropertyChanged("EmpEventGamePercent"); }
        }

        private DateTime? _EmpEventStartDate;
        /// <summary>
        /// Only the date part is saved: the start becomes midnight and the end becomes the last
        /// second of its day.
        /// </summary>
        public DateTime? EmpEventStartDate
        {
            get => _EmpEventStartDate;
            set { _EmpEventStartDate = value; OnPropertyChanged("EmpEventStartDate"); }
        }

        private DateTime? _EmpEventEndDate;
        public DateTime? EmpEventEndDate
        {
            get => _EmpEventEndDate;
            set { _EmpEventEndDate = value; OnPropertyChanged("EmpEventEndDate"); }
        }


        private ObservableCollection<EmpCategoryItem> _List_Emp_Category = new ObservableCollection<EmpCategoryItem>();
        /// <summary>
        /// One checkbox row per menu category; the checked ids become the event's category list. It
        /// starts as an empty collection so bindings have a list before the window loads.
        /// </summary>
        public ObservableCollection<EmpCategoryItem> List_Emp_Category
        {
            get => _List_Emp_Category;
            set { _List_Emp_Category = value; OnPropertyChanged("List_Emp_Category"); }
        }

        public ICommand Save_Emp_Event_Command { get; set; }
        public ICommand Delete_Emp_Event_Command { get; set; }

        // ---- Dữ liệu giả lập (server/dev tool) ----
        private DateTime? _SimFromDate = new DateTime(2026, 6, 1);
        /// <summary>
        /// Date range for the generator. GenerateSimData refuses to run when either end is null.
        /// </summary>
        public DateTime? SimFromDate
        {
            get => _SimFromDate;
            set { _SimFromDate = value; OnPropertyChanged("SimFromDate"); }
        }

        private DateTime? _SimToDate = new DateTime(2026, 10, 19);
        public DateTime? SimToDate
        {
            get => _SimToDate;
            set { _SimToDate = value; OnPropertyChanged("SimToDate"); }
        }

        private int _SimMinDaily = 21000000;
        /// <summary>
        /// The daily amount bounds, game-percent bounds and monthly cap bounds are passed to the
        /// generator as entered. This class applies no range check to them.
        /// </summary>
        public int SimMinDaily
        {
            get => _SimMinDaily;
            set { _SimMinDaily = value; OnPropertyChanged("SimMinDaily"); }
        }

        private int _SimMaxDaily = 32000000;
        public int SimMaxDaily
        {
            get => _SimMaxDaily;
            set { _SimMaxDaily = value; OnPropertyChanged("SimMaxDaily"); }
        }

        private int _SimGamePercentMin = 60;
        public int SimGamePercentMin
        {
            get => _SimGamePercentMin;
            set { _SimGamePercentMin = value; OnPropertyChanged("SimGamePercentMin"); }
        }

        private int _SimGamePercentMax = 70;
        public int SimGamePercentMax
        {
            get => _SimGamePercentMax;
            set { _SimGamePercentMax = value; OnPropertyChanged("SimGamePercentMax"); }
        }

        private long _SimMonthCapMin = 750000000;
        public long SimMonthCapMin
        {
            get => _SimMonthCapMin;
            set { _SimMonthCapMin = value; OnPropertyChanged("SimMonthCapMin"); }
        }

        private long _SimMonthCapMax = 850000000;
        public long SimMonthCapMax
        {
            get => _SimMonthCapMax;
            set { _SimMonthCapMax = value; OnPropertyChanged("SimMonthCapMax"); }
        }

        private string _SimStatus;
        /// <summary>
        /// Shows progress and result text. The generator's callback writes here during a run, and
        /// the returned string or an error message replaces it at the end.
        /// </summary>
        public string SimStatus
        {
            get => _SimStatus;
            set { _SimStatus = value; OnPropertyChanged("SimStatus"); }
        }

        private bool _SimIsRunning;
        /// <summary>
        /// While true, CanExecute of both simulation commands returns false, which blocks a second
        /// run or a delete during generation.
        /// </summary>
        public bool SimIsRunning
        {
            get => _SimIsRunning;
            set { _SimIsRunning = value; OnPropertyChanged("SimIsRunning"); }
        }

        public ICommand Generate_Sim_Data_Command { get; set; }
        public ICommand Delete_Sim_Data_Command { get; set; }

        /// <summary>
        /// async void because a command invokes it, so every exception from the background task is
        /// caught here and none reaches the dispatcher. The flow checks the dates, waits for Yes on
        /// a warning dialog, snapshots the inputs, runs the generator on a thread-pool thread, then
        /// shows its returned text.
        /// </summary>
        private async void GenerateSimData()
        {
            if (!SimFromDate.HasValue || !SimToDate.HasValue)
            {
                MessageBox.Show("Vui lòng chọn Từ ngày và Đến ngày.");
                return;
            }

            var confirm = MessageBox.Show(
                "Tạo dữ liệu giả (Accumulates, Game_Orders, Ouput_Orders) vào DB hiện tại?\nChỉ dùng trên DB test.",
                "Dữ liệu giả lập", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Snapshot taken on the UI thread. The lambda below captures these locals rather than
            // reading bound properties from the worker, and later edits in the form do not affect
            // a run in progress.
            DateTime from = SimFromDate.Value;
            DateTime to = SimToDate.Value;
            int min = SimMinDaily;
            int max = SimMaxDaily;
            int gMin = SimGamePercentMin;
            int gMax = SimGamePercentMax;
            long capMin = SimMonthCapMin;
            long capMax = SimMonthCapMax;

            SimIsRunning = true;
            try
            {
                // The progress callback assigns SimStatus from the worker thread, and the returned
                // summary becomes the final status.
                SimStatus = await Task.Run(() => SimulatedDataGenerator.Generate(
                    from, to, min, max, capMin, capMax, gMin, gMax, msg => SimStatus = msg));
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, otherwise the outer
                // message.
                SimStatus = "Lỗi: " + (ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                // Runs after success and failure alike, so the simulation commands enable again.
                SimIsRunning = false;
            }
        }

        /// <summary>
        /// Same confirm, run and report pattern as GenerateSimData, calling
        /// SimulatedDataGenerator.DeleteAll on a thread-pool thread.
        /// </summary>
        private async void DeleteSimData()
        {
            var confirm = MessageBox.Show(
                "Xóa toàn bộ dữ liệu giả (Customer_Phone = TEST) cùng Game_Orders / Ouput_Orders đi kèm?",
                "Dữ liệu giả lập", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            SimIsRunning = true;
            try
            {
                SimStatus = await Task.Run(() => SimulatedDataGenerator.DeleteAll());
            }
            catch (Exception ex)
            {
                SimStatus = "Lỗi: " + (ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                SimIsRunning = false;
            }
        }

        /// <summary>
        /// Only the first saved event is shown. Every menu category becomes a checkbox row, checked
        /// when its Id is in that event's eventCategory. With no event, the selected list is empty,
        /// so every box starts unchecked and all text, percent and date fields become null.
        /// </summary>
        private void LoadEmpEvents()
        {
            var existing = config.eventForEmp?.FirstOrDefault();
            var selected = existing?.eventCategory ?? new List<int>();
            List_Emp_Category = new ObservableCollection<EmpCategoryItem>(
                DataProvider.Ins.Data.Menu_Categorys.ToList()
                    .Select(c => new EmpCategoryItem
                    {
                        Id = c.Id,
                        Name = c.Vn_Category_Name,
                        IsChecked = selected.Contains(c.Id)
                    }));

            EmpEventName = existing?.eventName;
            EmpEventProductPercent = existing?.eventProductPercent;
            EmpEventGamePercent = existing?.eventGamePercent;
            EmpEventStartDate = existing?.eventStartDate;
            // The end date is cut to its day because SaveEmpEvent stores it as the day's last
            // second. Showing only the date means a reload followed by a save keeps the same end
            // day.
            EmpEventEndDate = existing?.eventEndDate.Date;
        }

        /// <summary>
        /// The checks run in order (name, percentages, dates) and stop at the first failure with a
        /// message. On success the whole eventForEmp list is replaced by one event, so after a save
        /// only one employee event exists.
        /// </summary>
        private void SaveEmpEvent()
        {
            if (string.IsNullOrWhiteSpace(EmpEventName))
            {
                MessageBox.Show("Vui lòng nhập tên khuyến mãi cho nhân viên");
                return;
            }
            if (EmpEventProductPercent == null || EmpEventGamePercent == null ||
                EmpEventProductPercent < 0 || EmpEventProductPercent > 100 ||
                EmpEventGamePercent < 0 || EmpEventGamePercent > 100)
            {
                MessageBox.Show("Vui lòng nhập % giảm đồ và % giảm giờ từ 0 đến 100");
                return;
            }
            // A lifted > on nullable dates yields false when either side is null, so the explicit
            // null checks are what reject missing dates. A start later than the end is refused.
            if (EmpEventStartDate == null || EmpEventEndDate == null ||
                EmpEventStartDate > EmpEventEndDate)
            {
                MessageBox.Show("Vui lòng chọn ngày bắt đầu / kết thúc hợp lệ (bắt đầu phải trước hoặc cùng ngày kết thúc)");
                return;
            }
            // The existing event is read before the replacement so that its creation time survives
            // edits; a first save stamps the current clock time.
            var existing = config.eventForEmp?.FirstOrDefault();
            // Example: a start and end picked on the same day give a window from 00:00:00 to
            // 23:59:59 of that day, because the end date has one day added and one second removed.
            config.eventForEmp = new List<EventForEmp>
            {
                new EventForEmp
                {
                    eventName = EmpEventName.Trim(),
                    eventProductPercent = EmpEventProductPercent.Value,
                    eventGamePercent = EmpEventGamePercent.Value,
                    eventCategory = List_Emp_Category.Where(c => c.IsChecked).Select(c => c.Id).ToList(),
                    eventStartDate = EmpEventStartDate.Value.Date,
                    eventEndDate = EmpEventEndDate.Value.Date.AddDays(1).AddSeconds(-1),
                    eventCreatedDate = existing?.eventCreatedDate ?? PreciseClockService.Instance.CurrentTime.DateTime
                }
            };
            // Written out at once. eventForEmp is read again here only by the next load or delete.
            ConfigManager.SaveConfig(config);
            MessageBox.Show("Đã lưu khuyến mãi cho nhân viên");
        }

        /// <summary>
        /// Clears every event rather than just the first, saves, then reloads, so the form fields
        /// become null and every category box is unchecked.
        /// </summary>
        private void DeleteEmpEvent()
        {
            config.eventForEmp = new List<EventForEmp>();
            ConfigManager.SaveConfig(config);
            LoadEmpEvents();
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal: Bar's becomes
        /// Bar''s. A null stays null, and concatenating null into the command text gives an empty
        /// literal ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        public ICommand WindowLoaded { get; set; }

        public ICommand Add_Reason_Command { get; set; }
        public ICommand Add_Banking_Account { get; set; }
        public ICommand Edit_Banking_Account { get; set; }
        public ICommand Edit_Note_Print { get; set; }
        public ICommand Delete_Banking_Account { get; set; }
        public ICommand Edit_Reason_Command { get; set; }
        public ICommand Delete_Reason_Command { get; set; }

        public ICommand Update_Club_Info_Command { get; set; }

        public ICommand Delete_QR_Code { get; set; }

        /// <summary>
        /// The constructor only wires commands; no data loads until WindowLoaded executes. Apart
        /// from the employee-event pair, the commands that touch config have no guard for it being
        /// null, so they depend on that load having happened.
        /// </summary>
        public AddFixedCostViewModels()
        {
            Save_Emp_Event_Command = new RelayCommand<object>((p) => config != null, (p) => SaveEmpEvent());
            Delete_Emp_Event_Command = new RelayCommand<object>((p) => config != null, (p) => DeleteEmpEvent());
            Generate_Sim_Data_Command = new RelayCommand<object>((p) => !SimIsRunning, (p) => GenerateSimData());
            Delete_Sim_Data_Command = new RelayCommand<object>((p) => !SimIsRunning, (p) => DeleteSimData());
            // Enabled only when the bound parameter string is non-empty. It clears the stored QR
            // file name on the single Club_Info row and the bound path, but leaves the image file
            // in Images. With no Club_Info row nothing changes, and SingleOrDefault throws if the
            // table has more than one row.
            Delete_QR_Code = new RelayCommand<String>((p) =>
            {
                if (String.IsNullOrEmpty(p)) { return false; }
                return true;
            }, (p) =>
            {
                Club_Info ob = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                if (ob != null)
                {
                    ob.Club_Director_Phone = null;
                    DataProvider.Ins.Data.SaveChanges();
                    Club_Director_Phone = null;
                    image_QR = null;
                }
            });

            Delete_QR_Code_2 = new RelayCommand<String>((p) =>
            {
                if (String.IsNullOrEmpty(p)) { return false; }
                return true;
            }, (p) =>
            {
                // The second QR image lives in config rather than the database, so clearing QR2Url
                // and saving config is the whole delete.
                config.QR2Url = null;
                image_QR2 = null;
                ConfigManager.SaveConfig(config);
            });
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                // Reset before loading so that a reload hides the category option unless the
                // account check below turns it on again.
                showPrintCategory = false;
                // Assigned before LoadEmpEvents and the flag copies below, all of which read it.
                config = ConfigManager.LoadConfig();
                LoadEmpEvents();
                isEnabledDiscount = config.isEnabledDiscount;
                useFingerPrinter = config.useFingerPrinter;
                isEnableQRWindow = config.isEnableQRWindow;
                isPrintBeforePayment = config.isPrintBeforePayment;
                isEnableQRPrint = config.isEnableQRPrint;
                allowDiscountGame = config.allowDiscountGame;
                allowDiscountProduct = config.allowDiscountProduct;
                allowMinusProduct = config.allowMinusProduct;
                serviceFeeGame = config.serviceFeeGame;
                serviceFeeProduct = config.serviceFeeProduct;
                roudUpOver1Cents = config.roudUpOver1Cents;
                isUseCleaning = config.isUseCleaning;
                isDisplayNote = config.isDisplayNote;
                isDisplayNoPrint = config.isDisplayNoPrint;
                isTotalMoneyNotRound = config.isTotalMoneyNotRound;
                isAllowInputCustomer = config.isAllowInputCustomer;
                isMinusInputMoney = config.isMinusInputMoney;
                isReturnProduct = config.isReturnProduct;
                printCategory = config.printCategory;
                isDisplayQR2 = config.isDisplayQR2;
                isPOSVAT = config.isPOSVAT;
                // Starts false and becomes true only when the Club_Info row has a non-zero Tax.
                isPrintTemp = false;
                try
                {
                    // Path.Combine throws on a null QR2Url. The empty catch then leaves image_QR2
                    // with its previous value, so no new second QR path is shown.
                    image_QR2 = Path.Combine(Environment.CurrentDirectory + "\\Images\\", config.QR2Url);
                }
                catch (Exception) { }

                // Started without awaiting, so the form appears before the catalogue arrives.
                // List_Banking stays null until then, and the banking-account setter copes with
                // that through its null-conditional lookup.
                _ = Task.Run(() => LoadBankListAsync());

                List_Printer_Name = new List<string>();
                List_Cus_Printer = new ObservableCollection<Cus_Printer>();

                foreach (String printer in PrinterSettings.InstalledPrinters)
                {
                    List_Printer_Name.Add(printer);
                }

                // Txt_Note_Print is set only when the table has rows; with an empty table it keeps
                // the value it had.
                if (DbCreator.checkIfTableContainsData("NotePrint"))
                {
                    NotePrint nop = new NotePrint();
                    nop = DbCreator.selectNotePrint("NotePrint");
                    if (nop != null)
                    {
                        Txt_Note_Print = nop.name;
                    }
                    else
                    {
                        Txt_Note_Print = "";
                    }
                }

                // Reloaded from the DbCreator table. The add command enables only while this list
                // is empty, so this screen adds at most one account.
                List_Banking_Account = DbCreator.selectBankingAccount("BankingAccount");
                var accountName = DataProvider.Ins.Data.Server_Accounts.FirstOrDefault().Account_Name;
                // A match on this account-name literal turns on the print-category option; the
                // same literal also controls the extra areas further down.
                if (accountName == "tq3")
                {
                    showPrintCategory = true;
                }

                CultureInfo currCult = CultureInfo.CurrentCulture;
                // Today's date at midnight, obtained by formatting the clock's date as a short
                // date string and parsing it back with the same culture. Adding a stored time of
                // day to it moves that time onto today: a Start_Time of 08:30 on any earlier day
                // becomes 08:30 today.
                DateTime t = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), currCult.DateTimeFormat);

                Club_Info ob = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                // Both times default to now and are replaced only when a Club_Info row exists.
                End_Money_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                Start_Money_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                if (ob != null)
                {
                    if (ob.Tax != null && ob.Tax != 0) isPrintTemp = true;
                    Club_Name = ob.Club_Name;
                    Club_Address = ob.Club_Address;
                    Club_Hotline = ob.Club_Hotline;
                    Club_Director_Phone = ob.Club_Director_Phone;
                    Club_Logo = ob.Club_Logo;
                    Start_Money_Time = t + ob.Start_Time.Value.TimeOfDay;
                    End_Money_Time = t + ob.End_Time.Value.TimeOfDay;
                    Club_Website = ob.Club_Website;
                    Tax_Game = ob.Tax_Game;
                    Tax_Product = ob.Tax_Product;

                    try
                    {
                        // Builds the first QR path from the stored file name. A null name makes
                        // Path.Combine throw, and image_QR is left as it was.
                        image_QR = Path.Combine(Environment.CurrentDirectory + "\\Images\\", Club_Director_Phone);
                    }
                    catch (Exception) { }
                }

                // Two paper widths with ids 0 and 1. The chosen id is saved as text in
                // Club_Info.Club_Logo.
                List_Printer = new ObservableCollection<Printer_Type>();
                Printer_Type pt1 = new Printer_Type { Id = 0, Printer_Name = "Khổ K80" };
                Printer_Type pt2 = new Printer_Type { Id = 1, Printer_Name = "Khổ K57" };
                List_Printer.Add(pt1);
                List_Printer.Add(pt2);
                if (ob != null)
                {
                    // An empty or missing Club_Logo counts as id 0. Id 0 selects the first type
                    // and any other number selects the second, so a stored 1 and a stored 5 both
                    // pick it; non-numeric text makes Convert.ToInt32 throw.
                    int id = 0;
                    if (ob.Club_Logo == null || ob.Club_Logo == "") id = id;
                    else id = Convert.ToInt32(ob.Club_Logo);
                    if (id == pt1.Id) Selected_Printer_Item = pt1;
                    else Selected_Printer_Item = pt2;
                }

                // Area ids 0 to 3 are always offered. Ids 4 and 5 are added only for the account
                // name tested below.
                Product_Area pa1 = new Product_Area { Id_Area = 0, Name_Area = "Bar" };
                Product_Area pa2 = new Product_Area { Id_Area = 1, Name_Area = "Bếp" };
                Product_Area pa3 = new Product_Area { Id_Area = 2, Name_Area = "Thu Ngân" };
                Product_Area pa5 = new Product_Area { Id_Area = 3, Name_Area = "In Tem Nước" };
                Product_Area pa6 = new Product_Area { Id_Area = 4, Name_Area = "Tầng 3 Xanh Lá Đậm" };
                Product_Area pa7 = new Product_Area { Id_Area = 5, Name_Area = "Tầng 4 Xám" };

                List_Printer_Area = new ObservableCollection<Product_Area>();

                List_Printer_Area.Add(pa1);
                List_Printer_Area.Add(pa2);
                List_Printer_Area.Add(pa3);
                List_Printer_Area.Add(pa5);

                Server_Accounts sa = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();
                if (sa.Account_Name == "tq3")
                {
                    List_Printer_Area.Add(pa6);
                    List_Printer_Area.Add(pa7);
                }

                // Fixed_Cost rows serve as printer routing entries: Reason_Name holds the printer
                // name, Reason_Price holds the area id and Copy_Number holds the copies.
                List_Reason = new ObservableCollection<Fixed_Cost>(DataProvider.Ins.Data.Fixed_Cost);

                foreach (Fixed_Cost fc in List_Reason)
                {
                    Cus_Printer cp = new Cus_Printer();
                    cp.Id = fc.Id;
                    cp.Printer_Area = Convert.ToInt32(fc.Reason_Price);
                    cp.Printer_Name = fc.Reason_Name;
                    // A null copy count is shown as 1, the same default the add and edit commands
                    // apply.
                    cp.Copy_Number = fc.Copy_Number ?? 1;

                    // Maps the area id to its display name. An id outside 0 to 5 leaves
                    // Printer_Area_Name unset.
                    if (cp.Printer_Area == 0)
                    {
                        cp.Printer_Area_Name = "Bar";
                    }
                    else if (cp.Printer_Area == 1)
                    {
                        cp.Printer_Area_Name = "Bếp";
                    }
                    else if (cp.Printer_Area == 2)
                    {
                        cp.Printer_Area_Name = "Thu Ngân";
                    }
                    if (cp.Printer_Area == 3)
                    {
                        cp.Printer_Area_Name = "In Tem Nước";
                    }
                    if (cp.Printer_Area == 4)
                    {
                        cp.Printer_Area_Name = "Tầng 3 Xanh Lá Đậm";
                    }
                    if (cp.Printer_Area == 5)
                    {
                        cp.Printer_Area_Name = "Tầng 4 Xám";
                    }

                    List_Cus_Printer.Add(cp);

                }


            });

            Browse_Image_Command = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                try
                {
                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                    dialog.DefaultExt = ".jpg";
                    dialog.RestoreDirectory = true;
                    dialog.Filter = "All Image Files | *.*";
                    Nullable<bool> result = dialog.ShowDialog();
                    // Seconds since the Unix epoch, rounded to a whole number and appended to the
                    // chosen file name so that each pick copies under a new name. Picking qr.png
                    // when the count is 1700000000 stores qr.png1700000000, so the extension ends
                    // up before the number.
                    DateTime _initialDate = new DateTime(1970, 1, 1);
                    DateTime timeStamp = PreciseClockService.Instance.CurrentTime.DateTime;
                    double unixTimestamp = (timeStamp.Subtract(_initialDate)).TotalSeconds;
                    unixTimestamp = Convert.ToInt32(unixTimestamp);
                    // Cancelling the dialog gives false or null here, so nothing is copied or
                    // changed.
                    if (result == true)
                    {
                        string file = System.IO.Path.GetFileName(dialog.FileName);
                        string path = System.IO.Path.Combine(Environment.CurrentDirectory + "\\Images\\", file + unixTimestamp.ToString());
                        // Only the bound property holds the name at this point; it reaches
                        // Club_Info when Update_Club_Info_Command saves.
                        Club_Director_Phone = file + unixTimestamp.ToString();
                        image_QR = Path.Combine(Environment.CurrentDirectory + "\\Images\\", Club_Director_Phone);

                        // The copy is made after the name fields are set. If the copy throws, the
                        // fields already point to a file that was not created, and only the
                        // message is shown.
                        System.IO.File.Copy(dialog.FileName, path);

                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            Browse_Image_Command_2 = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                try
                {
                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                    dialog.DefaultExt = ".jpg";
                    dialog.RestoreDirectory = true;
                    dialog.Filter = "All Image Files | *.*";
                    Nullable<bool> result = dialog.ShowDialog();
                    DateTime _initialDate = new DateTime(1970, 1, 1);
                    DateTime timeStamp = PreciseClockService.Instance.CurrentTime.DateTime;
                    double unixTimestamp = (timeStamp.Subtract(_initialDate)).TotalSeconds;
                    unixTimestamp = Convert.ToInt32(unixTimestamp);
                    if (result == true)
                    {
                        string file = System.IO.Path.GetFileName(dialog.FileName);
                        string path = System.IO.Path.Combine(Environment.CurrentDirectory + "\\Images\\", file + unixTimestamp.ToString());
                        // Unlike the first image, the second QR name goes into config and is saved
                        // at once. The save comes after the copy, so if the copy throws, the file
                        // on disk keeps the old name while config.QR2Url in memory already holds
                        // the new one.
                        config.QR2Url = file + unixTimestamp.ToString();
                        image_QR2 = Path.Combine(Environment.CurrentDirectory + "\\Images\\", config.QR2Url);
                        System.IO.File.Copy(dialog.FileName, path);
                        ConfigManager.SaveConfig(config);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            Add_Banking_Account = new RelayCommand<object>((p) =>
            {
                // Enabled only when no account is stored yet, a catalogue bank is chosen and
                // accountNum is non-blank. The last two returns are both false, so every other
                // case disables it.
                if (List_Banking_Account.Count != 0) return false;
                if (Selected_Banking != null && !string.IsNullOrWhiteSpace(accountNum)) return true;
                if (string.IsNullOrWhiteSpace(accountNum)) return false;
                return false;
            },
           (p) =>
           {
               // The insert is skipped when the table already has a row, and the list is reloaded
               // either way. The bank's bin goes into accId and its code into accountCode.
               if (!DbCreator.checkIfTableContainsData("BankingAccount"))
               {
                   DbCreator.sqlCommand = "INSERT INTO BankingAccount (name,accountName,accountNum,accId,accountCode) values ('" + EscapeSql(Selected_Banking.name) + "','" + EscapeSql(accountName) + "','" + EscapeSql(accountNum) + "','" + Selected_Banking.bin + "','" + Selected_Banking.code + "')";
                   DbCreator.executeQuery(DbCreator.sqlCommand);
               }
               List_Banking_Account = DbCreator.selectBankingAccount("BankingAccount");
           });

            Edit_Banking_Account = new RelayCommand<object>((p) =>
            {
                // Needs a selected stored account, a chosen bank and a non-blank accountNum.
                if (Selected_Banking_Account == null) return false;
                if (Selected_Banking != null && !(accountNum.Trim() == "")) return true;
                if (accountNum.Trim() == "") return false;
                return false;
            },
           (p) =>
           {
               // Updates the row whose id matches the selected account; accountCode is not part of
               // this update.
               DbCreator.sqlCommand = "UPDATE BankingAccount SET name = '" + EscapeSql(Selected_Banking.name) + "',accountName='" + EscapeSql(accountName) + "',accountNum='" + EscapeSql(accountNum) + "',accId='" + Selected_Banking.bin + "' WHERE id='" + Selected_Banking_Account.id.ToString() + "'";
               DbCreator.executeQuery(DbCreator.sqlCommand);
               List_Banking_Account = DbCreator.selectBankingAccount("BankingAccount");
           });

            Edit_Note_Print = new RelayCommand<object>((p) => true,
           (p) =>
           {
               // Keeps a single note row: when the table has any data, the row with id 1 is
               // updated, otherwise a row is inserted.
               if (DbCreator.checkIfTableContainsData("NotePrint"))
               {
                   DbCreator.sqlCommand = "UPDATE NotePrint SET name = '" + EscapeSql(Txt_Note_Print) + "' WHERE id=1";
                   DbCreator.executeQuery(DbCreator.sqlCommand);
               }
               else
               {
                   DbCreator.sqlCommand = "INSERT INTO NotePrint (name) values ('" + EscapeSql(Txt_Note_Print) + "')";
                   DbCreator.executeQuery(DbCreator.sqlCommand);
               }

           });
            Delete_Banking_Account = new RelayCommand<object>((p) =>
            {
                // Uses the same enable test as edit, so the form must still show a bank and an
                // account number. The row is deleted by id and the list reloaded, and any error is
                // shown as a message.
                if (Selected_Banking_Account == null) return false;
                if (Selected_Banking != null && !(accountNum.Trim() == "")) return true;
                if (accountNum.Trim() == "") return false;
                return false;
            },
           (p) =>
           {
               try
               {
                   DbCreator.sqlCommand = "DELETE FROM BankingAccount WHERE id ='" + Selected_Banking_Account.id.ToString() + "'";
                   DbCreator.executeQuery(DbCreator.sqlCommand);
                   List_Banking_Account = DbCreator.selectBankingAccount("BankingAccount");
               }
               catch (Exception ex)
               {
                   MessageBox.Show(ex.Message);

               }
           });

            Add_Reason_Command = new RelayCommand<object>((p) =>
            {
                // Enabled once both a printer name and an area are chosen.
                if (Selected_Area == null || Selected_Printer_Name == null) return false;

                return true;
            },
            (p) =>
            {
                // A blank copy count becomes 1 and is written back to the bound property, so the
                // form shows the default that was used.
                if (Copy_Number == null) Copy_Number = 1;
                Fixed_Cost fx = new Fixed_Cost { Reason_Name = Selected_Printer_Name, Reason_Price = Selected_Area.Id_Area, Created_Date = PreciseClockService.Instance.CurrentTime.DateTime, Copy_Number = Copy_Number.Value };
                List_Reason.Add(fx);
                DataProvider.Ins.Data.Fixed_Cost.Add(fx);
                // SaveChanges must run before fx.Id is read below, because the key is filled in on
                // save. The display row needs that Id to find this record for later edit or
                // delete.
                DataProvider.Ins.Data.SaveChanges();
                // Clearing the selections empties the form and disables this command until both
                // are picked again.
                Selected_Area = null;
                Selected_Printer_Name = null;
                Cus_Printer cp = new Cus_Printer();
                cp.Id = fx.Id;
                cp.Printer_Area = Convert.ToInt32(fx.Reason_Price);
                cp.Printer_Name = fx.Reason_Name;

                if (cp.Printer_Area == 0)
                {
                    cp.Printer_Area_Name = "Bar";
                }
                else if (cp.Printer_Area == 1)
                {
                    cp.Printer_Area_Name = "Bếp";
                }
                else if (cp.Printer_Area == 2)
                {
                    cp.Printer_Area_Name = "Thu Ngân";
                }
                else if (cp.Printer_Area == 3)
                {
                    cp.Printer_Area_Name = "In Tem Nước";
                }
                else if (cp.Printer_Area == 4)
                {
                    cp.Printer_Area_Name = "Tầng 3 Xanh Lá Đậm";
                }
                else if (cp.Printer_Area == 5)
                {
                    cp.Printer_Area_Name = "Tầng 4 Xám";
                }

                List_Cus_Printer.Add(cp);

            });

            Edit_Reason_Command = new RelayCommand<object>((p) =>
            {
                // Needs a selected grid row plus a printer name and an area. The matching
                // Fixed_Cost is found by the row's Id, updated and saved, and the same values are
                // then copied onto the grid row so it matches without a reload.
                if (Selected_Area == null || Selected_Printer_Name == null || Selected_Cus_Printer == null) return false;

                return true;
            },
            (p) =>
            {
                if (Copy_Number == null) Copy_Number = 1;
                Fixed_Cost fx = DataProvider.Ins.Data.Fixed_Cost.Where(c => c.Id == Selected_Cus_Printer.Id).SingleOrDefault();

                fx.Reason_Name = Selected_Printer_Name;
                fx.Reason_Price = Selected_Area.Id_Area;
                fx.Copy_Number = Copy_Number;
                DataProvider.Ins.Data.SaveChanges();

                Selected_Cus_Printer.Printer_Name = Selected_Printer_Name;
                Selected_Cus_Printer.Printer_Area = Selected_Area.Id_Area;
                Selected_Cus_Printer.Printer_Area_Name = Selected_Area.Name_Area;
                Selected_Cus_Printer.Copy_Number = Copy_Number.Value;
                // Selected_Area and Selected_Printer_Name keep their values after an edit; only
                // these two fields are reset.
                Reason_Name = null;
                Reason_Price = 0;
            });


            Delete_Reason_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Cus_Printer == null) return false;

                return true;
            },
            (p) =>
            {
                // The record is found by the grid row's Id and marked for removal, the row is
                // dropped from the grid, then the change is saved.
                Fixed_Cost fx = DataProvider.Ins.Data.Fixed_Cost.Where(c => c.Id == Selected_Cus_Printer.Id).SingleOrDefault();
                DataProvider.Ins.Data.Fixed_Cost.Remove(fx);
                List_Cus_Printer.Remove(Selected_Cus_Printer);
                DataProvider.Ins.Data.SaveChanges();

            });

            // Saves the form to two places: the club fields go into the single Club_Info row
            // (created when none exists), and every option flag goes into config.
            Update_Club_Info_Command = new RelayCommand<object>((p) => true,
            (p) =>
            {
                // Tax stores the print-temp flag as 1 or 0, which the load reads back as true when
                // it is non-zero.
                int isPrint = 0;
                if (isPrintTemp) isPrint = 1;
                Club_Info ob = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                if (ob != null)
                {
                    ob.Club_Name = Club_Name;
                    ob.Club_Address = Club_Address;
                    ob.Club_Director_Phone = Club_Director_Phone;
                    ob.Club_Hotline = Club_Hotline;
                    ob.Club_Website = Club_Website;
                    ob.Tax = isPrint;
                    ob.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    ob.Start_Time = Start_Money_Time;
                    ob.End_Time = End_Money_Time;
                    ob.Tax_Game = Tax_Game;
                    ob.Tax_Product = Tax_Product;

                    if (Selected_Printer_Item != null)
                    {
                        // The paper-width id is saved as text in Club_Logo; with no selection it
                        // saves 0, the first type.
                        ob.Club_Logo = Selected_Printer_Item.Id.ToString();
                    }
                    else
                    {
                        ob.Club_Logo = "0";
                    }

                    // The preview path is refreshed only for a non-empty name, so a cleared name
                    // leaves the old path shown.
                    if (!String.IsNullOrEmpty(Club_Director_Phone))
                    {
                        image_QR = Path.Combine(Environment.CurrentDirectory + "\\Images\\", Club_Director_Phone);
                    }
                    DataProvider.Ins.Data.SaveChanges();
                }
                else
                {
                    string id;

                    if (Selected_Printer_Item != null)
                    {
                        id = Selected_Printer_Item.Id.ToString();
                    }
                    else
                    {
                        id = "0";
                    }

                    // A new row gets the same fields except Tax_Game and Tax_Product, which only
                    // the update branch writes.
                    Club_Info ci = new Club_Info { Club_Name = Club_Name, Club_Address = Club_Address, Club_Director_Phone = Club_Director_Phone, Club_Hotline = Club_Hotline, Club_Logo = id, Club_Website = Club_Website, Created_Date = PreciseClockService.Instance.CurrentTime.DateTime, Start_Time = Start_Money_Time, Tax = isPrint, End_Time = End_Money_Time };
                    if (!String.IsNullOrEmpty(Club_Director_Phone))
                    {
                        image_QR = Path.Combine(Environment.CurrentDirectory + "\\Images\\", Club_Director_Phone);
                    }
                    DataProvider.Ins.Data.Club_Info.Add(ci);
                    DataProvider.Ins.Data.SaveChanges();
                }

                // The config flags are saved whichever Club_Info branch ran; this needs config
                // from WindowLoaded.
                config.useFingerPrinter = useFingerPrinter;
                config.isEnabledDiscount = isEnabledDiscount;
                config.isEnableQRWindow = isEnableQRWindow;
                config.isEnableQRPrint = isEnableQRPrint;
                config.isPrintBeforePayment = isPrintBeforePayment;
                config.allowDiscountGame = allowDiscountGame;
                config.allowDiscountProduct = allowDiscountProduct;
                config.allowMinusProduct = allowMinusProduct;
                config.serviceFeeGame = serviceFeeGame;
                config.serviceFeeProduct = serviceFeeProduct;
                config.roudUpOver1Cents = roudUpOver1Cents;
                config.isUseCleaning = isUseCleaning;
                config.isDisplayNote = isDisplayNote;
                config.isDisplayNoPrint = isDisplayNoPrint;
                config.isTotalMoneyNotRound = isTotalMoneyNotRound;
                config.isAllowInputCustomer = isAllowInputCustomer;
                config.isMinusInputMoney = isMinusInputMoney;
                config.isReturnProduct = isReturnProduct;
                config.printCategory = printCategory;
                config.QR2Url = config.QR2Url;
                config.isDisplayQR2 = isDisplayQR2;
                config.isPOSVAT = isPOSVAT;
                ConfigManager.SaveConfig(config);
            });
        }

        /// <summary>
        /// Fetches the bank catalogue from a public web API and stores its data list in
        /// List_Banking. The 5-second timeout surfaces as TaskCanceledException, and each kind of
        /// failure shows its own message and leaves List_Banking as it was.
        /// </summary>
        public async Task LoadBankListAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    HttpResponseMessage response = await client.GetAsync("https://api.vietqr.io/v2/banks");

                    if (response.IsSuccessStatusCode)
                    {
                        string res = await response.Content.ReadAsStringAsync();

                        // Deserialized into ListBanking, of which only the data list is used.
                        ListBanking json = JsonConvert.DeserializeObject<ListBanking>(res);

                        List_Banking = json.data;

                    }
                    else
                    {
                        MessageBox.Show($"Lỗi HTTP: {(int)response.StatusCode} - {response.ReasonPhrase}");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                MessageBox.Show("Kết nối bị timeout. Vui lòng kiểm tra lại mạng hoặc thử lại sau.");
            }
            catch (HttpRequestException httpEx)
            {
                MessageBox.Show("Lỗi HTTP: " + httpEx.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khác: " + ex.Message);
            }
        }
    }
}
