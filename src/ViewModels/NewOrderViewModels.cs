/*
 * Backs a WPF report screen that totals orders over a date range, using LiveCharts for the chart.
 * Most properties store a value and raise OnPropertyChanged so bindings refresh. Three selection
 * setters (invoice status, discount event, paid staff) recompute the report. Each one resets the
 * page and the totals, merges the time-of-day filters into Start_Date and End_Date, and refills
 * the totals by calling the Get_..._By_Date helpers with that range and the selected ids. Set the
 * time filters and the config field before any selection changes, because each recompute reads
 * them.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using LiveCharts;
using System;
using System.Collections.ObjectModel;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels
       : BaseViewModels
    {
        /// <summary>
        /// Range bounds for every query; each recompute keeps the date part of these and replaces
        /// the time of day with Start_Time_Filter and End_Time_Filter.
        /// </summary>
        private DateTime _Start_Date;
        private DateTime _End_Date;
        /// <summary>
        /// Aggregates shown in the report header; the selection setters write them, and the
        /// matching public properties raise change notifications for them.
        /// </summary>
        private long _Total_Count_Minutes;
        private long _Total_Game_Money;
        private long _Total_Product_Money;
        private long _Total_Discount_Games;
        private long _Total_Discount_Products;
        private long _Total_Minus_Accumulates;
        private long _Total_Plus_Accumulates;
        private long _Total_Lost_Money;
        private long _Total_Excess_Money;
        private long _Total_Money;
        private long _Total_DoanhThu;
        private long _Total_Cash_Money;
        private long _Total_Card_Money;
        /// <summary>
        /// Starts as an empty collection, so a bound list sees no items rather than null before the
        /// first assignment; _List_Status_Invoice below does the same.
        /// </summary>
        private ObservableCollection<Event_Discounts> _List_Events_Discount = new ObservableCollection<Event_Discounts>();
        private Status_Invoice _Selected_Status_Invoice;
        private ObservableCollection<Status_Invoice> _List_Status_Invoice = new ObservableCollection<Status_Invoice>();
        private Event_Discounts _Selected_Event_Discount;
        /// <summary>
        /// Reset to 0 at the start of each recompute, then filled from
        /// Get_Total_Input_Orders_By_Date; it is subtracted from Total_Money only when
        /// config.isMinusInputMoney is true.
        /// </summary>
        private long _Total_Input_Product_Money = 0;
        private DateTime _Start_Time_Filter;
        private DateTime _End_Time_Filter;
        /// <summary>
        /// Read during every recompute for isMinusInputMoney; if it is still null at that point,
        /// the access throws and the setter's catch shows the message.
        /// </summary>
        private AppConfig config;
        /// <summary>
        /// No initializer, so List_Users is null until something assigns it.
        /// </summary>
        private ObservableCollection<User> _List_Users;
        private User _Selected_Order_Staff;
        private User _Selected_Paid_Staff;

        public ObservableCollection<Status_Invoice> List_Status_Invoice

        {
            get
            {
                return _List_Status_Invoice;
            }

            set
            {
                _List_Status_Invoice = value;
                OnPropertyChanged("List_Status_Invoice");
            }
        }

        /// <summary>
        /// Choosing an invoice status rebuilds every total for the current range, filtered by this
        /// status id and by the selected discount event if there is one.
        /// </summary>
        public Status_Invoice Selected_Status_Invoice

        {
            get
            {
                return _Selected_Status_Invoice;
            }

            set
            {
                _Selected_Status_Invoice = value;
                OnPropertyChanged("Selected_Status_Invoice");

                // Setting null only notifies the binding; the totals keep their previous values.
                if (Selected_Status_Invoice != null)
                {
                    try
                    {
                        // Sends the order list back to its first page so paging starts over for
                        // the new filter; this is skipped when no control is attached.
                        if(This_OrderUC != null) This_OrderUC.Page = 1;
                        Reset_Header_Value();
                        // Zeroes the totals before querying, so a total whose query is not reached
                        // (after an exception, say) shows 0 rather than a stale value.
                        // Total_Plus_Accumulates is not in this reset and keeps its old value
                        // until its own query runs.
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Lost_Money = 0;
                        Total_Card_Money = 0;
                        Total_Cash_Money = 0;
                        Total_Excess_Money = 0;
                        Total_Input_Product_Money = 0  ;
                        Total_Count_Minutes = 0;
                        // 0 is passed when no discount event is selected; otherwise the event's Id
                        // is used.
                        int eventId = Selected_Event_Discount != null ? Selected_Event_Discount.Id : 0;
                        int invoiceId = Selected_Status_Invoice.Id;
                        // Keeps the chosen day and takes the clock time from the filter. For
                        // example, a Start_Date of any day at 00:00 with Start_Time_Filter at
                        // 08:30 becomes that same day at 08:30. The result is written back through
                        // the property, so the new bounds are also announced.
                        Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                        End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                        // Replaces the collection instead of clearing it, so bound views get a new
                        // empty list through the change notification.
                        List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                        // The only query here that receives invoiceId; the other totals are
                        // filtered by event only.
                        long moneyOrder = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, eventId,invoiceId);
                        
                        List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, eventId);
                       
                       
                        Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, eventId);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date,0,0,eventId);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0, eventId);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, eventId);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0,0, eventId);
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date,0);
                        // Cash is computed before the optional subtraction. Total_Card_Money was
                        // just set to 0, so cash equals moneyOrder. Example: moneyOrder 500000 and
                        // input money 120000 with isMinusInputMoney true gives Total_Cash_Money
                        // 500000 and Total_Money 380000.
                        Total_Money = moneyOrder ;
                        Total_Cash_Money = Total_Money - Total_Card_Money;
                        if(config.isMinusInputMoney) Total_Money = moneyOrder - Total_Input_Product_Money;
                        int totalFixed = Get_Total_Fixed_Cost_In_Month();
                        int totalSalary = Get_Total_Salary(Start_Date, End_Date);

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the queries ends the recompute and shows its message;
                        // totals set before the failure keep their new values and the rest stay 0.
                        MessageBox.Show(ex.Message);
                    }
                    
                }


            }
        }

        public ObservableCollection<Event_Discounts> List_Events_Discount

        {
            get
            {
                return _List_Events_Discount;
            }

            set
            {
                _List_Events_Discount = value;
                OnPropertyChanged("List_Events_Discount");
            }
        }

        /// <summary>
        /// Choosing a discount event runs the same recompute as the status setter, but passes this
        /// event's Id and always 0 for the invoice status, so the selected status does not narrow
        /// the money total here.
        /// </summary>
        public Event_Discounts Selected_Event_Discount

        {
            get
            {
                return _Selected_Event_Discount;
            }

            set
            {
                _Selected_Event_Discount = value;
                OnPropertyChanged("Selected_Event_Discount");

                // Clearing the selection only notifies; no recompute happens.
                if (Selected_Event_Discount != null)
                {
                    try
                    {
                        if(This_OrderUC != null) This_OrderUC.Page = 1;
                        Reset_Header_Value();
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Lost_Money = 0;
                        Total_Card_Money = 0;
                        Total_Cash_Money = 0;
                        Total_Excess_Money = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;
                        // Read from the property just set; the null check above guarantees it is
                        // present.
                        int eventId = Selected_Event_Discount.Id;

                        Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                        End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                        List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                        // The last argument is 0, unlike the status setter, which passes the
                        // selected status id in that position.
                        long moneyOrder = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, eventId, 0);
                        
                        List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, eventId);
                       
                       
                        Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, eventId);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date,0, 0, eventId);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0,  eventId);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0,  eventId);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, eventId);
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);
                        Total_Money = moneyOrder ;
                        Total_Cash_Money = Total_Money - Total_Card_Money;
                        if(config.isMinusInputMoney) Total_Money = moneyOrder - Total_Input_Product_Money;
                        int totalFixed = Get_Total_Fixed_Cost_In_Month();
                        int totalSalary = Get_Total_Salary(Start_Date, End_Date);

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Only the time of day of these values is used: each recompute adds their TimeOfDay to the
        /// date part of Start_Date and End_Date. Changing them raises a notification but does not
        /// recompute by itself.
        /// </summary>
        public DateTime Start_Time_Filter
        {
            get
            {
                return _Start_Time_Filter;
            }

            set
            {
                _Start_Time_Filter = value;
                OnPropertyChanged("Start_Time_Filter");
            }
        }
        public DateTime End_Time_Filter
        {
            get
            {
                return _End_Time_Filter;
            }

            set
            {
                _End_Time_Filter = value;
                OnPropertyChanged("End_Time_Filter");
            }
        }
        /// <summary>
        /// Plain notifying wrappers over the aggregate fields; setting them performs no
        /// calculation.
        /// </summary>
        public long Total_Count_Minutes
        {
            get
            {
                return _Total_Count_Minutes;
            }

            set
            {
                _Total_Count_Minutes = value;
                OnPropertyChanged("Total_Count_Minutes");
            }
        }
        public long Total_Game_Money
        {
            get
            {
                return _Total_Game_Money;
            }

            set
            {
                _Total_Game_Money = value;
                OnPropertyChanged("Total_Game_Money");
            }
        }
        public long Total_Product_Money
        {
            get
            {
                return _Total_Product_Money;
            }

            set
            {
                _Total_Product_Money = value;
                OnPropertyChanged("Total_Product_Money");
            }
        }
        public long Total_Discount_Games
        {
            get
            {
                return _Total_Discount_Games;
            }

            set
            {
                _Total_Discount_Games = value;
                OnPropertyChanged("Total_Discount_Games");
            }
        }
        public long Total_Discount_Products
        {
            get
            {
                return _Total_Discount_Products;
            }

            set
            {
                _Total_Discount_Products = value;
                OnPropertyChanged("Total_Discount_Products");
            }
        }
        public long Total_Minus_Accumulates
        {
            get
            {
                return _Total_Minus_Accumulates;
            }

            set
            {
                _Total_Minus_Accumulates = value;
                OnPropertyChanged("Total_Minus_Accumulates");
            }
        }
        public long Total_Plus_Accumulates
        {
            get
            {
                return _Total_Plus_Accumulates;
            }

            set
            {
                _Total_Plus_Accumulates = value;
                OnPropertyChanged("Total_Plus_Accumulates");
            }
        }
        public long Total_Lost_Money
        {
            get
            {
                return _Total_Lost_Money;
            }

            set
            {
                _Total_Lost_Money = value;
                OnPropertyChanged("Total_Lost_Money");
            }
        }
        public long Total_Excess_Money
        {
            get
            {
                return _Total_Excess_Money;
            }

            set
            {
                _Total_Excess_Money = value;
                OnPropertyChanged("Total_Excess_Money");
            }
        }
        public long Total_Input_Product_Money
        {
            get
            {
                return _Total_Input_Product_Money;
            }

            set
            {
                _Total_Input_Product_Money = value;
                OnPropertyChanged("Total_Input_Product_Money");
            }
        }
        /// <summary>
        /// Holds moneyOrder, reduced by Total_Input_Product_Money when config.isMinusInputMoney is
        /// true.
        /// </summary>
        public long Total_Money
        {
            get
            {
                return _Total_Money;
            }
            set
            {
                _Total_Money = value;
                OnPropertyChanged("Total_Money");
            }
        }
        public long Total_DoanhThu
        {
            get
            {
                return _Total_DoanhThu;
            }
            set
            {
                _Total_DoanhThu = value;
                OnPropertyChanged("Total_DoanhThu");
            }
        }
        public long Total_Card_Money
        {
            get
            {
                return _Total_Card_Money;
            }
            set
            {
                _Total_Card_Money = value;
                OnPropertyChanged("Total_Card_Money");
            }
        }
        /// <summary>
        /// Set as Total_Money minus Total_Card_Money before any input-money subtraction is applied.
        /// </summary>
        public long Total_Cash_Money
        {
            get
            {
                return _Total_Cash_Money;
            }
            set
            {
                _Total_Cash_Money = value;
                OnPropertyChanged("Total_Cash_Money");
            }
        }
        /// <summary>
        /// Only stores and notifies; unlike Selected_Paid_Staff, changing it does not rebuild the
        /// totals.
        /// </summary>
        public User Selected_Order_Staff

        {
            get
            {
                return _Selected_Order_Staff;
            }

            set
            {
                _Selected_Order_Staff = value;
                OnPropertyChanged("Selected_Order_Staff");
            }
        }
        /// <summary>
        /// Choosing a paid staff member rebuilds the totals for that user only. The event and
        /// invoice arguments are passed as 0, so the selected event and status are not applied in
        /// this path.
        /// </summary>
        public User Selected_Paid_Staff

        {
            get
            {
                return _Selected_Paid_Staff;
            }

            set
            {
                _Selected_Paid_Staff = value;
                OnPropertyChanged("Selected_Paid_Staff");
                if (Selected_Paid_Staff != null)
                {
                    try
                    {
                        if(This_OrderUC != null) This_OrderUC.Page = 1;
                        Reset_Header_Value();
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Lost_Money = 0;
                        Total_Card_Money = 0;
                        Total_Cash_Money = 0;
                        Total_Excess_Money = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;
                        // Defaults to 0 and then takes the user's Id; the outer null check already
                        // ensures the selection is present.
                        int userId = 0;
                        if (Selected_Paid_Staff != null) userId = Selected_Paid_Staff.Id;
                        Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                        End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                        List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();

                        // The user id goes in the fourth argument, which the event and status
                        // setters fill with 0.
                        long moneyOrder = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date,0,userId,0,0);
                        // Unlike the other two setters, input orders and their total are filtered
                        // by this user id rather than 0.
                        List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, userId);
                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, userId,0);
                        
                        Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, userId,0);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0, userId,0);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, userId,0);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, userId,0);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, userId,0);
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date,userId);
                        Total_Money = moneyOrder ;
                        Total_Cash_Money = Total_Money - Total_Card_Money;
                        if(config.isMinusInputMoney) Total_Money = moneyOrder - Total_Input_Product_Money;
                        int totalFixed = Get_Total_Fixed_Cost_In_Month();
                        int totalSalary = Get_Total_Salary(Start_Date, End_Date);

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }

                }
            }
        }
        /// <summary>
        /// Items a staff picker can bind to; it is not initialized here, so the list is null until
        /// assigned.
        /// </summary>
        public ObservableCollection<User> List_Users
        {
            get
            {
                return _List_Users;
            }

            set
            {
                _List_Users = value;
                OnPropertyChanged("List_Users");
            }
        }

        /// <summary>
        /// Command slots bound by the view; each stays null until assigned, and the commands with
        /// no comment follow the same pattern.
        /// </summary>
        public ICommand Delete_This_Bill { get; set; } // xoá hoá đơn
        public ICommand Recreate_EasyInvoice { get; set; }
        public ICommand Order_Filter_Detail_Excel_V2 { get; set; }
        public ICommand Delete_All_Bill { get; set; } // xoá hoá đơn
        public ICommand Delete_Bill_By_Filter { get; set; } // xoá hoá đơn
        
        public ICommand Re_Payment_This_Bill { get; set; } // thanh toán lại.

        private ObservableCollection<Input_Orders> _List_Input_Orders;

        /// <summary>
        /// Replaced on every recompute with the input orders for the current range and user id (0
        /// when not filtering by paid staff).
        /// </summary>
        public ObservableCollection<Input_Orders> List_Input_Orders
        {
            get
            {
                return _List_Input_Orders;
            }

            set
            {
                _List_Input_Orders = value;
                OnPropertyChanged("List_Input_Orders");
            }
        }

        private CheckoutOrderNumbers _Selected_Game_Orders_Item;

        /// <summary>
        /// Selecting a row opens a modal detail window for that order number; the setter blocks
        /// until the window closes.
        /// </summary>
        public CheckoutOrderNumbers Selected_Game_Orders_Item

        {
            get
            {
                return _Selected_Game_Orders_Item;
            }

            set
            {
                _Selected_Game_Orders_Item = value;
                OnPropertyChanged("Selected_Game_Orders_Item");
                if (_Selected_Game_Orders_Item != null)
                {
                    // The window's DataContext is expected to be a
                    // DetailOrderNumberWindowViewModels; Id_No is set before ShowDialog so the
                    // dialog has the order number when it opens.
                    Detail_Order_Number_Window win = new Detail_Order_Number_Window();
                    var vm = win.DataContext as DetailOrderNumberWindowViewModels;
                    vm.Id_No = Selected_Game_Orders_Item.Id_No;
                    win.ShowDialog();
                    // Clears the backing field directly without a notification, so the getter
                    // returns null afterwards while the bound control is not told of the reset.
                    _Selected_Game_Orders_Item = null;
                }
            }
        }
        private ObservableCollection<CheckoutOrderNumbers> _List_Checkout_OrderNumbers;

        /// <summary>
        /// Each recompute replaces this with a new empty collection.
        /// </summary>
        public ObservableCollection<CheckoutOrderNumbers> List_Checkout_OrderNumbers
        {
            get
            {
                return _List_Checkout_OrderNumbers;
            }
            set
            {
                _List_Checkout_OrderNumbers = value;
                OnPropertyChanged("List_Checkout_OrderNumbers");
            }
        }
        private ObservableCollection<Cus_Checkout_Historys> _List_CheckOut_Historys;

        public ObservableCollection<Cus_Checkout_Historys> List_CheckOut_Historys
        {
            get
            {
                return _List_CheckOut_Historys;
            }
            set
            {
                _List_CheckOut_Historys = value;
                OnPropertyChanged("List_CheckOut_Historys");
            }
        }

        private ObservableCollection<Cus_Accumulates> _List_Accumulates;
        public ObservableCollection<Cus_Accumulates> List_Accumulates
        {
            get
            {
                return _List_Accumulates;
            }
            set
            {
                _List_Accumulates = value;
                OnPropertyChanged("List_Accumulates");
            }
        }
        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders
        {
            get
            {
                return _List_Output_Orders;
            }
            set
            {
                _List_Output_Orders = value;
                OnPropertyChanged("List_Output_Orders");
            }
        }
         private  ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders_Cafe;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders_Cafe
        {
            get
            {
                return _List_Output_Orders_Cafe;
            }
            set
            {
                _List_Output_Orders_Cafe = value;
                OnPropertyChanged("List_Output_Orders_Cafe");
            }
        }
        private ObservableCollection<Cus_Game_Orders> _List_Game_Orders;

        public ObservableCollection<Cus_Game_Orders> List_Game_Orders

        {
            get
            {
                return _List_Game_Orders;
            }

            set
            {
                _List_Game_Orders = value;
                OnPropertyChanged("List_Game_Orders");
            }
        }
        private ObservableCollection<Table> _List_Table;

        public ObservableCollection<Table> List_Table

        {
            get
            {
                return _List_Table;
            }

            set
            {
                _List_Table = value;
                OnPropertyChanged("List_Table");
            }
        }
        private Table _Selected_Table_Item;
        
        /// <summary>
        /// Only stores and notifies; a change of range alone does not trigger a recompute. The
        /// selection setters also write this when they apply the time filter.
        /// </summary>
        public DateTime Start_Date
        {
            get
            {
                return _Start_Date;
            }
            set
            {
                _Start_Date = value;
                OnPropertyChanged("Start_Date");

            }
        }
        /// <summary>
        /// Like Start_Date, it is overwritten during each recompute with its own date plus
        /// End_Time_Filter's time of day.
        /// </summary>
        public DateTime End_Date
        {
            get
            {
                return _End_Date;
            }
            set
            {
                _End_Date = value;
                OnPropertyChanged("End_Date");


            }
        }

        /// <summary>
        /// Public field, not a property, so assigning it raises no notification; the recompute
        /// setters check it for null before resetting its Page to 1.
        /// </summary>
        public UserControlBilliards.NewOrderUC This_OrderUC;

        /// <summary>
        /// Unassigned command properties stay null, so a binding to one of them has nothing to run.
        /// </summary>
        public ICommand Open_KPI { get; set; }

        public ICommand Order_Filter_Excel { get; set; } // Xuất excel đơn hàng bằng form;
        public ICommand Order_Filter_Detail_Excel { get; set; } 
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
        /// Chart series for the LiveCharts view; replacing the whole collection raises a
        /// notification so the chart rebinds.
        /// </summary>
        private  SeriesCollection _SeriesCollection;
        public SeriesCollection SeriesCollection
        {
            get { return _SeriesCollection; }
            set
            {
                _SeriesCollection = value;
                OnPropertyChanged("SeriesCollection");
            }
        }

        private Func<double, string> _XFormatter;
        /// <summary>
        /// Turns a chart axis value into its label text; reassigning it notifies the view.
        /// </summary>
        public Func<double, string> XFormatter
        {
            get { return _XFormatter; }
            set
            {
                _XFormatter = value;
                OnPropertyChanged("XFormatter");
            }
        }


        /// <summary>
        /// Auto-property with no notification, so the view only sees a change made after binding if
        /// it rereads the property.
        /// </summary>
        public Func<double, string> YFormatter { get; set; }
    }

}
