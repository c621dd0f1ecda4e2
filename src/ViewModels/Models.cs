/*
 * Defines the data shapes the view models exchange. Request objects carry a table id and the
 * ordered CheckListIds of its game and product rows. Response and envelope objects repeat the
 * NickName/My_NickName/Room/Prop/Status/Err_Content fields alongside their payload, and there are
 * report and dashboard aggregates plus one bindable row type. Apart from Cus_Table_Item, which
 * raises change notifications through BaseViewModels, every class is a plain property bag with no
 * logic, so the only rules they keep are their defaults. Initialized List properties start empty,
 * every other reference-typed property starts null, and an unset int reads 0. No attribute renames
 * any property, so under Json.NET's default mapping each name, underscores and casing included, is
 * its field name.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lorrovan.ViewModels
{
    #region LoginData
    /// <summary>
    /// Only an int status is carried; a field that never arrives leaves it at 0, so a real 0 cannot
    /// be told apart from a missing value.
    /// </summary>
    public class User_Check
    {
        public int status { get; set; }
    }
    #endregion
    #region StartStopData
    /// <summary>
    /// Id_Table is a plain int (0 when unset), while Id_Staff is nullable, so a request built from
    /// this can leave the staff member out as null instead of sending 0.
    /// </summary>
    public class StartStopParameter
    {
        public int Id_Table { get; set; }
        public int? Id_Staff { get; set; } 
    }
    #endregion
    #region DiscountEventData
    /// <summary>
    /// Pairs an event with a table. Both list properties start as empty lists, so a request that
    /// never fills them still carries two empty arrays rather than nulls, and callers can Add to
    /// them without a null check.
    /// </summary>
    public class DiscountEventRequest
    {
        public int Id_Table { get; set; }
        public int Id_Event { get; set; }

        // ✅ NEW: Lấy danh sách CheckListId từ DataGrid đúng thứ tự hiển thị
        // List_Id_Game = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        // List_Id_Product = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        public List<int> List_Id_Game { get; set; } = new List<int>();
        public List<int> List_Id_Product { get; set; } = new List<int>();
    }

    /// <summary>
    /// Every money figure here is an int in whole units. The game and product components and their
    /// totals arrive already computed: nothing in this class adds them up or checks that
    /// Total_Money matches its parts.
    /// </summary>
    public class DiscountEventResponse
    {
        public string NickName { get; set; }
        public string My_NickName { get; set; }
        public string Room { get; set; }
        public string Prop { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }

        public int Total_Game_Money { get; set; }
        public int Total_Product_Money { get; set; }

        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }

        public int Up_Price_Game_Money { get; set; }
        public int Up_Price_Game { get; set; }
        public int Up_Price_Product { get; set; }

        public int Total_Money { get; set; }

        public int Tax_Game { get; set; }
        public int Tax_Product { get; set; }
        public int Total_Tax { get; set; }

        public int Service_Fee_Game { get; set; }
        public int Service_Fee_Product { get; set; }
        public int Total_Service_Fee { get; set; }

        public string Event_Name { get; set; }
        public int Event_Type { get; set; }
    }
    #endregion
    #region Report Detail Hours
    /// <summary>
    /// One hourly point of a report. Total_Money is nullable, so an hour without a value can be
    /// null rather than 0.
    /// </summary>
    public class Report_Detail_Hours
    {
        public int Time { get; set; }
        public int? Total_Money { get; set; }
    }
    #endregion
    #region DiscountCustomerData
    /// <summary>
    /// Same shape as DiscountEventRequest, except that a customer id takes the place of the event
    /// id; its two lists likewise start empty.
    /// </summary>
    public class DiscountCustomerRequest
    {
        public int Id_Table { get; set; }
        public int Id_Customer { get; set; }

        // ✅ NEW: Lấy danh sách CheckListId từ DataGrid đúng thứ tự hiển thị
        // List_Id_Game = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        // List_Id_Product = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        public List<int> List_Id_Game { get; set; } = new List<int>();
        public List<int> List_Id_Product { get; set; } = new List<int>();
    }

    /// <summary>
    /// The customer's own per-category rates (Customer_Discount_Game/Product) sit beside the
    /// computed Discount_Game/Product amounts. A_Plus and A_Current are carried as they arrive, and
    /// no relation to the other fields is enforced here.
    /// </summary>
    public class DiscountCustomerResponse
    {
        public bool Status { get; set; }
        public string Err_Content { get; set; }

        public int Id_Customer { get; set; }
        public string Customer_Name { get; set; }
        public int Customer_Discount_Game { get; set; }

        public int Customer_Discount_Product { get; set; }
        public int Total_Game_Money { get; set; }
        public int Total_Product_Money { get; set; }

        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }

        public int Up_Price_Game_Money { get; set; }

        public int Service_Fee_Game { get; set; }
        public int Service_Fee_Product { get; set; }
        public int Total_Service_Fee { get; set; }

        public int Tax_Game { get; set; }
        public int Tax_Product { get; set; }
        public int Total_Tax { get; set; }
        public int A_Plus { get; set; }
        public int A_Current { get; set; }
        public int Total_Money { get; set; }        
    }

    /// <summary>
    /// The money totals are long, so sums past int.MaxValue (2,147,483,647) still fit, and
    /// List_Orders_Paid starts empty. This class is distinct from the Accumulate-typed property
    /// that is also named Accumulate_Info on Detail_Order_Data.
    /// </summary>
    public class Accumulate_Info
    {
        public int AllId { get; set; }
        public long Total_Money { get; set; }
        public long Total_Cash { get; set; }
        public long Total_Card { get; set; }
        public List<CheckoutOrderNumbers> List_Orders_Paid { get; set; } = new List<CheckoutOrderNumbers>();
    }
    #endregion
    #region Report Graph Hours
    /// <summary>
    /// A day's hourly series. Times is not initialized, so it stays null until assigned and readers
    /// must guard against that; Total_Money_Day is nullable like each hour's Total_Money.
    /// </summary>
    public class Report_Graph_Hours
    {
        public string Date { get; set; }
        public List<Report_Detail_Hours> Times { get; set; }
        public int? Total_Money_Day { get; set; }
    }
    #endregion
    #region GetData Table
    /// <summary>
    /// Bindable table row. Each setter stores the value and then calls OnPropertyChanged with a
    /// string literal that must equal the property name; a mismatched name raises the event for a
    /// property no binding watches, and the view stops updating. Setters raise the event even when
    /// the value is unchanged.
    /// </summary>
    public class Cus_Table_Item: BaseViewModels
    {
        private int _Stt;
        private int _Id;
        private int _Count_Running;
        private int _Total_Money;
        private Table _Table;
        private string _isRunning;
        private string _Vn_Table_Type_Name;
        private string _Kr_Table_Type_Name;
        public int Stt
        {
            get => _Stt;
            set { _Stt = value; OnPropertyChanged("Stt"); }
        }
        public int Id
        {
            get => _Id;
            set { _Id = value; OnPropertyChanged("Id"); }
        }
        /// <summary>
        /// Holds the Table object itself. Replacing the reference notifies, but changes made inside
        /// the existing Table object raise nothing from this row.
        /// </summary>
        public Table Table_Item
        {
            get => _Table;
            set { _Table = value; OnPropertyChanged("Table_Item"); }
        }

        /// <summary>
        /// A string rather than a bool; nothing in the class sets it, so it starts null.
        /// </summary>
        public string isRunning
        {
            get => _isRunning;
            set
            {
                _isRunning = value;
                OnPropertyChanged("isRunning");
            }
        }
        public int Count_Running
        {
            get => _Count_Running;
            set
            {
                _Count_Running = value;
                OnPropertyChanged("Count_Running");
            }
        }
        public int Total_Money
        {
            get => _Total_Money;
            set
            {
                _Total_Money = value;
                OnPropertyChanged("Total_Money");
            }
        }
        public string Vn_Table_Type_Name
        {
            get => _Vn_Table_Type_Name;
            set
            {
                _Vn_Table_Type_Name = value;
                OnPropertyChanged("Vn_Table_Type_Name");
            }
        }
        public string Kr_Table_Type_Name
        {
            get => _Kr_Table_Type_Name;
            set
            {
                _Kr_Table_Type_Name = value;
                OnPropertyChanged("Kr_Table_Type_Name");
            }
        }

    }
    #endregion

    #region Received_Data
    /// <summary>
    /// Generic incoming envelope. Data is typed object, so its content has no fixed shape and each
    /// reader must convert it to the type it expects. Id_Table and Id_Order are nullable, so
    /// messages that concern neither can leave them null.
    /// </summary>
    public class Received_Data
    {
        public string NickName { get; set; }
        public object Data { get; set; }
        public string Prop { get; set; }
        public string Room { get; set; }
        public string Club_Name { get; set; }
        public List<Ouput_Orders> List_Ouput_Order { get; set; }
        public int? Id_Table { get; set; }
        public int? Id_Order { get; set; }
        public string My_NickName { get; set; }
        public bool Status { get; set; }
        public string User_Permission { get; set; }
        public string Err_Content { get; set; }
    }
    #endregion

    #region ev
    /// <summary>
    /// The "wpf-send-data" envelope built from positional values: sender nick, target nick, room,
    /// prop, status and data, under the names the other envelopes use.
    /// </summary>
    public class ev<T1, T2, T3, T4, T5, T6>
    {
        /// <summary>
        /// Arguments map to properties strictly by position. When several type parameters are
        /// string, swapping two arguments still compiles but puts, for example, the room into
        /// Target_NickName.
        /// </summary>
        public ev(T1 my_NickName, T2 target_NickName, T3 room, T4 prop, T5 status, T6 data)
        {
            My_NickName = my_NickName; Target_NickName = target_NickName; Room = room;
            Prop = prop; Status = status; Data = data;
        }
        public T1 My_NickName { get; set; }
        public T2 Target_NickName { get; set; }
        public T3 Room { get; set; }
        public T4 Prop { get; set; }
        public T5 Status { get; set; }
        public T6 Data { get; set; }
    }
    #endregion

    #region Menu_Data
    /// <summary>
    /// List_Menu and List_Category are ObservableCollections, so a view bound to them sees later
    /// adds and removes; both start null until assigned.
    /// </summary>
    public class Menu_Data
    {
        public string NickName { get; set; }
        public ObservableCollection<Cus_Product_Category> List_Menu { get; set; }
        public ObservableCollection<Menu_Categorys> List_Category { get; set; }
        public string Prop { get; set; }
        public string Room { get; set; }
        public string My_NickName { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }
    }
    #endregion

    #region Payment_Table
    /// <summary>
    /// Besides the envelope fields, it carries only the checkout id, which is 0 when unset.
    /// </summary>
    public class Payment_Table
    {
        public string NickName { get; set; }
        public int Id_Checkout { get; set; }
        public string Prop { get; set; }
        public string Room { get; set; }
        public bool Status { get; set; }
        public string My_NickName { get; set; }
    }
    #endregion

    #region Detail_Table
    /// <summary>
    /// Bundles a table's rows with the events and customers that can be applied to it; all three
    /// collections start null.
    /// </summary>
    public class Detail_Table_Data
    {
        public string NickName { get; set; }
        public ObservableCollection<Game_And_Product_Data> List_Game_And_Products { get; set; }
        public ObservableCollection<Event_Discounts> List_Event_Discounts { get; set; }
        public ObservableCollection<Customer> List_Customers { get; set; }
        public string Prop { get; set; }
        public string Room { get; set; }
        public string My_NickName { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }
    }
    #endregion

    #region Detail_Order
    /// <summary>
    /// Like Detail_Table_Data but with an Accumulate_Info of type Accumulate and three string info
    /// fields. None of these properties is initialized.
    /// </summary>
    public class Detail_Order_Data
    {
        public string NickName { get; set; }
        public ObservableCollection<Game_And_Product_Data> List_Game_And_Products { get; set; }
        public Accumulate Accumulate_Info { get; set;  }
        public string Prop { get; set; }
        public string Room { get; set; }
        public string My_NickName { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }
        public string Customer_Name_Info { get; set; }
        public string Customer_Staff_Info { get; set; }
        public string Event_Info { get; set; }
    }
    #endregion
    #region Game_And_Product_Data
    /// <summary>
    /// One row of the game/product grid. Created_Date is a non-nullable DateTime, so it reads
    /// DateTime.MinValue when never set, while Start_Time and End_Time are nullable and stay null
    /// when absent.
    /// </summary>
    public class Game_And_Product_Data
    {
        public int Stt { get; set; }
        public string Title { get; set; }
        public int Quantity { get; set; }
        public int This_Money { get; set; }
        public int Price { get; set; }
        public bool isGameOrProduct { get; set; }
        public bool isStop { get; set; }

        public int Id { get; set; }
        public DateTime Created_Date { get; set; }
        public DateTime? Start_Time { get; set; }
        public DateTime? End_Time { get; set; }
    }
    #endregion

    #region PaymentData
    /// <summary>
    /// The dates and the day and month counts are strings, so parsing and format checks fall to
    /// whoever reads them; Is_Month is an int rather than a bool.
    /// </summary>
    public class CheckOutData
    {
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public string Count_Days { get; set; }
        public string Count_Month { get; set; }
        public int Is_Month { get; set; }

    }
    /// <summary>
    /// Id_Customer and Id_Event are nullable, so a payment can name neither, one, or both. The
    /// discounts and Total_Game are ints that default to 0.
    /// </summary>
    public class PaymentData
    {
        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }
        public int Total_Game { get; set; }
        public bool isCash { get; set; }
        public int? Id_Customer { get; set; }
        public int? Id_Event { get; set; }
    }
    #endregion

    #region InventoryData
    /// <summary>
    /// The date range is two strings, and the orders collection starts null.
    /// </summary>
    public class InventoryData
    {
        public string NickName { get; set; }
        public string My_NickName { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public ObservableCollection<Cus_Check_List_Orders_App> List_Cust_Check_List_Orders { get; set; }
        public string Room { get; set; }
        public string Prop { get; set; }
        public bool Status { get; set; }
    }
    #endregion
    #region Load Service Fee And Tax
    /// <summary>
    /// Only the table id and the two ordered id lists are sent; the lists start empty, so an
    /// unfilled request sends empty arrays.
    /// </summary>
    public class LoadServiceFeeAndTaxRequest
    {
        public int Id_Table { get; set; }

        // ✅ NEW: Lấy danh sách CheckListId từ DataGrid đúng thứ tự hiển thị
        // List_Id_Game = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        // List_Id_Product = [CheckListId của dòng 1, CheckListId của dòng 2, ...]
        public List<int> List_Id_Game { get; set; } = new List<int>();
        public List<int> List_Id_Product { get; set; } = new List<int>();
    }

    /// <summary>
    /// Amounts and their percentages are separate int fields. The percentages hold whole numbers
    /// only, and nothing here recomputes an amount from its percentage.
    /// </summary>
    public class LoadServiceFeeAndTaxResponse
    {
        public bool Status { get; set; }
        public string Err_Content { get; set; }

        public int Total_Game_Money { get; set; }
        public int Total_Product_Money { get; set; }

        public int Service_Fee_Game { get; set; }
        public int Service_Fee_Product { get; set; }
        public int Total_Service_Fee { get; set; }

        public int Tax_Game { get; set; }
        public int Tax_Product { get; set; }
        public int Total_Tax { get; set; }

        public int Total_Money { get; set; }

        // Percentage values for UI display
        public int Service_Fee_Game_Percent { get; set; }
        public int Service_Fee_Product_Percent { get; set; }
        public int Tax_Game_Percent { get; set; }
        public int Tax_Product_Percent { get; set; }
    }
    /// <summary>
    /// HomePage_Data reuses this one type for both its per-day and per-hour money lists, so
    /// Date_Report holds whichever label the list uses.
    /// </summary>
    public class Report_Money
    {
        public string Date_Report { get; set; }
        public int Date_Money { get; set; }

    }
    /// <summary>
    /// Two of the three lists share the Cus_Check_List_Orders_App type and differ only by property
    /// name; none of the lists is initialized.
    /// </summary>
    public class DataSet_Report_Money
    {
        public List<Cus_Check_List_Orders_App> Cus_Check_List_Orders_App { get; set; }
        public List<Cus_Check_List_Orders_App> Cus_Check_List_Orders_App_Ingredient_Orders { get; set; }
        public List<Report_Money> Report_Money_Table { get; set; }
    }
    #endregion
    /// <summary>
    /// Dashboard payload that mixes int counts with long money totals. Every list and the table
    /// collection start null, so a reader must check each one before iterating.
    /// </summary>
    public class HomePage_Data
    {
        public string NickName { get; set; }
        public string Prop { get; set; }
        public string Room { get; set; }
        public string My_NickName { get; set; }
        public int Total_Table_App { get; set; }
        public int Total_Order_Payment { get; set; }
        public int Total_Count_Minutes { get; set; }
        public int Total_Minus_Accumulates { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }
        public ObservableCollection<Cus_Table_Item> List_Table { get; set; }
        public long Total_Game_Money { get; set; }
        public long Total_Product_Money{ get; set; }
        public long Total_Discount_Games{ get; set; }
        public long Total_Discount_Products{ get; set; }
        public long Total_Input_Product_Money{ get; set; }
        public int Total_Table_Running { get; set; }
        public long Total_Money { get; set; }
        public int Money_Temp { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public List<Cus_Check_List_Orders_App> List_Product_Best_Sale { get; set; }
        public List<Report_Money> List_Report_Money { get; set; }
        public List<Report_Money> List_Report_Money_Hours { get; set; }
        public List<CheckoutOrderNumbers> List_Orders_Paid { get; set; }
        public List<Table_Type_Item> List_Table_Type { get; set; }
    }
    #region Table_Type_Item
    /// <summary>
    /// An Id/Name pair; HomePage_Data carries a list of these in List_Table_Type.
    /// </summary>
    public class Table_Type_Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    #endregion
    /// <summary>
    /// User_Login and User_Data are internal, so only this assembly can construct or read them.
    /// </summary>
    internal class User_Login
    {
        public string User_Name { get; set; }
        public string User_Password { get; set; }
        public string User_Permission { get; set; }
    }
    internal class User_Data
    {
        public string NickName { get; set; }
        public string Room { get; set; }
    }
}
