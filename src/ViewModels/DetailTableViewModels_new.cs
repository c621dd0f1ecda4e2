/*
 * Runs the detail screen for one table, where timed game orders and the product orders attached to
 * them are billed together. WindowLoaded reads the table's open games and each game's products
 * from DataProvider.Ins.Data into one flat list; the rows the user selects in that list, captured
 * through Game_Orders_Selection_Changed, are what the money figures are summed from. Picking a
 * customer or a discount event recomputes Discount, Discount_Product, A_Plus and Total_Money, and
 * Add_A_Minus_Command caps A_Minus. Normal_Checkout_Command marks the selected rows paid, writes
 * an Accumulate row, saves, prints a receipt from CreateFlowDocument and reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Lorrovan.Models;

namespace Lorrovan.ViewModels {
    /// <summary>
    /// Each bound setter below calls the inherited OnPropertyChanged with its property name as a
    /// literal string, so renaming a property means changing that string too, or the view stops
    /// refreshing it.
    /// </summary>
    public class DetailTableViewModels_new : BaseViewModels {

        #region Properties 
        /// <summary>
        /// Amount taken off the game money. The customer and event setters and Add_A_Minus_Command
        /// recompute it from zero, and it is both printed on the bill and stored in the Accumulate
        /// row at checkout.
        /// </summary>
        private int _Discount;
        public int Discount { 
            get => _Discount; 
            set {
                _Discount = value;
                OnPropertyChanged("Discount");
            } 
        }

        /// <summary>
        /// Amount taken off the product money. It is recomputed alongside Discount and is printed
        /// and stored with it.
        /// </summary>
        private int _Discount_Product;

        public int Discount_Product {
            get => _Discount_Product;
            set {
                _Discount_Product = value;
                OnPropertyChanged("Discount_Product");
            }
        }

        /// <summary>
        /// Amount added to the customer's balance at checkout, computed as (game money − Discount −
        /// A_Minus) × Customer.Accumulate / 100 with integer division; for example (50,000 − 5,000
        /// − 2,000) × 3 / 100 = 1,290.
        /// </summary>
        private int _A_Plus;
        public int A_Plus {
            get => _A_Plus;
            set {
                _A_Plus = value;
                OnPropertyChanged("A_Plus");
            }
        }

        /// <summary>
        /// Part of the customer's existing balance used against this bill. Add_A_Minus_Command caps
        /// it, and checkout subtracts it when it works out the new balance.
        /// </summary>
        private int _A_Minus;
        public int A_Minus { 
            get => _A_Minus;
            set {
                _A_Minus = value;
                OnPropertyChanged("A_Minus");
            }
        }

        /// <summary>
        /// Cash handed over. Only Add_Give_Money_Command reads it, and WindowLoaded resets it to 0.
        /// </summary>
        private int _Give_Money;
        public int Give_Money {
            get => _Give_Money;
            set {
                _Give_Money = value;
                OnPropertyChanged("Give_Money");
            }
        }

        /// <summary>
        /// Change due, written only by Add_Give_Money_Command; it goes negative when the cash given
        /// is short of Total_Money.
        /// </summary>
        private int _Rep_Money;
        public int Rep_Money {
            get => _Rep_Money;
            set {
                _Rep_Money = value;
                OnPropertyChanged("Rep_Money");   
            }
        }

        /// <summary>
        /// Amount due. The customer and event setters floor it at 0, while
        /// Game_Orders_Selection_Changed sets it to the plain sum of game and product money.
        /// </summary>
        private int _Total_Money;
        public int Total_Money {
            get => _Total_Money;
            set {
                _Total_Money = value;
                OnPropertyChanged("Total_Money");
            }
        }

        /// <summary>
        /// Chooses which table WindowLoaded loads, which table new product orders are written to,
        /// and the table part of the bill number.
        /// </summary>
        public int Id_Table { get; set; }

        /// <summary>
        /// Each of these is built in the constructor as a RelayCommand with a CanExecute delegate
        /// and an Execute delegate.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Auto_Search_User { get; set; }
        public ICommand Auto_Search_Product { get; set; }
        public ICommand Add_Product_To_Game_Command { get; set; }
        public ICommand Add_A_Minus_Command { get; set; }
        public ICommand Normal_Checkout_Command { get; set; }
        public ICommand Transform_Table_Command { get; set; }
        public ICommand Add_Customer_Command { get; set; }
        public ICommand Change_Start_Time_Command { get; set; }
        public ICommand Delete_Game_Command { get; set; }
        public ICommand Print_Bill_Command { get; set; }

        /// <summary>
        /// Screen heading set by WindowLoaded from the table names and the cashier's name.
        /// </summary>
        private string _Title_UserControl;

        public string Title_UserControl {
            get => _Title_UserControl;
            set {
                _Title_UserControl = value;
                OnPropertyChanged("Title_UserControl");
            }
        }

        private ObservableCollection<Cus_Game_Orders> _List_Game_Orders;
        /// <summary>
        /// Backs the flat list WindowLoaded rebuilds; the selection math, checkout and bill read
        /// its rows through the ListView selection.
        /// </summary>
        private ObservableCollection<Cus_All_Game_And_Products> _List_Cus_All_Game_And_Product;        
        private Cus_Game_Orders _Selected_Game_Order_Item;
        private ObservableCollection<Cus_Customers> _List_Users;
        private ObservableCollection<Cus_Product_Category> _List_Menu;        
        private Cus_Product_Category _Selected_Product_Category_Item;
        private Event_Discounts _Selected_Event_Discount_Item;
        private ObservableCollection<Event_Discounts> _List_Event_Discounts;

        /// <summary>
        /// Flat list in which each game row is followed by its product rows. A product row's
        /// Id_Game holds its game's Id_This, which is how the selection change and checkout find a
        /// game's products.
        /// </summary>
        public ObservableCollection<Cus_All_Game_And_Products> List_Cus_All_Game_And_Product {
            get => _List_Cus_All_Game_And_Product;
            set {
                _List_Cus_All_Game_And_Product = value;
                OnPropertyChanged("List_Cus_All_Game_And_Product");
            }
        }

        /// <summary>
        /// Picking an event recomputes Discount, Discount_Product, Total_Money and A_Plus from the
        /// rows currently selected in ListView_Game_Orders. Setting null only raises the change
        /// notification, which is how the failure paths and the reset code clear it without
        /// starting a recalculation.
        /// </summary>
        public Event_Discounts Selected_Event_Discount_Item {
            get => _Selected_Event_Discount_Item;
            set {
                _Selected_Event_Discount_Item = value;
                OnPropertyChanged("Selected_Event_Discount_Item");              
                if(Selected_Event_Discount_Item != null) {
                    try {
                        // Every selected game must have been created within the event's
                        // Start_Date..End_Date, with both bounds included; product rows have no
                        // This_Game_Orders and pass. One game outside the range clears the event
                        // and stops before any money field changes.
                        foreach(Cus_All_Game_And_Products Item in ListView_Game_Orders.SelectedItems) {
                            if(Item.This_Game_Orders == null || (Item.This_Game_Orders.Created_Date >= Selected_Event_Discount_Item.Start_Date && Item.This_Game_Orders.Created_Date <= Selected_Event_Discount_Item.End_Date)) { 
                            
                            }
                            else {
                                // Assigning null re-enters this setter, which only notifies
                                // because of the null check; then the message shows and the setter
                                // returns.
                                Selected_Event_Discount_Item = null;
                                MessageBox.Show("Game không thuộc chương trình khuyến mãi ! Vui lòng xem lại");
                                return;
                            }    
                        }

                        int Game_Money = 0;
                        int Product_Money = 0;

                        // Sums the selected rows' own entities: Price_Game for games and
                        // Product_Price for products. Reading .Value on an empty price throws, and
                        // the catch below handles it.
                        foreach(var Item in ListView_Game_Orders.SelectedItems) {
                            if(((Cus_All_Game_And_Products)Item).This_Game_Orders != null) {
                                Game_Money += ((Cus_All_Game_And_Products)Item).This_Game_Orders.Price_Game.Value;
                            }

                            if(((Cus_All_Game_And_Products)Item).This_Output_Orders != null) {
                                Product_Money += ((Cus_All_Game_And_Products)Item).This_Output_Orders.Product_Price.Value;
                            }                         
                        }

                        // Game money is rounded to the nearest thousand. Math.Round with no mode
                        // sends halves to the even number, so 12,499 gives 12,000, 12,500 gives
                        // 12,000 and 13,500 gives 14,000. Product money is not rounded.
                        double game = Convert.ToDouble(Game_Money) / 1000;
                        game = (Math.Round(game, 0)) * 1000;
                        Game_Money = Convert.ToInt32(game);                 

                        // In the percentage case an empty event rate counts as 0.
                        int Event_Discount_Product = Selected_Event_Discount_Item.Discount_Product == null ? 0 : Selected_Event_Discount_Item.Discount_Product.Value;
                        int Event_Discount_Game = Selected_Event_Discount_Item.Discount_Game == null ? 0 : Selected_Event_Discount_Item.Discount_Game.Value;

                        // Both discounts restart at 0, so the additions below hold only the
                        // event's share. The customer setter relies on this when it re-applies the
                        // event before adding the member rate.
                        Discount = 0;
                        Discount_Product = 0;

                        // When Event_Type is 1 the event fields are percentages with integer
                        // division; for example, 12,000 game money at 10 gives 1,200. Any other
                        // type takes them as fixed amounts read with .Value, so an empty field in
                        // that case ends in the catch.
                        if(Selected_Event_Discount_Item.Event_Type == 1) {
                            Discount = (Game_Money * Event_Discount_Game / 100) + Discount;
                            Discount_Product = (Product_Money * Event_Discount_Product / 100) + Discount_Product;
                        }
                        else {
                            Discount = Selected_Event_Discount_Item.Discount_Game.Value + Discount;
                            Discount_Product = Selected_Event_Discount_Item.Discount_Product.Value + Discount_Product;
                        }                                               

                        // Total is game plus product money minus both discounts, floored at 0; for
                        // example 12,000 + 30,000 − 1,200 − 0 = 40,800. A_Minus is not subtracted
                        // here.
                        Total_Money = Game_Money + Product_Money - Discount - Discount_Product;
                        Total_Money = Total_Money < 0 ? 0 : Total_Money;

                        // A_Plus is recomputed only when a customer is chosen, using the current
                        // A_Minus and the customer's Customer.Accumulate rate.
                        if(Selected_User_Item != null)
                         A_Plus = (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                    }
                    catch (Exception) {
                        // Any failure, such as the ListView not yet captured or a missing price,
                        // clears the event through the null path and shows a message.
                        Selected_Event_Discount_Item = null;
                        MessageBox.Show("Chọn game và đồ thanh toán trước");
                    }
                }
            }
        }
        /// <summary>
        /// Events offered for selection; WindowLoaded fills it with the events that are active at
        /// midnight of the current day.
        /// </summary>
        public ObservableCollection<Event_Discounts> List_Event_Discounts {
            get => _List_Event_Discounts;
            set {
                _List_Event_Discounts = value;
                OnPropertyChanged("List_Event_Discounts");
            }
        }
        private ListView ListView_Ouput_Orders { get; set; }
        /// <summary>
        /// The view's game-and-product ListView, stored by Game_Orders_Selection_Changed's
        /// CanExecute. The setters, checkout, Add_A_Minus_Command and the bill read its
        /// SelectedItems and cast each item to Cus_All_Game_And_Products, so any other item type
        /// would throw.
        /// </summary>
        public ListView ListView_Game_Orders { get; set; }
        /// <summary>
        /// Product last picked from the menu. Add_Product_To_Game_Command replaces it from the
        /// clicked button's Tag before it builds an order.
        /// </summary>
        public Cus_Product_Category Selected_Product_Category_Item {
            get => _Selected_Product_Category_Item;
            set {
                _Selected_Product_Category_Item = value;
                OnPropertyChanged("Selected_Product_Category_Item");
            }
        }
        /// <summary>
        /// Menu tiles built by Auto_Search_Product, holding at most eight entries.
        /// </summary>
        public ObservableCollection<Cus_Product_Category> List_Menu {
            get => _List_Menu;
            set {
                _List_Menu = value;
                OnPropertyChanged("List_Menu");
            }
        }
        /// <summary>
        /// Customer search results from Auto_Search_User, each wrapped with its current balance.
        /// </summary>
        public ObservableCollection<Cus_Customers> List_Users {
            get => _List_Users;
            set {
                _List_Users = value;
                OnPropertyChanged("List_Users");
            }
        }

        /// <summary>
        /// Game order chosen apart from the ListView selection. It enables
        /// Change_Start_Time_Command and Delete_Game_Command, and it decides whether
        /// Add_Product_To_Game_Command attaches a product to that game or to the table.
        /// </summary>
        public Cus_Game_Orders Selected_Game_Order_Item {
            get => _Selected_Game_Order_Item;
            set {
                _Selected_Game_Order_Item = value;
                OnPropertyChanged("Selected_Game_Order_Item");
            }
        }

        public ICommand Game_Orders_Selection_Changed { get; set; }
        public ObservableCollection<Cus_Game_Orders> List_Game_Orders {
            get => _List_Game_Orders;
            set {
                _List_Game_Orders = value;
                OnPropertyChanged("List_Game_Orders");
            }
        }

        /// <summary>
        /// Wrappers for products added during this session; Add_Product_To_Game_Command numbers
        /// each new one as the last Stt plus 1.
        /// </summary>
        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        private Cus_Ouput_Orders _Selected_Output_Order_Item;
        private ObservableCollection<Cus_Ouput_Orders> _Selected_Output_Orders_Items;

        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders {
            get => _List_Output_Orders;
            set {
                _List_Output_Orders = value;
                OnPropertyChanged("List_Output_Orders");
            }
        }
        /// <summary>
        /// Enables Return_Product_Command and supplies the order Id that command passes to its
        /// dialog.
        /// </summary>
        public Cus_Ouput_Orders Selected_Output_Order_Item {
            get => _Selected_Output_Order_Item;
            set {
                _Selected_Output_Order_Item = value;
                OnPropertyChanged("Selected_Output_Order_Item");
            }
        }

        public ObservableCollection<Cus_Ouput_Orders> Selected_Output_Orders_Items {
            get => _Selected_Output_Orders_Items;
            set {
                _Selected_Output_Orders_Items = value;
                OnPropertyChanged("Selected_Output_Orders_Items");
            }
        }
        public ICommand Add_Give_Money_Command { get; set; }

        private Cus_Customers _Selected_User_Item;
        /// <summary>
        /// Back Game_Money and Product_Money, which only Game_Orders_Selection_Changed sets. The
        /// setters and Add_A_Minus_Command sum into locals of the same names instead, so the bill's
        /// game and product totals come from the last selection change.
        /// </summary>
        private int _Game_Money;
        private int _Product_Money;

        /// <summary>
        /// Choosing a customer recomputes the bill with that customer's Customer.Discount and
        /// Customer.Discount_Product percentages on top of any chosen event. Setting null only
        /// notifies, which is how WindowLoaded, selection changes and the catch branch clear it.
        /// </summary>
        public Cus_Customers Selected_User_Item {
            get => _Selected_User_Item;
            set {
                _Selected_User_Item = value;
                OnPropertyChanged("Selected_User_Item");

                if(Selected_User_Item != null) {
                    try {
                        int Discount = Selected_User_Item.Customer.Discount.Value;
                        int Accumulate = Selected_User_Item.Customer.Accumulate.Value;


                        int Game_Money = 0;
                        int Product_Money = 0;

                        // Uses the same summing and thousand rounding as the event setter, over
                        // the current ListView selection.
                        foreach(var Item_Payment in ListView_Game_Orders.SelectedItems) {
                            if(((Cus_All_Game_And_Products)Item_Payment).This_Game_Orders != null) {
                                Game_Money += ((Cus_All_Game_And_Products)Item_Payment).This_Game_Orders.Price_Game.Value;
                            }

                            if(((Cus_All_Game_And_Products)Item_Payment).This_Output_Orders != null) {
                                Product_Money += ((Cus_All_Game_And_Products)Item_Payment).This_Output_Orders.Product_Price.Value;
                            }
                        }

                        double game = Convert.ToDouble(Game_Money) / 1000;
                        game = (Math.Round(game, 0)) * 1000;
                        Game_Money = Convert.ToInt32(game);

                        // The discounts are reset and a chosen event is applied again, so the member
                        // discount stacks on the event amount but not on an earlier member's.
                        this.Discount = 0;
                        Discount_Product = 0;
                        if (Selected_Event_Discount_Item != null) Selected_Event_Discount_Item = Selected_Event_Discount_Item;
                        // The member percentage uses integer division and is added to whatever the
                        // event left behind; for example 12,000 × 5 / 100 = 600 on top of an
                        // event's 1,200 gives a Discount of 1,800.
                        this.Discount = Game_Money * Selected_User_Item.Customer.Discount.Value / 100 + this.Discount;
                        Discount_Product = Product_Money * Selected_User_Item.Customer.Discount_Product.Value / 100 + Discount_Product;
                        // Total is game plus product money minus both discounts, floored at 0.
                        // A_Minus is left out here, whereas Add_A_Minus_Command subtracts it.
                        Total_Money = Game_Money + Product_Money - this.Discount - Discount_Product;
                        Total_Money = Total_Money < 0 ? 0 : Total_Money;
                        // Customer.Accumulate.Value serves as a rate here, divided by 100, while
                        // Cus_Customers.Accumulate holds the balance that Auto_Search_User loaded.
                        A_Plus = (Game_Money - this.Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                    }
                    catch (Exception) {
                        // On failure the customer is cleared through the null path, which skips
                        // recalculation, and a message is shown.
                        Selected_User_Item = null;
                        MessageBox.Show("Chọn game và đồ thanh toán trước");
                    }
                }
            }
        }
        public int Game_Money {
            get => _Game_Money;
            set {
                _Game_Money = value;
                OnPropertyChanged("Game_Money");
            }
        }

        public int Product_Money {
            get => _Product_Money;
            set {
                _Product_Money = value;
                OnPropertyChanged("Product_Money");
            }
        }

        public ICommand Ouput_Orders_Selection_Changed { get; set; }        
        public ICommand Return_Product_Command { get; set; }
        public ICommand Open_Menu_Product { get; set; }

        private Cus_All_Game_And_Products _Selected_Cus_All_Game_Product_Item;
        public Cus_All_Game_And_Products Selected_Cus_All_Game_Product_Item {
            get => _Selected_Cus_All_Game_Product_Item;
            set {
                _Selected_Cus_All_Game_Product_Item = value;
                OnPropertyChanged("Selected_Cus_All_Game_Product_Item");
            }
        }

        #endregion

        #region Command
        /// <summary>
        /// Wires every command. None of them runs until the view invokes it, and several call
        /// WindowLoaded.Execute to reload after they save.
        /// </summary>
        public DetailTableViewModels_new() {
            Open_Menu_Product = new RelayCommand<Object>((p) => { return true; }, (p) => {
            });
           

            // Change is the cash given minus the total; for example 100,000 given against 120,000
            // due gives −20,000.
            Add_Give_Money_Command = new RelayCommand<Object>((p) => { return true; }, (p) => {
                Rep_Money = Give_Money - Total_Money;
            });

            // Prints the current bill without recording any payment; any failure is shown as the
            // exception message.
            Print_Bill_Command = new RelayCommand<Object>((p) => { return true; }, (p) => {
                try {
                    // PrintDocument is called without ShowDialog, so the bill goes to the dialog's
                    // default print queue with no printer prompt.
                    PrintDialog printDialog = new PrintDialog();
                    var FlowDoc = CreateFlowDocument();                                       
                    FlowDoc.Name = "FlowDoc";
                    printDialog.PrintDocument(((IDocumentPaginatorSource)FlowDoc).DocumentPaginator, "");
                }
                catch (Exception Ex) {
                    MessageBox.Show(Ex.Message);
                }               
            });

            // Enabled only while a game order is selected, because the dialog needs that order's
            // Id.
            Change_Start_Time_Command = new RelayCommand<Object>((p) => {
                if(Selected_Game_Order_Item == null)
                    return false;
                return true;
            }, (p) => {
                // The dialog's view model comes from its DataContext and receives the game Id
                // before the modal ShowDialog; the as cast gives null if the DataContext is of
                // another type.
                Change_Start_Time cg_st = new Change_Start_Time();
                var ViewModel = cg_st.DataContext as ChangeStartTimeViewModels;
                ViewModel.Id_Game = Selected_Game_Order_Item.Game_Order.Id;
                cg_st.ShowDialog();
            });

            Delete_Game_Command = new RelayCommand<Object>((p) => {
                if (Selected_Game_Order_Item == null)
                    return false;
                return true;
            }, (p) => {
                try {
                    // A LoginWindow is built only to read its view model for the current account;
                    // the window itself is not shown.
                    var login_window = new LoginWindow();
                    var login_window_viewmodel = login_window.DataContext as LoginWindowViewModels;
                    // The sale account takes precedence: when Id_Sale is set, its name and Id are
                    // used, otherwise those of the login account.
                    string Name_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Name_Login : login_window_viewmodel.Name_Sale;
                    int? Id_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Id_Login : login_window_viewmodel.Id_Sale;
                    
                   if(Id_Access != 0 || Id_Access != null) {
                        // Only a user whose Role is 1 may delete, and an empty Role counts as 0. A
                        // missing user row makes a.Role throw, and the catch reports it.
                        var a = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Access).SingleOrDefault();
                        if((a.Role ?? 0) == 1) {
                            MessageBoxResult result = MessageBox.Show("Bạn chắc chắn xóa game này ? ", "Xóa", MessageBoxButton.YesNo);
                            if(result == MessageBoxResult.Yes) {
                                // The order is fetched again by Id so that the entity removed is
                                // one the data context returned. SaveChanges commits the removal
                                // and WindowLoaded rebuilds the list.
                                var Game_Order = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Selected_Game_Order_Item.Game_Order.Id).SingleOrDefault();
                                if(Game_Order != null) {
                                    DataProvider.Ins.Data.Game_Orders.Remove(Game_Order);
                                    DataProvider.Ins.Data.SaveChanges();
                                    WindowLoaded.Execute(ListView_Ouput_Orders);
                                }
                            }
                        }
                        else {
                            MessageBox.Show("Bạn không có quyền truy cập vào đây");
                        }                        
                   }
                   else {
                        MessageBox.Show("Bạn không có quyền truy cập vào đây");
                   }                                                        
                }
                catch (Exception Ex) {
                    MessageBox.Show(Ex.Message);
                }
            });

            // Rebuilds the screen for Id_Table: the heading, the flat game-and-product list and
            // today's events. Every exception is swallowed, so a failure part way through leaves
            // whatever was built so far.
            WindowLoaded = new RelayCommand<Object>((p) => {
                ListView_Game_Orders.Items.Clear();
                return true;
            }, (p) => {
                try {
                    // Cash fields are zeroed and the event and customer cleared. Because these are
                    // null assignments, those setters only notify and no recalculation runs
                    // against the old selection.
                    Give_Money = 0;
                    Rep_Money = 0;
                    Selected_Event_Discount_Item = null;
                    Selected_User_Item = null;
                    // Nothing more loads when Id_Table matches no table.
                    var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();

                    if(Table == null)
                        return;

                    var login_window = new LoginWindow();
                    var login_window_viewmodel = login_window.DataContext as LoginWindowViewModels;
                    string Name_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Name_Login : login_window_viewmodel.Name_Sale;                

                    // The heading wording follows the thread culture: vi-VN gets one text and any
                    // other culture the other. Both show the two table names and the cashier's
                    // name.
                    if(Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN")
                        Title_UserControl = "Chi tiết bàn : " + Table.Vn_Table_Name + " ( " + Table.Kr_Table_Name + " ) | Nhân viên thu ngân : " + Name_Access;
                    else
                        Title_UserControl = "테이블상세 : " + Table.Vn_Table_Name + " ( " + Table.Kr_Table_Name + " ) | 계산원 : " + Name_Access;

                    List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
                    // A game counts as open when it has no End_Time or no Paid_Date, and the
                    // newest come first. A game that has ended but is unpaid still appears so it
                    // can be checked out.
                    var Game_Orders = new ObservableCollection<Game_Orders>(DataProvider.Ins.Data.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) &&  c.Id_Table == Id_Table).OrderByDescending(c => c.Created_Date).ToList());               
                    var a = DataProvider.Ins.Data.Ouput_Orders;
                    var Output_Orders = new ObservableCollection<Ouput_Orders>(a.Where(c => c.Paid_Date == null && c.Id_Table == Id_Table && c.Id_Game == null).OrderByDescending(c => c.Created_Date).ToList());

                    // Games are numbered 1, 2, … by i, and each game's products restart at 1
                    // through k, so Stt values repeat across groups.
                    int i = 0;
                    List_Cus_All_Game_And_Product = new ObservableCollection<Cus_All_Game_And_Products>();
                    foreach(Game_Orders Game_Order_Item in Game_Orders) {
                        i++;
                        int k = 0;

                        Cus_All_Game_And_Products Item = new Cus_All_Game_And_Products();
                        Item.Stt = i;
                        Item.Created_Date = Game_Order_Item.Created_Date;

                        // On a game, Id_Customer is a string that is converted to int for the
                        // lookup. A non-numeric value or a missing customer throws into the empty
                        // catch.
                        if(!string.IsNullOrEmpty(Game_Order_Item.Id_Customer)) {
                            int Id_Customer = Convert.ToInt32(Game_Order_Item.Id_Customer);
                            Item.Customer_Name = DataProvider.Ins.Data.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                        }
                        else {
                            Item.Customer_Name = null;
                        }

                        Item.Id_Table_Transform = Game_Order_Item.Id_Table_Transform;

                        if(!string.IsNullOrEmpty(Game_Order_Item.Id_Staff.ToString())) {
                            int Id_Staff = Convert.ToInt32(Game_Order_Item.Id_Staff);
                            Item.Staff_Name = DataProvider.Ins.Data.Users.Where(x => x.Id == Id_Staff).SingleOrDefault().Real_Name;
                        }
                        else {
                            Item.Staff_Name = null;
                        }
                    

                        Item.Start_Time = Game_Order_Item.Start_Time;
                        Item.End_Time = Game_Order_Item.End_Time;
                        Item.Count_Minutes = Game_Order_Item.Count_Minutes;
                        Item.Price_Unit = Game_Order_Item.Price_Unit;
                        Item.Price_Game = Game_Order_Item.Price_Game;
                        // Is_Game_Or_Product set to true marks a game row, and Id_This keeps the
                        // game's Id so its product rows can point back through Id_Game.
                        Item.Is_Game_Or_Product = true;
                        Item.Id_This = Game_Order_Item.Id;
                        Item.Paid_Date = Game_Order_Item.Paid_Date;
                        Item.Is_Visible = true;
                        Item.This_Game_Orders = Game_Order_Item;

                        List_Cus_All_Game_And_Product.Add(Item);

                        // Loads every product order linked to this game by Id_Game; the query has
                        // no filter on Paid_Date.
                        var Ouput_Product = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Game_Order_Item.Id).ToList());

                        foreach (Ouput_Orders Output_Order_Item in Ouput_Product) {
                            k++;

                            Cus_All_Game_And_Products Item_Ouput = new Cus_All_Game_And_Products();
                            Item_Ouput.Stt = k;
                            Item_Ouput.Created_Date = Output_Order_Item.Created_Date;

                            if(!string.IsNullOrEmpty(Output_Order_Item.Id_Customer.ToString())) {
                                int Id_Customer = Convert.ToInt32(Output_Order_Item.Id_Customer);
                                Item_Ouput.Customer_Name = DataProvider.Ins.Data.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                            }
                            else {
                                Item_Ouput.Customer_Name = null;
                            }

                            Item_Ouput.Id_Table_Transform = Output_Order_Item.Id_Table_Transform;
                            Item_Ouput.Staff_Name = Output_Order_Item.Staff_Name;
                            Item_Ouput.Id_Game = Output_Order_Item.Id_Game;
                            // Product rows reuse the game columns: quantity goes into
                            // Count_Minutes and line price into Price_Game, so one grid layout
                            // shows both kinds. The selection change later splits Price_Game by
                            // Is_Game_Or_Product.
                            Item_Ouput.Count_Minutes = Output_Order_Item.Product_Quantity;
                            Item_Ouput.Price_Unit = Output_Order_Item.Price_Unit;
                            Item_Ouput.Price_Game = Output_Order_Item.Product_Price;
                            Item_Ouput.Is_Game_Or_Product = false;
                            Item_Ouput.Id_This = Output_Order_Item.Id;
                            Item_Ouput.Paid_Date = Output_Order_Item.Paid_Date;
                            Item_Ouput.Product_Name = Output_Order_Item.Product_Name;
                            Item_Ouput.Is_Visible = true;
                            Item_Ouput.This_Output_Orders = Output_Order_Item;

                            List_Cus_All_Game_And_Product.Add(Item_Ouput);                       
                        }                  
                    }

                    var a_You_Want = List_Cus_All_Game_And_Product.Where(c => c.Id_Game == null).ToList();

                    int Max_Has_Servies = a_You_Want.Count;

                    // Today's date is turned into a short date string and parsed back with the
                    // current culture's format, which gives midnight of today.
                    CultureInfo is_info = CultureInfo.CurrentCulture;
                    DateTime current_time = Convert.ToDateTime(DateTimeOffset.Now.DateTime.ToShortDateString(), is_info.DateTimeFormat);
                    DateTime Start_Date = current_time.AddHours(0).AddMinutes(0).AddSeconds(0);
                    DateTime End_Time = current_time.AddHours(23).AddMinutes(59).AddSeconds(59);

                    // An event is offered when it has begun by midnight today and has not ended
                    // before that midnight. One that ends today at 18:00 is listed; one that
                    // starts today at 10:00 is not.
                    List_Event_Discounts = new ObservableCollection<Event_Discounts>(DataProvider.Ins.Data.Event_Discounts.Where(c => c.Start_Date <= Start_Date && c.End_Date >= Start_Date));
                }
                catch (Exception) {
                }
            });

            // Enabled only while a product order is selected; the modal dialog gets that order's
            // Id.
            Return_Product_Command = new RelayCommand<Object>((p) => {
                if (Selected_Output_Order_Item == null)
                    return false;
                return true;
            }, (p) => {               
                    Minus_Quantity mq = new Minus_Quantity();
                    var ViewModel = mq.DataContext as MinusQuantityViewModels;
                    ViewModel.Id_Ouput_Orders = Selected_Output_Order_Item.Output_Order.Id;
                    mq.ShowDialog();                                                              
            });

            // p is the search TextBox, and an empty key clears the results. Otherwise each
            // customer whose Real_Name or Number_Phone contains the key is wrapped with a balance:
            // the A_Current of their newest Accumulate row by Created_Date, or 0 if they have
            // none.
            Auto_Search_User = new RelayCommand<Object>((p) => true, (p) => {
                string Search_User_Key = (p as TextBox).Text;
                if (string.IsNullOrEmpty(Search_User_Key)) {
                    List_Users = new ObservableCollection<Cus_Customers>();
                }
                else {

                    ObservableCollection<Customer> Users = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.Where(c => (c.Real_Name.Contains(Search_User_Key)) || c.Number_Phone.Contains(Search_User_Key)));
                    List_Users = new ObservableCollection<Cus_Customers>();
                    foreach (Customer Item in Users) {
                        Cus_Customers Items = new Cus_Customers();
                        Items.Customer = Item;
                        var Customer_Accumulate = (DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id)).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                        if (Customer_Accumulate != null) {                            
                            Items.Accumulate = Customer_Accumulate.A_Current.Value;
                        }
                        else
                            Items.Accumulate = 0;
                        List_Users.Add(Items);
                    }
                }
            });

            // Both branches build the same tiles and stop at eight: Count reaches 9 on the ninth
            // category and breaks the loop, so 20 matches show the first 8 in query order. An
            // empty key lists all categories; otherwise the list holds those whose Vn_Product_Name
            // or Kr_Product_Name contains the key.
            Auto_Search_Product = new RelayCommand<Object>((p) => true, (p) => {
                string Search_Product_Key = (p as TextBox).Text;
                int Count = 0;
                if (string.IsNullOrEmpty(Search_Product_Key)) {
                    ObservableCollection<Product_Categorys> Product_Categorys_Items = new ObservableCollection<Product_Categorys>(DataProvider.Ins.Data.Product_Categorys);
                    List_Menu = new ObservableCollection<Cus_Product_Category>();
                    foreach (Product_Categorys Product_Category_Item in Product_Categorys_Items) {                        
                        Count++;
                        if(Count < 9) {
                            Cus_Product_Category Product_Category = new Cus_Product_Category();
                            Product_Category.Id = Product_Category_Item.Id;
                            Product_Category.Kr_Product_Name = Product_Category_Item.Kr_Product_Name;

                            // Outside vi-VN, Kr_Product_Name is written into Vn_Product_Name so
                            // that the view can bind one field for the displayed name.
                            if(Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN") {
                                Product_Category.Vn_Product_Name = Product_Category_Item.Vn_Product_Name;
                            }
                            else {
                                Product_Category.Vn_Product_Name = Product_Category_Item.Kr_Product_Name;
                            }

                            Product_Category.Price_Ouput = Product_Category_Item.Price_Ouput;
                            Product_Category.Quantity = Product_Category_Item.Quantity;
                            Product_Category.Unit_Product = Product_Category_Item.Unit_Product;

                            // A non-empty image path is passed through LoadImage.LoadImageSource
                            // and kept as that result's string; an empty path stays null.
                            if(string.IsNullOrEmpty(Product_Category_Item.Product_Image))
                                Product_Category.Product_Image = null;
                            else
                                Product_Category.Product_Image = LoadImage.LoadImageSource(Product_Category_Item.Product_Image).ToString();

                            List_Menu.Add(Product_Category);
                        }
                        else {
                            break;
                        }                                                                        
                    }

                }
                else {

                    // Uses the same tile building and eight-item limit as the branch above, but
                    // with the key filter applied.
                    ObservableCollection<Product_Categorys> Product_Categorys_Items = new ObservableCollection<Product_Categorys>((DataProvider.Ins.Data.Product_Categorys.Where(c => (c.Vn_Product_Name.Contains(Search_Product_Key)) || c.Kr_Product_Name.Contains(Search_Product_Key))));
                    List_Menu = new ObservableCollection<Cus_Product_Category>();
                    foreach (Product_Categorys Product_Category_Item in Product_Categorys_Items) {
                        Count++;
                        if(Count < 9) {
                            Cus_Product_Category Product_Category = new Cus_Product_Category();
                            Product_Category.Id = Product_Category_Item.Id;
                            Product_Category.Kr_Product_Name = Product_Category_Item.Kr_Product_Name;

                            if(Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN") {
                                Product_Category.Vn_Product_Name = Product_Category_Item.Vn_Product_Name;
                            }
                            else {
                                Product_Category.Vn_Product_Name = Product_Category_Item.Kr_Product_Name;
                            }

                            Product_Category.Price_Ouput = Product_Category_Item.Price_Ouput;
                            Product_Category.Quantity = Product_Category_Item.Quantity;
                            Product_Category.Unit_Product = Product_Category_Item.Unit_Product;

                            if(string.IsNullOrEmpty(Product_Category_Item.Product_Image))
                                Product_Category.Product_Image = null;
                            else
                                Product_Category.Product_Image = LoadImage.LoadImageSource(Product_Category_Item.Product_Image).ToString();

                            List_Menu.Add(Product_Category);
                        }
                        else {
                            break;
                        }                        
                    }
                }
            });

            // CanExecute needs the clicked Button as its parameter. When no product is selected
            // yet, it also loads the category named by the button's Tag, which must hold a boxed
            // int or the cast throws.
            Add_Product_To_Game_Command = new RelayCommand<Object>((p) => {
                if (p == null)
                    return false;
                else {
                    if (Selected_Product_Category_Item == null) {
                        int Id_Product = (int)(p as Button).Tag;
                        var Product_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                        Selected_Product_Category_Item = new Cus_Product_Category() {
                            Id = Product_Item.Id,
                            Vn_Product_Name = Product_Item.Vn_Product_Name,
                            Kr_Product_Name = Product_Item.Kr_Product_Name,
                            Price_Ouput = Product_Item.Price_Ouput,
                            Product_Image = Product_Item.Product_Image,
                            Quantity = Product_Item.Quantity,
                            Unit_Product = Product_Item.Unit_Product
                        };
                    }
                    return true;
                }

            }, (p) => {
                // The Tag gives the product Id; the category row is copied into
                // Selected_Product_Category_Item, and its fields fill the new order.
                int Id_Product = (int)(p as Button).Tag;
                var Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();

                Selected_Product_Category_Item = new Cus_Product_Category() {
                    Id = Product_Category_Item.Id,
                    Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                    Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                    Price_Ouput = Product_Category_Item.Price_Ouput,
                    Product_Image = Product_Category_Item.Product_Image,
                    Quantity = Product_Category_Item.Quantity,
                    Unit_Product = Product_Category_Item.Unit_Product
                };

                // The staff Id and name written on the order follow the same rule as elsewhere:
                // the sale account comes before the login account.
                var login_window = new LoginWindow();
                var login_window_viewmodel = login_window.DataContext as LoginWindowViewModels;
                string Name_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Name_Login : login_window_viewmodel.Name_Sale;
                int? Id_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Id_Login : login_window_viewmodel.Id_Sale;
                var Item_Output_Order = new Cus_Ouput_Orders();

                // With no game selected, the product is added to the table itself, with no
                // Id_Game, after a confirmation. Answering No changes nothing, though the
                // SaveChanges at the end still runs.
                if (Selected_Game_Order_Item == null) {
                    MessageBoxResult result = MessageBox.Show("Game chưa được chọn. Đồ sẽ thêm vào bàn chờ. Bạn chắc chắn chứ ? ", "Thêm đồ vào bàn chờ", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes) {
                        Ouput_Orders Ouput_Order = new Ouput_Orders() {
                            Id_Product = Id_Product,
                            Id_Staff = Id_Access,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput,
                            Product_Quantity = 1,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = Name_Access
                        };

                        Item_Output_Order.Output_Order = Ouput_Order;

                        DataProvider.Ins.Data.Ouput_Orders.Add(Ouput_Order);

                        // The new wrapper is numbered one past the last one in List_Output_Orders,
                        // or 1 when the list is empty.
                        if (List_Output_Orders.Count > 0)
                            Item_Output_Order.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else
                            Item_Output_Order.Stt = 1;

                        List_Output_Orders.Add(Item_Output_Order);

                        // Stock drops by one for each unit added, in each of the three branches,
                        // and is saved together with the order by the single SaveChanges at the
                        // end.
                        Product_Categorys pc = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        pc.Quantity = pc.Quantity - 1;
                    }
                }
                else {
                    int Id_Game = Selected_Game_Order_Item.Game_Order.Id;
                    // SingleOrDefault throws when two orders share this game and product, so a
                    // repeat of the same product on a game goes through the merge branch below
                    // instead of adding a second row.
                    var Ouput_Order = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Id_Game && c.Id_Product == Product_Category_Item.Id).SingleOrDefault();

                    if (Ouput_Order != null) {
                        // Quantity rises by one and the price is recomputed from the unit price;
                        // for example 2 × 15,000 becomes 3 and 45,000.
                        Ouput_Order.Product_Quantity = Ouput_Order.Product_Quantity + 1;
                        Ouput_Order.Product_Price = Ouput_Order.Product_Quantity * Ouput_Order.Price_Unit;
                        Product_Categorys pc = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        pc.Quantity = pc.Quantity - 1;
                    }
                    else {
                        // First unit of this product on the selected game: a new order linked
                        // through Id_Game, with quantity 1 and price equal to the unit price.
                        Ouput_Orders Itemss = new Ouput_Orders() {
                            Id_Product = Id_Product,
                            Id_Staff = Id_Access,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput,
                            Product_Quantity = 1,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = Name_Access,
                            Id_Game = Selected_Game_Order_Item.Game_Order.Id
                        };

                        Item_Output_Order.Output_Order = Itemss;

                        DataProvider.Ins.Data.Ouput_Orders.Add(Itemss);

                        if (List_Output_Orders.Count > 0)
                            Item_Output_Order.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else
                            Item_Output_Order.Stt = 1;

                        List_Output_Orders.Add(Item_Output_Order);

                        Product_Categorys pc = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        pc.Quantity = pc.Quantity - 1;
                    }                   
                }
                DataProvider.Ins.Data.SaveChanges();
            });

            // CanExecute stores the ListView passed as its parameter into ListView_Game_Orders. No
            // other line assigns it, so the setters and commands that read the selection depend on
            // this having run with the view's list.
            Game_Orders_Selection_Changed = new RelayCommand<Object>((p) => {
                if (p == null)
                    return false;
                else {
                    ListView_Game_Orders = p as ListView;
                    return true;
                }
            }, (p) => {
                try {
                    // With nothing selected, every money field is zeroed and the list is reloaded.
                    if (ListView_Game_Orders.SelectedItems.Count == 0) {
                        Discount = 0;
                        Discount_Product = 0;
                        A_Minus = 0;
                        A_Plus = 0;
                        Selected_User_Item = null;
                        Selected_Event_Discount_Item = null;
                        Game_Money = 0;
                        Total_Money = 0;
                        Product_Money = 0;
                        WindowLoaded.Execute(null);
                    }
                    else {
                        // A new selection drops the chosen customer and event and any used
                        // balance, so discounts must be chosen again after the rows change.
                        Discount = 0;
                        Discount_Product = 0;
                        A_Minus = 0;
                        A_Plus = 0;
                        Selected_User_Item = null;
                        Selected_Event_Discount_Item = null;

                        Game_Money = 0;
                        Total_Money = 0;
                        Product_Money = 0;

                        foreach (Cus_All_Game_And_Products Item_Payment in ListView_Game_Orders.SelectedItems) {                           
                            // Game rows add to Game_Money and product rows to Product_Money, both
                            // read from Price_Game, where WindowLoaded put each row's price.
                            if (Item_Payment.Price_Game != null && Item_Payment.Is_Game_Or_Product == true)
                                Game_Money += Convert.ToInt32(Item_Payment.Price_Game);
                            else if(Item_Payment.Price_Game != null && Item_Payment.Is_Game_Or_Product == false) {
                                Product_Money += Convert.ToInt32(Item_Payment.Price_Game);
                            }                            

                            // Products that belong to each selected game are marked visible.
                            var Sub_Item = new ObservableCollection<Cus_All_Game_And_Products>(List_Cus_All_Game_And_Product.Where(c => c.Id_Game == Item_Payment.Id_This));
                            foreach(Cus_All_Game_And_Products Item in Sub_Item) {
                                Item.Is_Visible = true;
                            }                                                      
                        }

                        double game = Convert.ToDouble(Game_Money) / 1000;
                        game = (Math.Round(game, 0)) * 1000;
                        Game_Money = Convert.ToInt32(game);                   

                        // Total here is the plain sum of game and product money, with no discount
                        // applied.
                        Total_Money = Game_Money + Product_Money;
                        
                    }
                                        
                }
                catch (Exception Ex) {
                    MessageBox.Show(Ex.Message);
                }                
            });

            // Checkout is disabled while any selected game has no End_Time; product rows never
            // block it.
            Normal_Checkout_Command = new RelayCommand<Object>((p) => {
                foreach (Cus_All_Game_And_Products Item in ListView_Game_Orders.SelectedItems) {
                    if (Item.This_Game_Orders != null && Item.This_Game_Orders.End_Time == null) {
                        return false;
                    }
                }
                return true;
            }, (p) => {

                var login_window = new LoginWindow();
                var login_window_viewmodel = login_window.DataContext as LoginWindowViewModels;
                string Name_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Name_Login : login_window_viewmodel.Name_Sale;
                int? Id_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Id_Login : login_window_viewmodel.Id_Sale;

                // The customer Id is kept in two forms because game orders store it as a string,
                // while product orders and Accumulate rows store an int.
                int?  Id_Customer_Int = null;
                string Id_Customer = null;

                if (Selected_User_Item != null) {
                    Id_Customer = Convert.ToString(Selected_User_Item.Customer.Id);
                    Id_Customer_Int = Selected_User_Item.Customer.Id;
                }

                // Counts each selected game plus all the product rows listed under it. If the
                // count differs from the number of selected rows, checkout stops: one game with
                // two products where only one product is selected gives 2 selected against 3
                // expected.
                List<int> Id_Games = new List<int>();
                int Yes_No_Check = 0;
                foreach (Cus_All_Game_And_Products Item_Payment in ListView_Game_Orders.SelectedItems) {
                    if (((Cus_All_Game_And_Products)Item_Payment).Is_Game_Or_Product == true) {                                                
                        Id_Games.Add(((Cus_All_Game_And_Products)Item_Payment).Id_This);
                        Yes_No_Check++;
                        var Sub_Item = new ObservableCollection<Cus_All_Game_And_Products>(List_Cus_All_Game_And_Product.Where(c => (c.Is_Game_Or_Product == false) && (c.Id_Game == ((Cus_All_Game_And_Products)Item_Payment).Id_This)));
                        Yes_No_Check += Sub_Item.Count;                        
                    }
                }
                

                Yes_No_Window yn = new Yes_No_Window();
                var yn_window_viewmodel = yn.DataContext as YesNoWindowViewModels;

                // The counts are shown and the confirmation window opens without blocking, then
                // the method returns, so nothing is marked paid in this case.
                if(ListView_Game_Orders.SelectedItems.Count != Yes_No_Check) {
                    MessageBox.Show(ListView_Game_Orders.SelectedItems.Count.ToString() + "/ " + Yes_No_Check.ToString());
                    yn_window_viewmodel.Yes_No_Note = "Game này chưa chọn hết đồ cần thanh toán.\r\n Nếu tiếp tục đồ của game có thể bị ẩn đi. \r\n Bạn chắc chắn chứ ?";
                    yn.Show();
                    return;
                }

                // Starting balance is the A_Current of the customer's newest Accumulate row, or 0
                // when the customer has no row or no customer is chosen.
                int A_Start = 0;

                if (Id_Customer_Int != null) {
                    var Customer_Accumulate = (DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Id_Customer_Int)).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                    if (Customer_Accumulate != null) {
                        A_Start = Customer_Accumulate.A_Current.Value;
                    }
                    else {
                        A_Start = 0;
                    }
                }


                // Each selected game gets the paid time, the customer and the staff member, and
                // each selected product gets the same. They are entities loaded through
                // DataProvider.Ins.Data, written by the SaveChanges below.
                foreach (Cus_All_Game_And_Products Item_Type in ListView_Game_Orders.SelectedItems) {
                    if (Item_Type.This_Game_Orders != null) {
                        var _Game = Item_Type.This_Game_Orders;
                        _Game.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        _Game.Id_Customer = Id_Customer;
                        _Game.Id_Staff = Id_Access;
                    }
                    

                    if (Item_Type.This_Output_Orders != null) {
                        var _Product = Item_Type.This_Output_Orders;
                        _Product.Id_Staff = Id_Access;
                        _Product.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        _Product.Id_Customer = Id_Customer_Int;
                    }                    
                }

                // Paid game Ids are joined with commas; for example, Ids 12 and 15 give 12,15.
                string Id_Games_String = string.Join(",", Id_Games.ToArray());

                // One Accumulate row records the whole checkout, with the new balance A_Start +
                // A_Plus − A_Minus; for example 10,000 + 1,290 − 2,000 = 9,290. The row is written
                // even with no customer, in which case A_Start is 0 and Id_Customer is null.
                Accumulate Item_Accumulates = new Accumulate() {
                    A_Start = A_Start,
                    A_Minus = A_Minus,
                    A_Plus = A_Plus,
                    A_Current = A_Start + A_Plus - A_Minus,
                    Id_Game = Id_Games_String,
                    Id_Customer = Id_Customer_Int,
                    Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                    Discount = Discount,
                    Discount_Product = Discount_Product,
                    Id_Staff = Id_Access,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                };

                DataProvider.Ins.Data.Accumulates.Add(Item_Accumulates);
                // A single SaveChanges commits the paid marks and the Accumulate row together
                // before printing, so a print failure does not undo the payment.
                DataProvider.Ins.Data.SaveChanges();

                try {
                    PrintDialog printDialog = new PrintDialog();
                    // The bill number that CreateFlowDocument counts already includes the row just
                    // saved.
                    var FlowDoc = CreateFlowDocument();
                    FlowDoc.Name = "FlowDoc";
                    printDialog.PrintDocument(((IDocumentPaginatorSource)FlowDoc).DocumentPaginator, "");
                }
                catch (Exception Ex) {
                    MessageBox.Show(Ex.Message);
                }

                // The reload clears the selection state and drops the paid rows, because the
                // open-game query no longer matches them.
                WindowLoaded.Execute(null);
                
            });

            // p is the TextBox for the used balance; an empty box is set to 0. Nothing is
            // recalculated unless a customer is chosen.
            Add_A_Minus_Command = new RelayCommand<Object>((p) => true, (p) => {
                if (string.IsNullOrEmpty((p as TextBox).Text))
                    (p as TextBox).Text = "0";

                if (Selected_User_Item != null) {
                    int Game_Money = 0;

                    foreach (Cus_All_Game_And_Products Item in ListView_Game_Orders.SelectedItems) {
                        if (Item.This_Game_Orders != null)
                            Game_Money += Item.This_Game_Orders.Price_Game.Value;
                    }

                    // Game money is rounded to the nearest thousand in the same way as in the
                    // setters, and product money is left unrounded.
                    double game = Convert.ToDouble(Game_Money) / 1000;
                    game = (Math.Round(game, 0)) * 1000;
                    Game_Money = Convert.ToInt32(game);

                    int Product_Money = 0;

                    foreach (Cus_All_Game_And_Products Item in ListView_Game_Orders.SelectedItems) {
                        if (Item.This_Output_Orders != null)
                            Product_Money += Item.This_Output_Orders.Product_Price.Value;
                    }

                    // Discounts are reset to the member percentages alone, so any amount from a
                    // chosen event is dropped here.
                    Discount = Game_Money * Selected_User_Item.Customer.Discount.Value / 100;
                    Discount_Product = Product_Money * Selected_User_Item.Customer.Discount_Product.Value / 100;

                    // A_Minus has two caps: the customer's balance, and game money after Discount.
                    // Over either cap, the TextBox is rewritten to that cap and nothing else is
                    // recalculated; for example a balance of 5,000 with 8,000 entered puts 5,000
                    // back in the box.
                    if (A_Minus > Selected_User_Item.Accumulate) {
                        MessageBox.Show("Tích lũy hiện tại không đủ !");
                        (p as TextBox).Text = Selected_User_Item.Accumulate.ToString();
                    }
                    else if (A_Minus > Game_Money - Discount) {
                        MessageBox.Show("Bạn sử dụng thừa tiền thích lũy");
                        (p as TextBox).Text = (Game_Money - Discount).ToString();
                    }
                    else {
                        A_Plus = (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                        // This total also subtracts A_Minus and is not floored at zero.
                        Total_Money = Game_Money + Product_Money - this.Discount - Discount_Product - A_Minus;
                    }

                }
            });

            // Hands the dialog the ListView, the table Id and both order lists, then blocks until
            // it closes.
            Transform_Table_Command = new RelayCommand<Object>((p) => true, (p) => {
                Transform_Table tf = new Transform_Table();
                var Viewmodel = tf.DataContext as TransformTableViewModels;
                Viewmodel.List_Game_Orders = this.ListView_Game_Orders;
                Viewmodel.Id_Table = Id_Table;
                Viewmodel.List_Game_Order_Item = List_Game_Orders;
                Viewmodel.List_Ouput_Order_Item = List_Output_Orders;

                tf.ShowDialog();
            });

            Add_Customer_Command = new RelayCommand<Object>((p) => {
                return true;
            }, (p) => {
                // The customer search dialog gets the ListView so it can work on the current
                // selection, and it runs modally.
                Search_Customer cus = new Search_Customer();
                var Viewmodel = cus.DataContext as SearchCustomerViewModels;
                Viewmodel.List_Game_Orders = ListView_Game_Orders;
                cus.ShowDialog();
            });
        }
        #endregion

        #region Method
        
        /// <summary>
        /// Builds the receipt as one Section with four paragraphs: club header, bill number and
        /// time, customer and cashier, then the lines and totals. On any exception it shows a
        /// message and returns null, and the callers' FlowDoc.Name assignment then throws into
        /// their own catch.
        /// </summary>
        private FlowDocument CreateFlowDocument() {
            FlowDocument doc = new FlowDocument();

            try {
                var Club = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                string Club_Name = "";
                string Club_Address = "";
                string Club_Hotline = "";
                int Club_Logo = 0;

                // Empty club fields print as empty text, and an empty logo value counts as 0.
                if(Club != null) {
                    Club_Name = Club.Club_Name == null ? "" : Club.Club_Name;
                    Club_Address = Club.Club_Address == null ? "" : Club.Club_Address;
                    Club_Hotline = Club.Club_Hotline == null ? "" : Club.Club_Hotline;
                    Club_Logo = Club.Club_Logo == null ? 0 : Convert.ToInt32(Club.Club_Logo);
                }

                CultureInfo is_info = CultureInfo.CurrentCulture;
                // Start_DateTime is today's date plus the club's Start_Time of day, and
                // End_DateTime is now. Club.Start_Time is read with no check on Club, so a missing
                // club row ends in the catch.
                DateTime current_time = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), is_info.DateTimeFormat);
                DateTime Start_DateTime = current_time + Club.Start_Time.Value.TimeOfDay;
                DateTime End_DateTime = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime, is_info.DateTimeFormat);

                // The bill number is the count of Accumulate rows paid between today's opening
                // time and now. For example, with opening at 09:00 and three checkouts since,
                // printing right after the third gives 3.
                int a_Count = DataProvider.Ins.Data.Accumulates.Where(c => c.Play_Paid >= Start_DateTime && c.Play_Paid <= End_DateTime).Count();

                // A Club_Logo of 0 selects the wider layout with a total column on each line; any
                // other value selects the narrower one without it.
                if(Club_Logo == 0)
                    doc.MaxPageWidth = 297;
                else
                    doc.MaxPageWidth = 210;

                doc.FontFamily = new FontFamily("Arial");                               

                Section sec = new Section();

                Paragraph p = new Paragraph();
                p.TextAlignment = TextAlignment.Left;
                p.FontSize = 11;
                p.Inlines.Add("Tên CLB : " + Club_Name);
                p.Inlines.Add(new LineBreak());
                p.Inlines.Add("Đ/C         : " + Club_Address);
                p.Inlines.Add(new LineBreak());
                p.Inlines.Add("SĐT        : " + Club_Hotline);
                p.Inlines.Add(new LineBreak());
                TextBlock tb7 = new TextBlock();
                tb7.FontSize = 15;
                tb7.Text = "------------------------------------------------";
                p.Inlines.Add(tb7);
                
                Paragraph p1 = new Paragraph();

                TextBlock tb1 = new TextBlock();
                p1.TextAlignment = TextAlignment.Center;
                // The heading joins that count with the table Id; for example a count of 3 at
                // table 7 ends in 3 - B.7.
                tb1.Text = "HÓA ĐƠN SỐ " + a_Count.ToString() + " - B." + Id_Table.ToString();
                tb1.FontSize = 15;
                p1.Inlines.Add(tb1);
                p1.Inlines.Add(new LineBreak());
                TextBlock tb2 = new TextBlock();
                
                tb2.FontSize = 11;
                tb2.Text = PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString() + " " + PreciseClockService.Instance.CurrentTime.DateTime.ToShortTimeString();
                p1.Inlines.Add(tb2);

                Paragraph p2 = new Paragraph();
                p2.TextAlignment = TextAlignment.Left;
                // With no customer chosen, a fixed placeholder label is printed for both the Id
                // and the name.
                if(Selected_User_Item == null) {
                    TextBlock tt = new TextBlock();
                    tt.Text = "Mã khách  : Khách lẻ";
                    tt.FontSize = 11;
                    p2.Inlines.Add(tt);
                    p2.Inlines.Add(new LineBreak());
                    TextBlock ttt = new TextBlock();
                    ttt.Text = "Tên khách : Khách lẻ";
                    ttt.FontSize = 11;
                    p2.Inlines.Add(ttt);
                }
                else {
                    TextBlock tt = new TextBlock();
                    tt.Text = "Mã khách  : " + Selected_User_Item.Customer.Id.ToString();
                    tt.FontSize = 11;
                    p2.Inlines.Add(tt);
                    p2.Inlines.Add(new LineBreak());
                    TextBlock ttt = new TextBlock();
                    ttt.Text = "Tên khách : " + Selected_User_Item.Customer.Real_Name;
                    ttt.FontSize = 11;
                    p2.Inlines.Add(ttt);
                }
                p2.Inlines.Add(new LineBreak());

                // The cashier's name follows the same rule as elsewhere: the sale account comes
                // before the login account.
                var login_window = new LoginWindow();
                var login_window_viewmodel = login_window.DataContext as LoginWindowViewModels;
                string Name_Access = login_window_viewmodel.Id_Sale == null ? login_window_viewmodel.Name_Login : login_window_viewmodel.Name_Sale;
                TextBlock ca = new TextBlock();
                ca.FontSize = 11;
                ca.Text = "Thu Ngân  : " + Name_Access;
                p2.Inlines.Add(ca);


                Paragraph p3 = new Paragraph();
                TextBlock tb3 = new TextBlock();
                tb3.Text = "DS DỊCH VỤ SỬ DỤNG";
                tb3.FontSize = 13;
                p3.Inlines.Add(tb3);
                p3.Inlines.Add(new LineBreak());
                p3.Inlines.Add(new LineBreak());
                TextBlock tb4 = new TextBlock();
                Thickness tb4_tn = new Thickness();
                tb4.FontSize = 11;
                if(Club_Logo == 0) {
                    tb4.Text = "Tên dịch vụ";
                    tb4_tn.Right = 80;
                }
                else {
                    tb4.Text = "Tên DV";
                    tb4_tn.Right = 50;
                }               
                tb4.Margin = tb4_tn;
                p3.Inlines.Add(tb4);
                TextBlock tb5 = new TextBlock();
                tb5.FontSize = 11;
                tb5.Text = "SL";
                Thickness tb5_th = new Thickness();
                tb5_th.Right = 10;
                tb5.Margin = tb5_th;
                p3.Inlines.Add(tb5);
                TextBlock tb6 = new TextBlock();
                tb6.FontSize = 11;
                tb6.Text = "Đ.Giá";
                Thickness tb6_th = new Thickness();
                tb6_th.Right = 10;
                tb6.Margin = tb6_th;
                p3.Inlines.Add(tb6);

                if(Club_Logo == 0) {
                    TextBlock tb8 = new TextBlock();
                    tb8.FontSize = 11;
                    tb8.Text = "T.Tiền";
                    p3.Inlines.Add(tb8);
                    p3.Inlines.Add(new LineBreak());
                }
                
                TextBlock tb9 = new TextBlock();
                tb9.FontSize = 15;
                tb9.Text = "-------------------------------------------------";
                p3.Inlines.Add(tb9);

                // Each selected row prints its name, its quantity followed by x, its unit price
                // and, in the wide layout, quantity × unit price, all in n0 format. For example,
                // Count_Minutes 90 at Price_Unit 200 prints 90x, 200 and 18,000.
                if(ListView_Game_Orders != null) {
                    foreach (Cus_All_Game_And_Products Item_Payment in ListView_Game_Orders.SelectedItems) {
                        if (Item_Payment.This_Game_Orders != null) {
                            Game_Orders This_Game_Orders = Item_Payment.This_Game_Orders;
                            TextBlock tb11 = new TextBlock();
                            tb11.FontSize = 11;
                            if(Club_Logo == 0) 
                                tb11.Text = "Tiền giờ chơi Bi.A";
                            else
                                tb11.Text = "Tiền giờ";
                            // This Thickness keeps its default of zero on every side, so the
                            // column spacing comes from the fixed widths.
                            Thickness tb11_th = new Thickness();
                            if(Club_Logo == 0)
                                tb11.Width = 135;
                            else
                                tb11.Width = 95;
                            tb11.Margin = tb11_th;
                            p3.Inlines.Add(tb11);
                            TextBlock tb12 = new TextBlock();
                            tb12.FontSize = 11;
                            tb12.Text = This_Game_Orders.Count_Minutes + "x";
                            tb12.Width = 25;
                            p3.Inlines.Add(tb12);
                            TextBlock tb13 = new TextBlock();
                            tb13.FontSize = 11;
                            tb13.Text = string.Format("{0:n0}", This_Game_Orders.Price_Unit);
                            tb13.Width = 40;
                            p3.Inlines.Add(tb13);

                            if(Club_Logo == 0) {
                                TextBlock tb14 = new TextBlock();
                                tb14.FontSize = 11;
                                tb14.Text = string.Format("{0:n0}", This_Game_Orders.Price_Unit * This_Game_Orders.Count_Minutes);
                                tb14.Width = 50;
                                p3.Inlines.Add(tb14);
                                p3.Inlines.Add(new LineBreak());
                            }                            
                        }
                        
                        // A product row prints its stored Product_Name and Product_Quantity; the
                        // line total is recomputed from Price_Unit instead of being read from
                        // Product_Price.
                        if(Item_Payment.This_Output_Orders != null) {
                            Ouput_Orders This_Output_Order = Item_Payment.This_Output_Orders;
                            TextBlock tb15 = new TextBlock();
                            tb15.FontSize = 11;
                            tb15.Text = This_Output_Order.Product_Name;
                            if(Club_Logo == 0)
                                tb15.Width = 135;
                            else
                                tb15.Width = 95;
                            p3.Inlines.Add(tb15);
                            TextBlock tb16 = new TextBlock();
                            tb16.FontSize = 11;
                            tb16.Text = This_Output_Order.Product_Quantity + "x";
                            tb16.Width = 25;
                            p3.Inlines.Add(tb16);
                            TextBlock tb17 = new TextBlock();
                            tb17.FontSize = 11;
                            tb17.Text = string.Format("{0:n0}", This_Output_Order.Price_Unit);
                            tb17.Width = 40;
                            p3.Inlines.Add(tb17);
                            if (Club_Logo == 0) {
                                TextBlock tb18 = new TextBlock();
                                tb18.FontSize = 11;
                                tb18.Text = string.Format("{0:n0}", This_Output_Order.Price_Unit * This_Output_Order.Product_Quantity);
                                tb18.Width = 50;
                                p3.Inlines.Add(tb18);
                                p3.Inlines.Add(new LineBreak());
                            }
                        }                        
                    }
                }               

                // The totals come from the view model's properties, not from the printed lines:
                // Game_Money and Product_Money as the last selection change set them, and the
                // discounts, A_Minus, A_Plus and Total_Money as last recomputed. The lines and the
                // totals can therefore disagree.
                p3.Inlines.Add(new LineBreak());
                TextBlock tb19 = new TextBlock();
                tb19.FontSize = 15;
                tb19.Text = "-------------------------------------------------";
                p3.Inlines.Add(tb19);
                TextBlock tb20 = new TextBlock();
                if (Club_Logo == 0)
                    tb20.Width = 150;
                else
                    tb20.Width = 95;
                tb20.TextAlignment = TextAlignment.Right;
                tb20.FontSize = 11;
                tb20.Text = "Tổng tiền giờ : ";
                p3.Inlines.Add(tb20);
                TextBlock tb21 = new TextBlock();
                if (Club_Logo == 0)
                    tb21.Width = 80;
                else
                    tb21.Width = 60;
                tb21.TextAlignment = TextAlignment.Right;
                tb21.FontSize = 11;
                tb21.Text = string.Format("{0:n0}", Game_Money);
                p3.Inlines.Add(tb21);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb22 = new TextBlock();
                if (Club_Logo == 0)
                    tb22.Width = 150;
                else
                    tb22.Width = 95;
                tb22.TextAlignment = TextAlignment.Right;
                tb22.FontSize = 11;
                tb22.Text = "Tổng tiền đồ : ";
                p3.Inlines.Add(tb22);
                TextBlock tb23 = new TextBlock();
                if (Club_Logo == 0)
                    tb23.Width = 80;
                else
                    tb23.Width = 60;
                tb23.TextAlignment = TextAlignment.Right;
                tb23.FontSize = 11;
                tb23.Text = string.Format("{0:n0}", Product_Money);
                p3.Inlines.Add(tb23);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb24 = new TextBlock();
                if (Club_Logo == 0)
                    tb24.Width = 150;
                else
                    tb24.Width = 95;
                tb24.TextAlignment = TextAlignment.Right;
                tb24.FontSize = 11;
                tb24.Text = "Giảm giá giờ : ";
                p3.Inlines.Add(tb24);
                TextBlock tb25 = new TextBlock();
                if (Club_Logo == 0)
                    tb25.Width = 80;
                else
                    tb25.Width = 60;
                tb25.TextAlignment = TextAlignment.Right;
                tb25.FontSize = 11;
                tb25.Text = string.Format("{0:n0}", Discount);
                p3.Inlines.Add(tb25);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb26 = new TextBlock();
                if (Club_Logo == 0)
                    tb26.Width = 150;
                else
                    tb26.Width = 95;
                tb26.TextAlignment = TextAlignment.Right;
                tb26.FontSize = 11;
                tb26.Text = "Giảm giá đồ : ";
                p3.Inlines.Add(tb26);
                TextBlock tb27 = new TextBlock();
                if (Club_Logo == 0)
                    tb27.Width = 80;
                else
                    tb27.Width = 60;
                tb27.TextAlignment = TextAlignment.Right;
                tb27.FontSize = 11;
                tb27.Text = string.Format("{0:n0}", Discount_Product);
                p3.Inlines.Add(tb27);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb28 = new TextBlock();
                if (Club_Logo == 0)
                    tb28.Width = 150;
                else
                    tb28.Width = 95;
                tb28.TextAlignment = TextAlignment.Right;
                tb28.FontSize = 11;
                tb28.Text = "SD Tích lũy : ";
                p3.Inlines.Add(tb28);
                TextBlock tb29 = new TextBlock();
                if (Club_Logo == 0)
                    tb29.Width = 80;
                else
                    tb29.Width = 60;
                tb29.TextAlignment = TextAlignment.Right;
                tb29.FontSize = 11;
                tb29.Text = string.Format("{0:n0}", A_Minus);
                p3.Inlines.Add(tb29);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb30 = new TextBlock();
                if (Club_Logo == 0)
                    tb30.Width = 150;
                else
                    tb30.Width = 95;
                tb30.TextAlignment = TextAlignment.Right;
                tb30.FontSize = 11;
                tb30.Text = "Tích lũy mới : ";
                p3.Inlines.Add(tb30);
                TextBlock tb31 = new TextBlock();
                if (Club_Logo == 0)
                    tb31.Width = 80;
                else
                    tb31.Width = 60;
                tb31.TextAlignment = TextAlignment.Right;
                tb31.FontSize = 11;
                tb31.Text = string.Format("{0:n0}", A_Plus);
                p3.Inlines.Add(tb31);
                p3.Inlines.Add(new LineBreak());
                p3.Inlines.Add(new LineBreak());
                TextBlock tb32 = new TextBlock();
                if (Club_Logo == 0)
                    tb32.Width = 150;
                else
                    tb32.Width = 95;
                tb32.TextAlignment = TextAlignment.Right;
                tb32.FontSize = 13;
                tb32.Text = "Tổng Tiền : ";
                p3.Inlines.Add(tb32);
                TextBlock tb33 = new TextBlock();
                if (Club_Logo == 0)
                    tb33.Width = 80;
                else
                    tb33.Width = 60;
                tb33.TextAlignment = TextAlignment.Right;
                tb33.FontSize = 13;
                tb33.Text = string.Format("{0:n0}", Total_Money);
                p3.Inlines.Add(tb33);
                p3.Inlines.Add(new LineBreak());
                p3.Inlines.Add(new LineBreak());
                TextBlock tb34 = new TextBlock();
                tb34.TextAlignment = TextAlignment.Center;
                if (Club_Logo == 0)
                    tb34.Width = 250;
                else
                    tb34.Width = 180;
                if (Club_Logo == 0)
                    tb34.FontSize = 15;
                else
                    tb34.FontSize = 13;
                tb34.FontStyle = FontStyles.Italic;
                tb34.Text = "Hẹn gặp lại quý khách";
                p3.Inlines.Add(tb34);
                p3.Inlines.Add(new LineBreak());
                TextBlock tb35 = new TextBlock();
                tb35.TextAlignment = TextAlignment.Left;
                tb35.FontSize = 11;
                tb35.Text = "Mua phần mềm : 0900.000.000";
                p3.Inlines.Add(tb35);

                // The paragraphs go into the Section in display order, and the Section is the
                // document's only block.
                sec.Blocks.Add(p);
                sec.Blocks.Add(p1);
                sec.Blocks.Add(p2);
                sec.Blocks.Add(p3);

                doc.Blocks.Add(sec);
            }
            catch (Exception) {
                MessageBox.Show("Có lỗi trong quá trình tạo hóa đơn... Vui lòng xem lại thông tin clb");
                return null;
            }                      
           
            return doc;
        }

        #endregion
    }
}
