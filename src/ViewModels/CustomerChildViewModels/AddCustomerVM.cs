/*
 * Backs a WPF customer screen. It keeps the input fields of one customer form, a paged grid of
 * customer rows with spending totals, and the commands the view binds to. Every command is built
 * in the constructor over the shared DataProvider.Ins.Data context. Most of them rebuild
 * List_Cus_Customers by wrapping Customer entities in Cus_Customers rows whose Total_Money sums
 * Accumulates.Total_Price. Windowloaded sets the default date window, loads the first 20 customers
 * and fills List_Customers, so it has to run before a customer is added. The isFilter flag decides
 * whether paging and Excel export use all-time totals or totals inside the chosen date window, and
 * only staff with role 1 or 2 may delete customers or set their discount and accumulate values.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using Lorrovan.UserControlBilliards.CustomerChilds;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Printing;
using System.Threading;
using System.Globalization;

namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    /// <summary>
    /// Selecting a grid row copies that customer into the form properties, and the add and edit
    /// commands read those same properties back. The form fields and Selected_Item therefore act as
    /// one editing state, which ResetAllInput clears.
    /// </summary>
    class AddCustomerVM : BaseViewModels
    {
        /// <summary>
        /// Assigned from the CustomerUC_Control of each Scroll_Order_Load_More argument, so it
        /// holds the control that asked for the most recent page.
        /// </summary>
        public UserControlBilliards.CustomerChilds.AddCustomerUC This_Customer_UC;

        /// <summary>
        /// Filled by Detail_Customer with one numbered Cus_Accumulates row per Accumulate record of
        /// a single customer, oldest first; each run replaces the whole collection.
        /// </summary>
        private ObservableCollection<Cus_Accumulates> _List_Accumulates;
        public ObservableCollection<Cus_Accumulates> List_Accumulates { get => _List_Accumulates; set { _List_Accumulates = value; OnPropertyChanged("List_Accumulates"); } }

        /// <summary>
        /// Mirror the Start_Time and Start_End of the League_Tournament row with Event_Type 0;
        /// Windowloaded reads them from that row and Save_Active_Discount writes them back.
        /// </summary>
        private DateTime _Start_Time_Active;
        public DateTime Start_Time_Active { get => _Start_Time_Active; set { _Start_Time_Active = value; OnPropertyChanged("Start_Time_Active"); } }
        private DateTime _End_Time_Active;
        public DateTime End_Time_Active { get => _End_Time_Active; set { _End_Time_Active = value; OnPropertyChanged("End_Time_Active"); } }

        private string _Real_Name;
        public string Real_Name { get => _Real_Name; set { _Real_Name = value; OnPropertyChanged("Real_Name"); } }


        private string _Account;
        public string Account { get => _Account; set { _Account = value; OnPropertyChanged("Account"); } }

        /// <summary>
        /// Read by RunCustomerSearch only after the 250 ms pause in Auto_Search_Customer, trimmed
        /// and lowercased; a blank key reloads the default list.
        /// </summary>
        private string _Auto_Search_Key;
        public string Auto_Search_Key { get => _Auto_Search_Key; set { _Auto_Search_Key = value; OnPropertyChanged("Auto_Search_Key"); } }

        private string _Display_Name;
        public string Display_Name { get => _Display_Name; set { _Display_Name = value; OnPropertyChanged("Display_Name"); } }
        private string _Number_Phone;
        public string Number_Phone { get => _Number_Phone; set { _Number_Phone = value; OnPropertyChanged("Number_Phone"); } }

        /// <summary>
        /// Starts at the clock service's current time and goes back to it on every ResetAllInput,
        /// so a new customer gets the current date and time as birth date unless the field is
        /// changed.
        /// </summary>
        private DateTime _Date_Of_Birth = PreciseClockService.Instance.CurrentTime.DateTime;
        public DateTime Date_Of_Birth { get => _Date_Of_Birth; set { _Date_Of_Birth = value; OnPropertyChanged("Date_Of_Birth"); } }

        /// <summary>
        /// Full set of Customer entities, replaced by Windowloaded and appended to by
        /// Add_Unit_Command. It stays null until Windowloaded has run once, and Add_Unit_Command
        /// calls Add on it.
        /// </summary>
        private ObservableCollection<Customer> _List_Customers;
        public ObservableCollection<Customer> List_Customers { get => _List_Customers; set { _List_Customers = value; OnPropertyChanged("List_Customers"); } }

        /// <summary>
        /// Grid rows. Customer_Filter, Windowloaded, RunCustomerSearch and the filtered branch of
        /// Scroll_Order_Load_More replace the collection, while the unfiltered scroll branch and
        /// Add_Unit_Command append to the current one.
        /// </summary>
        private ObservableCollection<Cus_Customers> _List_Cus_Customers;
        public ObservableCollection<Cus_Customers> List_Cus_Customers { get => _List_Cus_Customers; set { _List_Cus_Customers = value; OnPropertyChanged("List_Cus_Customers"); } }
        private ObservableCollection<Cus_Customers> _List_Cus_Customers_Temp;

        private Cus_Customers _Selected_Item;
        /// <summary>
        /// The setter copies the chosen customer into the form fields. A null value clears only the
        /// selection and leaves the fields as they were, which ResetAllInput relies on when it
        /// nulls the selection after clearing them.
        /// </summary>
        public Cus_Customers Selected_Item
        {
            get => _Selected_Item; set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");

                if (Selected_Item != null)
                {
                    Display_Name = Selected_Item.Customer.Display_Name;
                    Real_Name = Selected_Item.Customer.Real_Name;
                    Number_Phone = Selected_Item.Customer.Number_Phone;
                    // The cast needs Customer.Date_Of_Birth to have a value; a customer without
                    // one makes the setter throw when that row is selected.
                    Date_Of_Birth = (DateTime)Selected_Item.Customer.Date_Of_Birth;
                    Discount = Selected_Item.Customer.Discount;
                    Discount_Product = Selected_Item.Customer.Discount_Product;
                    Accumulate = Selected_Item.Customer.Accumulate;
                    // Account takes the Accounnt column, which Browse_Image_Command also fills
                    // with the copied image's file name and which feeds Image_Profile.
                    Account = Selected_Item.Customer.Accounnt;
                }
            }
        }

        /// <summary>
        /// Nullable bytes, so each value is 0 to 255 or null. Add_Unit_Command and
        /// Edit_Unit_Command store these three only when the staff member has role 1 or 2, and new
        /// customers otherwise get 0.
        /// </summary>
        private byte? _Accumulate = 0;
        public byte? Accumulate { get => _Accumulate; set { _Accumulate = value; OnPropertyChanged("Accumulate"); } }


        private byte? _Discount = 0;
        public byte? Discount { get => _Discount; set { _Discount = value; OnPropertyChanged("Discount"); } }


        private byte? _Discount_Product = 0;
        public byte? Discount_Product { get => _Discount_Product; set { _Discount_Product = value; OnPropertyChanged("Discount_Product"); } }


        /// <summary>
        /// Bound from the view; every command is assigned in the constructor as a RelayCommand
        /// whose first delegate decides whether it is enabled and whose second performs it.
        /// </summary>
        public ICommand Add_Unit_Command { get; set; }
        public ICommand Get_Finger_Printer { get; set; }
        public ICommand Update_Get_Finger_Printer { get; set; }
        public ICommand Windowloaded { get; set; }

        public ICommand Auto_Search_Customer { get; set; }
        public ICommand Open_Setting_Customer { get; set; }



        public ICommand Scroll_Order_Load_More { get; set; }

        public ICommand Edit_Unit_Command { get; set; }

        public ICommand Save_Active_Discount { get; set; }

        public ICommand Import_Customer_Excel { get; set; }

        public ICommand Browse_Image_Command { get; set; }

        public ICommand Detail_Customer { get; set; }

        public ICommand User_Detail_Cards { get; set; }
        public ICommand Export_Customer_Excel { get; set; }

        public ICommand Customer_Filter { get; set; }
        public ICommand Remove_One_Customer { get; set; }
        public ICommand Remove_All_Customer { get; set; }
        public ICommand DeleteFingerprintCommand { get; set; }
        public ICommand Remove_Customer_Filter { get; set; }



        /// <summary>
        /// The League_Tournament row with Event_Type 0, or null when none exists; SingleOrDefault
        /// throws if the table holds more than one such row.
        /// </summary>
        private League_Tournament _Customer_Active_Time;
        public League_Tournament Customer_Active_Time { get => _Customer_Active_Time; set { _Customer_Active_Time = value; OnPropertyChanged("Customer_Active_Time"); } }

        /// <summary>
        /// The filter window takes its calendar day from Start_Date or End_Date and its time of day
        /// from Start_Time_Filter or End_Time_Filter. For example, Start_Date at midnight plus a
        /// Start_Time_Filter of 08:30 gives 08:30 on that day as the lower bound.
        /// </summary>
        private DateTime _Start_Time_Filter;
        public DateTime Start_Time_Filter { get => _Start_Time_Filter; set { _Start_Time_Filter = value; OnPropertyChanged("Start_Time_Filter"); } }
        private DateTime _End_Time_Filter;
        public DateTime End_Time_Filter { get => _End_Time_Filter; set { _End_Time_Filter = value; OnPropertyChanged("End_Time_Filter"); } }
        private DateTime _Start_Date;
        public DateTime Start_Date { get => _Start_Date; set { _Start_Date = value; OnPropertyChanged("Start_Date"); } }
        private DateTime _End_Date;
        public DateTime End_Date { get => _End_Date; set { _End_Date = value; OnPropertyChanged("End_Date"); } }
        /// <summary>
        /// Culture captured when the view model is built; Windowloaded formats and parses short
        /// date strings with it, so both steps use the same day and month order.
        /// </summary>
        System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;

        /// <summary>
        /// True after Customer_Filter runs and false after Windowloaded. While it is true, paging
        /// ranks customers by the money spent inside the filter window, and export uses window
        /// totals and a window title.
        /// </summary>
        private bool _isFilter;
        public bool isFilter { get => _isFilter; set { _isFilter = value; OnPropertyChanged("isFilter"); } }

         /// <summary>
         /// Created on the first Auto_Search_Customer call and reused afterwards, so only one Tick
         /// handler is ever attached.
         /// </summary>
         DispatcherTimer _searchTimer;

        /// <summary>
        /// Commands can refer to each other in any order here because each lambda reads another
        /// command's property only when it runs, after the constructor has finished.
        /// Remove_Customer_Filter uses Windowloaded even though Windowloaded is assigned further
        /// down.
        /// </summary>
        public AddCustomerVM()
        {
            // Always enabled. Ranks every customer by the money recorded in Accumulates inside the
            // filter window and keeps the top 20, replacing the grid and switching the view model
            // into filtered mode.
            Customer_Filter = new RelayCommand<object>(p =>
            {
                return true;
            }, p =>
            {
                isFilter = true;
                // Example: with Start_Date at midnight and Start_Time_Filter at 18:00, the window
                // opens at 18:00 of that day. End_Date plus End_Time_Filter closes it, and the
                // query below includes both bounds.
                DateTime Start_Date_Filter = Start_Date + Start_Time_Filter.TimeOfDay;
                DateTime End_Date_Filter = End_Date + End_Time_Filter.TimeOfDay;
                // Loads all customers and then runs one sum query per customer, so the work grows
                // with the whole table rather than with the 20 rows kept.
                ObservableCollection<Customer> List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.OrderBy(c => c.Id));

                this.List_Cus_Customers = new ObservableCollection<Cus_Customers>();
                foreach (var Item in List_Customers)
                {

                    Cus_Customers _Object = new Cus_Customers();
                    _Object.Customer = Item;
                    _Object.Accumulate = 0;
                    _Object.Total_Product = 0;
                    _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                    int Tong_Tien = 0;
                    // Sum over a nullable column returns null when the customer has no matching
                    // rows, and Convert.ToInt32 turns that null into 0, so a customer with no
                    // spending in the window gets Total_Money 0.
                    int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id && c.Created_Date >= Start_Date_Filter && c.Created_Date <= End_Date_Filter).Sum(c => c.Total_Price);
                    Tong_Tien = Convert.ToInt32(xs);

                    _Object.Total_Money = Tong_Tien;
                    this.List_Cus_Customers.Add(_Object);
                }

                // Sorted by Total_Money, highest first, before 20 are taken. OrderByDescending is
                // stable, so ties keep the Id order from the query above. Example: totals 500, 0
                // and 900 become 900, 500, 0.
                this.List_Cus_Customers = new ObservableCollection<Cus_Customers>(this.List_Cus_Customers.OrderByDescending(c => c.Total_Money).Skip(0).Take(20));
            }
            );


            // Enabled only while a grid row is selected. After the role check and a confirmation,
            // it deletes that customer from both the context and the grid.
            Remove_One_Customer = new RelayCommand<object>(p =>
            {
                if (Selected_Item == null)
                    return false;
                return true;
            }, p =>
            {
                try
                {
                    // The acting staff id is the Id_Login of the view model every login window
                    // shares (App.xaml). Any staff that isn't found gets no action and no
                    // message.
                    LoginWindow loginWindow = new LoginWindow();
                    LoginWindowViewModels loginWindowVm = loginWindow.DataContext as LoginWindowViewModels;
                    int? Id_Staff = loginWindowVm.Id_Login;
                    User _Staff = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                    if (_Staff != null)
                    {
                        // Roles 1 and 2 may delete; any other role gets a no-permission message
                        // and nothing changes.
                        if (_Staff.Role == 1 || _Staff.Role == 2)
                        {
                            MessageBoxResult sss = MessageBox.Show("Bạn Chắc Chắn Xóa Khách Hàng Này Chứ ?"
                                ,
                                "Thông Báo !",
                                 MessageBoxButton.YesNo,
                                 MessageBoxImage.Hand);
                            if (sss == MessageBoxResult.Yes)
                            {
                                // The entity is fetched again by the selected row's Id, so the
                                // context removes its own tracked instance. The grid row is
                                // removed before SaveChanges, so if the save fails, the catch
                                // below reports it after the row has already left the grid.
                                Customer _Customer_Delete = DataProvider.Ins.Data.Customers.Where(c => c.Id == Selected_Item.Customer.Id).FirstOrDefault();
                                DataProvider.Ins.Data.Customers.Remove(_Customer_Delete);
                                this.List_Cus_Customers.Remove(Selected_Item);
                                DataProvider.Ins.Data.SaveChanges();

                            }
                            else
                            {
                                // Answering No only clears the selection; the setter ignores null,
                                // so the form keeps the customer's values.
                                Selected_Item = null;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Bạn không có quyền này !");
                        }
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });


            // Always enabled, even with nothing selected. After the same role check and the same
            // confirmation prompt as single removal, it deletes every customer row in one
            // SaveChanges and empties the grid.
            Remove_All_Customer = new RelayCommand<object>(p =>
            {
                return true;
            }, p =>
            {
                try
                {

                    LoginWindow loginWindow = new LoginWindow();
                    LoginWindowViewModels loginWindowVm = loginWindow.DataContext as LoginWindowViewModels;
                    int? Id_Staff = loginWindowVm.Id_Login;
                    User _Staff = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                    if (_Staff != null)
                    {
                        if (_Staff.Role == 1 || _Staff.Role == 2)
                        {
                            MessageBoxResult sss = MessageBox.Show("Bạn Chắc Chắn Xóa Khách Hàng Này Chứ ?"
                            ,
                            "Thông Báo !",
                             MessageBoxButton.YesNo,
                             MessageBoxImage.Hand);
                            if (sss == MessageBoxResult.Yes)
                            {
                                // RemoveRange over the DbSet itself loads all customers into the
                                // context before marking each one deleted.
                                DataProvider.Ins.Data.Customers.RemoveRange(DataProvider.Ins.Data.Customers);
                                DataProvider.Ins.Data.SaveChanges();
                                this.List_Cus_Customers.Clear();
                            }
                            else
                            {
                                Selected_Item = null;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Bạn không có quyền này !");
                        }
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });



            // Always enabled. Asks for a target file, then writes a report of every customer with
            // the discount and money columns into one worksheet and saves it there.
            Export_Customer_Excel = new RelayCommand<object>(p =>
            {
                return true;
            }, p =>
            {

                string filePath = "";

                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = "Excel | *.xlsx | Excel 2003 | *.xls";
                if (dialog.ShowDialog() == true)
                {
                    filePath = dialog.FileName;
                }

                // A cancelled dialog leaves filePath empty, so cancelling shows the invalid-path
                // message and writes nothing.
                if (string.IsNullOrEmpty(filePath))
                {
                    System.Windows.Forms.MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!");
                }
                else
                {
                    // The new thread only hands the delegate to the UI dispatcher with Invoke, so
                    // the workbook is built and saved on the UI thread. The message boxes inside
                    // also show from there.
                    Thread CalculationThread = new Thread(delegate ()
                    {
                        Application.Current.Dispatcher.Invoke(async delegate
                        {
                            try
                            {
                                using (ExcelPackage xlsx = new ExcelPackage())
                                {

                                    xlsx.Workbook.Properties.Author = "BilBo";
                                    xlsx.Workbook.Properties.Title = "Báo Cáo Thống Kê";//Setting the Title property with a value. 

                                    xlsx.Workbook.Worksheets.Add("Test Sheet");//Add sheet 

                                    var ws = xlsx.Workbook.Worksheets[0];//select sheet here
                                    ws.Name = "Test Sheet";
                                    ws.Cells.Style.Font.Size = 11;
                                    ws.Cells.Style.Font.Name = "Times New Roman";

                                    // Seven header columns; countColHeader is 7, so the title in
                                    // row 1 is merged across columns 1 to 7.
                                    string[] arr_ColumnHeader = new string[] { "STT", "Mã Số KH","Tên Khách", "Số Điện Thoại", "GG Giờ", "GG Đồ", "Tổng Tiền" };
                                    int countColHeader = arr_ColumnHeader.Count();

                                    // The title row states either the current clock time or the
                                    // filter window, matching which totals the body below uses.
                                    if (isFilter == false)
                                    {
                                        ws.Cells[1, 1].Value = "Báo Cáo Khách Hàng Tính Đến Thời Điểm " + PreciseClockService.Instance.CurrentTime.DateTime.ToString();
                                    }
                                    else
                                    {
                                        DateTime Start_Date_Filter = Start_Date + Start_Time_Filter.TimeOfDay;
                                        DateTime End_Date_Filter = End_Date + End_Time_Filter.TimeOfDay;
                                        ws.Cells[1, 1].Value = "BC Khách Hàng Sử Dụng Tiền từ : " + Start_Date_Filter.ToString() + " đến : " + End_Date_Filter.ToString();
                                    }

                                    ws.Cells[1, 1, 1, countColHeader].Merge = true;
                                    ws.Cells[1, 1, 1, countColHeader].Style.Font.Bold = true;
                                    ws.Cells[1, 1, 1, countColHeader].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                    //Header of table  
                                    int colIndex = 1;
                                    // Row 2 holds the header. Every body row increments rowIndex
                                    // first, so the first customer lands on row 3.
                                    int rowIndex = 2;

                                    foreach (var item in arr_ColumnHeader)
                                    {
                                        var cell = ws.Cells[rowIndex, colIndex];

                                        //Setting Fill Colors
                                        var fill = cell.Style.Fill;
                                        fill.PatternType = ExcelFillStyle.Solid;
                                        fill.BackgroundColor.SetColor(Color.LightBlue);

                                        var border = cell.Style.Border;
                                        border.Bottom.Style =
                                        border.Top.Style =
                                        border.Left.Style =
                                        border.Right.Style = ExcelBorderStyle.Thin;


                                        cell.Value = item;
                                        colIndex++;
                                    }

                                    //Body of table  

                                    if (isFilter == false)
                                    {


                                        // Unfiltered export lists every customer, not just the 20
                                        // shown, with all-time totals and the highest Total_Money
                                        // first.
                                        ObservableCollection<Customer> List_Customers_Export = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers);

                                        ObservableCollection<Cus_Customers> List_Cus_Customers_Export = new ObservableCollection<Cus_Customers>();
                                        foreach (var Item in List_Customers_Export)
                                        {

                                            Cus_Customers _Object = new Cus_Customers();
                                            _Object.Customer = Item;
                                            _Object.Accumulate = 0;
                                            _Object.Total_Product = 0;
                                            _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                                            int Tong_Tien = 0;
                                            // Same null-to-zero rule as in Customer_Filter: a
                                            // customer with no Accumulates rows gets a total of 0.
                                            int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id).Sum(c => c.Total_Price);
                                            Tong_Tien = Convert.ToInt32(xs);

                                            _Object.Total_Money = Tong_Tien;
                                            List_Cus_Customers_Export.Add(_Object);
                                        }
                                        List_Cus_Customers_Export = new ObservableCollection<Cus_Customers>(List_Cus_Customers_Export.OrderByDescending(c => c.Total_Money));


                                        for (int i = 0; i < List_Cus_Customers_Export.Count; i++)
                                        {
                                            colIndex = 1;
                                            rowIndex++;

                                            var cell = ws.Cells[rowIndex, colIndex++];

                                            // The first column is the 1-based rank after sorting,
                                            // not the database Id, which goes in the second
                                            // column.
                                            cell.Value = (i + 1).ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Id.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            // Real_Name and Number_Phone are dereferenced with
                                            // ToString, so a customer missing either one ends the
                                            // export in the catch and no file is written. The
                                            // nullable discount values print as an empty string
                                            // when null.
                                            cell.Value = List_Cus_Customers_Export[i].Customer.Real_Name.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Number_Phone.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Discount.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Discount_Product.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            // Total_Money is written as a number rather than text,
                                            // so the spreadsheet can sum or sort that column.
                                            cell.Value = List_Cus_Customers_Export[i].Total_Money;
                                        }
                                    }
                                    else
                                    {
                                        // Filtered export uses the same window as Customer_Filter
                                        // but keeps every customer, sorted by the money each spent
                                        // inside that window.
                                        DateTime Start_Date_Filter = Start_Date + Start_Time_Filter.TimeOfDay;
                                        DateTime End_Date_Filter = End_Date + End_Time_Filter.TimeOfDay;

                                        ObservableCollection<Customer> List_Customers_Export = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers);

                                        ObservableCollection<Cus_Customers> List_Cus_Customers_Export = new ObservableCollection<Cus_Customers>();
                                        foreach (var Item in List_Customers_Export)
                                        {

                                            Cus_Customers _Object = new Cus_Customers();
                                            _Object.Customer = Item;
                                            _Object.Accumulate = 0;
                                            _Object.Total_Product = 0;
                                            _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                                            int Tong_Tien = 0;
                                            int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id && c.Created_Date >= Start_Date_Filter && c.Created_Date <= End_Date_Filter).Sum(c => c.Total_Price);
                                            Tong_Tien = Convert.ToInt32(xs);

                                            _Object.Total_Money = Tong_Tien;
                                            List_Cus_Customers_Export.Add(_Object);
                                        }
                                        List_Cus_Customers_Export = new ObservableCollection<Cus_Customers>(List_Cus_Customers_Export.OrderByDescending(c => c.Total_Money));


                                        for (int i = 0; i < List_Cus_Customers_Export.Count; i++)
                                        {
                                            colIndex = 1;
                                            rowIndex++;

                                            var cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = (i + 1).ToString();
                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Id.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Real_Name.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Number_Phone.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Discount.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Customer.Discount_Product.ToString();

                                            cell = ws.Cells[rowIndex, colIndex++];

                                            cell.Value = List_Cus_Customers_Export[i].Total_Money;
                                        }
                                    }

                                    // WriteAllBytes replaces any existing file at the chosen path.
                                    // The success message appears only after the write returns.
                                    Byte[] bin = xlsx.GetAsByteArray();
                                    File.WriteAllBytes(filePath, bin);

                                    System.Windows.Forms.MessageBox.Show("Thành Công !!!");
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show(ex.Message);
                            }
                        });
                    });
                    CalculationThread.Start();
                }
            }

            );

            // Enabled only when the view passes the clicked Button, whose Tag must hold the
            // customer Id in a form Convert.ToInt32 accepts. The Id is set on the detail window's
            // view model before ShowDialog, so it is in place when the window opens.
            User_Detail_Cards = new RelayCommand<Button>(p =>
            {
                if (p == null)
                {
                    return false;
                }
                return true;
            }, p =>
            {
                int Id_Cus = Convert.ToInt32(p.Tag);
                Lorrovan.Detail_Customer detail_Customer = new Lorrovan.Detail_Customer();
                ViewModels.CustomerChildViewModels.DetailCustomerViewModels detailCustomerViewMol = detail_Customer.DataContext as ViewModels.CustomerChildViewModels.DetailCustomerViewModels;
                detailCustomerViewMol.Id_Customer = Id_Cus;
                detail_Customer.ShowDialog();
            });

            // Uses the same Button Tag convention for the customer Id. Fills List_Accumulates with
            // that customer's history in Created_Date order and numbers the rows from 1 in Stt.
            Detail_Customer = new RelayCommand<Button>(p =>
            {
                if (p == null)
                {
                    return false;
                }
                return true;
            }, p =>
            {

                int Id_Customer_Detail = Convert.ToInt32(p.Tag);
                List_Accumulates = new ObservableCollection<Cus_Accumulates>();
                ObservableCollection<Accumulate> List_Accumulates_Logs = new ObservableCollection<Accumulate>(DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Id_Customer_Detail).OrderBy(c => c.Created_Date));
                int Stt = 0;
                foreach (var Item in List_Accumulates_Logs)
                {
                    Stt++;
                    Cus_Accumulates _Object = new Cus_Accumulates();
                    _Object.Accumulate = Item;
                    // The three name lookups share one try. SingleOrDefault gives null for a
                    // missing row, and reading a member of null throws, so the remaining lookups
                    // are skipped and Staff_Name gets the fallback. Example: if the table is found
                    // but the customer is not, Table_Name is set, Customer_Name stays null and
                    // Staff_Name gets the fallback text.
                    try
                    {
                        _Object.Table_Name = DataProvider.Ins.Data.Tables.Where(c => c.Id == Item.Id_Table).SingleOrDefault().Vn_Table_Name;
                        _Object.Customer_Name = DataProvider.Ins.Data.Customers.Where(c => c.Id == Item.Id_Customer).SingleOrDefault().Real_Name;
                        _Object.Staff_Name = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault().Real_Name;
                    }
                    catch (Exception)
                    {
                        _Object.Staff_Name = "Unknow";
                    }

                    _Object.Stt = Stt;
                    List_Accumulates.Add(_Object);
                }
            });

            // Always enabled. Copies a chosen file into the Images folder under the current
            // directory, adds a time suffix to its name, and stores the new name in Account.
            // Account later becomes Accounnt and the Image_Profile path.
            Browse_Image_Command = new RelayCommand<object>(p =>
               {
                   return true;
               }, p =>
               {
                   try
                   {
                       Microsoft.Win32.OpenFileDialog OFD = new Microsoft.Win32.OpenFileDialog();
                       OFD.DefaultExt = ".jpg";
                       OFD.RestoreDirectory = true;

                       OFD.Filter = "All Image Files | *.*";

                       bool? result = OFD.ShowDialog();
                       // Seconds since the Unix epoch on the clock service's time make the copied
                       // name differ from one second to the next.
                       DateTime epochStart = new DateTime(1970, 1, 1);
                       DateTime d = PreciseClockService.Instance.CurrentTime.DateTime;

                       var totalSeconds = (d - epochStart).TotalSeconds;
                       // Convert.ToInt32 rounds the seconds to a whole number and the result is
                       // stored back in the double, so the suffix prints without a decimal part.
                       // Example: picking photo.jpg when the count is 1000.6 gives the name
                       // photo.jpg1001.
                       totalSeconds = Convert.ToInt32(totalSeconds);

                       if (result == true)
                       {
                           string fileName = Path.GetFileName(OFD.FileName);

                           string pathNewImage = Path.Combine(Environment.CurrentDirectory + "\\Images\\", fileName + totalSeconds);
                           Account = fileName + totalSeconds;

                           // File.Copy without an overwrite flag throws when the target name
                           // exists, as with the same file picked twice within one second, and the
                           // catch then shows its message.
                           File.Copy(OFD.FileName, pathNewImage);
                       }

                   }
                   catch (Exception ex)
                   {
                       MessageBox.Show(ex.Message);
                   }
               });

            // Always enabled. Called with the number of the page to load; pages hold 20 customers
            // and count from 1.
            Scroll_Order_Load_More = new RelayCommand<Passing_Scroll_Customer>(p =>
            {
                return true;
            }, p =>
            {

                // Any exception, including one from a null argument, is caught and dropped with no
                // message, leaving whatever rows were added before it.
                try
                {
                    if (isFilter == false)
                    {


                        // Unfiltered paging appends the next 20 customers by Id to the current
                        // grid, each with its all-time total.
                        This_Customer_UC = p.CustomerUC_Control;
                        int Page = p.Page;
                        // Example: with 45 customers MaxPage is ceil(45 / 20) = 3, so page 3 skips
                        // 40 and adds 5 rows, and page 4 adds nothing.
                        int MaxPage = Convert.ToInt32((Math.Ceiling(DataProvider.Ins.Data.Customers.Count() / 20.0f)));

                        if (Page <= MaxPage)
                        {
                            ObservableCollection<Customer> _List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.OrderBy(c => c.Id).Skip((Page - 1) * 20).Take(20));
                            foreach (var Item in _List_Customers)
                            {

                                Cus_Customers _Object = new Cus_Customers();
                                _Object.Customer = Item;
                                _Object.Accumulate = 0;
                                _Object.Total_Product = 0;
                                _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                                int Tong_Tien = 0;
                                int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id).Sum(c => c.Total_Price);
                                Tong_Tien = Convert.ToInt32(xs);

                                _Object.Total_Money = Tong_Tien;

                                this.List_Cus_Customers.Add(_Object);
                            }
                        }
                    }
                    else
                    {
                        // Filtered paging recomputes every customer's window total and replaces
                        // the grid with only the requested page of the ranking. Page 2 therefore
                        // shows ranks 21 to 40 in place of ranks 1 to 20.
                        This_Customer_UC = p.CustomerUC_Control;
                        int Page = p.Page;
                        // MaxPage here counts all customers, as in the unfiltered branch, since
                        // the filter ranks every customer.
                        int MaxPage = Convert.ToInt32((Math.Ceiling(DataProvider.Ins.Data.Customers.Count() / 20.0f)));

                        if (Page <= MaxPage)
                        {
                            DateTime Start_Date_Filter = Start_Date + Start_Time_Filter.TimeOfDay;
                            DateTime End_Date_Filter = End_Date + End_Time_Filter.TimeOfDay;
                            ObservableCollection<Customer> List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.OrderBy(x => x.Id));
                            this.List_Cus_Customers = new ObservableCollection<Cus_Customers>();

                            foreach (var Item in List_Customers)
                            {
                                Cus_Customers _Object = new Cus_Customers();
                                _Object.Customer = Item;
                                _Object.Accumulate = 0;
                                _Object.Total_Product = 0;
                                _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                                int Tong_Tien = 0;
                                int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id && c.Created_Date >= Start_Date_Filter && c.Created_Date <= End_Date_Filter).Sum(c => c.Total_Price);
                                Tong_Tien = Convert.ToInt32(xs);

                                _Object.Total_Money = Tong_Tien;
                                this.List_Cus_Customers.Add(_Object);
                            }

                            this.List_Cus_Customers = new ObservableCollection<Cus_Customers>(this.List_Cus_Customers.OrderByDescending(c => c.Total_Money).Skip((Page - 1) * 20).Take(20));
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            });

            // Always enabled; opens the settings window modally, so this command returns only
            // after that window closes.
            Open_Setting_Customer = new RelayCommand<object>(p =>
            {
                return true;
            }, p =>
            {
                new SettingCustomer().ShowDialog();
            });


            // Enabled only for a row whose customer has a fingerprint template. After confirmation
            // it awaits the device manager's delete for the customer Id. On success it clears the
            // template and quality on the in-memory entity; this command calls no SaveChanges.
            DeleteFingerprintCommand = new RelayCommand<Cus_Customers>(
                p => {
                    if (p == null) return false;
                    if (p.Customer.Fingerprint_Template == null) return false;
                    return true;
                },
                async (p) => {
                    var confirm = System.Windows.Forms.MessageBox.Show(
                        $"Xóa vân tay của khách hàng {p.Customer.Real_Name}?",
                        "Xác nhận xóa",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning);

                    if (confirm == System.Windows.Forms.DialogResult.Yes)
                    {
                        bool success = await ZKFingerManager.Instance.DeleteFingerprintAsync(p.Customer.Id);

                        if (success)
                        {
                            p.Customer.Fingerprint_Template = null;
                            p.Customer.Fingerprint_Quality = null;
                            // Raises a change for List_Cus_Customers even though the collection
                            // instance stays the same, so bindings to that property read it again.
                            OnPropertyChanged(nameof(List_Cus_Customers));
                            System.Windows.Forms.MessageBox.Show("✅ Đã xóa vân tay!", "Thành công");
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("❌ Không thể xóa vân tay!", "Lỗi");
                        }
                    }
                }
            );

            // Enabled only for a row whose customer has no template yet, the reverse of
            // DeleteFingerprintCommand. Runs enrolment through the device manager while a progress
            // dialog shows each step, then reports the result.
            Update_Get_Finger_Printer = new RelayCommand<Cus_Customers>(
                p => {
                    if (p == null) return false;
                    if (p.Customer.Fingerprint_Template != null) return false;
                    return true;
                },
                async (p) => {
                    try
                    {
                        int customerId = p.Customer.Id;

                        // ✅ Mở dialog và CancellationTokenSource trên UI thread
                        FingerprintProgressDialog progressDialog = null;
                        // Declared outside the dispatcher call so that the Progress callback, the
                        // enrolment call and the result step all see the dialog and token source
                        // created inside it.
                        CancellationTokenSource cts = null;

                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            progressDialog = new FingerprintProgressDialog();
                            progressDialog.Owner = System.Windows.Application.Current.MainWindow;
                            cts = new CancellationTokenSource();
                            progressDialog.SetCancellationTokenSource(cts);
                            progressDialog.Show();
                        });

                        // Progress<T> posts each report to the synchronization context that is
                        // current when it is created. When the command starts on the UI thread,
                        // the dialog updates therefore run there.
                        var progress = new Progress<EnrollProgress>(progressInfo => {
                            progressDialog?.UpdateProgress(progressInfo.Step, progressInfo.Message);
                            System.Diagnostics.Debug.WriteLine($"Progress: Step {progressInfo.Step} - {progressInfo.Message}");
                        });

                        // ✅ BƯỚC 1: Chạy background
                        var result = await ZKFingerManager.Instance.EnrollFingerprintAsync(customerId, progress, cts.Token);

                        // ✅ BƯỚC 2: HIỆN KẾT QUẢ TRONG DIALOG
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            // Hiển thị kết quả trên dialog THAY VÌ đóng ngay
                            progressDialog?.Complete(result.Success);

                            System.Threading.Thread.Sleep(100); // Đợi MessageBox render

                            if (result.Success)
                            {
                                System.Windows.Forms.MessageBox.Show(
                                    $"✅ Đăng ký vân tay thành công!\n\nKhách hàng: {p.Customer.Real_Name}\nChất lượng: {result.Quality}%",
                                    "Thành công",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Information);

                                // The returned template and quality go onto the in-memory entity
                                // only after the success message is closed; this command saves
                                // nothing to the database.
                                p.Customer.Fingerprint_Template = result.Template;
                                p.Customer.Fingerprint_Quality = result.Quality;
                                OnPropertyChanged(nameof(p));

                                // GlobalMessageQueue is reached through the MainWindow type with a
                                // null-conditional call, so a missing queue means no notification
                                // and no error.
                                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Đã đăng ký vân tay cho {p.Customer.Real_Name}");
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(
                                    $"❌ Đăng ký vân tay thất bại!\n\nLý do: {result.Message}",
                                    "Lỗi",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when the enrolment throws OperationCanceledException, which
                        // covers cancellation through the token source handed to the dialog. Only
                        // the notice is shown; this handler does not close the dialog.
                        System.Windows.Forms.MessageBox.Show(
                            "⏱️ Đã hủy đăng ký vân tay!",
                            "Thông báo");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            $"❌ Lỗi: {ex.Message}",
                            "Lỗi");
                        System.Diagnostics.Debug.WriteLine($"[ERROR] Enroll failed: {ex}");
                    }
                }
            );
            Get_Finger_Printer = new RelayCommand<object>(p => {
                return true;
            }, p => {

            });

            // Enabled only while a filter is active. Running Windowloaded clears isFilter and
            // reloads the default first page with all-time totals.
            Remove_Customer_Filter = new RelayCommand<object>(p => {
                if (isFilter == false)
                {
                    return false;
                }
                return true;
            }, p => {
                Windowloaded.Execute(null);
            });

            // Always enabled. Leaves filtered mode, sets the filter window to the current business
            // day and loads the first page.
            Windowloaded = new RelayCommand<object>(p => true, p =>
            {
                isFilter = false;
                // Needs exactly one Club_Info row whose Start_Time and End_Time have values. With
                // no row, rs is null and reading it throws; with more than one, SingleOrDefault
                // throws.
                var rs = DataProvider.Ins.Data.Club_Info.SingleOrDefault();

                TimeSpan Start_Time_CUR = rs.Start_Time.Value.TimeOfDay;
                TimeSpan End_Time_CUR = rs.End_Time.Value.TimeOfDay;
                
                var CUR_Time_Now = PreciseClockService.Instance.CurrentTime.DateTime;
                // Before the club's opening time, the business day is still the previous one.
                // Example: with opening at 10:00 and the time now 02:00, the day is yesterday, so
                // the window runs from yesterday at midnight to today at midnight.
                if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < rs.Start_Time.Value.TimeOfDay)
                    CUR_Time_Now = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                // Formatting to the short date and parsing it back with the same culture keeps
                // only the calendar day, so Start_Date and End_Date are midnights one day apart.
                DateTime Start_DateTime = Convert.ToDateTime(CUR_Time_Now.ToShortDateString(), Current_Culture.DateTimeFormat);
                DateTime End_DateTime = Convert.ToDateTime(CUR_Time_Now.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                Start_Date = Start_DateTime;
                End_Date = End_DateTime;

                // The filter times copy those midnights, so their time of day is 00:00 and the
                // default window covers exactly that calendar day.
                Start_Time_Filter = Start_Date;
                End_Time_Filter = End_Date;

                // First 20 customers by Id with all-time totals; later pages come from
                // Scroll_Order_Load_More.
                ObservableCollection<Customer> List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.OrderBy(c => c.Id).Skip(0).Take(20));
                
                List_Cus_Customers = new ObservableCollection<Cus_Customers>();
                foreach (var Item in List_Customers)
                {

                    Cus_Customers _Object = new Cus_Customers();
                    _Object.Customer = Item;
                    _Object.Accumulate = 0;
                    _Object.Total_Product = 0;
                    _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt;

                    int Tong_Tien = 0;
                    int? xs = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id).Sum(c => c.Total_Price);
                    Tong_Tien = Convert.ToInt32(xs);

                    _Object.Total_Money = Tong_Tien;
                    List_Cus_Customers.Add(_Object);
                }

                // List_Customers gets every customer, and Add_Unit_Command needs it to be
                // non-null.
                this.List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers);
                // When no Event_Type 0 row exists, the active-time fields keep their previous
                // values.
                Customer_Active_Time = DataProvider.Ins.Data.League_Tournament.Where(c => c.Event_Type == 0).SingleOrDefault();
                if (Customer_Active_Time != null)
                {
                    Start_Time_Active = Customer_Active_Time.Start_Time;
                    End_Time_Active = Customer_Active_Time.Start_End;
                }

            });

            // Always enabled. Reads customers from the first worksheet of a chosen Excel file,
            // skips header row 1, and inserts each one whose phone number is not yet in the
            // database.
            Import_Customer_Excel = new RelayCommand<object>(p => true, p =>
            {
                System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string fileExtension = System.IO.Path.GetExtension(dialog.FileName);
                    // CompareTo is case-sensitive, so only the lowercase extensions pass; a file
                    // ending in .XLSX gets the warning.
                    if (fileExtension.CompareTo(".xls") == 0 || (fileExtension.CompareTo(".xlsx") == 0))
                    {
                        try
                        {
                            FileInfo existingFile = new FileInfo(dialog.FileName);
                            using (ExcelPackage package = new ExcelPackage(existingFile))
                            {
                                ExcelWorksheet workSheet = package.Workbook.Worksheets[0];

                                // The used range bounds the loops. Columns past 7 are visited but
                                // read nothing.
                                int totalCols = workSheet.Dimension.End.Column;
                                int totalRows = workSheet.Dimension.End.Row;

                                for (int i = 2; i <= totalRows; i++)
                                {
                                    Customer Insert_Cus = new Customer();

                                    // Column layout: 1 real name, 2 display name, 3 birth date, 4
                                    // phone, 5 discount, 6 product discount, 7 accumulate. Each of
                                    // these cells must be non-empty, since every Value is read
                                    // with ToString.
                                    for (int j = 1; j <= totalCols; j++)
                                    {

                                        if (j == 1)
                                        {
                                            // An empty cell throws here, and the catch ends the
                                            // whole import. Rows saved before it stay saved,
                                            // because each insert calls SaveChanges on its own.
                                            Insert_Cus.Real_Name = workSheet.Cells[i, j].Value.ToString();
                                        }
                                        else if (j == 2)
                                        {
                                            Insert_Cus.Display_Name = workSheet.Cells[i, j].Value.ToString();
                                        }
                                        if (j == 3)
                                        {
                                            // The date text is parsed with the vi-VN culture, so
                                            // the day comes before the month. An empty string
                                            // keeps the current clock time as the birth date.
                                            string d = (workSheet.Cells[i, j].Value).ToString();
                                            DateTime DB = PreciseClockService.Instance.CurrentTime.DateTime;
                                            if (!string.IsNullOrEmpty(d))
                                            {

                                                var culture = new System.Globalization.CultureInfo("vi-VN");

                                                DB = Convert.ToDateTime(d, culture);
                                            }

                                            Insert_Cus.Date_Of_Birth = DB;

                                        }
                                        if (j == 4)
                                        {
                                            // A numeric phone cell loses its leading zero, so one
                                            // is prefixed. For example, 912345678 becomes
                                            // "0912345678". A phone stored as text with a zero
                                            // is kept as it is.
                                            string Phone_Cell = (workSheet.Cells[i, j].Value).ToString();
                                            Insert_Cus.Number_Phone = Phone_Cell.StartsWith("0") ? Phone_Cell : "0" + Phone_Cell;
                                        }
                                        if (j == 5)
                                        {
                                            // In the default unchecked context, the int-to-byte
                                            // cast wraps modulo 256: 300 is stored as 44 and -1 as
                                            // 255. The same holds for columns 6 and 7.
                                            int DBS = Convert.ToInt32((workSheet.Cells[i, j].Value).ToString());
                                            Insert_Cus.Discount = (byte)DBS;
                                        }
                                        if (j == 6)
                                        {
                                            int DBS = Convert.ToInt32((workSheet.Cells[i, j].Value).ToString());
                                            Insert_Cus.Discount_Product = (byte)DBS;
                                        }
                                        if (j == 7)
                                        {
                                            int DBS = Convert.ToInt32((workSheet.Cells[i, j].Value).ToString());
                                            Insert_Cus.Accumulate = (byte)DBS
                                                ;
                                        }
                                    }

                                    // Created_Date is the import time, not a column of the sheet.
                                    Insert_Cus.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                    // A row whose phone number already exists is skipped. Each
                                    // insert is saved at once, so a later row in the same file
                                    // with the same number is skipped too. If the table already
                                    // holds two customers with that number, SingleOrDefault throws
                                    // and the import stops.
                                    Customer SameCus = DataProvider.Ins.Data.Customers.Where(c => c.Number_Phone == Insert_Cus.Number_Phone).SingleOrDefault();

                                    if (SameCus == null)
                                    {
                                        DataProvider.Ins.Data.Customers.Add(Insert_Cus);
                                        DataProvider.Ins.Data.SaveChanges();
                                    }
                                }
                                MessageBox.Show("Thành công !");
                                // Reloads the default view so the grid shows the imported
                                // customers in Id order.
                                Windowloaded.Execute(null);

                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message.ToString());
                        }
                    }
                    else
                    {
                        MessageBox.Show("Chỉ chọn file có đuôi .xls or .xlsx !", "Chú Ý", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            });

            // Enabled only when real name, display name and phone are filled and no customer has
            // that phone; the predicate queries the database each time it is evaluated. Adds one
            // customer from the form fields.
            Add_Unit_Command = new RelayCommand<object>(p =>
            {

                if (string.IsNullOrEmpty(Real_Name) == true
                  || string.IsNullOrEmpty(Display_Name) == true
                  || string.IsNullOrEmpty(Number_Phone) == true)
                    return false;
                Customer SameCustomer = DataProvider.Ins.Data.Customers.Where(c => c.Number_Phone == Number_Phone).SingleOrDefault();
                if (SameCustomer != null)
                    return false;

                return true;

            }, p =>
            {

                // Accounnt takes Account, which holds the copied image's file name when
                // Browse_Image_Command ran first.
                Customer _Cus = new Customer();
                _Cus.Accounnt = Account;
                _Cus.Password = null;
                _Cus.Real_Name = Real_Name;
                _Cus.Display_Name = Display_Name;
                _Cus.Number_Phone = Number_Phone;
                _Cus.Date_Of_Birth = Date_Of_Birth;
                // Accumulate and the discounts start at 0 and take the form values only for staff
                // with role 1 or 2, so other staff create customers without discounts.
                _Cus.Accumulate = 0;
                _Cus.Discount = 0;
                _Cus.Discount_Product = 0;
                _Cus.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                LoginWindow login = new LoginWindow();
                LoginWindowViewModels loginVM = login.DataContext as LoginWindowViewModels;
                int? Id_Staff = loginVM.Id_Login;
                User _Staff = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                if (_Staff != null)
                {
                    if (_Staff.Role == 1 || _Staff.Role == 2)
                    {
                        _Cus.Accumulate = Accumulate;
                        _Cus.Discount = Discount;
                        _Cus.Discount_Product = Discount_Product;
                    }
                }
                DataProvider.Ins.Data.Customers.Add(_Cus);
                DataProvider.Ins.Data.SaveChanges();
                // Requires Windowloaded to have run so List_Customers is non-null. The new row is
                // also appended at the end of the grid, outside any sort order.
                List_Customers.Add(_Cus);

                Cus_Customers _Object = new Cus_Customers();
                _Object.Customer = _Cus;
                _Object.Accumulate = 0;
                _Object.Total_Money = 0;
                _Object.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Account;

                List_Cus_Customers.Add(_Object);
                // Clears the form and the selection so the next entry starts empty.
                ResetAllInput();
            });

            // Always enabled. Creates the Event_Type 0 row on first use, or updates its start and
            // end later, and saves either change with one SaveChanges.
            Save_Active_Discount = new RelayCommand<object>(p =>
            {
                return true;
            }, p =>
            {

                // Re-reading the row here means a row added since the screen loaded is updated
                // rather than added a second time.
                Customer_Active_Time = DataProvider.Ins.Data.League_Tournament.Where(c => c.Event_Type == 0).SingleOrDefault();

                if (Customer_Active_Time != null)
                {

                    Customer_Active_Time.Start_Time = Start_Time_Active;
                    Customer_Active_Time.Start_End = End_Time_Active;
                }
                else
                {
                    League_Tournament CreateLeague = new League_Tournament();
                    CreateLeague.Event_Name = "Thời gian áp dụng giảm giá cho khách hàng";
                    CreateLeague.Event_Type = 0;
                    CreateLeague.Start_Time = Start_Time_Active;
                    CreateLeague.Start_End = End_Time_Active;
                    CreateLeague.Created_Dated = PreciseClockService.Instance.CurrentTime.DateTime;
                    CreateLeague.Event_Price = 0;
                    DataProvider.Ins.Data.League_Tournament.Add(CreateLeague);
                }

                DataProvider.Ins.Data.SaveChanges();

            });


            // Needs the three text fields and a selected row, and a changed phone must be unused.
            // Writes the form into the grid row and into the context entity, then saves and clears
            // the form.
            Edit_Unit_Command = new RelayCommand<object>(p =>
            {

                if (string.IsNullOrEmpty(Real_Name) == true
                   || string.IsNullOrEmpty(Display_Name) == true
                   || string.IsNullOrEmpty(Number_Phone) == true)
                    return false;

                // The duplicate-phone check applies only when the phone changed, so saving a
                // customer with their own number stays enabled. With no row selected the command
                // stays disabled.
                if (Selected_Item == null)
                    return false;
                if (Selected_Item.Customer.Number_Phone != Number_Phone)
                {
                    Customer SameCustomer = DataProvider.Ins.Data.Customers.Where(c => c.Number_Phone == Number_Phone).SingleOrDefault();
                    if (SameCustomer != null)
                        return false;
                }
                return true;

            }, p =>
            {
                try
                {

                    // The grid row is found by Id. If the grid no longer shows that customer, only
                    // the database update below runs.
                    var CUs = List_Cus_Customers.Where(c => c.Customer.Id == Selected_Item.Customer.Id).SingleOrDefault();
                    if (CUs != null)
                    {
                        CUs.Customer.Real_Name = Real_Name;
                        CUs.Customer.Display_Name = Display_Name;
                        CUs.Customer.Number_Phone = Number_Phone;
                        CUs.Customer.Date_Of_Birth = Date_Of_Birth;

                        LoginWindow login = new LoginWindow();
                        LoginWindowViewModels loginVM = login.DataContext as LoginWindowViewModels;
                        int? Id_Staff = loginVM.Id_Login;
                        User _Staff = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (_Staff != null)
                        {
                            // As when adding, only roles 1 and 2 change the discounts and
                            // accumulate; for other staff the stored values stay.
                            if (_Staff.Role == 1 || _Staff.Role == 2)
                            {

                                CUs.Customer.Accumulate = Accumulate;
                                CUs.Customer.Discount = Discount;
                                CUs.Customer.Discount_Product = Discount_Product;
                            }
                        }

                        CUs.Customer.Accounnt = Account;
                        // Image_Profile follows the new Account, so the grid points at the newly
                        // chosen image file.
                        CUs.Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Account;
                    }
                    // The entity is looked up again by Id and saved. If the lookup finds nothing,
                    // the grid row keeps its edited values and nothing is saved.
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Selected_Item.Customer.Id).SingleOrDefault();
                    if (cus != null)
                    {
                        cus.Real_Name = Real_Name;
                        cus.Display_Name = Display_Name;
                        cus.Number_Phone = Number_Phone;
                        cus.Date_Of_Birth = Date_Of_Birth;
                        LoginWindow login = new LoginWindow();
                        LoginWindowViewModels loginVM = login.DataContext as LoginWindowViewModels;
                        int? Id_Staff = loginVM.Id_Login;
                        User _Staff = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (_Staff != null)
                        {
                            if (_Staff.Role == 1 || _Staff.Role == 2)
                            {

                                cus.Accumulate = Accumulate;
                                cus.Discount = Discount;
                                cus.Discount_Product = Discount_Product;
                            }
                        }
                        DataProvider.Ins.Data.SaveChanges();

                    }
                }
                catch (Exception ex)
                {
                    // Any failure shows a generic save-error message; ResetAllInput below runs
                    // either way.
                    System.Windows.MessageBox.Show("Có lỗi khi lưu lại !");
                }


                ResetAllInput();
            }

            );

            // Always enabled. Each call restarts a 250 ms timer, so the search runs once after
            // typing pauses. Example: calls at 0, 100 and 200 ms produce a single search at about
            // 450 ms.
            Auto_Search_Customer = new RelayCommand<object>(p => true, p =>
            {
                if (_searchTimer == null)
                {
                    _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    // The Tick handler stops the timer first, so one pause gives exactly one
                    // search.
                    _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); RunCustomerSearch(); };
                }
                _searchTimer.Stop();
                _searchTimer.Start();
            }
            );
        }

        /// <summary>
        /// Runs from the timer tick on the dispatcher that owns the timer. Matches the key
        /// case-insensitively as a substring of real name, display name or phone, and shows the
        /// first 20 matches by Id with all-time totals.
        /// </summary>
        private void RunCustomerSearch()
        {
            string key = Auto_Search_Key?.Trim();
            // A blank or whitespace-only key goes back to the default list through Windowloaded,
            // which also leaves filtered mode.
            if (string.IsNullOrEmpty(key))
            {
                Windowloaded.Execute(null);
                return;
            }

            string lowerKey = key.ToLower();

            List<Customer> customers = DataProvider.Ins.Data.Customers
                .Where(c => c.Real_Name.ToLower().Contains(lowerKey)
                         || c.Display_Name.ToLower().Contains(lowerKey)
                         || c.Number_Phone.ToLower().Contains(lowerKey))
                .OrderBy(c => c.Id)
                .Skip(0).Take(20)
                .ToList();

            // Ids are widened to int? so that Contains compares them with the nullable
            // Accumulates.Id_Customer column.
            List<int?> ids = customers.Select(c => (int?)c.Id).ToList();

            // One grouped query totals all matched customers at once instead of one query per
            // customer, and with no matches the query is skipped and the dictionary is empty.
            // ToList brings the groups into memory before null keys are dropped and the dictionary
            // is built.
            var accumulates = ids.Count > 0
                ? DataProvider.Ins.Data.Accumulates
                    .Where(a => ids.Contains(a.Id_Customer))
                    .GroupBy(a => a.Id_Customer)
                    .Select(g => new { Id = g.Key, Total = g.Sum(a => a.Total_Price) })
                    .ToList()
                    .Where(x => x.Id.HasValue)
                    .ToDictionary(x => x.Id.Value, x => x.Total)
                : new Dictionary<int, int?>();

            List_Cus_Customers = new ObservableCollection<Cus_Customers>();
            foreach (var Item in customers)
            {
                // A customer with no Accumulates rows is missing from the dictionary, so total
                // stays null and Convert.ToInt32 makes it 0; a group whose sum is null also gives
                // 0.
                accumulates.TryGetValue(Item.Id, out int? total);
                List_Cus_Customers.Add(new Cus_Customers
                {
                    Customer = Item,
                    Accumulate = 0,
                    Total_Product = 0,
                    Image_Profile = Environment.CurrentDirectory + "\\Images\\" + Item.Accounnt,
                    Total_Money = Convert.ToInt32(total)
                });
            }
        }

        /// <summary>
        /// Returns the form to its starting values. Selected_Item is nulled after the fields, and
        /// because the setter ignores null, the fields cleared above stay cleared.
        /// </summary>
        public void ResetAllInput()
        {
            Real_Name = null;
            Display_Name = null;
            Number_Phone = null;
            Date_Of_Birth = PreciseClockService.Instance.CurrentTime.DateTime;
            Discount = 0;
            Discount_Product = 0;
            Accumulate = 0;
            Selected_Item = null;
            Account = null;
            Account = null;
        }


        /// <summary>
        /// Net spend of one customer: game order prices plus product order prices, minus the two
        /// discount sums from Accumulates. Example: games 200000, products 50000, discount 20000
        /// and product discount 5000 give 225000. Each null sum counts as 0, and any exception
        /// returns 0.
        /// </summary>
        public int Get_Total_CustomerPay(int Id_Customer)
        {
            int Total_Money = 0;
            try
            {
                Total_Money = 0;
                string _Id_Cus = Id_Customer.ToString();

                // Game_Orders stores Id_Customer as a string, so the id is matched against its
                // text form.
                int? Total_UseMoney = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id_Customer == _Id_Cus && c.Price_Game != null).Sum(c => c.Price_Game);
                int? Total_Discount_CK = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Id_Customer).Sum(c => c.Discount);
                int? Total_Discount_Product_CK = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Id_Customer).Sum(c => c.Discount_Product);

                int? Total_UseMoney_Product = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Customer == Id_Customer && c.Product_Price != null).Sum(c => c.Product_Price);


                Total_Money = Convert.ToInt32(Total_UseMoney) + Convert.ToInt32(Total_UseMoney_Product) - Convert.ToInt32(Total_Discount_Product_CK) - Convert.ToInt32(Total_Discount_CK);
                return Total_Money;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

}
