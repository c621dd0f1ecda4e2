/*
 * Runs the detail screen of one table. It loads the table's unpaid game and product orders and
 * lets the cashier add products, choose a customer or discount event, and spend or earn points. It
 * then checks out and prints a receipt. The selections in two list views, captured from command
 * parameters, drive the money: the customer and event setters and the selection handlers recompute
 * Discount, Discount_Product, Total_Money and A_Plus from them. Id_Table must be set before
 * WindowLoaded runs. Checkout marks rows paid, writes one Accumulate row, saves, prints and
 * reloads the screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Media;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// All money values are whole integers, and every percentage step uses integer division, so
    /// fractions are dropped: for instance 12,345 × 7 / 100 gives 864, not 864.15.
    /// </summary>
    public class DetailTableViewModels : BaseViewModels
    {
        /// <summary>
        /// Checkout prompt flag. 0 means the table's waiting products (lines with no game) have not
        /// yet been offered in this checkout. Checkout_Orders sets it to 1 once the cashier answers
        /// Yes or No, and WindowLoaded and a finished checkout put it back to 0. Cancel leaves it
        /// at 0, so the question is asked again on the next attempt.
        /// </summary>
        public int Check_Add_Product_Orther = 0;
        #region "Khai báo biến Prop"
        /// <summary>
        /// A default, unopened port until a caller assigns a configured one. Checkout_Orders writes
        /// to it only while IsOpen is true, and Transform_Table_Command passes it on to the
        /// transfer dialog.
        /// </summary>
        private SerialPort _Serial_Port = new SerialPort();
        public SerialPort Serial_Port
        {
            get { return _Serial_Port; }
            set { _Serial_Port = value; OnPropertyChanged("Serial_Port"); }
        }
        /// <summary>
        /// Nothing is written to this port here; it is only handed to the transfer dialog together
        /// with Serial_Port.
        /// </summary>
        private SerialPort _Serial_Port_On_Off = new SerialPort();
        public SerialPort Serial_Port_On_Off
        {
            get { return _Serial_Port_On_Off; }
            set { _Serial_Port_On_Off = value; OnPropertyChanged("Serial_Port_On_Off"); }
        }
        #endregion
        #region "Event Prop"
        /// <summary>
        /// Discount on game time for the current bill, in money units. It is recomputed by the
        /// customer and event setters and by Add_A_Minus_Command, cleared by the selection
        /// handlers, and printed as the game discount line and stored in the Accumulate row.
        /// </summary>
        private int _Discount;
        public int Discount
        {
            get { return _Discount; }
            set { _Discount = value; OnPropertyChanged("Discount"); }
        }
        /// <summary>
        /// Discount on products for the current bill, computed alongside Discount from the selected
        /// product lines and stored in the Accumulate row as Discount_Product.
        /// </summary>
        private int _Discount_Product;
        public int Discount_Product
        {
            get { return _Discount_Product; }
            set { _Discount_Product = value; OnPropertyChanged("Discount_Product"); }
        }
        /// <summary>
        /// Points the customer earns on this bill: (game money − Discount − A_Minus) times the
        /// customer's Accumulate rate, divided by 100 and truncated. Checkout stores it as A_Plus
        /// and adds it to the new balance.
        /// </summary>
        private int _A_Plus;
        public int A_Plus
        {
            get { return _A_Plus; }
            set { _A_Plus = value; OnPropertyChanged("A_Plus"); }
        }
        /// <summary>
        /// Points the customer spends on this bill. Add_A_Minus_Command caps it at the customer's
        /// balance and at game money after discount; it is subtracted from the amount due and from
        /// the new balance.
        /// </summary>
        private int _A_Minus;
        public int A_Minus
        {
            get { return _A_Minus; }
            set { _A_Minus = value; OnPropertyChanged("A_Minus"); }
        }
        /// <summary>
        /// Cash handed over by the customer; only read by Add_Give_Money_Command.
        /// </summary>
        private int _Give_Money;
        public int Give_Money
        {
            get { return _Give_Money; }
            set { _Give_Money = value;OnPropertyChanged("Give_Money"); }
        }
        /// <summary>
        /// Change to return, Give_Money − Total_Money; it is negative when the cash given is short
        /// of the amount due.
        /// </summary>
        private int _Rep_Money;
        public int Rep_Money
        {
            get { return _Rep_Money; }
            set { _Rep_Money = value;OnPropertyChanged("Rep_Money"); }
        }
        /// <summary>
        /// Amount due for the current selection; the customer and event setters floor it at 0, and
        /// the receipt prints whatever value it holds at that moment.
        /// </summary>
        private int _Total_Money;
        public int Total_Money
        {
            get { return _Total_Money; }
            set { _Total_Money = value; OnPropertyChanged("Total_Money"); }
        }
        /// <summary>
        /// Table whose orders this screen shows. It is a plain property with no change notification
        /// and has to be set before WindowLoaded executes; every query, the bill number line and
        /// the serial message depend on it.
        /// </summary>
        public int Id_Table { get; set; }
        #endregion
        #region "Event Binding"
        /// <summary>
        /// Commands bound from the view; each is built in the constructor as a RelayCommand whose
        /// first delegate is the can-execute check and whose second is the action.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Auto_Search_User { get; set; }
        public ICommand Auto_Search_Product { get; set; }
        public ICommand Add_Product_To_Game_Command { get; set; }
        public ICommand Add_A_Minus_Command { get; set; }
        public ICommand Normal_Checkout_Command { get; set; }
        public ICommand Transform_Table_Command { get; set; }
        public ICommand Add_Customer_Command { get; set; }
        public ICommand Change_Start_Time_Command { get; set;}
        public ICommand Delete_Game_Command { get; set; }
        public ICommand Print_Bill_Command { get; set; }
        public ICommand Change_Discount_Game { get; set; }
        public ICommand Open_Menu_Product { get; set; }
        #endregion
        #region "Khai báo các đối tượng list"
        /// <summary>
        /// Heading text built in WindowLoaded from the table's two names and the cashier name.
        /// </summary>
        private string _Title_UserControl;
        public string Title_UserControl
        {
            get { return _Title_UserControl; }
            set { _Title_UserControl = value; OnPropertyChanged("Title_UserControl"); }
        }
        /// <summary>
        /// Discount event chosen for the bill. A non-null value checks every selected game against
        /// the event's dates, then rebuilds Discount and Discount_Product from the selected games
        /// and products; a null value only notifies.
        /// </summary>
        private Event_Discounts _Selected_Event_Discount_Item;
        public Event_Discounts Selected_Event_Discount_Item
        {
            get { return _Selected_Event_Discount_Item; }
            set 
            { 
                _Selected_Event_Discount_Item = value; 
                OnPropertyChanged("Selected_Event_Discount_Item");
                if (Selected_Event_Discount_Item != null)
                {
                    try
                    {
                        // Every selected game must have been created inside the event's Start_Date
                        // to End_Date range, both ends inclusive; the first game outside it clears
                        // the event and stops the calculation.
                        foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            if (Item.Game_Order.Created_Date >= Selected_Event_Discount_Item.Start_Date && Item.Game_Order.Created_Date <= Selected_Event_Discount_Item.End_Date)
                            {
                            }
                            else
                            {
                                // Assigning null re-enters this setter, which goes no further than
                                // the notification for null, so the event choice is cleared
                                // without any recalculation.
                                Selected_Event_Discount_Item = null;
                                System.Windows.MessageBox.Show("Game không thuộc chương trình khuyến mãi ! Vui lòng xem lại");
                                return;
                            }
                        }
                        
                        // This local shadows the Game_Money property, so the property keeps the
                        // value set by Select_Game_Orders while the bill is recomputed here.
                        int Game_Money = 0;
                        foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            Game_Money += (int)Item.Game_Order.Price_Game;
                        }
                        // Rounds game money to the nearest thousand using Math.Round's default
                        // to-even rule at the midpoint: 12,600 becomes 13,000, 12,499 becomes
                        // 12,000, 12,500 becomes 12,000 and 13,500 becomes 14,000.
                        double d = Convert.ToDouble(Game_Money) / 1000;
                        d = Math.Round(d, 0) * 1000;
                        Game_Money = Convert.ToInt32(d);

                        // Product totals are summed without rounding; a null Product_Price makes
                        // the cast throw, which lands in the catch below.
                        int Product_Money = 0;
                        foreach (Cus_Ouput_Orders Item in ListView_Ouput_Orders.SelectedItems)
                        {
                            Product_Money += (int)Item.Output_Order.Product_Price;
                        }

                        // A null percentage or amount on the event counts as 0.
                        int Event_Percent_Product = (Selected_Event_Discount_Item.Discount_Product == null) ? 0 : (int)Selected_Event_Discount_Item.Discount_Product;
                        int Event_Percent_Game = (Selected_Event_Discount_Item.Discount_Game == null) ? 0 : (int)Selected_Event_Discount_Item.Discount_Game;

                        // Both discounts restart from 0, so the additions below leave exactly this
                        // event's share: with 50,000 of games at 10 percent, Discount ends at
                        // 5,000.
                        Discount = 0;
                        Discount_Product = 0;
                        // Event_Type 1 treats Discount_Game and Discount_Product as percentages of
                        // the selected amounts. Any other type uses them as fixed amounts, so
                        // Discount_Game 20,000 gives Discount 20,000 whatever the game total is.
                        if (Selected_Event_Discount_Item.Event_Type == 1)
                        {
                            Discount += (Game_Money * Event_Percent_Game) / 100 + Discount;
                            Discount_Product += (Product_Money * Event_Percent_Product) / 100 + Discount_Product;
                        }
                        else
                        {
                            Discount += Event_Percent_Game + Discount;
                            Discount_Product += Event_Percent_Product + Discount_Product;
                        }
                        // Example: games 50,000, products 30,000 and discounts 5,000 and 3,000
                        // give Total_Money 72,000; a fixed discount larger than the bill gives 0.
                        Total_Money = Game_Money + Product_Money - Discount - Discount_Product;
                        Total_Money = (Total_Money < 0) ? 0 : Total_Money;
                        // Points are earned on game money only. With games 50,000, Discount 5,000,
                        // A_Minus 0 and a rate of 2, A_Plus is 900.
                        if (Selected_User_Item != null) A_Plus = (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                    }
                    catch (Exception)
                    {
                        // Any failure, such as a list view not yet captured or a null price,
                        // clears the event again and asks the cashier to select games and products
                        // first.
                        Selected_Event_Discount_Item = null;
                        System.Windows.MessageBox.Show("Chọn game và đồ thanh toán trước");
                    }
                }
            }
        }
        /// <summary>
        /// Events active at midnight today, loaded in WindowLoaded.
        /// </summary>
        private ObservableCollection<Event_Discounts> _List_Event_Discounts;
        public ObservableCollection<Event_Discounts> List_Event_Discounts
        {
            get { return _List_Event_Discounts; }
            set { _List_Event_Discounts = value; OnPropertyChanged("List_Event_Discounts"); }
        }
        /// <summary>
        /// Product orders list view, taken from the parameter of WindowLoaded's or
        /// Ouput_Orders_Selection_Changed's can-execute check. Its SelectedItems decide which
        /// product lines are priced, paid and printed.
        /// </summary>
        private ListView ListView_Ouput_Orders { get; set; }
        /// <summary>
        /// Game orders list view, captured by Game_Orders_Selection_Changed's can-execute check; it
        /// is also handed to the transfer and customer dialogs.
        /// </summary>
        public ListView ListView_Game_Orders { get; set; }
        /// <summary>
        /// Product picked from the menu; rebuilt from the clicked button's Tag by
        /// Add_Product_To_Game_Command.
        /// </summary>
        private Cus_Product_Category _Selected_Product_Category_Item;
        public Cus_Product_Category Selected_Product_Category_Item
        {
            get { return _Selected_Product_Category_Item; }
            set { _Selected_Product_Category_Item = value; OnPropertyChanged("Selected_Product_Category_Item"); }
        }
        /// <summary>
        /// Menu cards shown to the cashier, at most eight at a time, filled by Auto_Search_Product.
        /// </summary>
        private ObservableCollection<Cus_Product_Category> _List_Menu;
        public ObservableCollection<Cus_Product_Category> List_Menu
        {
            get { return _List_Menu; }
            set { _List_Menu = value; OnPropertyChanged("List_Menu"); }
        }
        /// <summary>
        /// Customers found by Auto_Search_User, each paired with their latest accumulated balance.
        /// </summary>
        private ObservableCollection<Cus_Customers> _List_Users;
        public ObservableCollection<Cus_Customers> List_Users
        {
            get { return _List_Users; }
            set { _List_Users = value; OnPropertyChanged("List_Users"); }
        }
        /// <summary>
        /// Current game row. It gates Change_Start_Time_Command, Delete_Game_Command and
        /// Normal_Checkout_Command, and decides whether a new product is bound to a game or left
        /// waiting on the table.
        /// </summary>
        private Cus_Game_Orders _Selected_Game_Order_Item;
        public Cus_Game_Orders Selected_Game_Order_Item
        {
            get { return _Selected_Game_Order_Item; }
            set { _Selected_Game_Order_Item = value; OnPropertyChanged("Selected_Game_Order_Item"); }
        }
        /// <summary>
        /// Bound to the game list's selection; its action is Select_Game_Orders.
        /// </summary>
        public ICommand Game_Orders_Selection_Changed { get; set; }
        /// <summary>
        /// Game orders of this table that are still running or still unpaid, newest first.
        /// </summary>
        private ObservableCollection<Cus_Game_Orders> _List_Game_Orders;
        public ObservableCollection<Cus_Game_Orders> List_Game_Orders
        {
            get { return _List_Game_Orders; }
            set { _List_Game_Orders = value; OnPropertyChanged("List_Game_Orders"); }
        }
        /// <summary>
        /// Product lines shown for the current selection: the table's waiting items, or the lines
        /// of the selected games.
        /// </summary>
        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders
        {
            get { return _List_Output_Orders; }
            set { _List_Output_Orders = value; OnPropertyChanged("List_Output_Orders"); }
        }
        /// <summary>
        /// Current product row; gates Return_Product_Command and, together with
        /// Selected_Game_Order_Item, Normal_Checkout_Command.
        /// </summary>
        private Cus_Ouput_Orders _Selected_Output_Order_Item;
        public Cus_Ouput_Orders Selected_Output_Order_Item
        {
            get { return _Selected_Output_Order_Item; }
            set { _Selected_Output_Order_Item = value; OnPropertyChanged("Selected_Output_Order_Item"); }
        }
        private ObservableCollection<Cus_Ouput_Orders> _Selected_Output_Orders_Items;
        public ObservableCollection<Cus_Ouput_Orders> Selected_Output_Orders_Items
        {
            get { return _Selected_Output_Orders_Items; }
            set { _Selected_Output_Orders_Items = value; OnPropertyChanged("Selected_Output_Orders_Items"); }
        }
        #endregion
        #region "Buttton Event Command"
        public ICommand Add_Give_Money_Command { get; set; }
        #endregion
        #region "Select Item"
        /// <summary>
        /// Customer chosen for the bill. A non-null value re-applies any chosen event first, then
        /// adds the customer's own game and product discounts on top of the event's, and recomputes
        /// Total_Money and A_Plus.
        /// </summary>
        private Cus_Customers _Selected_User_Item;
        public Cus_Customers Selected_User_Item
        {
            get { return _Selected_User_Item; }
            set 
            { 
                _Selected_User_Item = value; 
                OnPropertyChanged("Selected_User_Item");
                if(Selected_User_Item != null)
                {
                    try
                    {
                        // Reading .Value throws when the customer has no discount or rate set; the
                        // catch below then clears the customer.
                        int Discount_ = Selected_User_Item.Customer.Discount.Value;
                        int Accumulate_ = Selected_User_Item.Customer.Accumulate.Value;
                        int Game_Money = 0;
                        foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                        {
                            Game_Money += (int)Item.Game_Order.Price_Game;
                        }
                        // Same thousand rounding as in the event setter, so the customer's
                        // percentage applies to the rounded figure.
                        double d = Convert.ToDouble(Game_Money) / 1000;
                        d = Math.Round(d, 0) * 1000;
                        Game_Money = Convert.ToInt32(d);

                        // Both discounts are reset so the event recalculation below starts from
                        // zero.
                        Discount = 0;
                        Discount_Product = 0;
                        // Assigning the event to itself re-runs its setter, which sets Discount
                        // and Discount_Product to the event's share; the lines below then add the
                        // customer's share to those values.
                        if (Selected_Event_Discount_Item != null) Selected_Event_Discount_Item = Selected_Event_Discount_Item;
                        // Example: games 50,000, an event at 10 percent (5,000) and a customer
                        // discount of 5 percent (2,500) add up to Discount 7,500.
                        Discount = Game_Money * Selected_User_Item.Customer.Discount.Value / 100 + Discount;
                        int Product_Money = 0;
                        foreach (Cus_Ouput_Orders Item in ListView_Ouput_Orders.SelectedItems)
                        {
                            Product_Money += (int)Item.Output_Order.Product_Price;
                        }
                        // The product discount likewise stacks the customer's Discount_Product
                        // rate on top of the event's product discount.
                        Discount_Product = Product_Money * Selected_User_Item.Customer.Discount_Product.Value / 100 + Discount_Product;
                        Total_Money = Game_Money + Product_Money - Discount - Discount_Product;
                        Total_Money = (Total_Money < 0) ? 0 : Total_Money;
                        // Uses the combined discount: games 50,000, Discount 7,500, A_Minus 0 and
                        // rate 2 give A_Plus 850.
                        A_Plus = (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                    }
                    catch (Exception)
                    {
                        // On failure the customer is cleared, which re-enters the setter with null
                        // and stops there.
                        Selected_User_Item = null;
                        System.Windows.MessageBox.Show("Chọn game và đồ thanh toán trước");
                    }
                    
                    
                }
            }
        }
        #endregion
        #region "Game Money"
        /// <summary>
        /// Rounded total of the selected games, set by Select_Game_Orders and printed as the game
        /// total; the locals of the same name in the setters and commands do not change it.
        /// </summary>
        private int _Game_Money;
        public int Game_Money
        {
            get { return _Game_Money; }
            set { _Game_Money = value; OnPropertyChanged("Game_Money"); }
        }
        /// <summary>
        /// Sum of the selected product prices, set by Ouput_Orders_Selection_Changed and printed as
        /// the product total.
        /// </summary>
        private int _Product_Money;
        public int Product_Money
        {
            get { return _Product_Money; }
            set { _Product_Money = value; OnPropertyChanged("Product_Money"); }
        }
        #endregion
        #region "Selection Event Command"
        public ICommand Ouput_Orders_Selection_Changed { get; set; }
        public ICommand Return_Product_Command { get; set; }
        #endregion
        /// <summary>
        /// Wires every command. None touches the database until it executes, and most of them read
        /// the list views that the selection and load commands capture first.
        /// </summary>
        public DetailTableViewModels()
        {
            // Bound, but it performs no action.
            Open_Menu_Product = new RelayCommand<object>((p) => {return true;}, (p) =>
            {
            });
            // The can-execute check also normalises input: a blank discount TextBox is set to "0".
            // A parameter that is not a TextBox is ignored by the empty catch.
            Change_Discount_Game = new RelayCommand<object>((p) => {
                try
                {
                    TextBox txt = p as TextBox;
                    if (txt.Text.Trim() == "")
                    {
                        txt.Text = "0";
                    }
                }
                catch (Exception)
                {
                    
                }
                
                return true; 
            }, (p) =>
            {
                // Recomputes the amount due from the current properties, including A_Minus,
                // without re-reading the lists or rounding.
                Total_Money = Game_Money + Product_Money - Discount_Product - Discount - A_Minus;
            });
            Add_Give_Money_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Example: Give_Money 100,000 with Total_Money 86,000 gives Rep_Money 14,000.
                Rep_Money = Give_Money - Total_Money;
            });
            Print_Bill_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // The login window is shown modally in print mode. The printer name it leaves
                    // in the view model is used as the cashier name on the receipt.
                    New_Login_Window New_Login_ = new New_Login_Window();
                    LoginWindowViewModels New_Login_VM = New_Login_.DataContext as LoginWindowViewModels;
                    New_Login_VM.isPrint = true;
                    New_Login_.ShowDialog();
                    PrintDialog pDlg = new PrintDialog();
                    // The document is built from the current bill properties and selections, so
                    // nothing is recalculated for a reprint.
                    FlowDocument fDoc = CreateFlowDocument(New_Login_VM.Printer_Name);
                    fDoc.Name = "FlowDoc";
                    IDocumentPaginatorSource idpSource = fDoc;
                    // Printing only happens when the dialog produced a name; clearing it
                    // afterwards means the next reprint needs the dialog to supply a name again.
                    if (New_Login_VM.Printer_Name != null)
                    {
                        pDlg.PrintDocument(idpSource.DocumentPaginator, "");
                        New_Login_VM.Printer_Name = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a null document from CreateFlowDocument, is shown as
                    // its message.
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            // Requires a selected game.
            Change_Start_Time_Command = new RelayCommand<object>((p) => 
            {
                if (Selected_Game_Order_Item == null)
                    return false;
                return true;
                
            }, (p) => 
            {
                // Hands the game id to the start-time dialog, which is shown modally; no record is
                // changed in this method.
                Change_Start_Time CST = new Change_Start_Time();
                ChangeStartTimeViewModels CSVM = CST.DataContext as ChangeStartTimeViewModels;
                CSVM.Id_Game = Selected_Game_Order_Item.Game_Order.Id;
                CST.ShowDialog();
            });
            Delete_Game_Command = new RelayCommand<object>((p) => 
            { 
                if (Selected_Game_Order_Item == null)
                    return false;
                return true;
            }, (p) => 
            {
                try
                {
                    // The signed-in identity comes from a LoginWindow view model: a sale id takes
                    // precedence over the login id, the same rule the other commands use.
                    LoginWindow Login = new LoginWindow();
                    LoginWindowViewModels LVM = Login.DataContext as LoginWindowViewModels;
                    string staff_Name = (LVM.Id_Sale == null) ? LVM.Name_Login : LVM.Name_Sale;
                    int? Id_Access = (LVM.Id_Sale == null) ? LVM.Id_Login : LVM.Id_Sale;
                    if (Id_Access != 0 || Id_Access != null)
                    {
                        // Only a user whose Role is 1 gets the confirmation. SingleOrDefault
                        // returns null when no user matches, and the catch below shows the
                        // resulting exception message.
                        User Check_Access = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Access).SingleOrDefault();
                        if (Check_Access.Role == 1)
                        {
                            MessageBoxResult check = System.Windows.MessageBox.Show("Bạn chắc chắn xóa game này ? ", "Xóa", MessageBoxButton.YesNo);
                            if (check == MessageBoxResult.Yes)
                            {
                                // The game is read again from the database, so a row that no
                                // longer exists skips the password step.
                                Game_Orders Game_Order = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Selected_Game_Order_Item.Game_Order.Id).SingleOrDefault();
                                if (Game_Order != null)
                                {
                                    // The game id goes to the password dialog, shown modally;
                                    // nothing is deleted in this method itself.
                                    Input_Password_Delete_Game Input_Password_ = new Input_Password_Delete_Game();
                                    InputPasswordWindowVM Input_Password_VM = Input_Password_.DataContext as InputPasswordWindowVM;
                                    Input_Password_VM.Id_Game = Game_Order.Id;
                                    Input_Password_.ShowDialog();
                                }
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("Bạn không có quyền truy cập vào đây");
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Bạn không có quyền truy cập vào đây");
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            // The can-execute check stores the product list view from its parameter while the
            // field is still null; once set, later calls keep the first list view.
            WindowLoaded = new RelayCommand<object>((p) => 
            {
                if (ListView_Ouput_Orders == null)
                    ListView_Ouput_Orders = p as ListView;
                return true; 
            }, (p) =>
            {
                try
                {
                    // A load starts a fresh bill: the prompt flag, the cash fields, the event and
                    // the customer are cleared.
                    Check_Add_Product_Orther = 0;
                    Give_Money = 0;
                    Rep_Money = 0;
                    Selected_Event_Discount_Item = null;
                    Selected_User_Item = null;
                    // A missing table ends the load and leaves the lists as they were.
                    Lorrovan.Models.Table A = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    if (A == null) return;
                    LoginWindow Login = new LoginWindow();
                    LoginWindowViewModels LVM = Login.DataContext as LoginWindowViewModels;
                    
                    // The cashier name follows the same sale-before-login rule as the commands.
                    string nameran = (LVM.Id_Sale == null) ? LVM.Name_Login : LVM.Name_Sale;

                    //Hien thi ten ban len title
                    if (Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN") Title_UserControl = "Chi tiết bàn : " + A.Vn_Table_Name + " ( " + A.Kr_Table_Name + " ) | Nhân viên thu ngân : " + nameran;
                    else Title_UserControl = "테이블상세 : " + A.Vn_Table_Name + " ( " + A.Kr_Table_Name + " ) | 계산원 : " + nameran;


                    //Load Danh sách Game Order
                    List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
                    // A game is listed while it is still running (no End_Time) or still unpaid (no
                    // Paid_Date). Rows are numbered 1, 2, 3 in newest-first order.
                    ObservableCollection<Game_Orders> G = new ObservableCollection<Game_Orders>(DataProvider.Ins.Data.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == Id_Table).OrderByDescending(c => c.Created_Date));
                    int count_game = 0;
                    foreach (Game_Orders Item in G)
                    {
                        count_game++;
                        Cus_Game_Orders CGO = new Cus_Game_Orders();
                        CGO.Stt = count_game;
                        // Id_Customer is stored as text on the game. A non-empty value must parse
                        // as an integer and match a customer; otherwise the exception ends the
                        // load in the empty catch below.
                        if (!string.IsNullOrEmpty(Item.Id_Customer))
                        {
                            int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                            CGO.Customer_Name = DataProvider.Ins.Data.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                        }
                        else CGO.Customer_Name = null;
                        CGO.Game_Order = Item;
                        List_Game_Orders.Add(CGO);
                    }

                    //Load danh sách đồ uống sẽ sử dụng
                    //Load Danh sách Output Order
                    List_Output_Orders = new ObservableCollection<Cus_Ouput_Orders>();
                    // Waiting products: unpaid lines of this table that are not tied to any game.
                    ObservableCollection<Ouput_Orders> O = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Table == Id_Table &&  c.Paid_Date == null && c.Id_Game == null).OrderByDescending(c => c.Created_Date));
                    int count_product = 0;
                    foreach (Ouput_Orders Item in O)
                    {
                        count_product++;
                        Cus_Ouput_Orders COO = new Cus_Ouput_Orders();
                        COO.Stt = count_product;
                        if (Item.Id_Staff != null && Item.Id_Staff != 0)
                            COO.Customer_Name = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault()?.Real_Name;
                        // The name shown ends up as the Staff_Name saved on the order.
                        COO.Customer_Name = Item.Staff_Name;
                        COO.Output_Order = Item;
                        List_Output_Orders.Add(COO);
                    }
                    
                    //Load khuyến mãi 
                    //Load Sự kiện và Get Data
                    
                    System.Globalization.CultureInfo MyCultureInfo = CultureInfo.CurrentCulture;
                    // Drops the time of day by formatting the clock's date as a short date and
                    // parsing it back with the same culture, which gives today at midnight.
                    DateTime Start_Date_Temp = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), MyCultureInfo.DateTimeFormat);

                    DateTime Start_Date = (Start_Date_Temp.AddHours(0)).AddMinutes(0).AddSeconds(0);
                    DateTime End_date = (Start_Date_Temp.AddHours(23)).AddMinutes(59).AddSeconds(59);
                    // An event is kept when today's midnight falls inside its Start_Date to
                    // End_Date range, both ends inclusive.
                    List_Event_Discounts = new ObservableCollection<Event_Discounts>(DataProvider.Ins.Data.Event_Discounts.Where(c => c.Start_Date <= Start_Date && c.End_Date >= Start_Date));
                    

                }
                catch (Exception)
                {
                }
                
            });
            // Requires a selected product line.
            Return_Product_Command = new RelayCommand<object>((p) => 
            {
                if (Selected_Output_Order_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                // Hands the order line id to the quantity dialog, shown modally; the line is not
                // changed in this method.
                Minus_Quantity MQ = new Minus_Quantity();
                MinusQuantityViewModels MQVM = MQ.DataContext as MinusQuantityViewModels;
                MQVM.Id_Ouput_Orders = Selected_Output_Order_Item.Output_Order.Id;
                MQ.ShowDialog();
            });
            // Runs a search on each call, reading the text from the TextBox parameter.
            Auto_Search_User = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                string Search_User_Key = (p as TextBox).Text;
                // An empty key empties the result list instead of listing every customer.
                if (string.IsNullOrEmpty(Search_User_Key))
                {
                    List_Users = new ObservableCollection<Cus_Customers>();
                }
                else
                {
                    // A customer matches when the key appears anywhere in the real name or the
                    // phone number.
                    ObservableCollection<Customer> Users = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.Where(c => c.Real_Name.Contains(Search_User_Key) || c.Number_Phone.Contains(Search_User_Key)));
                    List_Users = new ObservableCollection<Cus_Customers>();
                    foreach (Customer Item in Users)
                    {
                        Cus_Customers CC = new Cus_Customers();
                        CC.Customer = Item;
                        // The balance is A_Current of the customer's newest Accumulate row, or 0
                        // when there is none.
                        Accumulate A = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Item.Id).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                        if (A != null)
                        { CC.Accumulate = (int)A.A_Current; }
                        else CC.Accumulate = 0;
                        List_Users.Add(CC);
                    }
                }
            });
            Auto_Search_Product = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // The same card building runs for an empty key, which takes products in table
                // order, and for a key matched against the Vietnamese or Korean name.
                string Search_Product_Key = (p as TextBox).Text;
                // limit is increased before it is tested, so the ninth product triggers the break
                // and at most eight cards are shown.
                int limit = 0;
                if (string.IsNullOrEmpty(Search_Product_Key))
                {
                    ObservableCollection<Product_Categorys> Products = new ObservableCollection<Product_Categorys>(DataProvider.Ins.Data.Product_Categorys);
                    List_Menu = new ObservableCollection<Cus_Product_Category>();
                    foreach (Product_Categorys Item in Products)
                    {
                        limit++;
                        if (limit >= 9)
                        {
                            break;
                        }
                        Cus_Product_Category New_Product = new Cus_Product_Category();
                        New_Product.Id = Item.Id;
                        New_Product.Kr_Product_Name = Item.Kr_Product_Name;
                        // Under the vi-VN culture the Vietnamese name is used; in any other
                        // culture the Korean name is copied into Vn_Product_Name.
                        if (Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN")
                        {
                            New_Product.Vn_Product_Name = Item.Vn_Product_Name;
                        }
                        else
                        {
                            New_Product.Vn_Product_Name = Item.Kr_Product_Name;
                        }
                        New_Product.Price_Ouput = Item.Price_Ouput;
                        New_Product.Quantity = Item.Quantity;
                        New_Product.Unit_Product = Item.Unit_Product;
                        // An empty image path leaves the card without an image; otherwise the path
                        // goes through LoadImage.LoadImageSource and is stored as a string.
                        if (string.IsNullOrEmpty(Item.Product_Image)) New_Product.Product_Image = null;
                        else New_Product.Product_Image = LoadImage.LoadImageSource(Item.Product_Image).ToString();
                        List_Menu.Add(New_Product);
                    }
                }
                else
                {
                    // Filtered search, with the same eight-card limit and naming rule as the
                    // unfiltered branch.
                    ObservableCollection<Product_Categorys> Products = new ObservableCollection<Product_Categorys>(DataProvider.Ins.Data.Product_Categorys.Where(c => c.Vn_Product_Name.Contains(Search_Product_Key) || c.Kr_Product_Name.Contains(Search_Product_Key)));
                    List_Menu = new ObservableCollection<Cus_Product_Category>();
                    foreach (Product_Categorys Item in Products)
                    {
                        limit++;
                        if (limit >= 9) 
                        {
                            break;
                        }
                        Cus_Product_Category New_Product = new Cus_Product_Category();
                        New_Product.Id = Item.Id;
                        New_Product.Kr_Product_Name = Item.Kr_Product_Name;
                        if (Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN")
                        {
                            New_Product.Vn_Product_Name = Item.Vn_Product_Name;
                        }
                        else
                        {
                            New_Product.Vn_Product_Name = Item.Kr_Product_Name;
                        }
                        New_Product.Price_Ouput = Item.Price_Ouput;
                        New_Product.Quantity = Item.Quantity;
                        New_Product.Unit_Product = Item.Unit_Product;
                        if (string.IsNullOrEmpty(Item.Product_Image)) New_Product.Product_Image = null;
                        else New_Product.Product_Image = LoadImage.LoadImageSource(Item.Product_Image).ToString();
                        List_Menu.Add(New_Product);
                        
                    }
                }
            });
            // The can-execute check fills Selected_Product_Category_Item from the button's Tag
            // when nothing is selected yet; the Tag must hold the product id as an int.
            Add_Product_To_Game_Command = new RelayCommand<object>((p) => 
            {
                if (p == null)
                    return false;
                if (Selected_Product_Category_Item == null)
                {
                    int Id_Product = (int)(p as System.Windows.Controls.Button).Tag;
                    Product_Categorys Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                    Selected_Product_Category_Item = new Cus_Product_Category()
                    {
                        Id = Product_Category_Item.Id,
                        Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                        Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                        Price_Ouput = Product_Category_Item.Price_Ouput,
                        Product_Image = Product_Category_Item.Product_Image,
                        Quantity = Product_Category_Item.Quantity,
                        Unit_Product = Product_Category_Item.Unit_Product
                    };
                }
                return true; 

            }, (p) =>
            {
                // The clicked button's Tag decides the product again, so the selection is rebuilt
                // on every click.
                int Id_Product = (int)(p as System.Windows.Controls.Button).Tag;
                Product_Categorys Product_Category_Item = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                Selected_Product_Category_Item = new Cus_Product_Category()
                {
                    Id = Product_Category_Item.Id,
                    Vn_Product_Name = Product_Category_Item.Vn_Product_Name,
                    Kr_Product_Name = Product_Category_Item.Kr_Product_Name,
                    Price_Ouput = Product_Category_Item.Price_Ouput,
                    Product_Image = Product_Category_Item.Product_Image,
                    Quantity = Product_Category_Item.Quantity,
                    Unit_Product = Product_Category_Item.Unit_Product
                };
                // The staff id and name for the new line come from the login view model, sale id
                // first.
                LoginWindow Login = new LoginWindow();
                LoginWindowViewModels LVM = Login.DataContext as LoginWindowViewModels;
                string staff_Name = (LVM.Id_Sale == null) ? LVM.Name_Login : LVM.Name_Sale;
                int? Id_Access = (LVM.Id_Sale == null) ? LVM.Id_Login : LVM.Id_Sale;
                Cus_Ouput_Orders COO = new Cus_Ouput_Orders();
                // Đối với gọi đồ ở bàn trống, không có game
                if (Selected_Game_Order_Item == null)
                {
                    // Without a selected game, the product becomes a waiting line of the table; it
                    // is added only after the cashier confirms.
                    MessageBoxResult m = System.Windows.MessageBox.Show("Game chưa được chọn. Đồ sẽ thêm vào bàn chờ. Bạn chắc chắn chứ ? ", "Thêm đồ vào bàn chờ", MessageBoxButton.YesNo);
                    if (m == MessageBoxResult.Yes)
                    {
                        // Price_Unit and Product_Price both start at the menu price for quantity
                        // 1. Id_Game stays null, which is what the waiting-item queries look for.
                        Ouput_Orders OO = new Ouput_Orders()
                        {
                            Id_Product = Id_Product,
                            Id_Staff = Id_Access,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput,
                            Product_Quantity = 1,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = staff_Name
                        };
                        COO.Output_Order = OO;
                        DataProvider.Ins.Data.Ouput_Orders.Add(OO);
                        // New rows are numbered one past the last row's Stt, or 1 when the list is
                        // empty.
                        if (List_Output_Orders.Count > 0) COO.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else COO.Stt = 1;
                        List_Output_Orders.Add(COO);
                        Product_Categorys PC = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        // Stock goes down by one for each product added.
                        PC.Quantity = PC.Quantity - 1;

                    }
                }
                else
                {
                    int Id_Game = Selected_Game_Order_Item.Game_Order.Id;
                    // With a game selected, an existing line for the same game and product is
                    // reused. SingleOrDefault throws if more than one such line exists.
                    Ouput_Orders Output_Order_Item = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Id_Game && c.Id_Product == Product_Category_Item.Id).SingleOrDefault();
                    if (Output_Order_Item != null)
                    {
                        Output_Order_Item.Product_Quantity = Output_Order_Item.Product_Quantity + 1;
                        // Example: quantity 2 at 15,000 becomes 3 with Product_Price 45,000. No
                        // row is added to List_Output_Orders in this case.
                        Output_Order_Item.Product_Price = Output_Order_Item.Product_Quantity * Output_Order_Item.Price_Unit;
                    }
                    else
                    {
                        // Otherwise a new line is created and bound to the game through Id_Game.
                        Ouput_Orders OO = new Ouput_Orders()
                        {
                            Id_Product = Id_Product,
                            Id_Staff = Id_Access,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput,
                            Product_Quantity = 1,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = staff_Name,
                            Id_Game = Selected_Game_Order_Item.Game_Order.Id
                        };
                        COO.Output_Order = OO;
                        DataProvider.Ins.Data.Ouput_Orders.Add(OO);
                        if (List_Output_Orders.Count > 0) COO.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else COO.Stt = 1;
                        List_Output_Orders.Add(COO);
                    }
                    Product_Categorys PC = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                    PC.Quantity = PC.Quantity - 1;
                }
                // A single SaveChanges stores the new or updated line together with the stock
                // change; after a No answer nothing new is pending.
                DataProvider.Ins.Data.SaveChanges();
            });
            // Selecting games first captures the games list view; Select_Game_Orders then rebuilds
            // the product list and the game money.
            Game_Orders_Selection_Changed = new RelayCommand<object>((p)=>
            {
                if(p == null)
                    return false;
                ListView_Game_Orders = p as ListView;
                return true;
            },Select_Game_Orders);
            // Selecting products captures the product list view and restarts the bill from the
            // current selection.
            Ouput_Orders_Selection_Changed = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                ListView_Ouput_Orders = p as ListView;
                return true;
            }, (p) => 
            {
                // All discounts, points, the customer and the event are cleared, so they must be
                // chosen again after the product selection changes.
                Total_Money = 0;
                Product_Money = 0;
                Discount = 0;
                Discount_Product = 0;
                A_Minus = 0;
                A_Plus = 0;
                Selected_User_Item = null;
                Selected_Event_Discount_Item = null;
                // Lines with a null price are skipped. Example: games 40,000 with selected lines
                // of 15,000 and 20,000 give Total_Money 75,000.
                foreach (Cus_Ouput_Orders Item in ListView_Ouput_Orders.SelectedItems)
                {
                    if (Item.Output_Order.Product_Price != null)
                        Product_Money += (int)Item.Output_Order.Product_Price;
                }
                Total_Money = Game_Money + Product_Money;
            });
            // Checkout is allowed only when every selected game has an End_Time and at least one
            // game row or product row is current.
            Normal_Checkout_Command = new RelayCommand<object>((p) => 
            {
                foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                {
                    if (Item.Game_Order.End_Time == null)
                    {
                        return false;
                    }
                }
                if (Selected_Game_Order_Item == null && Selected_Output_Order_Item == null) return false;
                return true;
            }, Checkout_Orders);
            // Applies the points the cashier typed; it only does anything once a customer is
            // chosen.
            Add_A_Minus_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // A blank box is set to "0" before anything is computed.
                if (string.IsNullOrEmpty((p as TextBox).Text)) (p as TextBox).Text = "0";
                if (Selected_User_Item != null)
                {
                    int Game_Money = 0;
                    foreach(Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        Game_Money += (int)Item.Game_Order.Price_Game;
                    }
                    double d = Convert.ToDouble(Game_Money) / 1000;
                    d = Math.Round(d, 0) * 1000;
                    Game_Money = Convert.ToInt32(d);
                    int Product_Money = 0;
                    foreach (Cus_Ouput_Orders Item in ListView_Ouput_Orders.SelectedItems)
                    {
                        Product_Money += (int)Item.Output_Order.Product_Price;
                    }

                    // The discounts are recomputed from the customer's rates alone; an event
                    // discount applied earlier is not part of these values.
                    Discount = Game_Money * Selected_User_Item.Customer.Discount.Value / 100;
                    Discount_Product = Product_Money * Selected_User_Item.Customer.Discount_Product.Value / 100;
                    // Two caps apply, checked in order: the customer's balance, then game money
                    // after discount. Balance 5,000 with A_Minus 7,000 puts 5,000 back in the box;
                    // games 20,000, Discount 2,000, balance 30,000 and A_Minus 19,000 put 18,000
                    // back.
                    if (A_Minus > Selected_User_Item.Accumulate)
                    {
                        System.Windows.MessageBox.Show("Tích lũy hiện tại không đủ !");
                        (p as TextBox).Text = Selected_User_Item.Accumulate.ToString();
                    }
                    else if (A_Minus > Game_Money - Discount)
                    {
                        System.Windows.MessageBox.Show("Bạn sử dụng thừa tiền thích lũy");
                        (p as TextBox).Text = (Game_Money - Discount).ToString();
                    }
                    else
                    {
                        // Within both caps, the points earned and the amount due are recomputed;
                        // A_Minus lowers both.
                        A_Plus = (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100;
                        Total_Money = Game_Money + Product_Money - Discount - Discount_Product - A_Minus;
                    }
                }
            });
            // Passes the table id, both lists, the games list view and both serial ports to the
            // modal transfer dialog.
            Transform_Table_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                Transform_Table TT = new Transform_Table();
                TransformTableViewModels TTVM = TT.DataContext as TransformTableViewModels;
                TTVM.List_Game_Orders = ListView_Game_Orders;
                TTVM.Id_Table = Id_Table;
                TTVM.List_Game_Order_Item = List_Game_Orders;
                TTVM.List_Ouput_Order_Item = List_Output_Orders;
                TTVM.Serial_Port = Serial_Port;
                TTVM.Serial_Port_On_Off = Serial_Port_On_Off;
                TT.ShowDialog();
            });
            Add_Customer_Command = new RelayCommand<object>((p) => {
                return true;
            }, (p) =>
            {
                // The customer dialog receives the games list view and is shown modally.
                Search_Customer SC = new Search_Customer();
                SearchCustomerViewModels SCVM = SC.DataContext as SearchCustomerViewModels;
                SCVM.List_Game_Orders = ListView_Game_Orders;
                SC.ShowDialog();
            });
        }
        /// <summary>
        /// Builds the receipt from the club record and the current bill state: header, bill number,
        /// customer and cashier, one row per selected game and product, totals and a closing line.
        /// It returns null after showing a message when any step throws.
        /// </summary>
        FlowDocument CreateFlowDocument(string Printer_Name)
        {
            FlowDocument doc = new FlowDocument();
            try
            {
                // SingleOrDefault throws if the table holds more than one club record, which ends
                // in the catch.
                Club_Info Club_Info_Item = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                string Name_Club = "";
                string Address = "";
                string Hotline = "";
                // Club_Logo acts as a layout switch: 0 selects the wide layout with a line-total
                // column, and any other value selects the narrow layout.
                int Club_Logo = 0;
                if (Club_Info_Item != null)
                {
                    Name_Club = (Club_Info_Item.Club_Name == null) ? "" : Club_Info_Item.Club_Name;
                    Address = (Club_Info_Item.Club_Address == null) ? "" : Club_Info_Item.Club_Address;
                    Hotline = (Club_Info_Item.Club_Hotline == null) ? "" : Club_Info_Item.Club_Hotline;
                    Club_Logo = (Club_Info_Item.Club_Logo == null) ? 0 : Convert.ToInt32(Club_Info_Item.Club_Logo);
                }
                System.Globalization.CultureInfo MyCultureInfo = CultureInfo.CurrentCulture;
                // Today at midnight, derived the same way as in WindowLoaded.
                DateTime Start_Date_Temp = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), MyCultureInfo.DateTimeFormat);

                // Needs a club record with a Start_Time; without one this line throws and the
                // method returns null through the catch.
                DateTime Start_DateTime = Start_Date_Temp + Club_Info_Item.Start_Time.Value.TimeOfDay;
                DateTime End_DateTime = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime, MyCultureInfo.DateTimeFormat);
                // The bill number counts Accumulate rows paid between today's opening time and
                // now. Checkout_Orders saves its row before printing, so two earlier bills today
                // make this one number 3; a reprint counts only rows already saved.
                int check_Accumultates = DataProvider.Ins.Data.Accumulates.Where(c => c.Play_Paid >= Start_DateTime && c.Play_Paid <= End_DateTime).Count();

                // The wide layout allows a page width of 297 and the narrow one 210; later widths
                // and labels follow the same switch.
                if (Club_Logo == 0) doc.MaxPageWidth = 297;
                else doc.MaxPageWidth = 210;

                // default document format
                doc.FontFamily = new FontFamily("Arial");

                // --- header section of document ---
                Section columnHeaderSectionHeading = new Section();
                Paragraph columnHeaderParagraph = new Paragraph();
                columnHeaderParagraph.TextAlignment = TextAlignment.Left;
                columnHeaderParagraph.FontSize = 11;
                columnHeaderParagraph.Inlines.Add("Tên CLB : " + Name_Club);
                columnHeaderParagraph.Inlines.Add(new LineBreak());
                columnHeaderParagraph.Inlines.Add("Đ/C         : " + Address);
                columnHeaderParagraph.Inlines.Add(new LineBreak());
                columnHeaderParagraph.Inlines.Add("SĐT        : " + Hotline);
                columnHeaderParagraph.Inlines.Add(new LineBreak());
                TextBlock CenterTextBlock = new TextBlock();
                CenterTextBlock.FontSize = 15;
                CenterTextBlock.Text = "------------------------------------------------";
                columnHeaderParagraph.Inlines.Add(CenterTextBlock);
                Paragraph columnHeaderParagraph2 = new Paragraph();
                TextBlock CenterTextBlock2 = new TextBlock();
                columnHeaderParagraph2.TextAlignment = TextAlignment.Center;
                // Bill number followed by the table id.
                CenterTextBlock2.Text = "HÓA ĐƠN SỐ " + check_Accumultates.ToString() + " - B." + Id_Table.ToString();
                CenterTextBlock2.FontSize = 15;
                columnHeaderParagraph2.Inlines.Add(CenterTextBlock2);
                columnHeaderParagraph2.Inlines.Add(new LineBreak());
                TextBlock CenterTextBlock3 = new TextBlock();
                CenterTextBlock3.FontSize = 11;
                CenterTextBlock3.Text = PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString() + " " + PreciseClockService.Instance.CurrentTime.DateTime.ToShortTimeString();
                columnHeaderParagraph2.Inlines.Add(CenterTextBlock3);


                // Thong tin khach hang
                Paragraph columnHeaderParagraph3 = new Paragraph();
                
                
                columnHeaderParagraph3.TextAlignment = TextAlignment.Left;
                // Without a customer, a fixed placeholder is printed for both the id and the name.
                if (Selected_User_Item == null)
                {
                    TextBlock CustomerId = new TextBlock();
                    CustomerId.Text = "Mã khách  : Khách lẻ";
                    CustomerId.FontSize = 11;
                    columnHeaderParagraph3.Inlines.Add(CustomerId);
                    columnHeaderParagraph3.Inlines.Add(new LineBreak());
                    TextBlock CustomerName = new TextBlock();
                    CustomerName.Text = "Tên khách : Khách lẻ";
                    CustomerName.FontSize = 11;
                    columnHeaderParagraph3.Inlines.Add(CustomerName);
                }
                else
                {
                    TextBlock CustomerId = new TextBlock();
                    CustomerId.Text = "Mã khách  : " + Selected_User_Item.Customer.Id.ToString();
                    CustomerId.FontSize = 11;
                    columnHeaderParagraph3.Inlines.Add(CustomerId);
                    columnHeaderParagraph3.Inlines.Add(new LineBreak());
                    TextBlock CustomerName = new TextBlock();
                    CustomerName.Text = "Tên khách : " + Selected_User_Item.Customer.Real_Name;
                    CustomerName.FontSize = 11;
                    columnHeaderParagraph3.Inlines.Add(CustomerName);
                }
                columnHeaderParagraph3.Inlines.Add(new LineBreak());
                LoginWindow Login = new LoginWindow();
                LoginWindowViewModels LVM = Login.DataContext as LoginWindowViewModels;
                string staff_Name = (LVM.Id_Sale == null) ? LVM.Name_Login : LVM.Name_Sale;
                TextBlock StaffName = new TextBlock();
                StaffName.FontSize = 11;
                // A non-empty Printer_Name from the reprint dialog replaces the signed-in cashier
                // name; checkout passes an empty string, so the signed-in name stays.
                if (!string.IsNullOrEmpty(Printer_Name)) staff_Name = Printer_Name;
                StaffName.Text = "Thu Ngân  : " + staff_Name;
                columnHeaderParagraph3.Inlines.Add(StaffName);

                //Ke gio
                Paragraph columnHeaderParagraph4 = new Paragraph();
                TextBlock CustomerKegio = new TextBlock();
                CustomerKegio.Text = "DS DỊCH VỤ SỬ DỤNG";
                CustomerKegio.FontSize = 13;
                columnHeaderParagraph4.Inlines.Add(CustomerKegio);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());
                columnHeaderParagraph4.Inlines.Add(new LineBreak());
                TextBlock CustomerKegioLeft = new TextBlock();
                Thickness KegioLeft = new Thickness();
                CustomerKegioLeft.FontSize = 11;
                // Column headings: the wide layout shows four columns, and the narrow one drops
                // the line-total column and uses a shorter first heading.
                if (Club_Logo == 0)
                {
                    CustomerKegioLeft.Text = "Tên dịch vụ";
                    KegioLeft.Right = 80;
                }
                else
                {
                    CustomerKegioLeft.Text = "Tên DV";
                    KegioLeft.Right = 50;
                }
                CustomerKegioLeft.Margin = KegioLeft;
                columnHeaderParagraph4.Inlines.Add(CustomerKegioLeft);

                TextBlock CustomerKegioRight2 = new TextBlock();
                CustomerKegioRight2.FontSize = 11;
                CustomerKegioRight2.Text = "SL";
                Thickness thick2 = new Thickness();
                thick2.Right = 10;
                CustomerKegioRight2.Margin = thick2;
                columnHeaderParagraph4.Inlines.Add(CustomerKegioRight2);

                TextBlock CustomerKegioLeft2 = new TextBlock();
                CustomerKegioLeft2.FontSize = 11;
                CustomerKegioLeft2.Text = "Đ.Giá";
                Thickness thickLeft2 = new Thickness();
                thickLeft2.Right = 10;
                CustomerKegioLeft2.Margin = thickLeft2;
                columnHeaderParagraph4.Inlines.Add(CustomerKegioLeft2);
                if (Club_Logo == 0)
                {
                    TextBlock CustomerKegioLeft3 = new TextBlock();
                    CustomerKegioLeft3.FontSize = 11;
                    CustomerKegioLeft3.Text = "T.Tiền";
                    columnHeaderParagraph4.Inlines.Add(CustomerKegioLeft3);
                    columnHeaderParagraph4.Inlines.Add(new LineBreak());
                }


                TextBlock CenterTextBlock5 = new TextBlock();
                CenterTextBlock5.FontSize = 15;
                CenterTextBlock5.Text = "-------------------------------------------------";
                columnHeaderParagraph4.Inlines.Add(CenterTextBlock5);
                // Game rows are printed only when the games list view has been captured.
                if (ListView_Game_Orders != null)
                {
                    foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        Game_Orders Game_Order_Item = Item.Game_Order;
                        TextBlock CustomerKegioRight = new TextBlock();
                        DateTime Starttime = Convert.ToDateTime(Game_Order_Item?.Start_Time, MyCultureInfo.DateTimeFormat);
                        DateTime EndTime = Convert.ToDateTime(Game_Order_Item?.End_Time, MyCultureInfo.DateTimeFormat);
                        CustomerKegioRight.FontSize = 11;
                        if (Club_Logo == 0)
                        {
                            // The "hh: mm" pattern gives 12-hour times with a space after the
                            // colon, so 14:05 prints as 02: 05. Both layouts use the same text.
                            CustomerKegioRight.Text = "Tiền giờ\r\n(" + Starttime.ToString("hh: mm", CultureInfo.CurrentCulture) + " - " + EndTime.ToString("hh: mm", CultureInfo.CurrentCulture) + ")";
                        }
                        else CustomerKegioRight.Text = "Tiền giờ\r\n(" + Starttime.ToString("hh: mm", CultureInfo.CurrentCulture) + " - " + EndTime.ToString("hh: mm", CultureInfo.CurrentCulture) + ")";
                        Thickness thickright = new Thickness();


                        // Fixed widths line the rows up as columns: 135, 25, 40 and 50 in the wide
                        // layout, and 95, 25 and 40 in the narrow one.
                        if (Club_Logo == 0) CustomerKegioRight.Width = 135;
                        else CustomerKegioRight.Width = 95;
                        CustomerKegioRight.Margin = thickright;
                        columnHeaderParagraph4.Inlines.Add(CustomerKegioRight);

                        TextBlock CustomerKegioRight2_ = new TextBlock();
                        CustomerKegioRight2_.FontSize = 11;
                        // The quantity column shows Count_Minutes followed by x; the wide layout
                        // adds Price_Unit × Count_Minutes as the line total.
                        CustomerKegioRight2_.Text = Game_Order_Item.Count_Minutes + "x";
                        CustomerKegioRight2_.Width = 25;
                        columnHeaderParagraph4.Inlines.Add(CustomerKegioRight2_);

                        TextBlock CustomerKegioLeft2_ = new TextBlock();
                        CustomerKegioLeft2_.FontSize = 11;
                        CustomerKegioLeft2_.Text = String.Format("{0:n0}", Game_Order_Item.Price_Unit);
                        CustomerKegioLeft2_.Width = 40;
                        columnHeaderParagraph4.Inlines.Add(CustomerKegioLeft2_);

                        if (Club_Logo == 0)
                        {
                            TextBlock CustomerKegioLevel2_ = new TextBlock();
                            CustomerKegioLevel2_.FontSize = 11;
                            CustomerKegioLevel2_.Text = String.Format("{0:n0}", Game_Order_Item.Price_Unit * Game_Order_Item.Count_Minutes);
                            CustomerKegioLevel2_.Width = 50;
                            columnHeaderParagraph4.Inlines.Add(CustomerKegioLevel2_);
                            columnHeaderParagraph4.Inlines.Add(new LineBreak());
                        }

                    }
                }
                
                
                // Product rows come from the product list view's selection, using the quantity and
                // unit price stored on each line.
                foreach (Cus_Ouput_Orders Item in ListView_Ouput_Orders.SelectedItems)
                {
                    Ouput_Orders Output_Code = Item.Output_Order;
                    TextBlock CustomerServiceLeft = new TextBlock();
                    CustomerServiceLeft.FontSize = 11;
                    CustomerServiceLeft.Text = Output_Code.Product_Name;
                    if (Club_Logo == 0) CustomerServiceLeft.Width = 135;
                    else CustomerServiceLeft.Width = 95;
                    columnHeaderParagraph4.Inlines.Add(CustomerServiceLeft);
                    TextBlock CustomerServiceRight2 = new TextBlock();
                    CustomerServiceRight2.FontSize = 11;
                    CustomerServiceRight2.Text = Output_Code.Product_Quantity + "x";
                    CustomerServiceRight2.Width = 25;
                    columnHeaderParagraph4.Inlines.Add(CustomerServiceRight2);

                    TextBlock CustomerServiceLeft2 = new TextBlock();
                    CustomerServiceLeft2.FontSize = 11;
                    CustomerServiceLeft2.Text = String.Format("{0:n0}", Output_Code.Price_Unit);
                    CustomerServiceLeft2.Width = 40;
                    columnHeaderParagraph4.Inlines.Add(CustomerServiceLeft2);
                    if (Club_Logo == 0)
                    {
                        TextBlock CustomerServiceLevel2 = new TextBlock();
                        CustomerServiceLevel2.FontSize = 11;
                        // The line total is Price_Unit × Product_Quantity, so 15,000 × 3 prints
                        // 45,000.
                        CustomerServiceLevel2.Text = String.Format("{0:n0}", Output_Code.Price_Unit * Output_Code.Product_Quantity);
                        CustomerServiceLevel2.Width = 50;
                        columnHeaderParagraph4.Inlines.Add(CustomerServiceLevel2);
                        columnHeaderParagraph4.Inlines.Add(new LineBreak());
                    }


                }
                columnHeaderParagraph4.Inlines.Add(new LineBreak());



                TextBlock CenterTextBlock7 = new TextBlock();
                CenterTextBlock7.FontSize = 15;
                CenterTextBlock7.Text = "-------------------------------------------------";
                columnHeaderParagraph4.Inlines.Add(CenterTextBlock7);

                // Totals block: each label and amount pair uses widths 150 and 80 in the wide
                // layout, or 95 and 60 in the narrow one, both right-aligned.
                TextBlock CustomerKegioTotal = new TextBlock();
                if (Club_Logo == 0) CustomerKegioTotal.Width = 150;
                else CustomerKegioTotal.Width = 95;
                CustomerKegioTotal.TextAlignment = TextAlignment.Right;
                CustomerKegioTotal.FontSize = 11;
                CustomerKegioTotal.Text = "Tổng tiền giờ : ";
                columnHeaderParagraph4.Inlines.Add(CustomerKegioTotal);
                TextBlock CustomerKegioTotalRight = new TextBlock();
                if (Club_Logo == 0) CustomerKegioTotalRight.Width = 80;
                else CustomerKegioTotalRight.Width = 60;
                CustomerKegioTotalRight.TextAlignment = TextAlignment.Right;
                CustomerKegioTotalRight.FontSize = 11;
                // Amounts use the "n0" format: the current culture's thousands separators and no
                // decimals, so 72000 prints as 72,000 under a comma-grouping culture.
                CustomerKegioTotalRight.Text = String.Format("{0:n0}", Game_Money);
                columnHeaderParagraph4.Inlines.Add(CustomerKegioTotalRight);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                TextBlock CustomerServiceTotal = new TextBlock();
                if (Club_Logo == 0) CustomerServiceTotal.Width = 150;
                else CustomerServiceTotal.Width = 95;
                CustomerServiceTotal.TextAlignment = TextAlignment.Right;
                CustomerServiceTotal.FontSize = 11;
                CustomerServiceTotal.Text = "Tổng tiền đồ : ";
                columnHeaderParagraph4.Inlines.Add(CustomerServiceTotal);
                TextBlock CustomerServiceTotalRight = new TextBlock();
                if (Club_Logo == 0) CustomerServiceTotalRight.Width = 80;
                else CustomerServiceTotalRight.Width = 60;
                CustomerServiceTotalRight.TextAlignment = TextAlignment.Right;
                CustomerServiceTotalRight.FontSize = 11;
                CustomerServiceTotalRight.Text = String.Format("{0:n0}", Product_Money);
                columnHeaderParagraph4.Inlines.Add(CustomerServiceTotalRight);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                TextBlock PaymentTotal = new TextBlock();
                if (Club_Logo == 0) PaymentTotal.Width = 150; 
                else PaymentTotal.Width = 95;
                PaymentTotal.TextAlignment = TextAlignment.Right;
                PaymentTotal.FontSize = 11;
                PaymentTotal.Text = "Giảm giá giờ : ";
                columnHeaderParagraph4.Inlines.Add(PaymentTotal);
                TextBlock PaymentTotalRight = new TextBlock();
                if (Club_Logo == 0) PaymentTotalRight.Width = 80;
                else PaymentTotalRight.Width = 60;
                PaymentTotalRight.TextAlignment = TextAlignment.Right;
                PaymentTotalRight.FontSize = 11;
                PaymentTotalRight.Text = String.Format("{0:n0}", Discount);
                columnHeaderParagraph4.Inlines.Add(PaymentTotalRight);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                TextBlock PaymentToTaltal3 = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltal3.Width = 150;
                else PaymentToTaltal3.Width = 95;
                PaymentToTaltal3.TextAlignment = TextAlignment.Right;
                PaymentToTaltal3.FontSize = 11;
                PaymentToTaltal3.Text = "Giảm giá đồ : ";
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltal3);
                TextBlock PaymentToTaltalRight3 = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltalRight3.Width = 80;
                else PaymentToTaltalRight3.Width = 60;
                PaymentToTaltalRight3.TextAlignment = TextAlignment.Right;
                PaymentToTaltalRight3.FontSize = 11;
                PaymentToTaltalRight3.Text = String.Format("{0:n0}", Discount_Product);
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltalRight3);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                TextBlock PaymentToTaltal2 = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltal2.Width = 150;
                else PaymentToTaltal2.Width = 95;
                PaymentToTaltal2.TextAlignment = TextAlignment.Right;
                PaymentToTaltal2.FontSize = 11;
                PaymentToTaltal2.Text = "SD Tích lũy : ";
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltal2);
                TextBlock PaymentToTaltalRight2 = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltalRight2.Width = 80;
                else PaymentToTaltalRight2.Width = 60;
                PaymentToTaltalRight2.TextAlignment = TextAlignment.Right;
                PaymentToTaltalRight2.FontSize = 11;
                // Points spent and points earned print the same A_Minus and A_Plus values that
                // checkout stores in the Accumulate row.
                PaymentToTaltalRight2.Text = String.Format("{0:n0}", A_Minus);
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltalRight2);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                TextBlock PaymentToTaltal4 = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltal4.Width = 150;
                else PaymentToTaltal4.Width = 95;
                PaymentToTaltal4.TextAlignment = TextAlignment.Right;
                PaymentToTaltal4.FontSize = 11;
                PaymentToTaltal4.Text = "Tích lũy mới : ";
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltal4);
                TextBlock PaymentToTaltal4Right = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltal4Right.Width = 80;
                else PaymentToTaltal4Right.Width = 60;
                PaymentToTaltal4Right.TextAlignment = TextAlignment.Right;
                PaymentToTaltal4Right.FontSize = 11;
                PaymentToTaltal4Right.Text = String.Format("{0:n0}", A_Plus);
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltal4Right);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());
                columnHeaderParagraph4.Inlines.Add(new LineBreak());

                // Tong Tien
                TextBlock PaymentToTaltal = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltal.Width = 150;
                else PaymentToTaltal.Width = 95;
                PaymentToTaltal.TextAlignment = TextAlignment.Right;
                PaymentToTaltal.FontSize = 13;
                PaymentToTaltal.Text = "Tổng Tiền : ";
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltal);
                TextBlock PaymentToTaltalRight = new TextBlock();
                if (Club_Logo == 0) PaymentToTaltalRight.Width = 80;
                else PaymentToTaltalRight.Width = 60;
                PaymentToTaltalRight.TextAlignment = TextAlignment.Right;
                PaymentToTaltalRight.FontSize = 13;
                // The total due as held by Total_Money when the receipt is built.
                PaymentToTaltalRight.Text = String.Format("{0:n0}", Total_Money);
                columnHeaderParagraph4.Inlines.Add(PaymentToTaltalRight);

                columnHeaderParagraph4.Inlines.Add(new LineBreak());
                columnHeaderParagraph4.Inlines.Add(new LineBreak());


                //Final Paragraph
                TextBlock FinalTextBlock = new TextBlock();
                FinalTextBlock.TextAlignment = TextAlignment.Center;
                // The closing line is larger and wider in the wide layout.
                if (Club_Logo == 0) FinalTextBlock.Width = 250;
                else FinalTextBlock.Width = 180;
                if (Club_Logo == 0) FinalTextBlock.FontSize = 15;
                else FinalTextBlock.FontSize = 13;
                FinalTextBlock.FontStyle = FontStyles.Italic;
                FinalTextBlock.Text = "Hẹn gặp lại quý khách";
                columnHeaderParagraph4.Inlines.Add(FinalTextBlock);
                columnHeaderParagraph4.Inlines.Add(new LineBreak());
                TextBlock FinalTextBlock2 = new TextBlock();
                FinalTextBlock2.TextAlignment = TextAlignment.Left;
                FinalTextBlock2.FontSize = 11;
                FinalTextBlock2.Text = "Mua phần mềm : 0123.45.678";
                columnHeaderParagraph4.Inlines.Add(FinalTextBlock2);



                // Add paragraphs to section 
                columnHeaderSectionHeading.Blocks.Add(columnHeaderParagraph);
                // All four paragraphs go into one section, in top-to-bottom order.
                columnHeaderSectionHeading.Blocks.Add(columnHeaderParagraph2);
                columnHeaderSectionHeading.Blocks.Add(columnHeaderParagraph3);
                columnHeaderSectionHeading.Blocks.Add(columnHeaderParagraph4);





                // Add sections to document 
                doc.Blocks.Add(columnHeaderSectionHeading);
                return doc;
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Có lỗi trong quá trình tạo hóa đơn... Vui lòng xem lại thông tin clb");
                // Callers set Name on the result, so a null here becomes an exception that their
                // own catch reports.
                return null;
            }
        }
        /// <summary>
        /// Runs after the game selection changes. It clears discounts, points, customer and event,
        /// then rebuilds the product list from the selected games, or from the waiting items when
        /// no game is selected, and sets Game_Money and Total_Money.
        /// </summary>
        private void Select_Game_Orders(object p)
        {
            try
            {
                
                Discount = 0;
                Discount_Product = 0;
                A_Minus = 0;
                A_Plus = 0;
                // The customer and event are set to null, which skips the recalculation in their
                // setters.
                Selected_User_Item = null;
                Selected_Event_Discount_Item = null;

                int count = 0;
                // The product list is replaced before the selection is read, so the lines of
                // deselected games disappear.
                List_Output_Orders = new ObservableCollection<Cus_Ouput_Orders>();
                Game_Money = 0;
                Total_Money = 0;
                // Lấy phí đồ của bàn đó chưa được tính tiền
                if (ListView_Game_Orders.SelectedItems.Count == 0)
                {
                    // With no game selected, the table's waiting items are listed instead,
                    // numbered from 1 and not pre-selected.
                    ObservableCollection<Ouput_Orders> O = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game == null).OrderByDescending(c => c.Created_Date));
                    List_Output_Orders = new ObservableCollection<Cus_Ouput_Orders>();
                    int count_product = 0;
                    foreach (Ouput_Orders Item in O)
                    {
                        count_product++;
                        Cus_Ouput_Orders COO = new Cus_Ouput_Orders();
                        COO.Stt = count_product;
                        if (Item.Id_Staff != null && Item.Id_Staff != 0)
                            COO.Customer_Name = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault()?.Real_Name;
                        COO.Customer_Name = Item.Staff_Name;
                        COO.Output_Order = Item;
                        List_Output_Orders.Add(COO);
                    }
                }
                foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                {
                    
                    // Price_Game of each selected game is summed before rounding; a null price
                    // throws and the catch shows the message.
                    Game_Money += (int)Item.Game_Order.Price_Game;
                    // Every product line tied to the game is listed, paid or not. Numbering
                    // continues across games, so two games with two lines each give rows 1 to 4.
                    ObservableCollection<Ouput_Orders> Output_Orders_List = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Item.Game_Order.Id));
                    foreach (Ouput_Orders Output_Order_Item in Output_Orders_List)
                    {
                        count++;
                        Cus_Ouput_Orders COO = new Cus_Ouput_Orders();
                        COO.Stt = count;
                        COO.Output_Order = Output_Order_Item;
                        // A nullable int with no value turns into an empty string, so lines
                        // without a customer get no name. A set id must match a customer, or
                        // SingleOrDefault().Real_Name throws.
                        if (!string.IsNullOrEmpty(Output_Order_Item.Id_Customer.ToString()))
                        {
                            COO.Customer_Name = DataProvider.Ins.Data.Customers.Where(c => c.Id == Output_Order_Item.Id_Customer).SingleOrDefault().Real_Name;
                        }
                        else COO.Customer_Name = null;
                        List_Output_Orders.Add(COO);
                        // The lines of the selected games are pre-selected in the product list
                        // view, so they are included in the bill by default.
                        ListView_Ouput_Orders.SelectedItems.Add(COO);
                    }

                }
                // Thousand rounding as in the setters: 37,400 becomes 37,000.
                double d = Convert.ToDouble(Game_Money) / 1000;
                d = Math.Round(d, 0) * 1000;
                Game_Money = Convert.ToInt32(d);
                
                // Product_Money is not recomputed here; it keeps the value from the last run of
                // the product selection handler.
                Total_Money = Game_Money + Product_Money;
                
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }

        }
        /// <summary>
        /// Pays the selection in order: it optionally signals the table over the serial port and
        /// offers the waiting items. It then checks that every product of the selected game is
        /// included, marks games and lines paid, writes one Accumulate row, saves, prints, reloads
        /// the screen and refreshes the home page.
        /// </summary>
        private void Checkout_Orders(object p)
        {
            try
            {
                if (Serial_Port.IsOpen)
                {
                    // The signal is sent only when no game of this table is still running.
                    // SingleOrDefault throws if more than one is running; the catch shows the
                    // message and checkout carries on.
                    Game_Orders Game_Order_Check = DataProvider.Ins.Data.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).SingleOrDefault();
                    Lorrovan.Models.Table Table_ = DataProvider.Ins.Data.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    if (Game_Order_Check == null)
                    {
                        // The table id is padded to two digits: table 5 sends *05Z# and table 12
                        // sends *12Z#.
                        if (Id_Table <= 9)
                        {
                            Serial_Port.WriteLine("*0" + Id_Table.ToString() + "Z#");
                        }
                        else
                        {
                            Serial_Port.WriteLine("*" + Id_Table.ToString() + "Z#");
                        }
                        Thread.Sleep(1);
                    }
                }
                
                
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            // Checkout identity: the sale id and name take precedence over the login ones.
            LoginWindow Login = new LoginWindow();
            LoginWindowViewModels LVM = Login.DataContext as LoginWindowViewModels;
            string staff_Name = (LVM.Id_Sale == null) ? LVM.Name_Login : LVM.Name_Sale;
            int? Id_Access = (LVM.Id_Sale == null) ? LVM.Id_Login : LVM.Id_Sale;
            string Id_Customer = null;
            int? Id_Customer_Int = null;
            // Game_Orders keeps the customer id as text and Ouput_Orders keeps it as an int, so
            // both forms are prepared.
            if (Selected_User_Item != null)
            {
                Id_Customer = Selected_User_Item.Customer.Id.ToString();
                Id_Customer_Int = Selected_User_Item.Customer.Id;
            }
            List<int> List_Id_Game = new List<int>();

            // Waiting items: unpaid lines of this table that are not tied to any game.
            ObservableCollection<Ouput_Orders> Check_Ouput_Order_Items = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game == null).OrderByDescending(c => c.Created_Date));

            //Hiển thị đồ uống chưa thanh toán ngoài
            if (Check_Ouput_Order_Items.Count() != 0 && Check_Add_Product_Orther == 0)
            {
                // Asked once per checkout while the flag is 0. Yes adds the waiting items to the
                // list and its selection, then returns so the cashier can review the bill and run
                // checkout again. No sets the flag and pays without them. Cancel returns with the
                // flag still 0.
                System.Windows.Forms.DialogResult dialog = System.Windows.Forms.MessageBox.Show("Bàn này hiện đang có sản phẩm chờ, bạn có muốn thanh toán nó không ?", "Thanh Toán", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                if (dialog == System.Windows.Forms.DialogResult.Yes)
                {
                    Check_Add_Product_Orther = 1;
                    // Numbering continues after the rows already in the list view.
                    int count_product = ListView_Ouput_Orders.Items.Count;
                    foreach (Ouput_Orders Item in Check_Ouput_Order_Items)
                    {
                        count_product++;
                        Cus_Ouput_Orders COO = new Cus_Ouput_Orders();
                        COO.Stt = count_product;
                        if (Item.Id_Staff != null && Item.Id_Staff != 0)
                            COO.Customer_Name = DataProvider.Ins.Data.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault()?.Real_Name;
                        COO.Customer_Name = Item.Staff_Name;
                        COO.Output_Order = Item;
                        List_Output_Orders.Add(COO);
                        ListView_Ouput_Orders.SelectedItems.Add(COO);
                    }

                    return;
                }
                else if (dialog == System.Windows.Forms.DialogResult.Cancel) return;
                else Check_Add_Product_Orther = 1;
            }


            //Kiem tra khi thanh toán mà chưa chọn hết đồ
            if (ListView_Ouput_Orders.SelectedItems.Count != List_Output_Orders.Count && ListView_Game_Orders != null && Selected_Game_Order_Item != null)
            {
                // When a game is current, every line in the product list has to be selected, or
                // nothing is paid. For example, three listed lines with two selected stop here
                // with a message.
                System.Windows.MessageBox.Show("Vui lòng chọn hết sản phẩm đang có trong game này !. Để tiếp tục thanh toán");
            }
            else
            {
                try
                {
                    // Each selected game gets the paid date, customer and staff, and its id is
                    // collected for the Accumulate row; any exception in this loop is ignored.
                    foreach (Cus_Game_Orders Item in ListView_Game_Orders.SelectedItems)
                    {
                        Game_Orders Game_Order_Item_ = Item.Game_Order;
                        Game_Order_Item_.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        Game_Order_Item_.Id_Customer = Id_Customer;
                        Game_Order_Item_.Id_Staff = Id_Access;
                        List_Id_Game.Add(Game_Order_Item_.Id);
                    }
                }
                catch (Exception)
                {
                }

                // The selected product lines are marked paid with the same staff, time and
                // customer.
                foreach (Cus_Ouput_Orders Item_ in ListView_Ouput_Orders.SelectedItems)
                {
                    Ouput_Orders Item = Item_.Output_Order;
                    Item.Id_Staff = Id_Access;
                    Item.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    Item.Id_Customer = Id_Customer_Int;
                }
                // Game ids are stored comma-joined, for example 12,15; with no game the result is
                // an empty string.
                string g_Id_Game = string.Join(",", List_Id_Game.ToArray());
                int a_Current = 0;
                // The starting balance is the customer's newest A_Current; without a customer it
                // starts from 0.
                if (Id_Customer_Int != null)
                {
                    Accumulate A_check = DataProvider.Ins.Data.Accumulates.Where(c => c.Id_Customer == Id_Customer_Int).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                    if (A_check != null)
                    { a_Current = (int)A_check.A_Current; }
                    else a_Current = 0;
                }
                // One row is written per checkout, also for walk-in bills with a null Id_Customer.
                // Example: start 10,000, A_Plus 900 and A_Minus 2,000 give A_Current 8,900.
                Accumulate A2 = new Accumulate()
                {
                    A_Start = a_Current,
                    A_Minus = A_Minus,
                    A_Plus = A_Plus,
                    A_Current = a_Current + A_Plus - A_Minus,
                    Id_Game = g_Id_Game,
                    Id_Customer = Id_Customer_Int,
                    Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                    Discount = Discount,
                    Discount_Product = Discount_Product,
                    Id_Staff = Id_Access,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                };
                DataProvider.Ins.Data.Accumulates.Add(A2);
                // Games, lines and the Accumulate row are saved together before printing, so the
                // receipt's bill number already counts this checkout.
                DataProvider.Ins.Data.SaveChanges();        

                try
                {
                    // The document goes to the PrintDialog's default queue without showing the
                    // dialog; a print failure is reported, but the payment stays saved.
                    PrintDialog pDlg = new PrintDialog();
                    FlowDocument fDoc = CreateFlowDocument("");
                    fDoc.Name = "FlowDoc";
                    IDocumentPaginatorSource idpSource = fDoc;
                    pDlg.PrintDocument(idpSource.DocumentPaginator, "");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }

                // The flag goes back to 0 and the screen is reloaded through WindowLoaded with the
                // product list view, so the paid rows drop out of the lists.
                Check_Add_Product_Orther = 0;
                WindowLoaded.Execute(ListView_Ouput_Orders);
            }
            // Runs after every checkout attempt that gets past the waiting-items prompt, including
            // one stopped by the selection check.
            HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);
        }
    }
}
