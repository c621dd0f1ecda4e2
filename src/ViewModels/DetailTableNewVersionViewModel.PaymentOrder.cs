/*
 * Settles one billiards table's bill. It stamps the selected game-time and product rows as paid,
 * writes an Accumulate balance record, and debits any voucher and the customer's training card,
 * all in one Entity Framework transaction. That transaction rolls back if a row is already paid or
 * anything throws before commit. Depending on config, a payment-method dialog runs before the
 * transaction, supplying the invoice buyer details, or after it. After commit, signed and/or draft
 * electronic invoices are reconciled against Total_Money and requested. Failures there only flag
 * the saved record, and the table views are then refreshed.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using Microsoft.Win32;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Settles the rows selected in ListView_Game_Orders in one database transaction, then
        /// tries the electronic invoice and refreshes the table view.
        /// </summary>
        private async System.Threading.Tasks.Task Payment_Order()
        {
            // _paymentVM stays null unless the dialog below is shown; later code checks for null
            // before reading the chosen payment type from it.
            PaymentMethodViewModels _paymentVM = null;
            string invoiceCompanyName = "", invoiceEmail = "", invoiceTaxCode = "", invoicephone = "", invoiceAddress = "";

            // The dialog opens before any database work only when QR payment is enabled and
            // print-before-payment is off; the opposite setting shows the same dialog after commit
            // instead, near the end of the method.
            if (config.isEnableQRWindow && !config.isPrintBeforePayment)
            {
                var paymentWindow = new PaymentMethodWindow();
                _paymentVM = paymentWindow.DataContext as PaymentMethodViewModels;
                _paymentVM.Id_Table = Id_Table;
                _paymentVM.Total_Balance = Total_Money;
                paymentWindow.ShowActivated = true;

                var result = paymentWindow.ShowDialog();
                // Closing or cancelling the dialog (false or null) abandons the payment before any
                // transaction starts, so nothing is written and nothing is refreshed.
                if (result != true)
                {
                    return;
                }

                // The buyer fields are read after ShowDialog, so they hold what was typed into
                // the dialog.
                if (string.IsNullOrEmpty(_paymentVM.Customer_Name))
                {
                    // An empty buyer name falls back to a fixed consumer label, so on this path
                    // invoiceCompanyName is never empty and the invoice code later uses the buyer
                    // fields typed into the dialog.
                    invoiceCompanyName = "Bán Cho Người Tiêu Dùng";
                }
                else
                {
                    invoiceCompanyName = _paymentVM.Customer_Name;
                }
                invoiceEmail = _paymentVM.Customer_Email;
                invoiceTaxCode = _paymentVM.Customer_TaxCode;
                invoicephone = _paymentVM.Customer_Phone;
                invoiceAddress = _paymentVM.Customer_Address;
            }

            // isPaid is set only when the transaction fails before commit, and then suppresses the
            // refresh at the end. committed lets the first catch filter tell pre-commit failures
            // from ones raised after the data is saved.
            bool isPaid = false;
            bool committed = false;
            Exception paymentError = null;

            // Every read and write up to Commit goes through this one context and transaction; the
            // same context is reused after commit to record invoice failures.
            using (var dbContext = new BilliardsDatabaseEntities())
            using (var transaction = dbContext.Database.BeginTransaction())
            {
                try
                {
                    try
                    {
                        // The serial write has its own try, so a port error is only logged and
                        // never aborts the payment.
                        if (Serial_Port.IsOpen)
                        {
                            // A command is sent only when the table has no open game order
                            // (End_Time null). SingleOrDefault throws if more than one open order
                            // exists; that is caught by the serial try and only logged.
                            var Serials_Order = dbContext.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).SingleOrDefault();
                            if (Serials_Order == null)
                            {
                                // The table number is padded to two digits: table 7 sends "*07Z#",
                                // table 12 sends "*12Z#".
                                if (Id_Table <= 9)
                                    Serial_Port.WriteLine("*0" + Id_Table + "Z#");
                                else
                                    Serial_Port.WriteLine("*" + Id_Table + "Z#");
                                Thread.Sleep(1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SERIAL ERROR] {ex.Message}");
                    }

                    LoginWindow login = new LoginWindow();
                    LoginWindowViewModels login_Data = login.DataContext as LoginWindowViewModels;

                    // The sale account takes precedence: when Id_Sale has a value its name and id
                    // are used, otherwise the login's. id_Staff is stamped on every settled row
                    // and on the Accumulate.
                    string input_Type = login_Data.Id_Sale.HasValue ? login_Data.Name_Sale : login_Data.Name_Login;
                    int? id_Staff = login_Data.Id_Sale.HasValue ? login_Data.Id_Sale : login_Data.Id_Login;

                    string IdCustomer = null;
                    int? Customer_Id_Int = null;
                    // Without a selected customer both ids stay null, so paid rows keep whatever
                    // customer id they already had and the Accumulate has no customer.
                    if (Selected_User_Item != null)
                    {
                        IdCustomer = Selected_User_Item.Customer.Id.ToString();
                        Customer_Id_Int = Selected_User_Item.Customer.Id;
                    }

                    List<int> list_id_Games = new List<int>();
                    List<int> list_id_Item_Outputs = new List<int>();
                    bool Is_Time_Payment = false;
                    int Total_All_Minutes = 0;

                    // First pass: each selected row is re-read from the database and stamped paid.
                    // A row that already has Paid_Date stops the loop and triggers a full rollback
                    // below, so changes made to earlier rows in this pass are discarded.
                    foreach (Game_And_Product_Orders gameOrder in ListView_Game_Orders.SelectedItems)
                    {
                        if (!gameOrder.Is_Product)
                        {
                            var gameOrderItem = gameOrder.Game_Order_Item;
                            // Reloading by id, rather than trusting the list's object, makes the
                            // Paid_Date check reflect the database state inside this transaction.
                            var debug_Game = dbContext.Game_Orders.Where(c => c.Id == gameOrderItem.Id).SingleOrDefault();

                            if (debug_Game == null)
                            {
                                throw new Exception($"Game_Orders #{gameOrderItem.Id} không tồn tại!");
                            }

                            if (debug_Game.Paid_Date != null)
                            {
                                Is_Time_Payment = true;
                                break;
                            }

                            debug_Game.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                            // ✅ CHỈ lưu customerId nếu là khách CTV, để NULL nếu bán cho người tiêu dùng
                            if (Selected_User_Item != null)
                            {
                                // Game orders store the customer id as a string and product orders
                                // as an int, which is why both forms were built above.
                                debug_Game.Id_Customer = IdCustomer;
                            }
                            debug_Game.Id_Staff = id_Staff;
                            dbContext.Entry(debug_Game).State = System.Data.Entity.EntityState.Modified;

                            // Rows already flagged Is_Payment are still stamped, but are left out
                            // of the id lists written into the Accumulate.
                            if (!gameOrder.Is_Payment)
                            {
                                list_id_Games.Add(debug_Game.Id);
                            }

                            // Minutes are summed for every selected game row, flagged or not; this
                            // total is what a training card is charged further down.
                            Total_All_Minutes += gameOrderItem.Count_Minutes.Value;
                        }
                        else
                        {
                            var outputOrderItem = gameOrder.Output_Order_Item;
                            var debug_Payment = dbContext.Ouput_Orders.Where(c => c.Id == outputOrderItem.Id).SingleOrDefault();

                            if (debug_Payment == null)
                            {
                                throw new Exception($"Ouput_Orders #{outputOrderItem.Id} không tồn tại!");
                            }

                            if (debug_Payment.Paid_Date != null)
                            {
                                Is_Time_Payment = true;
                                break;
                            }

                            debug_Payment.Id_Staff = id_Staff;
                            debug_Payment.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                            // ✅ CHỈ lưu customerId nếu là khách CTV, để NULL nếu bán cho người tiêu dùng
                            if (Selected_User_Item != null)
                            {
                                debug_Payment.Id_Customer = Customer_Id_Int;
                            }

                            dbContext.Entry(debug_Payment).State = System.Data.Entity.EntityState.Modified;

                            if (!gameOrder.Is_Payment)
                            {
                                list_id_Item_Outputs.Add(debug_Payment.Id);
                            }
                        }
                    }

                    // Rolls back everything from the first pass and returns early, so the refresh
                    // at the end does not run; Load_All_Record reloads the list instead.
                    if (Is_Time_Payment)
                    {
                        transaction.Rollback();
                        MessageBox.Show("Dịch Vụ Này Đã Được Thanh Toán... Vui Lòng Kiểm Tra Lại !");
                        Load_All_Record();
                        return;
                    }

                    // The voucher is re-read from the database and its balances are only
                    // decreased, never below zero.
                    if (Selected_Voucher != null)
                    {
                        var _voucher = dbContext.Vouchers.Where(c => c.Id == Selected_Voucher.Id).SingleOrDefault();
                        if (_voucher != null)
                        {
                            if (_voucher.Voucher_Type == 1)
                            {
                                // For type 1, a balance is reduced only when the voucher's
                                // matching discount field exceeds 100; at 100 or below it is left
                                // as is. Example: Remain_Discount_Game 50000 and Discount 60000
                                // give -10000, stored as 0; with Discount 20000 the balance
                                // becomes 30000.
                                if (_voucher.Discount_Game > 100)
                                {
                                    var _remain = _voucher.Remain_Discount_Game - Discount;
                                    if (_remain < 0)
                                    {
                                        _voucher.Remain_Discount_Game = 0;
                                    }
                                    else
                                    {
                                        _voucher.Remain_Discount_Game = _voucher.Remain_Discount_Game - Discount;
                                    }
                                }
                                if (_voucher.Discount_Product > 100)
                                {
                                    var _remain_Voucher_Product = _voucher.Remain_Discount_Product - Discount_Product;
                                    if (_remain_Voucher_Product < 0)
                                    {
                                        _voucher.Remain_Discount_Product = 0;
                                    }
                                    else
                                    {
                                        _voucher.Remain_Discount_Product = _voucher.Remain_Discount_Product - Discount_Product;
                                    }
                                }
                            }
                            else
                            {
                                // Other voucher types spend hours: the balance is reduced by the
                                // member this.Total_All_Minutes, not by the local total summed in
                                // the first pass, and clamped at zero.
                                var _remain = _voucher.Remain_Discount_Hours - this.Total_All_Minutes;
                                if (_remain < 0)
                                {
                                    _voucher.Remain_Discount_Hours = 0;
                                }
                                else
                                {
                                    _voucher.Remain_Discount_Hours = _voucher.Remain_Discount_Hours - this.Total_All_Minutes;
                                }
                            }
                            dbContext.Entry(_voucher).State = System.Data.Entity.EntityState.Modified;
                        }
                    }

                    // Builds the Accumulate's Id_Game text as games/products:total. Example:
                    // unflagged games 3 and 5, product 9 and Total_Money 120000 give
                    // "3,5/9:120000"; with no products it is "3,5/:120000".
                    string Game_Id = string.Join(",", list_id_Games.ToArray());
                    string Product_Id = string.Join(",", list_id_Item_Outputs.ToArray());
                    Game_Id = Game_Id + "/" + Product_Id + ":" + Total_Money;

                    int A_Start = 0;
                    // A_Start carries over the A_Current of the customer's most recent Accumulate
                    // by Created_Date, so balances chain from bill to bill; with no customer or no
                    // history it is 0.
                    if (Customer_Id_Int != null)
                    {
                        var accumulate = dbContext.Accumulates
                            .Where(c => c.Id_Customer == Customer_Id_Int)
                            .OrderByDescending(c => c.Created_Date)
                            .FirstOrDefault();

                        if (accumulate != null)
                        {
                            A_Start = accumulate.A_Current.Value;
                        }
                    }

                    int eventId = 0;
                    // Any error reading the selected event is swallowed and leaves eventId at 0.
                    try
                    {
                        if (Selected_Event_Discount_Item != null)
                        {
                            eventId = Selected_Event_Discount_Item.Id;
                        }
                    }
                    catch { }

                    // A_Current = A_Start + A_Plus - A_Minus, e.g. 100 + 20 - 30 = 90, which the
                    // customer's next bill reads back as its A_Start. Taxt_Game and Taxt_Product
                    // each add service fee and tax together.
                    Accumulate Items_Save = new Accumulate
                    {
                        A_Start = A_Start,
                        A_Minus = A_Minus,
                        A_Plus = A_Plus,
                        A_Current = (A_Start + A_Plus) - A_Minus,
                        Id_Table = Id_Table,
                        Id_Game = Game_Id,
                        Id_Customer = Customer_Id_Int,
                        Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                        Discount = Discount,
                        Discount_Product = Discount_Product,
                        Total_Price = Total_Money,
                        Total_Game = Game_Money,
                        Total_Product = Product_Money,
                        Id_Event = eventId,
                        Id_Product = Product_Id,
                        Id_Staff = id_Staff,
                        Taxt_Game = Service_Fee_Game + Tax_Game,
                        Taxt_Product = Service_Fee_Product + Tax_Product,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                    };

                    string noteStuff = "";
                    if (Selected_Event_Discount_Item != null)
                    {
                        noteStuff = $"{Selected_Event_Discount_Item.Event_Name}({Selected_Event_Discount_Item.Discount_Game}/{Selected_Event_Discount_Item.Discount_Product}) ";
                    }
                    // A selected customer replaces the event text rather than appending to it, so
                    // the note names either the customer or the event, not both.
                    if (Selected_User_Item != null)
                    {
                        noteStuff = $"{Selected_User_Item.Customer.Real_Name}-{Selected_User_Item.Customer.Display_Name}({Selected_User_Item.Customer.Discount}/{Selected_User_Item.Customer.Discount_Product})";
                    }

                    // The note is the event or customer text, a slash, then the free-text note
                    // typed by the user.
                    Items_Save.Note = noteStuff + "/" + Input_Note_Accumulate;

                    if (Selected_Voucher != null)
                    {
                        Items_Save.Campaign_Id = Selected_Voucher.Id;
                    }

                    // With a staff discount selected, the note is rebuilt from the event or
                    // customer text, the active staff event and the staff name; the typed note set
                    // just above is dropped.
                    if (Selected_Staff_Item != null)
                    {
                        // The config is reloaded from disk here, which replaces the instance later
                        // checks use. When no staff event covers the current time, the event name
                        // part is empty.
                        config = ConfigManager.LoadConfig();
                        var now = PreciseClockService.Instance.CurrentTime.DateTime;
                        // Among events whose start and end include now (both bounds inclusive),
                        // the one created last wins; a null list is treated as empty.
                        var eventForEmp = (config.eventForEmp ?? new List<EventForEmp>())
                            .Where(e => e.eventStartDate <= now && now <= e.eventEndDate)
                            .OrderByDescending(e => e.eventCreatedDate)
                            .FirstOrDefault();

                        Items_Save.Note = noteStuff + "/" + eventForEmp?.eventName + " - NV : " + Selected_Staff_Item.Real_Name;
                    }

                    //Xác định được hình thức thanh toán đặc biệt ở đây: Thanh toán Tiền Mặt hay Chuyển Khoản ?
                    string typePay = "Tiền Mặt";

                    // Because config may have just been reloaded, the setting is checked again and
                    // _paymentVM is null-checked. Only the pre-payment dialog can change the
                    // method; on other paths, including print-before-payment, typePay stays cash.
                    // A transfer also stamps Play_Date on the Accumulate.
                    if (config.isEnableQRWindow && !config.isPrintBeforePayment)
                    {
                        if (_paymentVM != null)
                        {
                            if (_paymentVM.SelectedPaymentType == PaymentType.TienMat)
                            {
                                typePay = "Tiền Mặt";
                            }
                            else
                            {
                                typePay = "Chuyển Khoản";
                                Items_Save.Play_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            }
                        }
                    }

                    // 0 stands for no staff discount.
                    Items_Save.Id_Emp_Discount = Selected_Staff_Item == null ? 0 : Selected_Staff_Item.Id;
                    Items_Save.Up_Price_Game = Total_Up_Price_Game;
                    Items_Save.Up_Price_Product = Total_Up_Price_Product;

                    // Khách CTV (có gói tập): trừ vào số tiền còn lại của gói
                    if (Selected_User_Item != null && _discountSource == DiscountSource.Customer)
                    {
                        // Only the customer's training-card purchases (Type_Card 100) are fetched,
                        // and only when the discount came from the customer; the first purchase's
                        // Id_Card picks the Training_Cards row later passed to
                        // MarkFreeProductAsUsed.
                        List<Customer_Buy_Cards> listCardCustomer = new List<Customer_Buy_Cards>(dbContext.Customer_Buy_Cards.Where(xC => xC.Id_Customer == Selected_User_Item.Customer.Id && xC.Type_Card == 100));
                        if (listCardCustomer.Count > 0)
                        {
                            int Id_Card_Training = listCardCustomer[0].Id_Card;
                            var Card_Training = dbContext.Training_Cards.Where(xCC => xCC.Id == Id_Card_Training).FirstOrDefault();
                            // Only an unexpired training card (Type_Card 100) is charged; with none,
                            // the bill is paid without touching any card.
                            var customerCard = GetCardCustomerBuye(Selected_User_Item.Customer.Id, dbContext);
                            if (Card_Training != null && customerCard != null)
                            {
                                int currentUsageAmount = 0;
                                int previousUsageAmount = 0;

                                // A training card's balance is minutes, so the minutes played are
                                // taken from it.
                                previousUsageAmount = customerCard.Current_Money_Card.Value;

                                // The charge is the smaller of the balance and the minutes played:
                                // balance 90 with 120 minutes charges 90 and leaves 0; balance 200
                                // with 120 minutes charges 120 and leaves 80. Total_Use_Money_Card
                                // grows by the same amount, with null counted as 0.
                                if (previousUsageAmount < Total_All_Minutes)
                                {
                                    currentUsageAmount = previousUsageAmount;
                                }
                                else
                                {
                                    currentUsageAmount = Total_All_Minutes;
                                }

                                customerCard.Current_Money_Card = customerCard.Current_Money_Card - currentUsageAmount;

                                if (customerCard.Current_Money_Card < 0)
                                    customerCard.Current_Money_Card = 0;

                                customerCard.Total_Use_Money_Card = customerCard.Total_Use_Money_Card.GetValueOrDefault() + currentUsageAmount;

                                // ===== Track chi tiết hàng hóa gói tập đã dùng (Free_Products và Exchange value) =====
                                MarkFreeProductAsUsed(Card_Training, Items_Save);
                            }
                        }
                    }
                    // Added once all fields above are set, so the single SaveChanges below inserts
                    // it together with the row, voucher and card updates.
                    dbContext.Accumulates.Add(Items_Save);

                    // A second pass over the same selection stops the auto light-off timer for
                    // each game row's table, ids above 0 only. It runs before SaveChanges, so
                    // timers are already stopped if saving then fails.
                    foreach (Game_And_Product_Orders gameOrder in ListView_Game_Orders.SelectedItems)
                    {
                        if (!gameOrder.Is_Product)
                        {
                            var gameOrderItem = gameOrder.Game_Order_Item;
                            // This local Id_Table is the row's table and hides the view model's
                            // Id_Table inside this loop.
                            int Id_Table = gameOrderItem.Id_Table.GetValueOrDefault();

                            if (Id_Table > 0)
                            {
                                AutoLightOffManager.Instance.StopTimer(Id_Table);
                            }
                        }
                    }

                    // Commit follows only a successful SaveChanges; setting committed right after
                    // sends any later exception to the post-commit catch instead of a rollback.
                    dbContext.SaveChanges();
                    transaction.Commit();
                    committed = true;
                    System.Diagnostics.Debug.WriteLine("[PAYMENT] ✅ Transaction committed successfully");

                    // TẠO HÓA ĐƠN (Đồng bộ xử lý chung với 1 API)
                    ObservableCollection<Fixed_Cost> list_Fixed_Costs = new ObservableCollection<Fixed_Cost>(dbContext.Fixed_Cost);
                    string copy_Game = "", copy_Game_Coffee = "", copy_Coffee = "", copy_Product = "", copy_Payment_Bill = "";
                    int copyInvoice = 1;

                    if (list_Fixed_Costs.Count != 0)
                    {
                        foreach (var item in list_Fixed_Costs)
                        {
                            if (item.Reason_Price == 0)
                            {
                                copy_Game = item.Reason_Name;
                                continue;
                            }
                            if (item.Reason_Price == 1)
                            {
                                copy_Game_Coffee = item.Reason_Name;
                                continue;
                            }
                            if (item.Reason_Price == 2)
                            {
                                copy_Coffee = item.Reason_Name;
                                copyInvoice = item.Copy_Number ?? 1;
                                continue;
                            }
                            if (item.Reason_Price == 4)
                            {
                                copy_Product = item.Reason_Name;
                                copyInvoice = item.Copy_Number ?? 1;
                                continue;
                            }
                            if (item.Reason_Price == 5)
                            {
                                copy_Payment_Bill = item.Reason_Name;
                                copyInvoice = item.Copy_Number ?? 1;
                            }
                        }
                    }
                    int discount_All = Discount + Discount_Product;
                    bool isInvoiceTaskError = false;
                    // Signed invoice path. Everything from here runs after commit, so a failure
                    // only sets Items_Save.Customer_Status to -1 and saves that alone; the payment
                    // itself stays recorded.
                    if (config.isSignAndPublic)
                    {
                        try
                        {
                            var invoiceItemsTaskSign = CreateInvoiceItemsFromCurrentOrder();

                            // ✅ VALIDATE: Tính tổng từ invoice items
                            decimal totalInvoice = invoiceItemsTaskSign.Sum(i => i.Amount);
                            // difference is what the bill charged minus what the invoice lines add
                            // up to.
                            decimal totalPayment = (decimal)Total_Money;
                            decimal difference = totalPayment - totalInvoice;

                            // ✅ AUTO-FIX: Nếu lệch <= 1,000đ -> Điều chỉnh vào dòng cuối
                            if (Math.Abs(difference) > 0 && Math.Abs(difference) <= 1000)
                            {
                                // Example: Total_Money 250000 and lines summing 249500 give
                                // difference 500, added to the last line's Amount and VATAmount so
                                // the invoice total matches the bill.
                                var lastItem = invoiceItemsTaskSign[invoiceItemsTaskSign.Count - 1];
                                lastItem.Amount += difference;
                                lastItem.VATAmount += difference;
                            }

                            // ❌ ERROR: Nếu lệch > 1,000đ -> DỪNG LẠI để debug
                            if (Math.Abs(difference) > 1000)
                            {
                                System.Diagnostics.Debug.WriteLine($"[INVOICE ERROR] Chênh lệch: {difference:N0}đ");

                                // A gap over 1000 skips the invoice call and sets
                                // isInvoiceTaskError, which also keeps the draft path below from
                                // running.
                                Items_Save.Customer_Status = -1; //Lỗi tạo hóa đơn không thể thanh toán được
                                dbContext.SaveChanges(); //Lưu database
                                MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi tính toán hóa đơn!\nChênh lệch: {difference:N0}đ");
                                isInvoiceTaskError = true;
                            }

                            if (!isInvoiceTaskError && invoiceItemsTaskSign.Count > 0)
                            {
                                // Lấy thông tin khách hàng
                                string companyName = "Bán cho người tiêu dùng";
                                string taxCode = "";
                                string address = "";
                                string? phone = "";
                                string? email = "";

                                // Buyer details are sent only when the pre-payment dialog supplied
                                // a name; otherwise the consumer default goes out with empty tax
                                // code, address, phone and email.
                                if (!string.IsNullOrEmpty(invoiceCompanyName))
                                {
                                    companyName = invoiceCompanyName;
                                    taxCode = invoiceTaxCode ?? "";
                                    address = invoiceAddress ?? "";
                                    phone = invoicephone ?? "";
                                    email = invoiceEmail ?? "";
                                }

                                // Both branches give "TM/CK", so the invoice's payment method does
                                // not follow typePay.
                                string paymentMethod = (typePay == "Tiền Mặt") ? "TM/CK" : "TM/CK";
                                // Tạo hóa đơn GỐP có ký
                                await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                                    listInvoice: invoiceItemsTaskSign,
                                    customerName: companyName,
                                    customerTaxCode: taxCode,
                                    customerAddress: address,
                                    customerPhone: phone,
                                    customerEmail: email,
                                    isDraft: false,
                                    paymentMethod: paymentMethod,
                                    totalDiscountAmount: discount_All,
                                    Acc_Item: Items_Save
                                );
                            }
                        }
                        catch (Exception invoiceEx)
                        {
                            // Errors from building the lines or from the invoice call end here:
                            // the record is flagged, the user is told through the message queue,
                            // and the method carries on to the draft path and refresh.
                            Items_Save.Customer_Status = -1; //Lỗi tạo hóa đơn không thể thanh toán được
                            dbContext.SaveChanges(); //Lưu database
                            System.Diagnostics.Debug.WriteLine($"[INVOICE API ERROR] {invoiceEx.Message}");
                            MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi xuất hóa đơn điện tử:\n{invoiceEx.Message}");

                            // KHÔNG throw exception → Để user thấy message và biết lỗi
                            // Thanh toán vẫn thành công, chỉ in draft invoice bên dưới
                        }
                    }
                    // Runs when drafts are enabled and the signed path found no mismatch; with
                    // both settings on, a signed and a draft invoice are both requested for the
                    // same bill, each reconciled the same way.
                    if (config.isDrafAndNoSign && !isInvoiceTaskError)
                    {
                        try
                        {
                            var invoiceItemsTaskNoSign = CreateInvoiceItemsFromCurrentOrder();

                            // ✅ VALIDATE: Tính tổng từ invoice items
                            decimal totalInvoice = invoiceItemsTaskNoSign.Sum(i => i.Amount);
                            decimal totalPayment = (decimal)Total_Money;
                            decimal difference = totalPayment - totalInvoice;

                            // ✅ AUTO-FIX: Nếu lệch <= 1,000đ -> Điều chỉnh vào dòng cuối
                            if (Math.Abs(difference) > 0 && Math.Abs(difference) <= 1000)
                            {
                                var lastItem = invoiceItemsTaskNoSign[invoiceItemsTaskNoSign.Count - 1];
                                lastItem.Amount += difference;
                                lastItem.VATAmount += difference;
                            }

                            // ❌ ERROR: Nếu lệch > 1,000đ -> DỪNG LẠI để debug
                            if (Math.Abs(difference) > 1000)
                            {
                                Items_Save.Customer_Status = -1; //Lỗi tạo hóa đơn không thể thanh toán được
                                dbContext.SaveChanges(); //Lưu database
                                MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi tính toán hóa đơn!\nChênh lệch: {difference:N0}đ");
                                isInvoiceTaskError = true;
                            }

                            if (!isInvoiceTaskError && invoiceItemsTaskNoSign.Count > 0)
                            {
                                // Lấy thông tin khách hàng
                                string companyName = "Bán cho người tiêu dùng";
                                string taxCode = "";
                                string address = "";
                                string? phone = "";
                                string? email = "";

                                if (!string.IsNullOrEmpty(invoiceCompanyName))
                                {
                                    companyName = invoiceCompanyName;
                                    taxCode = invoiceTaxCode ?? "";
                                    address = invoiceAddress ?? "";
                                    phone = invoicephone ?? "";
                                    email = invoiceEmail ?? "";
                                }
                                // Tạo hóa đơn GỐP nháp no sign
                                await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                                    listInvoice: invoiceItemsTaskNoSign,
                                    customerName: companyName,
                                    customerTaxCode: taxCode,
                                    customerAddress: address,
                                    customerPhone: phone,
                                    customerEmail: email,
                                    isDraft: true,
                                    paymentMethod: "TM/CK",
                                    totalDiscountAmount: discount_All,
                                    Acc_Item: Items_Save
                                );
                            }
                        }
                        catch (Exception draftEx)
                        {
                            //Cập nhập Lỗi Tạo Hóa Đơn Vào Database để biết hóa đơn chưa được xuất vào accmutate đúng không
                            Items_Save.Customer_Status = -1;
                            // Saved on its own, since the transaction is already committed, like
                            // the other post-commit flags.
                            dbContext.SaveChanges();

                            System.Diagnostics.Debug.WriteLine($"[DRAFT INVOICE ERROR] {draftEx.Message}");
                            MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi tạo hóa đơn nháp:\n{draftEx.Message}");
                        }
                    }
                }
                catch (Exception ex) when (!committed)
                {
                    // Only exceptions thrown before Commit land here. A failed rollback is only
                    // logged so the user still sees the original message.
                    try
                    {
                        transaction.Rollback();
                        System.Diagnostics.Debug.WriteLine($"[PAYMENT ERROR] Transaction rolled back: {ex.Message}");
                    }
                    catch (Exception rollbackEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ROLLBACK ERROR] {rollbackEx.Message}");
                    }

                    // Setting isPaid here skips the final refresh, so the table view is not
                    // reloaded after a rolled-back payment.
                    paymentError = ex;
                    isPaid = true;

                    MessageBox.Show(
                        $"❌ Lỗi thanh toán:\n\n{ex.Message}\n\nGiao dịch đã được rollback. Vui lòng thử lại!",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine("[PAYMENT ERROR DETAILS]");
                    System.Diagnostics.Debug.WriteLine($"Message: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"Stack Trace:\n{ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"Inner Exception: {ex.InnerException.Message}");
                    }
                    System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                }
                catch (Exception ex)
                {
                    // The payment is already committed, so the refresh below still runs.
                    System.Diagnostics.Debug.WriteLine($"[PAYMENT POST-COMMIT ERROR] {ex.Message}");
                    MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Thanh toán đã được lưu, nhưng có lỗi sau đó:\n{ex.Message}");
                }
            }

            // Reached after a successful commit whatever happened with invoices; only a pre-commit
            // failure sets isPaid and skips it.
            if (!isPaid)
            {
                if (config.isEnableQRWindow && config.isPrintBeforePayment)
                {
                    // With print-before-payment on, the payment-method dialog appears only now,
                    // after the bill is saved; its result and choices are not read here, and
                    // typePay stayed cash.
                    var paymentWindowAfter = new PaymentMethodWindow();
                    _paymentVM = paymentWindowAfter.DataContext as PaymentMethodViewModels;
                    _paymentVM.Id_Table = Id_Table;
                    _paymentVM.Total_Balance = Total_Money;
                    paymentWindowAfter.ShowActivated = true;
                    paymentWindowAfter.ShowDialog();
                }

                // Refresh order: the home page's table, the add-product counter reset, this list,
                // then the detail page found in the main window's visual tree, whose loaded
                // handler is re-run; if no such page is found that last step is skipped.
                HomePageMVVM2025.Instance.RefreshTableDatabase(Id_Table);
                Check_Add_Product_Orther = 0;
                Load_All_Record();

                var Test = Application.Current.MainWindow;
                DetailTableNewVersion? detailPage = AddProductToGameViewModels.FindChild<DetailTableNewVersion>(Test);

                detailPage?.Game_Orders_Loaded(detailPage, new RoutedEventArgs());
            }
        }
    }
}
