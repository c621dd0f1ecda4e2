/*
 * Builds the figures behind an order report screen. For a business-day or month window, and for
 * one table or all of them, it loads the first 30 rows each of sessions, product orders, product
 * orders without a session and accumulate entries, plus every check-out and input order in the
 * window, and it reads money totals summed in the database. The seven navigation and load commands
 * work out Start_Date and End_Date from the club's opening and closing times plus the shared
 * Count_Days or Count_Month offset. Each then fills the lists and totals in the same order and
 * ends by recomputing Total_Money. Order_Filter and the Selected_Table_Item setter reload the same
 * data for the filter times and the chosen table, with Id 0 standing for all tables. Scrolling
 * appends further pages of 30 sessions to List_Game_Orders, and GetData separately turns session
 * times into ten-minute chart points.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using LiveCharts;
using LiveCharts.Defaults;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// View model for the order report; every property setter calls OnPropertyChanged from
    /// BaseViewModels so bound views refresh. The constructor only wires commands, so the lists
    /// stay null until one of them has run, which matters to the scroll command that appends to
    /// List_Game_Orders.
    /// </summary>
    class OrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Offset in business days from the current one, changed by the previous and next day
        /// commands; every month command sets it back to 0, and the today, current-month and
        /// window-load paths zero both offsets. Example: two presses of the previous-day command
        /// from today leave it at -2, and the window moves two business days back.
        /// </summary>
        public int Count_Days = 0;
        /// <summary>
        /// Offset in months used by the previous and next month commands; the day commands set it
        /// back to 0, so a day press after month browsing counts again from the current business
        /// day.
        /// </summary>
        public int Count_Month = 0;
        /// <summary>
        /// Culture captured when the view model is built; the window code round-trips dates through
        /// ToShortDateString and back with this format, which leaves midnight of the same day.
        /// </summary>
        CultureInfo Current_Culture = CultureInfo.CurrentCulture;

        #region LIVECHART
        /// <summary>
        /// Replacing the series or the X formatter raises PropertyChanged so a bound chart picks up
        /// the new object; changing points inside an existing series does not pass through these
        /// setters.
        /// </summary>
        private SeriesCollection _SeriesCollection;
        private Func<double, string> _XFormatter;
        public SeriesCollection SeriesCollection { get => _SeriesCollection; set { _SeriesCollection = value; OnPropertyChanged("SeriesCollection"); } }
        public Func<double, string> XFormatter { get => _XFormatter; set { _XFormatter = value; OnPropertyChanged("XFormatter"); } }
        /// <summary>
        /// Plain auto property: assigning it raises no change notification, so a new formatter
        /// reaches a binding only when the binding reads it again.
        /// </summary>
        public Func<double, string> YFormatter { get; set; }
        /// <summary>
        /// Builds one chart point per ten-minute step from Start_Date onward, valued with the
        /// number of sessions counted as active in that step. Each day gives 24 × 7 = 168 points,
        /// so a two-day range gives 336, and every step runs its own database query.
        /// </summary>
        public ChartValues<DateTimePoint> GetData(DateTime Start_Date, DateTime End_Date)
        {
            ChartValues<DateTimePoint> _ChartValues = new ChartValues<DateTimePoint>();
            // Convert.ToInt32 rounds to the nearest whole number with halves going to even, so 1.5
            // days becomes 2 and 2.5 becomes 2; an End_Date before Start_Date gives a negative
            // count and the outer loop adds no points.
            int Count_TotalDays = Convert.ToInt32(((End_Date - Start_Date).TotalDays));

            int Temp = 0;
            for (int i = 0; i < Count_TotalDays; i++)
            {
                for (int j = 0; j < 24; j++)
                {
                    // k runs 0 to 6 inclusive, seven steps per hour; the last one starts at minute
                    // 60 of the hour, the same instant as the next hour's first step.
                    for (int k = 0; k <= 6; k++)
                    {
                        // Step bounds are offsets from Start_Date: for i = 1, j = 14, k = 2 the
                        // step runs from Start_Date plus 1 day 14 h 20 min to Start_Date plus 1
                        // day 14 h 30 min.
                        DateTime Start_Date_Time_Query = (Start_Date.AddDays(i)).AddHours(j).AddMinutes(k * 10);
                        DateTime End_Date_Time_Query = (Start_Date.AddDays(i)).AddHours(j).AddMinutes((k + 1) * 10);

                        int change_date = Convert.ToInt32(((DateTime)PreciseClockService.Instance.CurrentTime.DateTime - Start_Date_Time_Query).TotalMinutes);

                        Temp = 0;
                        // Only orders created at or after the step start are loaded, so every
                        // session counted below began inside or after this step; the matching rows
                        // are pulled into memory again for each step.
                        List<Game_Orders> Data = DataProvider.Ins.Data.Game_Orders.Where(c => c.Created_Date >= Start_Date_Time_Query).ToList();
                        if (Data.Count() == 0)
                        {
                            Temp = 0;
                        }
                        else
                        {
                            foreach (var item in Data)
                            {
                                // A finished session that still runs past the start of this step
                                // adds one to Temp.
                                if (item.End_Time != null)
                                {
                                    // The cast needs Created_Date to hold a value; the query above
                                    // already dropped rows whose Created_Date is null, since a
                                    // null never compares true against the step start.
                                    DateTime x = (DateTime)(item.Created_Date);
                                    DateTime LeftClicherApp = x.AddMinutes(Convert.ToDouble(item.Count_Minutes));
                                    if (LeftClicherApp > Start_Date_Time_Query)
                                        Temp++;
                                }
                                // A session without End_Time counts only when it was created
                                // inside this step's bounds, start and end both included, so it
                                // shows in one step, or two when it sits exactly on a boundary.
                                if (item.End_Time == null && item.Created_Date >= Start_Date_Time_Query && item.Created_Date <= End_Date_Time_Query)
                                {
                                    Temp++;
                                }
                            }
                        }
                        // The point is stamped with the step start; Temp was set to 0 before the
                        // scan, so each point carries only its own step's count.
                        _ChartValues.Add(new DateTimePoint(Start_Date_Time_Query, Convert.ToDouble(Temp)));
                    }
                }
            }

            return _ChartValues;
        }
        #endregion

        #region ITEMS OBSERVABLE COLLECTION
        private DateTime _Start_Date;
        /// <summary>
        /// Start of the reporting window; the commands set it from club hours, while Order_Filter
        /// and the table setter rebuild it from its own date plus Start_Time_Filter's time of day.
        /// </summary>
        public DateTime Start_Date
        {
            get => _Start_Date;
            set
            {
                _Start_Date = value;
                OnPropertyChanged("Start_Date");
            }
        }
        private DateTime _End_Date;
        /// <summary>
        /// End of the window, inclusive in every query; the day commands place it on the day after
        /// Start_Date's date at closing time, and the month commands on day 1 of the next month at
        /// closing time.
        /// </summary>
        public DateTime End_Date
        {
            get => _End_Date;
            set
            {
                _End_Date = value;
                OnPropertyChanged("End_Date");
            }
        }
        /// <summary>
        /// Header totals. The Get_Total_*_By_Date methods also write to these properties before
        /// returning, so during a reload each total is set twice and raises PropertyChanged both
        /// times.
        /// </summary>
        private int _Total_Count_Minutes;
        public int Total_Count_Minutes { get => _Total_Count_Minutes; set { _Total_Count_Minutes = value; OnPropertyChanged("Total_Count_Minutes"); } }
        /// <summary>
        /// Game money is held as long; Total_Money is long as well, so the formula mixing it with
        /// the int totals is evaluated in long arithmetic.
        /// </summary>
        private long _Total_Game_Money;
        public long Total_Game_Money { get => _Total_Game_Money; set { _Total_Game_Money = value; OnPropertyChanged("Total_Game_Money"); } }
        private int _Total_Product_Money;
        public int Total_Product_Money { get => _Total_Product_Money; set { _Total_Product_Money = value; OnPropertyChanged("Total_Product_Money"); } }
        private int _Total_Discount_Games;
        public int Total_Discount_Games { get => _Total_Discount_Games; set { _Total_Discount_Games = value; OnPropertyChanged("Total_Discount_Games"); } }
        private int _Total_Discount_Products;
        public int Total_Discount_Products { get => _Total_Discount_Products; set { _Total_Discount_Products = value; OnPropertyChanged("Total_Discount_Products"); } }
        private int _Total_Minus_Accumulates;
        public int Total_Minus_Accumulates { get => _Total_Minus_Accumulates; set { _Total_Minus_Accumulates = value; OnPropertyChanged("Total_Minus_Accumulates"); } }
        /// <summary>
        /// Loaded and shown like the other accumulate totals, but it does not enter the Total_Money
        /// formula in any path.
        /// </summary>
        private int _Total_Plus_Accumulates;
        public int Total_Plus_Accumulates { get => _Total_Plus_Accumulates; set { _Total_Plus_Accumulates = value; OnPropertyChanged("Total_Plus_Accumulates"); } }

        /// <summary>
        /// Lost and excess money are built with += over List_CheckOut_Historys instead of being
        /// read back from a database sum, so they must be zero before each reload adds to them.
        /// </summary>
        private int _Total_Lost_Money;
        public int Total_Lost_Money { get => _Total_Lost_Money; set { _Total_Lost_Money = value; OnPropertyChanged("Total_Lost_Money"); } }
        private int _Total_Excess_Money;
        public int Total_Excess_Money { get => _Total_Excess_Money; set { _Total_Excess_Money = value; OnPropertyChanged("Total_Excess_Money"); } }
        /// <summary>
        /// Sum of Price_Order over input orders created in the window; it is subtracted in
        /// Total_Money and, like the check-out figures, is never filtered by table.
        /// </summary>
        private int _Total_Input_Product_Money;
        public int Total_Input_Product_Money { get => _Total_Input_Product_Money; set { _Total_Input_Product_Money = value; OnPropertyChanged("Total_Input_Product_Money"); } }

        private long _Total_Money;
        public long Total_Money { get => _Total_Money; set { _Total_Money = value; OnPropertyChanged("Total_Money"); } }
        /// <summary>
        /// Control whose Page counter drives paging; it is captured only when the scroll command
        /// runs, so until the first scroll the Page resets in the other commands are skipped by
        /// their null checks.
        /// </summary>
        public OrderUC This_OrderUC;
        /// <summary>
        /// The commands set both filter fields to the full window, but Order_Filter and the table
        /// setter read only their TimeOfDay and join it to the date part of Start_Date and
        /// End_Date.
        /// </summary>
        private DateTime _Start_Time_Filter;
        public DateTime Start_Time_Filter { get => _Start_Time_Filter; set { _Start_Time_Filter = value; OnPropertyChanged("Start_Time_Filter"); } }
        private DateTime _End_Time_Filter;
        public DateTime End_Time_Filter { get => _End_Time_Filter; set { _End_Time_Filter = value; OnPropertyChanged("End_Time_Filter"); } }
        /// <summary>
        /// Tables for the picker; every reload command rebuilds it and appends an entry with Id 0
        /// at the end, which the query methods treat as all tables.
        /// </summary>
        private ObservableCollection<Table> _List_Table;
        public ObservableCollection<Table> List_Table { get => _List_Table; set { _List_Table = value; OnPropertyChanged("List_Table"); } }
        /// <summary>
        /// Sessions shown in the grid: the first 30 by Paid_Date after a reload, then grown in
        /// place by the scroll command, with Stt continuing from the current count.
        /// </summary>
        private ObservableCollection<Cus_Game_Orders> _List_Game_Orders;
        public ObservableCollection<Cus_Game_Orders> List_Game_Orders { get => _List_Game_Orders; set { _List_Game_Orders = value; OnPropertyChanged("List_Game_Orders"); } }
        /// <summary>
        /// Product orders capped at 30 rows, with a second list of the same kind below holding only
        /// orders that have no session (Id_Game null or 0).
        /// </summary>
        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders { get => _List_Output_Orders; set { _List_Output_Orders = value; OnPropertyChanged("List_Output_Orders"); } }
        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders_Cafe;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders_Cafe { get => _List_Output_Orders_Cafe; set { _List_Output_Orders_Cafe = value; OnPropertyChanged("List_Output_Orders_Cafe"); } }
        /// <summary>
        /// Accumulate entries, capped at 30 and returned in whatever order the database gives,
        /// since no OrderBy is applied.
        /// </summary>
        private ObservableCollection<Cus_Accumulates> _List_Accumulates;
        public ObservableCollection<Cus_Accumulates> List_Accumulates { get => _List_Accumulates; set { _List_Accumulates = value; OnPropertyChanged("List_Accumulates"); } }
        /// <summary>
        /// Check-out history for the window: neither capped at 30 nor filtered by table.
        /// </summary>
        private ObservableCollection<Cus_Checkout_Historys> _List_CheckOut_Historys;
        public ObservableCollection<Cus_Checkout_Historys> List_CheckOut_Historys { get => _List_CheckOut_Historys; set { _List_CheckOut_Historys = value; OnPropertyChanged("List_CheckOut_Historys"); } }

        private Cus_Game_Orders _Selected_Game_Orders_Item;
        /// <summary>
        /// Selecting a session row opens its detail window modally with the session Id. After the
        /// window closes the property is set back to null, which re-enters this setter, skips the
        /// branch and lets the same row be picked again.
        /// </summary>
        public Cus_Game_Orders Selected_Game_Orders_Item
        {
            get => _Selected_Game_Orders_Item;
            set
            {
                _Selected_Game_Orders_Item = value;
                OnPropertyChanged("Selected_Game_Orders_Item");
                if (Selected_Game_Orders_Item != null)
                {
                    Detail_Order_Window Window = new Detail_Order_Window();
                    DetailOrderWindowViewModels context = Window.DataContext as DetailOrderWindowViewModels;
                    // Id_Game has to be on the window's context before ShowDialog, which blocks
                    // here until the window closes.
                    context.Id_Game = Selected_Game_Orders_Item.Game_Order.Id;
                    Window.ShowDialog();
                    Selected_Game_Orders_Item = null;
                }
            }
        }

        private Table _Selected_Table_Item;
        /// <summary>
        /// Picking a table reloads the whole report for that table within the dates and filter
        /// times in force; setting it to null, as the navigation commands do, only notifies and
        /// loads nothing.
        /// </summary>
        public Table Selected_Table_Item
        {
            get => _Selected_Table_Item;
            set
            {
                _Selected_Table_Item = value;
                OnPropertyChanged("Selected_Table_Item");
                if (Selected_Table_Item != null)
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    // Dates come from Start_Date and End_Date, times from the filter fields.
                    // Example: Start_Date on day D at 09:00 and Start_Time_Filter at 14:00 give
                    // day D 14:00.
                    Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                    End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                    // Every total is zeroed first; the check-out and input loops below add onto
                    // the current values, so without this they would carry over the previous
                    // reload's sums.
                    Reset_Header_Value();
                    // An Id of 0, the entry appended to List_Table, makes every query below drop
                    // its table filter.
                    int Selected_Id = Selected_Table_Item.Id;
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, Selected_Id);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, Selected_Id);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, Selected_Id);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, Selected_Id);
                    // Check-out history and input orders take no table id, so they cover all
                    // tables even when one table is selected.
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);

                    ObservableCollection<Input_Orders> List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #region Show Count Minutes, Product, Game Money
                    // The loaded list holds at most the first 30 sessions, so after these loops
                    // the header totals are taken from the database sums, as in the command paths.
                    foreach (var item in List_Game_Orders)
                    {
                        if (item.Game_Order.Count_Minutes != null)
                            Total_Count_Minutes = Total_Count_Minutes + (int)item.Game_Order.Count_Minutes;
                        if (item.Game_Order.Price_Game != null)
                            Total_Game_Money = Total_Game_Money + (long)item.Game_Order.Price_Game;

                        if (item.Game_Order.Type_Paid == null && item.Game_Order.Price_Game != null)
                            Total_Cash_Pay_Other += (int)item.Game_Order.Price_Game;
                        else if (item.Game_Order.Type_Paid != null && item.Game_Order.Price_Game != null)
                            Total_Card_Pay_Other += (int)item.Game_Order.Price_Game;
                    }
                    // Uses List_Output_Orders, which is also capped at 30 rows, so product money
                    // is taken from the database sum below.
                    foreach (var item in List_Output_Orders)
                    {
                        if (item.Output_Order.Product_Price != null)
                            Total_Product_Money = Total_Product_Money + (int)item.Output_Order.Product_Price;
                        if (item.Output_Order.Type_Paid == null && item.Output_Order.Product_Price != null)
                            Total_Cash_Pay_Other += (int)item.Output_Order.Product_Price;
                        else if (item.Output_Order.Type_Paid != null && item.Output_Order.Product_Price != null)
                            Total_Card_Pay_Other += (int)item.Output_Order.Product_Price;
                    }
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, Selected_Id);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, Selected_Id);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, Selected_Id);
                    #endregion
                    #region Show Accumulates
                    // Accumulates are limited to 30 rows by Get_Accumulates_By_Date, so the
                    // discount and accumulate totals are taken from the database sums below.
                    foreach (var item in List_Accumulates)
                    {
                        if (item.Accumulate.Discount != null)
                            Total_Discount_Games = Total_Discount_Games + (int)item.Accumulate.Discount;
                        if (item.Accumulate.Discount_Product != null)
                            Total_Discount_Products = Total_Discount_Products + (int)item.Accumulate.Discount_Product;
                        if (item.Accumulate.A_Minus != null)
                            Total_Minus_Accumulates = +Total_Minus_Accumulates + (int)item.Accumulate.A_Minus;
                        if (item.Accumulate.A_Plus != null)
                            Total_Plus_Accumulates = +Total_Plus_Accumulates + (int)item.Accumulate.A_Plus;
                    }
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, Selected_Id);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, Selected_Id);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, Selected_Id);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, Selected_Id);
                    #endregion
                    #region Show CheckOut
                    // The check-out list is not capped, so these sums stand as they are and no
                    // database sum replaces them.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money = +Total_Lost_Money + (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money = +Total_Excess_Money + (int)item.CheckOut.Excess_Money;
                    }
                    #endregion
                    #region Get Total Input
                    // Input orders are summed in memory here, whereas the command paths read the
                    // same figure through Get_Total_Input_Orders_By_Date.
                    foreach (var item in List_Input_Orders)
                    {
                        if (item.Price_Order != null)
                            Total_Input_Product_Money = Total_Input_Product_Money + (int)item.Price_Order;
                    }
                    #endregion
                    #region Total Money
                    // Example: game 500 + products 200 − game discounts 20 − product discounts 10
                    // − accumulate minus 30 + lost 5 + excess 15 − input 100 gives 560.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion
                }
            }
        }
        #endregion
        #region Command Filter
        public ICommand Order_Filter { get; set; }

        public ICommand Order_Filter_Prev_Days { get; set; }
        public ICommand Order_Filter_Next_Days { get; set; }
        public ICommand Order_Filter_Prev_Months { get; set; }
        public ICommand Order_Filter_Next_Months { get; set; }
        public ICommand Order_Filter_Current_Months { get; set; }
        public ICommand Scroll_Order_Load_More { get; set; }
        public ICommand Order_Filter_Today { get; set; }

        public ICommand WindowLoaded { get; set; }

        /// <summary>
        /// Walks up the visual tree from child and returns the nearest ancestor of type T, or null
        /// once a node has no parent. The child itself is never tested, and each level costs one
        /// recursive call.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                return FindParent<T>(parentObject);
            }
        }
        #endregion
        #region Get Double For Report
        /// <summary>
        /// Sums Price_Game over sessions paid in the window whose Type_Paid is null; the card
        /// method takes rows where it has a value, so together they cover every priced session
        /// once. Id_Table 0 drops the table filter. With no match the database Sum yields null,
        /// which Convert.ToInt32 turns into 0.
        /// </summary>
        public int Get_Total_Cash_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            int Value = 0;
            ObservableCollection<Cus_Game_Orders> List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Type_Paid == null && c.Price_Game != null).Sum(c => c.Price_Game);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table && c.Type_Paid == null && c.Price_Game != null).Sum(c => c.Price_Game);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            return Value;
        }
        /// <summary>
        /// Card counterpart of the cash sum: same window and table rule, but only sessions whose
        /// Type_Paid has a value.
        /// </summary>
        public int Get_Total_Card_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            int Value = 0;
            ObservableCollection<Cus_Game_Orders> List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
            if (Id_Table == 0)
            {
                var Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Type_Paid != null && c.Price_Game != null).Sum(c => c.Price_Game);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table && c.Type_Paid != null && c.Price_Game != null).Sum(c => c.Price_Game);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            return Value;
        }
        /// <summary>
        /// Loads the first page of sessions: up to 30 paid inside the window, oldest Paid_Date
        /// first, each wrapped with a 1-based Stt, the sum of its product orders, and staff and
        /// customer names. Later pages come from Get_Game_Orders_By_Date_Limit_Skip with the same
        /// filter and order, so the rows line up.
        /// </summary>
        public ObservableCollection<Cus_Game_Orders> Get_Game_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            ObservableCollection<Cus_Game_Orders> List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
            ObservableCollection<Game_Orders> Game_Orders;
            if (Id_Table == 0)
            {
                // The query is read in full into the collection before the loop starts, so the
                // per-row lookups below run only after it has finished reading.
                Game_Orders = new ObservableCollection<Game_Orders>(
            DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date).OrderBy(c => c.Paid_Date).Take(30)
            );
            }
            else
            {
                Game_Orders = new ObservableCollection<Game_Orders>(
            DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table).OrderBy(c => c.Paid_Date).Take(30)
            );
            }

            int i = 0;
            foreach (Game_Orders Item in Game_Orders)
            {
                i++;
                Cus_Game_Orders Map = new Cus_Game_Orders();
                Map.Stt = i;
                Map.Game_Order = Item;
                // The session's product orders are loaded into memory and summed there; an empty
                // set or all-null prices give 0 rather than null.
                int? Total_Price_Product = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Item.Id)).Sum(z => z.Product_Price);
                Map.Total_Price_Product = Total_Price_Product;
                if (Item.Id_Staff != null)
                {
                    // SingleOrDefault gives null when no user matches, which leaves the name
                    // "Unknow", and throws when more than one matches; a session with no Id_Staff
                    // keeps Staff_Name unset.
                    User Emp = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault();
                    string Name = "Unknow";
                    if (Emp != null)
                    {
                        Name = Emp.Real_Name;
                    }
                    Map.Staff_Name = Name;
                }
                if (Item.Id_Customer != null)
                {
                    // Converting the nullable id to a plain int lets the lookup compare ints; the
                    // customer name follows the same fallback rule as the staff name.
                    int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                    string Cus_Name = "Unknow";
                    if (cus != null)
                    {
                        Cus_Name = cus.Real_Name;
                    }
                    Map.Customer_Name = Cus_Name;
                }
                List_Game_Orders.Add(Map);
            }
            return List_Game_Orders;
        }
        /// <summary>
        /// Appends one further page to List_Game_Orders instead of returning a list. Page_Size is
        /// 30 and Skip is (Page − 1) × 30, so Page 3 skips 60 and adds rows 61 to 90.
        /// List_Game_Orders must already exist from a reload, and adding to the bound
        /// ObservableCollection updates the grid as each row arrives.
        /// </summary>
        public void Get_Game_Orders_By_Date_Limit_Skip(DateTime Start_Date, DateTime End_Date, int Id_Table, int Page)
        {
            int Page_Size = 30;
            int Skip = (Page - 1) * Page_Size;
            ObservableCollection<Game_Orders> Game_Orders;
            if (Id_Table == 0)
            {
                Game_Orders = new ObservableCollection<Game_Orders>(
            DataProvider.Ins.Data.Game_Orders
            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date)
            .OrderBy(c => c.Paid_Date)
            .Skip(Skip)
            .Take(Page_Size)
            );
            }
            else
            {
                Game_Orders = new ObservableCollection<Game_Orders>(
            DataProvider.Ins.Data.Game_Orders
            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table)
            .OrderBy(c => c.Paid_Date)
            .Skip(Skip)
            .Take(Page_Size)
            );
            }

            // Numbering continues from the current count: with 60 rows already listed, the first
            // appended row gets Stt 61.
            int i = List_Game_Orders.Count;
            foreach (Game_Orders Item in Game_Orders)
            {
                i++;
                Cus_Game_Orders Map = new Cus_Game_Orders();
                Map.Stt = i;
                Map.Game_Order = Item;
                int? Total_Price_Product = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Item.Id)).Sum(z => z.Product_Price);
                Map.Total_Price_Product = Total_Price_Product;
                if (Item.Id_Staff != null)
                {
                    User Emp = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault();
                    string Name = "Unknow";
                    if (Emp != null)
                    {
                        Name = Emp.Real_Name;
                    }
                    Map.Staff_Name = Name;
                }
                if (Item.Id_Customer != null)
                {
                    int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                    string Cus_Name = "Unknow";
                    if (cus != null)
                    {
                        Cus_Name = cus.Real_Name;
                    }
                    Map.Customer_Name = Cus_Name;
                }
                List_Game_Orders.Add(Map);
            }
        }
        /// <summary>
        /// Database sum of Price_Game over sessions paid in the window, for one table or, with Id
        /// 0, all tables. It writes Total_Game_Money itself and returns it, so the caller's
        /// assignment repeats the same value; no match gives 0.
        /// </summary>
        public long Get_Total_Game_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            ObservableCollection<Cus_Game_Orders> List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date).Sum(c => c.Price_Game);
                try
                {
                    Total_Game_Money = Convert.ToInt64(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Game_Money = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.Price_Game);
                try
                {
                    Total_Game_Money = Convert.ToInt64(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Game_Money = 0;
                }
            }
            return Total_Game_Money;
        }
        /// <summary>
        /// Sum of Count_Minutes over the same sessions as the game money, written to
        /// Total_Count_Minutes and returned; null minutes are skipped by the database sum and no
        /// match gives 0.
        /// </summary>
        public int Get_Total_Count_Minutes_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            ObservableCollection<Cus_Game_Orders> List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date).Sum(c => c.Count_Minutes);
                try
                {
                    Total_Count_Minutes = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Count_Minutes = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.Count_Minutes);
                try
                {
                    Total_Count_Minutes = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Count_Minutes = 0;
                }
            }
            return Total_Count_Minutes;
        }
        /// <summary>
        /// First 30 product orders paid in the window, oldest first, each numbered from 1 and given
        /// a customer name when Id_Customer is set; no staff name is looked up for product orders.
        /// </summary>
        public ObservableCollection<Cus_Ouput_Orders> Get_Output_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            var List_Ouput_Orders = new ObservableCollection<Cus_Ouput_Orders>();
            ObservableCollection<Ouput_Orders> Ouput_Orders;
            if (Id_Table == 0)
            {
                Ouput_Orders = new ObservableCollection<Ouput_Orders>(
                DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date)
                .OrderBy(c => c.Paid_Date).Take(30)
                );
            }
            else
            {
                Ouput_Orders = new ObservableCollection<Ouput_Orders>(
                DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table)
                .OrderBy(c => c.Paid_Date).Take(30)
                );
            }
            int i = 0;
            foreach (Ouput_Orders Item in Ouput_Orders)
            {
                i++;
                Cus_Ouput_Orders Map = new Cus_Ouput_Orders();
                Map.Stt = i;
                Map.Output_Order = Item;
                if (Item.Id_Customer != null)
                {
                    int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                    string Name = "Unknow";
                    if (cus != null)
                    {
                        Name = cus.Real_Name;
                    }
                    Map.Customer_Name = Name;
                }
                List_Ouput_Orders.Add(Map);
            }
            return List_Ouput_Orders;
        }

        /// <summary>
        /// Cash part of product money: orders paid in the window with a price and a null Type_Paid.
        /// The commands add it to the session cash sum.
        /// </summary>
        public int Get_Total_Cash_Product_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            int Value = 0;
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Type_Paid == null && c.Product_Price != null).Sum(c => c.Product_Price);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table && c.Type_Paid == null && c.Product_Price != null).Sum(c => c.Product_Price);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            return Value;
        }

        /// <summary>
        /// Card part of product money: orders paid in the window with a price and a non-null
        /// Type_Paid, added to the session card sum by the commands.
        /// </summary>
        public int Get_Total_Card_Product_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            int Value = 0;
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Type_Paid != null && c.Product_Price != null).Sum(c => c.Product_Price);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table && c.Type_Paid != null && c.Product_Price != null).Sum(c => c.Product_Price);
                try
                {
                    Value = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Value = 0;
                }
            }
            return Value;
        }
        /// <summary>
        /// Database sum of Product_Price over every product order paid in the window, with or
        /// without a session; writes Total_Product_Money and returns it, 0 when nothing matches.
        /// </summary>
        public int Get_Total_Product_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            if (Id_Table == 0)
            {
                int? Total_Ouput_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date).Sum(c => c.Product_Price);
                try
                {
                    Total_Product_Money = Convert.ToInt32(Total_Ouput_Orders);
                }
                catch (Exception ex)
                {
                    Total_Product_Money = 0;
                }
            }
            else
            {
                int? Total_Ouput_Orders = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.Product_Price);
                try
                {
                    Total_Product_Money = Convert.ToInt32(Total_Ouput_Orders);
                }
                catch (Exception ex)
                {
                    Total_Product_Money = 0;
                }
            }
            return Total_Product_Money;
        }
        /// <summary>
        /// Same as Get_Output_Orders_By_Date but keeps only orders not tied to a session, where
        /// both a null Id_Game and an Id_Game of 0 count as none.
        /// </summary>
        public ObservableCollection<Cus_Ouput_Orders> Get_Output_Orders_By_Date_Cafe(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            var List_Ouput_Orders = new ObservableCollection<Cus_Ouput_Orders>();
            ObservableCollection<Ouput_Orders> Ouput_Orders;
            if (Id_Table == 0)
            {
                Ouput_Orders = new ObservableCollection<Ouput_Orders>(
                DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && (c.Id_Game == null || c.Id_Game == 0))
                .OrderBy(c => c.Paid_Date).Take(30)
                );
            }
            else
            {
                Ouput_Orders = new ObservableCollection<Ouput_Orders>(
                DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date && (c.Id_Game == null || c.Id_Game == 0) && c.Id_Table == Id_Table)
                .OrderBy(c => c.Paid_Date).Take(30)
                );
            }
            int i = 0;
            foreach (Ouput_Orders Item in Ouput_Orders)
            {
                i++;
                Cus_Ouput_Orders Map = new Cus_Ouput_Orders();
                Map.Stt = i;
                Map.Output_Order = Item;
                if (Item.Id_Customer != null)
                {
                    int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                    string Name = "Unknow";
                    if (cus != null)
                    {
                        Name = cus.Real_Name;
                    }
                    Map.Customer_Name = Name;
                }
                List_Ouput_Orders.Add(Map);
            }
            return List_Ouput_Orders;
        }
        /// <summary>
        /// Up to 30 accumulate entries created in the window; with more present, which 30 come back
        /// is left to the database. Each gets an Stt plus staff and customer names with the same
        /// "Unknow" fallback as sessions.
        /// </summary>
        public ObservableCollection<Cus_Accumulates> Get_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            ObservableCollection<Cus_Accumulates> List_Products = new ObservableCollection<Cus_Accumulates>();
            ObservableCollection<Accumulate> Accumulates;
            if (Id_Table == 0)
            {
                Accumulates = new ObservableCollection<Accumulate>(
                DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Take(30)
                );
            }
            else
            {
                Accumulates = new ObservableCollection<Accumulate>(
                DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Table == Id_Table).Take(30)
                );
            }
            int i = 0;
            foreach (Accumulate Item in Accumulates)
            {
                i++;
                Cus_Accumulates Map = new Cus_Accumulates();
                Map.Stt = i;
                Map.Accumulate = Item;
                if (Item.Id_Staff != null)
                {
                    User Emp = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault();
                    string Name = "Unknow";
                    if (Emp != null)
                    {
                        Name = Emp.Real_Name;
                    }
                    Map.Staff_Name = Name;
                }
                if (Item.Id_Customer != null)
                {
                    int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                    Customer cus = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                    string Name = "Unknow";
                    if (cus != null)
                    {
                        Name = cus.Real_Name;
                    }
                    Map.Customer_Name = Name;
                }
                List_Products.Add(Map);
            }
            return List_Products;
        }
        /// <summary>
        /// Database sum of Discount over accumulate entries, filtered by Created_Date rather than
        /// the Paid_Date used for orders; writes Total_Discount_Games and returns it, 0 when
        /// nothing matches.
        /// </summary>
        public int Get_Total_Discount_Game_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Sum(c => c.Discount);
                try
                {
                    Total_Discount_Games = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Discount_Games = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.Discount);
                try
                {
                    Total_Discount_Games = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Discount_Games = 0;
                }
            }
            return Total_Discount_Games;
        }
        /// <summary>
        /// Database sum of A_Minus over accumulate entries created in the window; writes
        /// Total_Minus_Accumulates and returns it, 0 when nothing matches.
        /// </summary>
        public int Get_Total_Minus_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Sum(c => c.A_Minus);
                try
                {
                    Total_Minus_Accumulates = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Minus_Accumulates = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.A_Minus);
                try
                {
                    Total_Minus_Accumulates = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Minus_Accumulates = 0;
                }
            }
            return Total_Minus_Accumulates;
        }
        /// <summary>
        /// Database sum of A_Plus over accumulate entries created in the window; writes
        /// Total_Plus_Accumulates and returns it, 0 when nothing matches.
        /// </summary>
        public int Get_Total_Plus_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Sum(c => c.A_Plus);
                try
                {
                    Total_Plus_Accumulates = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Plus_Accumulates = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.A_Plus);
                try
                {
                    Total_Plus_Accumulates = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Plus_Accumulates = 0;
                }
            }
            return Total_Plus_Accumulates;
        }
        /// <summary>
        /// Database sum of Discount_Product over accumulate entries created in the window; writes
        /// Total_Discount_Products and returns it, 0 when nothing matches.
        /// </summary>
        public int Get_Total_Discount_Product_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            if (Id_Table == 0)
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Sum(c => c.Discount_Product);
                try
                {
                    Total_Discount_Products = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Discount_Products = 0;
                }
            }
            else
            {
                int? Total_Game_Orders = DataProvider.Ins.Data.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Table == Id_Table).Sum(c => c.Discount_Product);
                try
                {
                    Total_Discount_Products = Convert.ToInt32(Total_Game_Orders);
                }
                catch (Exception ex)
                {
                    Total_Discount_Products = 0;
                }
            }
            return Total_Discount_Products;
        }
        /// <summary>
        /// Wraps every check-out record created in the window with a 1-based Stt; there is no table
        /// argument and no 30-row cap, and the query is enumerated directly while the list fills.
        /// </summary>
        private ObservableCollection<Cus_Checkout_Historys> Get_CheckOut_Historys_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            var List_Checkout = new ObservableCollection<Cus_Checkout_Historys>();
            var CheckOut = DataProvider.Ins.Data.CheckOut_Historys.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date);
            int i = 0;
            foreach (var a in CheckOut)
            {
                i++;
                Cus_Checkout_Historys Map = new Cus_Checkout_Historys();
                Map.Stt = i;
                Map.CheckOut = a;
                List_Checkout.Add(Map);
            }
            return List_Checkout;
        }
        /// <summary>
        /// All input orders created in the window, read into a collection; only the table setter
        /// sums this list, the other paths use the database total.
        /// </summary>
        private ObservableCollection<Input_Orders> Get_Input_Orders_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            ObservableCollection<Input_Orders> List_Input_Orders = new ObservableCollection<Input_Orders>(DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date));
            return List_Input_Orders;
        }
        /// <summary>
        /// Database sum of Price_Order over input orders created in the window; writes
        /// Total_Input_Product_Money and returns it, 0 when nothing matches.
        /// </summary>
        private int Get_Total_Input_Orders_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            int? Total_Input_Product_MoneyB = DataProvider.Ins.Data.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).Sum(c => c.Price_Order);
            try
            {
                Total_Input_Product_Money = Convert.ToInt32(Total_Input_Product_MoneyB);
            }
            catch (Exception ex)
            {
                Total_Input_Product_Money = 0;
            }
            return Total_Input_Product_Money;
        }
        /// <summary>
        /// Adds Reason_Price over every Fixed_Cost row, skipping nulls; no date is applied, so the
        /// result is the same for any window.
        /// </summary>
        private int Get_Total_Fixed_Cost_In_Month()
        {
            int Total_Reason_Price = 0;
            var List_Fixed_Costs = DataProvider.Ins.Data.Fixed_Cost;
            foreach (var item in List_Fixed_Costs)
                if (item.Reason_Price != null)
                    Total_Reason_Price += (int)item.Reason_Price;
            return Total_Reason_Price;
        }
        /// <summary>
        /// For each user whose Active equals 0, sums Salary_Day over check-time records in the
        /// window, subtracts Error_Price of Type 1 check errors and adds every other type. Example:
        /// day salaries 300 and 300, one Type 1 error of 50 and one other of 20 give 600 − 50 + 20
        /// = 570 for that person, and all users' results are added up.
        /// </summary>
        private int Get_Total_Salary(DateTime Start_Date, DateTime End_Date)
        {
            int Total_Count_Month = Start_Date.Month;
            int Total_Count_Month2 = End_Date.Month;
            int Total_Salary_Employer = 0;
            var Employers = DataProvider.Ins.Data.Users.Where(c => c.Active == 0);
            foreach (var Employer in Employers)
            {
                int Salary_Day = 0;
                if (Employer.Salary != null)
                    Salary_Day = (int)Employer.Salary;
                int Total_Salary_This_Month = 0;
                var Check_Times = DataProvider.Ins.Data.User_Check_Times.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Staff == Employer.Id);
                foreach (var Check_Time in Check_Times)
                {
                    if (Check_Time.Salary_Day != null)
                        Total_Salary_This_Month += (int)Check_Time.Salary_Day;
                }
                int Fine = 0;
                int Bonus = 0;
                var Check_Times_Error = DataProvider.Ins.Data.User_Check_Errors.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Staff == Employer.Id);
                foreach (var Check_Time_Error in Check_Times_Error)
                {
                    if (Check_Time_Error.Type == 1)
                    {
                        Bonus += (int)Check_Time_Error.Error_Price;
                    }
                    else
                    {
                        Fine += (int)Check_Time_Error.Error_Price;
                    }
                }
                Total_Salary_Employer += Total_Salary_This_Month - Bonus + Fine;
            }
            return Total_Salary_Employer;
        }
        #endregion

        #region RESET HEADER
        /// <summary>
        /// Zeroes all eleven header totals, Total_Plus_Accumulates included, before a reload that
        /// adds onto some of them.
        /// </summary>
        private void Reset_Header_Value()
        {
            Total_Discount_Games = 0;
            Total_Count_Minutes = 0;
            Total_Discount_Products = 0;
            Total_Excess_Money = 0;
            Total_Game_Money = 0;
            Total_Input_Product_Money = 0;
            Total_Lost_Money = 0;
            Total_Plus_Accumulates = 0;
            Total_Minus_Accumulates = 0;
            Total_Money = 0;
            Total_Product_Money = 0;
        }
        #endregion

        /// <summary>
        /// Only builds the commands, so no query runs until one of them executes. Seven of them
        /// share one reload sequence and differ just in how Start_Date and End_Date are chosen.
        /// </summary>
        public OrderViewModels()
        {
            #region Load Day
            // Moves the window one business day forward from the current offset. Count_Month is
            // zeroed so month browsing does not carry into day browsing.
            Order_Filter_Next_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // Resets paging on the captured control, so the next scroll continues from the
                    // fresh first page.
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Days = Count_Days + 1;
                    Count_Month = 0;
                    #endregion

                    #region Reset Value
                    // Lost and excess money must start at 0 because the check-out loop adds to
                    // them; the rest are overwritten later. Clearing Selected_Table_Item makes the
                    // scroll command page over all tables, matching the Id 0 reload below.
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion

                    // Club_Info is read as a single row; only the time of day of its Start_Time
                    // and End_Time is used, as the business day's opening and closing.
                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    // Before opening time the business day is still the previous date. Example:
                    // opening 09:00, closing 02:00, clock at 01:30 on day D: dt becomes D − 1, so
                    // the window runs from D − 1 09:00 to D 02:00.
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = (PreciseClockService.Instance.CurrentTime.DateTime).AddDays(-1);
                    // Both values are midnight: the first on the business day's date, the second
                    // on the day after, so End_Date always falls a day after Start_Date's date.
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    #region Set TimeSpan + Start_Date
                    Start_Date = DateTimeNow1 + StartDay;
                    End_Date = DateTimeNow2 + EndDay;

                    // The whole window shifts by the day offset; with Count_Days 1 the example
                    // above becomes D 09:00 to D + 1 02:00.
                    Start_Date = Start_Date.AddDays(Count_Days);
                    End_Date = End_Date.AddDays(Count_Days);
                    #endregion


                    #region Start_Time_Filter
                    // The filter fields get the full window so that a later Order_Filter or table
                    // pick rebuilds the same times of day unless the user changes them.
                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, 0);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    var List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    // Each Get_Total_* call writes its own property as well as returning it; none
                    // reads another's result, so their order here does not change the figures.
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    #endregion

                    #region Get CheckOuts
                    // Check-out sums run over the whole uncapped history for the window, across
                    // all tables.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date);
                    #endregion

                    #region Get Total Money
                    // Same formula as in the table setter, Order_Filter and every other command,
                    // so a change to what counts toward Total_Money has to be made in each of
                    // them.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(Start_Date, End_Date);
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any exception, for example from a missing Club_Info row or a null
                    // Start_Time, is shown in a message box; values set before it stay as they
                    // are.
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Load Month
            // Moves the window one month back from the current offset and zeroes the day offset.
            // The month comes from the current time shifted by Count_Month; the window runs from
            // its day 1 at opening time to day 1 of the next month at closing time.
            Order_Filter_Prev_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Month = Count_Month - 1;
                    Count_Days = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion

                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    #region Get First Day And End Day
                    // The month shift happens before the before-opening check, so at 01:00 on day
                    // 1 with opening at 09:00 the date steps back into the previous month.
                    // AddMonths clamps the day, day 31 shifted into a 30-day month giving day 30,
                    // and only year and month are used afterwards.
                    dt = dt.AddMonths(Count_Month);
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = dt.AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                    // First_Month is day 1 at midnight; End_Month starts as the last day and is
                    // moved one day on. Example for a 30-day month with hours 09:00 to 02:00: day
                    // 1 09:00 until day 1 of the next month 02:00.
                    DateTime First_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, 1);
                    First_Month = Convert.ToDateTime(First_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime End_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, DateTime.DaysInMonth(DateTimeNow1.Year, DateTimeNow1.Month));
                    End_Month = Convert.ToDateTime(End_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    End_Month = End_Month.AddDays(1);
                    First_Month = First_Month + StartDay;
                    End_Month = End_Month + EndDay;
                    #endregion

                    #region Set TimeSpan + Start_Date
                    // Month windows feed the same filter fields, so pressing Order_Filter
                    // afterwards keeps the month dates and their opening and closing times.
                    Start_Time_Filter = First_Month;
                    End_Time_Filter = End_Month;
                    Start_Date = First_Month;
                    End_Date = End_Month;
                    #endregion


                    #region Start_Time_Filter
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    // The month bounds are passed as First_Month and End_Month, which equal
                    // Start_Date and End_Date at this point.
                    List_Game_Orders = Get_Game_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(First_Month, End_Month, 0);
                    List_Accumulates = Get_Accumulates_By_Date(First_Month, End_Month, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(First_Month, End_Month);
                    var List_Input_Orders = Get_Input_Orders_By_Date(First_Month, End_Month);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(First_Month, End_Month, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(First_Month, End_Month, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(First_Month, End_Month, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(First_Month, End_Month, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(First_Month, End_Month, 0);
                    #endregion

                    #region Get CheckOuts
                    // As in the day commands, lost and excess money come from the full check-out
                    // list for the month, across all tables.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    // The month's input orders are summed in the database and subtracted in
                    // Total_Money below.
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(First_Month, End_Month);
                    #endregion

                    #region Get Total Money
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(First_Month, End_Month);
                    #endregion
                }
                catch (Exception ex)
                {
                    // A failure shows its message and leaves the offsets already changed, so the
                    // next press continues from the new Count_Month.
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Load Current Month
            // Shows the month holding the current business day: both offsets are zeroed and the
            // window is built as in the other month commands, without any AddMonths shift.
            Order_Filter_Current_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Month = 0;
                    Count_Days = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion

                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    #region Get First Day And End Day
                    // dt is taken fresh from the clock, so on day 1 before opening the
                    // before-opening rule moves it into the previous month and that month is
                    // shown.
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = (PreciseClockService.Instance.CurrentTime.DateTime).AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                    DateTime First_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, 1);
                    First_Month = Convert.ToDateTime(First_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime End_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, DateTime.DaysInMonth(DateTimeNow1.Year, DateTimeNow1.Month));
                    End_Month = Convert.ToDateTime(End_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    End_Month = End_Month.AddDays(1);
                    First_Month = First_Month + StartDay;
                    End_Month = End_Month + EndDay;
                    #endregion

                    #region Set TimeSpan + Start_Date
                    Start_Time_Filter = First_Month;
                    End_Time_Filter = End_Month;
                    Start_Date = First_Month;
                    End_Date = End_Month;
                    #endregion


                    #region Start_Time_Filter
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(First_Month, End_Month, 0);
                    List_Accumulates = Get_Accumulates_By_Date(First_Month, End_Month, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(First_Month, End_Month);
                    var List_Input_Orders = Get_Input_Orders_By_Date(First_Month, End_Month);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(First_Month, End_Month, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(First_Month, End_Month, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(First_Month, End_Month, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(First_Month, End_Month, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(First_Month, End_Month, 0);
                    #endregion

                    #region Get CheckOuts
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(First_Month, End_Month);
                    #endregion

                    #region Get Total Money
                    // Same Total_Money formula as the other paths, here over the whole current
                    // month.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(First_Month, End_Month);
                    #endregion
                }
                catch (Exception ex)
                {
                    // A failure shows its message; Count_Days and Count_Month are already zero, so
                    // the next day or month press starts from the current business day.
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Load Next Month
            // Moves one month forward from the current offset and zeroes the day offset; the
            // window is built exactly as in the previous-month command.
            Order_Filter_Next_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Month = Count_Month + 1;
                    Count_Days = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion

                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    #region Get First Day And End Day
                    // Shifting first and then applying the before-opening rule matches the
                    // previous-month command, so both directions step through the same sequence of
                    // months.
                    dt = dt.AddMonths(Count_Month);
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = dt.AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                    DateTime First_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, 1);
                    First_Month = Convert.ToDateTime(First_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime End_Month = new DateTime(DateTimeNow1.Year, DateTimeNow1.Month, DateTime.DaysInMonth(DateTimeNow1.Year, DateTimeNow1.Month));
                    End_Month = Convert.ToDateTime(End_Month.ToShortDateString(), Current_Culture.DateTimeFormat);
                    End_Month = End_Month.AddDays(1);
                    First_Month = First_Month + StartDay;
                    End_Month = End_Month + EndDay;
                    #endregion

                    #region Set TimeSpan + Start_Date
                    Start_Time_Filter = First_Month;
                    End_Time_Filter = End_Month;
                    Start_Date = First_Month;
                    End_Date = End_Month;
                    #endregion


                    #region Start_Time_Filter
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(First_Month, End_Month, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(First_Month, End_Month, 0);
                    List_Accumulates = Get_Accumulates_By_Date(First_Month, End_Month, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(First_Month, End_Month);
                    var List_Input_Orders = Get_Input_Orders_By_Date(First_Month, End_Month);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(First_Month, End_Month, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(First_Month, End_Month, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(First_Month, End_Month, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(First_Month, End_Month, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(First_Month, End_Month, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(First_Month, End_Month, 0);
                    #endregion

                    #region Get CheckOuts
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(First_Month, End_Month);
                    #endregion

                    #region Get Total Money
                    // Same Total_Money formula as the other paths, over the shifted month.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(First_Month, End_Month);
                    #endregion
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Load Prev Day
            // Moves one business day back from the current offset and zeroes the month offset; the
            // window is the current business day's window shifted by Count_Days.
            Order_Filter_Prev_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Days = Count_Days - 1;
                    Count_Month = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion 
                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = (PreciseClockService.Instance.CurrentTime.DateTime).AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    #region Set TimeSpan + Start_Date
                    Start_Date = DateTimeNow1 + StartDay;
                    End_Date = DateTimeNow2 + EndDay;

                    // Example: Count_Days −1 with hours 09:00 to 02:00 and business day D gives D
                    // − 1 09:00 to D 02:00.
                    Start_Date = Start_Date.AddDays(Count_Days);
                    End_Date = End_Date.AddDays(Count_Days);
                    #endregion


                    #region Start_Time_Filter
                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, 0);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    var List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    #endregion

                    #region Get CheckOuts
                    // Check-out sums for the shifted day, across all tables and without a row cap.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date);
                    #endregion

                    #region Get Total Money
                    // Same Total_Money formula as the other paths, over the shifted day.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(Start_Date, End_Date);
                    #endregion
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Load Today
            // Returns to the current business day: both offsets are zeroed and the window is
            // computed with no shift.
            Order_Filter_Today = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Days = 0;
                    Count_Month = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;
                    #endregion

                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = (PreciseClockService.Instance.CurrentTime.DateTime).AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    #region Set TimeSpan + Start_Date
                    Start_Date = DateTimeNow1 + StartDay;
                    End_Date = DateTimeNow2 + EndDay;
                    #endregion


                    #region Start_Time_Filter
                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, 0);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    var List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    #endregion

                    #region Get CheckOuts
                    // Check-out sums for the current business day, across all tables.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date);
                    #endregion

                    #region Get Total Money
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(Start_Date, End_Date);
                    #endregion
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion

            // Loads the next page of sessions when the grid is scrolled. The parameter carries the
            // control, kept in This_OrderUC so reloads can reset its Page, and the page wanted;
            // the table comes from Selected_Table_Item, or 0 when none is picked. Start_Date and
            // End_Date must already be set, and any exception, such as from a null parameter or
            // list, is discarded without a message.
            Scroll_Order_Load_More = new RelayCommand<Passing_Scroll_2>((p) => { return true; }, (p) =>
            {
                try
                {
                    This_OrderUC = p.OrderUC_Control;
                    int Page = p.Page;
                    if (Selected_Table_Item == null)
                    {
                        Get_Game_Orders_By_Date_Limit_Skip(Start_Date, End_Date, 0, Page);
                    }
                    else
                    {
                        Get_Game_Orders_By_Date_Limit_Skip(Start_Date, End_Date, Selected_Table_Item.Id, Page);
                    }
                }
                catch (Exception)
                {
                }
            });
            #region Load When Form Order is Shown
            // Runs when the order view is shown and loads the current business day for all tables.
            // It zeroes both offsets and the totals like the today command, but leaves
            // Selected_Table_Item unchanged.
            WindowLoaded = new RelayCommand<Object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    #region Time Start And Time End
                    Count_Days = 0;
                    Count_Month = 0;
                    #endregion

                    #region Reset Value
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    #endregion

                    Club_Info checktime = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan StartDay = checktime.Start_Time.Value.TimeOfDay;
                    TimeSpan EndDay = checktime.End_Time.Value.TimeOfDay;
                    DateTime dt = PreciseClockService.Instance.CurrentTime.DateTime;
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < checktime.Start_Time.Value.TimeOfDay)
                        dt = (PreciseClockService.Instance.CurrentTime.DateTime).AddDays(-1);
                    DateTime DateTimeNow1 = Convert.ToDateTime(dt.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime DateTimeNow2 = Convert.ToDateTime(dt.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    #region Set TimeSpan + Start_Date
                    Start_Date = DateTimeNow1 + StartDay;
                    End_Date = DateTimeNow2 + EndDay;
                    #endregion


                    #region Start_Time_Filter
                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table() { Id = 0, Vn_Table_Name = "Tất cả" });
                    #endregion

                    #region List Data Observable Collection
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, 0);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, 0);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    var List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #endregion

                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0);
                    #endregion

                    #region Get CheckOuts
                    // Check-out sums for the first load, over the current business day and all
                    // tables.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion

                    #region Get Input Orders
                    // Input money for the first load comes from the database sum, not from
                    // List_Input_Orders.
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date);
                    #endregion

                    #region Get Total Money
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                    #endregion

                    #region Get Left Money
                    int Total_Calculate_Fixed_Costs = Get_Total_Fixed_Cost_In_Month();
                    int Total_Calculate_Salarys = Get_Total_Salary(Start_Date, End_Date);
                    #endregion
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            #endregion

            // Reloads for the dates and filter times in the view and for the selected table, or
            // all tables when none is picked. It keeps Count_Days and Count_Month, so a later day
            // or month press continues from the old offset rather than from these dates.
            Order_Filter = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Reset_Header_Value();
                    int Table_ID = 0;
                    if (Selected_Table_Item != null)
                        Table_ID = Selected_Table_Item.Id;
                    // Example: End_Date on day D + 1 and End_Time_Filter at 02:00 give D + 1
                    // 02:00; only the time part of each filter field is read.
                    Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                    End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                    List_Game_Orders = Get_Game_Orders_By_Date(Start_Date, End_Date, Table_ID);
                    List_Output_Orders = Get_Output_Orders_By_Date(Start_Date, End_Date, Table_ID);
                    List_Output_Orders_Cafe = Get_Output_Orders_By_Date_Cafe(Start_Date, End_Date, Table_ID);
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, Table_ID);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    ObservableCollection<Input_Orders> List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date);
                    int Total_Cash_Pay_Other = 0;
                    int Total_Card_Pay_Other = 0;
                    #region Get Set Value Counted Money, Time, Total
                    Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Game_Money = Get_Total_Game_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Card_Pay_Other = Get_Total_Card_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Cash_Pay_Other = Get_Total_Cash_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Cash_Pay_Other += Get_Total_Cash_Product_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Card_Pay_Other += Get_Total_Card_Product_Money_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, Table_ID);
                    Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, Table_ID);
                    #endregion
                    #region Show CheckOut
                    // Reset_Header_Value zeroed lost and excess money above, so these += sums hold
                    // only this window's check-outs.
                    foreach (var item in List_CheckOut_Historys)
                    {
                        if (item.CheckOut.Lost_Money != null)
                            Total_Lost_Money += (int)item.CheckOut.Lost_Money;
                        if (item.CheckOut.Excess_Money != null)
                            Total_Excess_Money += (int)item.CheckOut.Excess_Money;
                    }
                    #endregion
                    // Input orders take no table id, so this figure, like the check-outs above, is
                    // the same whichever table is chosen.
                    Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date);

                    // Total_Plus_Accumulates is loaded above but, as in every other path, takes no
                    // part in this sum.
                    Total_Money = Total_Game_Money + Total_Product_Money - Total_Discount_Games - Total_Discount_Products - Total_Minus_Accumulates + Total_Lost_Money + Total_Excess_Money - Total_Input_Product_Money;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
        }
    }
}
