/*
 * Settles the selected game and product orders of one table as a transfer payment, stores one
 * Accumulate record for the payment and prints the bill. CK_Checkout runs its steps in a fixed
 * order: an optional payment window, a serial command when the table has no running game, marking
 * each selected row paid in one database context, saving the Accumulate record with its cashback,
 * discount, tax and voucher figures, stopping light timers, printing, then refreshing the table
 * views. It reads shared view-model state (Id_Table, the money totals, discounts, the selected
 * customer, voucher and event) and the list view's selected rows, so these must be set before it
 * runs. The nested classes are plain data holders with no behaviour of their own.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Printing;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Table = Lorrovan.Models.Table;
namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Runs the whole transfer checkout, and the parameter p is not read. When the QR window is
        /// enabled and printing comes after payment, the payment window opens first, and cancelling
        /// it ends the method before any database work. When printing comes first, the same window
        /// opens only after the bill is printed.
        /// </summary>
        private void CK_Checkout(object p)
        {
            if (config.isEnableQRWindow && !config.isPrintBeforePayment)
            {
                PaymentMethodWindow Window = new PaymentMethodWindow();
                PaymentMethodViewModels View_Model = Window.DataContext as PaymentMethodViewModels;
                View_Model.Id_Table = Id_Table;
                View_Model.Total_Balance = Total_Money;
                Window.ShowActivated = true;
                // Any result other than true, such as a closed or cancelled window, leaves every
                // table and order untouched.
                if (Window.ShowDialog() != true) return;
            }

            using (BilliardsDatabaseEntities Entity = new BilliardsDatabaseEntities())
            {
                try
                {
                    // The command is written only when the port is open and the table has no game
                    // order without an End_Time. An error here is only shown, and the checkout
                    // goes on.
                    if (Serial_Port.IsOpen)
                    {
                        Game_Orders Game_Order_Item = (from c in Entity.Game_Orders
                                                       where c.End_Time == null && c.Id_Table == Id_Table
                                                       select c).SingleOrDefault();
                        Table Select_Table_Item = (from c in Entity.Tables where c.Id == Id_Table select c).SingleOrDefault();
                        if (Game_Order_Item == null)
                        {
                            // Table ids are padded to two digits, so table 7 sends "*07Z#" and
                            // table 12 sends "*12Z#".
                            if (Id_Table <= 9)
                            {
                                Serial_Port.WriteLine("*0" + Id_Table + "Z#");
                            }
                            else
                            {
                                Serial_Port.WriteLine("*" + Id_Table + "Z#");
                            }
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception Error)
                {
                    MessageBox.Show(Error.Message);
                }


                // A new LoginWindow is built only to read its view model's account data. The sale
                // account is used first, and the login account is used when Id_Sale is null.
                LoginWindow Window_Login = new LoginWindow();
                LoginWindowViewModels View_Model_Login = Window_Login.DataContext as LoginWindowViewModels;
                string Name_Seller = View_Model_Login.Id_Sale != null ? View_Model_Login.Name_Sale : View_Model_Login.Name_Login;
                int? Id_Seller = View_Model_Login.Id_Sale != null ? View_Model_Login.Id_Sale : View_Model_Login.Id_Login;
                // The customer id is kept in two forms because Game_Orders stores it as a string
                // and Ouput_Orders as a nullable int.
                string Id_Customer_String = null;
                int? Id_Customer_Int = null;
                if (Selected_User_Item != null)
                {
                    Id_Customer_String = Selected_User_Item.Customer.Id.ToString();
                    Id_Customer_Int = Selected_User_Item.Customer.Id;
                }
                List<int> Sell_Games_Orders = new List<int>();
                List<int> Sell_Products_Orders = new List<int>();
                bool Check_Error = false;
                try
                {
                    // Each selected row is loaded again from this context instead of using the
                    // cached list copy. A payment made elsewhere after the list was loaded
                    // therefore shows up through Paid_Date.
                    foreach (Game_And_Product_Orders Game_And_Product_Order_Item in this.ListView_Game_Orders.SelectedItems)
                    {
                        if (!Game_And_Product_Order_Item.Is_Product)
                        {
                            Game_Orders Game_Order_Item = Game_And_Product_Order_Item.Game_Order_Item;
                            Game_Orders Sell_Game = (from c in Entity.Game_Orders where c.Id == Game_Order_Item.Id select c).SingleOrDefault();
                            // An already-paid row sets Check_Error and stops the loop. SaveChanges
                            // has not run yet, so the changes made to earlier rows stay unsaved,
                            // and the method returns without storing any of them.
                            if (Sell_Game.Paid_Date != null)
                            {
                                Check_Error = true;
                                break;
                            }
                            else
                            {

                                Sell_Game.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                                if (Selected_User_Item != null)
                                {
                                    Sell_Game.Id_Customer = Id_Customer_String;
                                }
                                Sell_Game.Id_Staff = Id_Seller;
                                // Every row settled by this method, game or product, gets
                                // Type_Paid 1.
                                Sell_Game.Type_Paid = (byte)1;
                                Entity.Entry(Sell_Game).State = System.Data.Entity.EntityState.Modified;
                                // Rows flagged Is_Payment are still marked paid, but their ids are
                                // left out of the id lists written to the Accumulate record.
                                if (!Game_And_Product_Order_Item.Is_Payment)
                                {
                                    Sell_Games_Orders.Add(Sell_Game.Id);
                                }

                            }


                        }
                        else
                        {
                            Ouput_Orders Output_Order_Item = Game_And_Product_Order_Item.Output_Order_Item;
                            Ouput_Orders Sell_Product = (from c in Entity.Ouput_Orders where c.Id == Output_Order_Item.Id select c).SingleOrDefault();
                            if (Sell_Product.Paid_Date != null)
                            {
                                Check_Error = true;
                                break;
                            }
                            else
                            {
                                Sell_Product.Id_Staff = Id_Seller;
                                Sell_Product.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                if (Selected_User_Item != null)
                                {
                                    Sell_Product.Id_Customer = Id_Customer_Int;
                                }
                                Sell_Product.Type_Paid = (byte)1;
                                Entity.Entry(Sell_Product).State = System.Data.Entity.EntityState.Modified;
                                if (!Game_And_Product_Order_Item.Is_Payment)
                                {
                                    Sell_Products_Orders.Add(Sell_Product.Id);
                                }

                            }
                        }
                    }
                }
                catch (Exception Error)
                {
                    
                    // Any failure while marking rows returns before SaveChanges, so no row is
                    // stored as paid.
                    MessageBox.Show(Error.Message);
                    return;
                }
                if (Check_Error)
                {
                    MessageBox.Show("Dịch Vụ Này Đã Được Thanh Toán... Vui Lòng Kiểm Tra Lại !");
                    // Reloading refreshes the list so the row that was already paid shows its
                    // current state.
                    Load_All_Record();
                    return;
                }

                // The order reference has the form "games/products:total". Games 3 and 4, product
                // 9 and a total of 150000 give "3,4/9:150000", and with no product rows it gives
                // "3,4/:150000".
                string Game_Order_ID = string.Join(",", Sell_Games_Orders.ToArray());
                string Product_Order_ID = string.Join(",", Sell_Products_Orders.ToArray());
                Game_Order_ID = Game_Order_ID + "/" + Product_Order_ID + ":" + this.Total_Money.ToString();

                // Calculate customer's cashback balance
                int Remain_Candy_Start = 0;
                // The starting balance is the A_Current of the customer's newest Accumulate by
                // Created_Date, and it stays 0 with no customer or no earlier record. The new
                // A_Current is start plus A_Plus minus A_Minus, so 50 + 10 − 20 gives 40.
                if (Id_Customer_Int != null)
                {
                    var lastAccumulate = (from c in Entity.Accumulates
                                          where c.Id_Customer == Id_Customer_Int
                                          orderby c.Created_Date descending
                                          select c).FirstOrDefault();
                    if (lastAccumulate != null)
                    {
                        Remain_Candy_Start = lastAccumulate.A_Current.Value;
                    }
                    else
                    {
                        Remain_Candy_Start = 0;
                    }
                }

                int Event_Bao = 0;
                try
                {
                    // A null Selected_Event_Discount_Item throws on .Id and is caught, so a
                    // payment with no selected event stores Id_Event 0.
                    Event_Bao = Selected_Event_Discount_Item.Id;
                }
                catch (Exception Error)
                {
                    Event_Bao = 0;
                }

                // Initialize new Accumulate entity with payment-related data
                Accumulate Accmulate_Item = new Accumulate()
                {
                    // Cashback candy tracking
                    A_Start = Remain_Candy_Start,
                    A_Minus = this.A_Minus,
                    A_Plus = this.A_Plus,
                    A_Current = Remain_Candy_Start + this.A_Plus - this.A_Minus,
                    
                    // Table & order references
                    Id_Table = this.Id_Table,
                    Id_Game = Game_Order_ID,
                    Id_Customer = Id_Customer_Int,
                    
                    // Timing
                    Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                    Play_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                    
                    // Discounts & pricing
                    Discount = this.Discount,
                    Discount_Product = this.Discount_Product,
                    Total_Price = this.Total_Money,
                    Total_Game = Game_Money,
                    Total_Product = Product_Money,
                    
                    // Event & staff tracking
                    Id_Event = Event_Bao,
                    Id_Product = Product_Order_ID,
                    Id_Staff = Id_Seller,
                    
                    // Tax calculations
                    Taxt_Game = this.Service_Fee_Game + this.Tax_Game,
                    Taxt_Product = this.Service_Fee_Product + this.Tax_Product,
                    
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                };
                

                // Add voucher (coupon) if selected
                if (Selected_Voucher != null)
                {
                    // Campaign_Id is taken from the selection even when the voucher row is not
                    // found below.
                    Accmulate_Item.Campaign_Id = Selected_Voucher.Id;
                    Voucher Select_Voucher = (from c in Entity.Vouchers where c.Id == Selected_Voucher.Id select c).SingleOrDefault();
                    if (Select_Voucher != null)
                    {
                        // Type 1 vouchers keep separate game and product balances. Each balance is
                        // reduced only when its Discount_Game or Discount_Product value is above
                        // 100, and otherwise it is left as is.
                        if (Select_Voucher.Voucher_Type == 1)
                        {
                            // Type 1: Discount based on money spent
                            if (Select_Voucher.Discount_Game > 100)
                            {
                                // The balance stops at zero. A remainder of 30000 with a discount
                                // of 50000 becomes 0, and a remainder of 80000 becomes 30000.
                                if ((Select_Voucher.Remain_Discount_Game - this.Discount) < 0)
                                {
                                    Select_Voucher.Remain_Discount_Game = 0;
                                }
                                else
                                {
                                    Select_Voucher.Remain_Discount_Game -= this.Discount;
                                }
                            }
                            if (Select_Voucher.Discount_Product > 100)
                            {
                                if ((Select_Voucher.Remain_Discount_Product - this.Discount_Product) < 0)
                                {
                                    Select_Voucher.Remain_Discount_Product = 0;
                                }
                                else
                                {
                                    Select_Voucher.Remain_Discount_Product -= this.Discount_Product;
                                }
                            }
                        }
                        else
                        {
                            // Type 2: Discount based on time played
                            if ((Select_Voucher.Remain_Discount_Hours - this.Total_All_Minutes) < 0)
                            {
                                // Any other voucher type reduces Remain_Discount_Hours by
                                // Total_All_Minutes and stops at zero the same way, so 90 less 120
                                // gives 0.
                                Select_Voucher.Remain_Discount_Hours = 0;
                            }
                            else
                            {
                                Select_Voucher.Remain_Discount_Hours -= this.Total_All_Minutes;
                            }
                        }
                    }
                    // This save stores the paid marks on the orders together with the voucher
                    // balance change. Without a voucher, the paid marks are stored with the
                    // Accumulate row in the next save.
                    Entity.SaveChanges();
                }
                Entity.Accumulates.Add(Accmulate_Item);
                // The bill number printed below is read from Accmulate_Item.Id after this save.
                Entity.SaveChanges();

                // A second pass over the same selection, after saving, stops the auto light-off
                // timer for each game row's table. Product rows are skipped, and so are rows whose
                // null Id_Table maps to 0.
                foreach (Game_And_Product_Orders Game_And_Product_Order_Item in this.ListView_Game_Orders.SelectedItems)
                {
                    if (!Game_And_Product_Order_Item.Is_Product)
                    {
                        Game_Orders Game_Order_Item = Game_And_Product_Order_Item.Game_Order_Item;
                        int? Id_Of_Table = Game_Order_Item.Id_Table;

                        int Light_Table_Id = Id_Of_Table ?? 0;
                        if (Light_Table_Id > 0)
                        {
                            AutoLightOffManager.Instance.StopTimer(Light_Table_Id);
                        }
                    }
                }

                // Fixed_Cost rows also serve as printer settings. Reason_Price 0, 1 and 2 take the
                // A4, A5 and bill printer names from Reason_Name, and when several rows share a
                // value, the last one read wins. Only the bill printer name is used here.
                ObservableCollection<Fixed_Cost> Check_List_Printer = new ObservableCollection<Fixed_Cost>(Entity.Fixed_Cost);
                string Printer_A4 = "";
                string Printer_A5 = "";
                string Printer_Cash = "";
                if (Check_List_Printer.Count != 0)
                {
                    foreach (Fixed_Cost Check_PrinterItem in Check_List_Printer)
                    {
                        if (Check_PrinterItem.Reason_Price == 0)
                        {
                            Printer_A4 = Check_PrinterItem.Reason_Name;
                        }
                        else if (Check_PrinterItem.Reason_Price == 1)
                        {
                            Printer_A5 = Check_PrinterItem.Reason_Name;
                        }
                        else if (Check_PrinterItem.Reason_Price == 2)
                        {
                            Printer_Cash = Check_PrinterItem.Reason_Name;
                        }
                    }
                }

                // Printing runs through the UI dispatcher. Its errors are shown in a message box
                // and do not undo the saved payment.
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    // The default label is replaced by the Accumulate id, which serves as the bill
                    // number.
                    string Id_No = "Tạm Tính";

                    try
                    {
                        Id_No = Accmulate_Item.Id.ToString();
                        // With no printer rows at all, PrintDocument prints straight to the system
                        // default printer without showing the dialog.
                        if (Check_List_Printer.Count == 0) // No printer lists configured
                        {
                            PrintDialog Print_Dialog = new PrintDialog();
                            FlowDocument doc = await CreateBillDocumentAsync("", Id_No, "Chuyển Khoản", Input_Note_Accumulate);

                            // Create paginator for all pages
                            doc.Name = "FlowDoc";
                            IDocumentPaginatorSource idpSource = doc;
                            Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
                        }
                        else
                        {
                            // Cash/Bill printer configured - auto print to bill printer
                            if (Printer_Cash != null && Printer_Cash != "")
                            {
                                // Prints to the queue named by the bill printer row. When printer
                                // rows exist but none sets a bill printer, no bill is printed.
                                PrintDialog Print_Dialog = new PrintDialog
                                {
                                    PrintQueue = new PrintQueue(new PrintServer(), Printer_Cash)
                                };
                                FlowDocument doc = await CreateBillDocumentAsync("", Id_No, "Chuyển Khoản", Input_Note_Accumulate);

                                // Create paginator for all pages
                                doc.Name = "FlowDoc";
                                IDocumentPaginatorSource idpSource = doc;
                                Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
                            }
                        }
                    }
                    catch (Exception Error)
                    {
                        MessageBox.Show(Error.Message);
                    }
                });


            }

            // The checkout is already stored at this point, so the dialog result changes nothing.
            if (config.isEnableQRWindow && config.isPrintBeforePayment)
            {
                PaymentMethodWindow Window = new PaymentMethodWindow();
                PaymentMethodViewModels View_Model = Window.DataContext as PaymentMethodViewModels;
                View_Model.Id_Table = Id_Table;
                View_Model.Total_Balance = Total_Money;
                Window.ShowActivated = true;
                bool? result = Window.ShowDialog();
            }

            // Reached only after the payment was saved, because the earlier exits return and save
            // errors are not caught. It clears Check_Add_Product_Orther, then refreshes the home
            // page entry for this table and this view's records.
            this.Check_Add_Product_Orther = 0;
            HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);
            this.Load_All_Record();
            
            var Window_Home = Application.Current.MainWindow;
            // Searches the main window's tree for the DetailTableNewVersion control and calls its
            // Game_Orders_Loaded handler directly with new event arguments. Nothing happens when
            // the control is not found.
            var Control = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(Window_Home);
            if (Control != null)
            {
                Control.Game_Orders_Loaded(Control, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Represents a segment of time with a single price tier
        /// </summary>
        private class PriceSegment
        {
            /// <summary>
            /// Start of this price segment
            /// </summary>
            public DateTime StartTime { get; set; }
            
            /// <summary>
            /// End of this price segment
            /// </summary>
            public DateTime EndTime { get; set; }
            
            /// <summary>
            /// Minutes for this segment
            /// </summary>
            public int Minutes { get; set; }
            
            /// <summary>
            /// Price per hour for this segment
            /// </summary>
            public int PricePerHour { get; set; }
            
            /// <summary>
            /// Price for this segment
            /// </summary>
            public int TotalPrice { get; set; }
        }

        /// <summary>
        /// Class to track product group details with VAT information
        /// </summary>
        private class ProductGroupDetailWithVAT
        {
            public int ProductId { get; set; }
            public string ProductName { get; set; }
            public string ProductUnit { get; set; }
            public int PricePerUnit { get; set; }
            public int Quantity { get; set; }
            public int TotalPrice { get; set; }
            public int OriginalTotalPrice { get; set; }
            public int VATRate { get; set; }
            public bool HasVAT { get; set; }
        }

        /// <summary>
        /// Represents individual product group details for invoice
        /// </summary>
        private class ProductGroupDetail
        {
            public string ProductName { get; set; }
            public int PricePerUnit { get; set; }
            public int Quantity { get; set; }
            public int TotalPrice { get; set; }
            public int OriginalTotalPrice { get; set; }
        }
    }
}
