/*
 * Settles a table's bill. It can first collect the payment method and buyer details in a dialog.
 * Inside one Entity Framework transaction it then marks each selected game and product order as
 * paid, draws down the chosen voucher and any training card, and adds one Accumulate row that
 * summarises the payment. After the commit it prints the bill and, depending on config flags,
 * sends a signed or a draft electronic invoice whose total is reconciled against Total_Money. The
 * committed flag decides how errors are handled: before the commit they roll back and stop, and
 * after it they only flag the Accumulate row and warn. Once the bill is settled, the table views
 * are refreshed.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Settles the selected game and product rows of this table in one database transaction,
        /// then prints and optionally issues invoices. Every failure path inside either returns
        /// early or is caught here.
        /// </summary>
        private async System.Threading.Tasks.Task PaymentWindowEnter()
        {
            // Set true when an invoice total can't be reconciled; the draft-invoice branch checks
            // it, so a rejected signed invoice also blocks the draft.
            bool skipSign = false;
            // Stays null unless the payment dialog is shown before the transaction. When shown, it
            // supplies the buyer fields below and the cash-or-transfer choice read when the
            // Accumulate row is built.
            PaymentMethodViewModels paymentMethodViewModel = null;
            String customerName = "";
            String customerTaxCode = "";
            String customerAddress = "";
            String customerPhone = "";
            String customerEmail = "";
            // Card balance before, minutes taken from it, and balance after. All three stay 0
            // unless a training card is charged, and they are passed to the bill printer either
            // way.
            int Current_Point = 0;
            int Use_Point = 0;
            int Remaining_Point = 0;

            // With the QR window enabled and printing-before-payment off, the payment dialog runs
            // before anything is written. When isPrintBeforePayment is set instead, the same
            // dialog opens only after the commit.
            if (config.isEnableQRWindow && !config.isPrintBeforePayment)
            {
                var pmWindow = new PaymentMethodWindow();
                paymentMethodViewModel = pmWindow.DataContext as PaymentMethodViewModels;
                paymentMethodViewModel.Id_Table = this.Id_Table;
                paymentMethodViewModel.Total_Balance = this.Total_Money;

                pmWindow.ShowActivated = true;
                var payResult = pmWindow.ShowDialog();

                // A false or null dialog result means the dialog was cancelled, so the method
                // returns with the database untouched.
                if (!payResult.GetValueOrDefault())
                {
                    return;
                }

                // An empty buyer name falls back to a fixed retail-buyer label, so customerName is
                // never empty on this path and the invoice code below sends the dialog's buyer
                // fields.
                if (string.IsNullOrEmpty(paymentMethodViewModel.Customer_Name))
                {
                    customerName = "Bán Cho Người Tiêu Dùng";
                }
                else
                {
                    customerName = paymentMethodViewModel.Customer_Name;
                }

                customerEmail = paymentMethodViewModel.Customer_Email;
                customerTaxCode = paymentMethodViewModel.Customer_TaxCode;
                customerPhone = paymentMethodViewModel.Customer_Phone;
                customerAddress = paymentMethodViewModel.Customer_Address;

                pmWindow = null;
            }

            // ✅ TRANSACTION WITH PROPER ROLLBACK
            bool transactionFailed = false;
            // Turns true right after Commit. The exception filter on the first catch reads it, so
            // failures before the commit roll back while later ones reach the post-commit catch.
            bool committed = false;
            Exception transactionException = null;

            // The same context is reused after the commit for invoice-status updates; those
            // SaveChanges calls then write outside the committed transaction.
            using (var model = new BilliardsDatabaseEntities())
            using (var transaction = model.Database.BeginTransaction())
            {
                try
                {
                    // Serial Port
                    try
                    {
                        // Errors in this block are only logged, so a serial-port failure never
                        // stops the payment.
                        if (Serial_Port.IsOpen)
                        {
                            // Looks for a game on this table with no End_Time and writes the
                            // command only when there is none. SingleOrDefault throws when more
                            // than one matches, and the catch below logs that. The table id is
                            // padded to two digits: table 7 sends "*07Z#" and table 12 sends
                            // "*12Z#".
                            var entry = model.Game_Orders.SingleOrDefault(c => c.End_Time == null && c.Id_Table == this.Id_Table);
                            if (entry == null)
                            {
                                if (Id_Table > 9)
                                    Serial_Port.WriteLine("*" + Id_Table + "Z#");
                                else
                                    Serial_Port.WriteLine("*0" + Id_Table + "Z#");
                                System.Threading.Thread.Sleep(1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SERIAL ERROR] {ex.Message}");
                    }

                    // Staff identity is read from the view model of a new LoginWindow that is
                    // never shown. The sale account wins over the login account when Id_Sale is
                    // set, for both the name and the id stamped on each order.
                    var w = new LoginWindow();
                    var vm = w.DataContext as LoginWindowViewModels;
                    string nama_staff = vm.Id_Sale == null ? vm.Name_Login : vm.Name_Sale;
                    int? setStaff = vm.Id_Sale == null ? vm.Id_Login : vm.Id_Sale;

                    string cusId = null;
                    int? Id_Customer_Int = null;
                    // The customer id is kept twice: as text for game orders, whose Id_Customer
                    // takes a string, and as a nullable int for product orders and the Accumulate
                    // row.
                    if (Selected_User_Item != null)
                    {
                        cusId = Selected_User_Item.Customer.Id.ToString();
                        Id_Customer_Int = Selected_User_Item.Customer.Id;
                    }
                    // listOrder and listOutput become the id lists in the Accumulate row.
                    // totalMinutesGame caps how many minutes a training card can be charged.
                    List<int> listOrder = new List<int>();
                    List<int> listOutput = new List<int>();
                    bool confirm = false;
                    int totalMinutesGame = 0;

                    // Track ALREADY PAID items
                    List<string> alreadyPaidItems = new List<string>();

                    // Each selected row is re-read from the database rather than trusted from the
                    // list. A missing row throws, which rolls the whole payment back.
                    foreach (Game_And_Product_Orders item in ListView_Game_Orders.SelectedItems)
                    {
                        if (!item.Is_Product)
                        {
                            var gameItem = item.Game_Order_Item;

                            var id_order = model.Game_Orders.SingleOrDefault(c => c.Id == gameItem.Id);

                            // ✅ IDEMPOTENCY CHECK
                            if (id_order == null)
                            {
                                throw new Exception("Game_Orders #" + gameItem.Id + " không tồn tại!");
                            }

                            // A row already paid is collected and skipped rather than thrown, so
                            // every such row can be reported together before anything is saved.
                            if (id_order.Paid_Date != null)
                            {
                                // Already paid - add to warning list
                                alreadyPaidItems.Add($"Game #{gameItem.Id}");

                                continue;
                            }

                            // The paid time is read from the clock separately for each row, so
                            // rows in one payment can carry slightly different times.
                            id_order.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            if (Selected_User_Item != null)
                            {
                                id_order.Id_Customer = cusId;
                            }
                            id_order.Id_Staff = setStaff;
                            // Setting the state to Modified marks every column for update. Nothing
                            // reaches the database until SaveChanges after the Accumulate row is
                            // added.
                            model.Entry(id_order).State = System.Data.Entity.EntityState.Modified;
                            // Rows already flagged Is_Payment are still marked paid but left out
                            // of the id list written to the Accumulate row.
                            if (!item.Is_Payment)
                            {
                                listOrder.Add(id_order.Id);
                            }
                            // Minutes of every newly paid game count here, including Is_Payment
                            // ones, each cast to int; games of 45 and 30 minutes add up to 75.
                            totalMinutesGame += (int)gameItem.Count_Minutes;
                        }
                        else
                        {
                            var outputItem = item.Output_Order_Item;

                            var id_order = model.Ouput_Orders.SingleOrDefault(c => c.Id == outputItem.Id);

                            // ✅ IDEMPOTENCY CHECK
                            if (id_order == null)
                            {
                                throw new Exception("Ouput_Orders #" + outputItem.Id + " không tồn tại!");
                            }

                            if (id_order.Paid_Date != null)
                            {
                                // Already paid - add to warning list
                                alreadyPaidItems.Add($"Product #{outputItem.Id} ({outputItem.Product_Name})");

                                continue;
                            }

                            // Same stamping as for games, except that Id_Customer takes the int
                            // form of the customer id.
                            id_order.Id_Staff = setStaff;
                            id_order.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            if (Selected_User_Item != null)
                            {
                                id_order.Id_Customer = Id_Customer_Int;
                            }
                            model.Entry(id_order).State = System.Data.Entity.EntityState.Modified;
                            if (!item.Is_Payment)
                            {
                                listOutput.Add(id_order.Id);
                            }
                        }
                    }

                    // ✅ CHECK FOR ALREADY PAID ITEMS
                    if (alreadyPaidItems.Count > 0)
                    {
                        // Rollback transaction
                        transaction.Rollback();

                        // Show warning
                        string warningMsg = "⚠️ Các dịch vụ sau đã được thanh toán:\n\n";
                        // Each already-paid entry becomes one bulleted line of the warning.
                        foreach (var item in alreadyPaidItems)
                        {
                            warningMsg += $"  • {item}\n";
                        }
                        warningMsg += "\nVui lòng bỏ chọn và thử lại!";

                        System.Windows.MessageBox.Show(warningMsg, "Cảnh báo",
                            MessageBoxButton.OK, MessageBoxImage.Warning);

                        // Refresh current_Record
                        Load_All_Record();

                        // Any paid row aborts the whole payment after the rollback above.
                        // Returning here skips printing, invoicing and the UI reset;
                        // Load_All_Record has already reloaded the list so the paid rows can be
                        // deselected.
                        return;
                    }

                    // Xữ Lý Voucher
                    if (Selected_Voucher != null)
                    {
                        // A voucher id that no longer exists is ignored, and the payment goes on
                        // without a voucher change.
                        var _voucher = model.Vouchers.Where(c => c.Id == Selected_Voucher.Id).SingleOrDefault();
                        if (_voucher != null)
                        {
                            // Type 1 reduces the game and product remainders by this bill's
                            // Discount and Discount_Product, each only when the voucher's matching
                            // discount value exceeds 100. Any other type reduces
                            // Remain_Discount_Hours by Total_All_Minutes.
                            if (_voucher.Voucher_Type == 1)
                            {
                                if (_voucher.Discount_Game > 100)
                                {
                                    // Remainders are clamped at 0: Remain_Discount_Game 30000
                                    // against a Discount of 50000 becomes 0, not -20000.
                                    if ((_voucher.Remain_Discount_Game - this.Discount) < 0)
                                    {
                                        _voucher.Remain_Discount_Game = 0;
                                    }
                                    else
                                    {
                                        _voucher.Remain_Discount_Game -= this.Discount;
                                    }
                                }

                                if (_voucher.Discount_Product > 100)
                                {
                                    if ((_voucher.Remain_Discount_Product - this.Discount_Product) < 0)
                                    {
                                        _voucher.Remain_Discount_Product = 0;
                                    }
                                    else
                                    {
                                        _voucher.Remain_Discount_Product -= this.Discount_Product;
                                    }
                                }
                            }
                            else
                            {
                                if ((_voucher.Remain_Discount_Hours - this.Total_All_Minutes) < 0)
                                {
                                    _voucher.Remain_Discount_Hours = 0;
                                }
                                else
                                {
                                    _voucher.Remain_Discount_Hours -= this.Total_All_Minutes;
                                }
                            }

                            // The voucher change is saved by the same SaveChanges as the orders,
                            // so a later failure rolls it back too.
                            model.Entry(_voucher).State = System.Data.Entity.EntityState.Modified;
                        }
                    }

                    // Builds Id_Game as game ids, a slash, product ids, a colon and the total.
                    // Games 3 and 4, product 9 and a total of 250000 give "3,4/9:250000"; with no
                    // new game ids it starts with the slash, as in "/9:250000".
                    var str1 = String.Join<int>(",", listOrder.ToArray());
                    var str2 = String.Join<int>(",", listOutput.ToArray());


                    str1 = str1 + "/" + str2 + ":" + Total_Money.ToString();

                    int last_Point = 0;
                    // The point balance continues from the customer's newest Accumulate row by
                    // Created_Date. With no such row, or no customer, it starts at 0.
                    if (Id_Customer_Int != null)
                    {
                        var _accumulateOfCus = model.Accumulates
                            .Where(c => c.Id_Customer == Id_Customer_Int)
                            .OrderByDescending(c => c.Created_Date)
                            .FirstOrDefault();

                        if (_accumulateOfCus != null)
                        {
                            last_Point = (int)_accumulateOfCus.A_Current;
                        }

                        _accumulateOfCus = null;
                    }

                    int Id_Event_Discount = 0;
                    // Any exception while reading the selected event is swallowed, and Id_Event
                    // stays 0.
                    try
                    {
                        if (Selected_Event_Discount_Item != null)
                        {
                            Id_Event_Discount = Selected_Event_Discount_Item.Id;
                        }
                    }
                    catch { }

                    // A_Current is A_Start + A_Plus - A_Minus; a last balance of 50 with 10 earned
                    // and 5 spent gives 55.
                    Accumulate Accmulate_Item = new Accumulate
                    {

                        A_Start = last_Point,
                        A_Minus = A_Minus,
                        A_Plus = A_Plus,
                        A_Current = last_Point + A_Plus - A_Minus,
                        Id_Table = Id_Table,
                        Id_Game = str1,
                        Id_Customer = Id_Customer_Int,
                        Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                        Discount = Discount,
                        Discount_Product = Discount_Product,
                        Total_Price = Total_Money,
                        Total_Game = Game_Money,
                        Total_Product = Product_Money,
                        Id_Event = Id_Event_Discount,
                        Id_Product = str2,
                        Id_Staff = setStaff,
                        Taxt_Game = Service_Fee_Game + Tax_Game,
                        Taxt_Product = Service_Fee_Product + Tax_Product,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                    };

                    // The note lists the event with its game/product discounts and the customer's
                    // names with theirs, then a slash and the typed note.
                    string GroupEventUserSelect = "";

                    if (Selected_Event_Discount_Item != null)
                        GroupEventUserSelect += Selected_Event_Discount_Item.Event_Name + "(" + Selected_Event_Discount_Item.Discount_Game + "/" + Selected_Event_Discount_Item.Discount_Product + ") ";

                    if (Selected_User_Item != null)
                        GroupEventUserSelect += Selected_User_Item.Customer.Real_Name + "-" + Selected_User_Item.Customer.Display_Name + "(" + Selected_User_Item.Customer.Discount + "/" + Selected_User_Item.Customer.Discount_Product + ")";

                    Accmulate_Item.Note = (GroupEventUserSelect) + "/" + Input_Note_Accumulate;

                    if (Selected_Voucher != null)
                    {
                        Accmulate_Item.Campaign_Id = Selected_Voucher.Id;
                    }

                    if (Selected_Staff_Item != null)
                    {
                        // Reloads config into the shared field, so the later isEnableQRWindow,
                        // isSignAndPublic, isDrafAndNoSign and isPrintBeforePayment checks read
                        // the freshly loaded values.
                        config = ConfigManager.LoadConfig();
                        DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                        // Picks the staff event whose start-to-end range contains now, newest by
                        // creation date; with none, the event name is empty. This note replaces
                        // the one set above and no longer carries Input_Note_Accumulate.
                        var currentEvent = (config.eventForEmp ?? new List<EventForEmp>())
                        .Where(e => e.eventStartDate <= now && e.eventEndDate >= now)
                        .OrderByDescending(e => e.eventCreatedDate)
                        .FirstOrDefault();

                        Accmulate_Item.Note = (GroupEventUserSelect) + "/" + currentEvent?.eventName + " - NV : " + Selected_Staff_Item.Real_Name;

                    }

                    // Cash is the label whenever the dialog was not shown before the transaction.
                    // A transfer also sets Play_Date on the Accumulate row. The label goes to the
                    // printer and is compared again when building invoice payment text.
                    string Type_Payment = "Tiền Mặt";
                    if (config.isEnableQRWindow && !config.isPrintBeforePayment)
                    {
                        if (paymentMethodViewModel != null)
                        {
                            if (paymentMethodViewModel.SelectedPaymentType == PaymentType.TienMat)
                            {
                                Type_Payment = "Tiền Mặt";
                            }
                            else
                            {
                                Type_Payment = "Chuyển Khoản";
                                Accmulate_Item.Play_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            }
                        }
                    }

                    // 0 marks that no staff discount was applied.
                    Accmulate_Item.Id_Emp_Discount = Selected_Staff_Item == null ? 0 : Selected_Staff_Item.Id;
                    Accmulate_Item.Up_Price_Game = Total_Up_Price_Game;
                    Accmulate_Item.Up_Price_Product = Total_Up_Price_Product;

                    if (Selected_User_Item != null)
                    {
                        // A training card is charged only when the discount came from the customer
                        // record. The first Type_Card 100 card bought by the customer decides
                        // which Training_Cards row is checked.
                        if (_discountSource == DiscountSource.Customer)
                        {

                            List<Customer_Buy_Cards> CardCustomerBuye = new List<Customer_Buy_Cards>(
                                model.Customer_Buy_Cards
                                .Where(xC => xC.Id_Customer == Selected_User_Item.Customer.Id
                                && xC.Type_Card == 100));

                            if (CardCustomerBuye.Count > 0)
                            {
                                int Id_Card_Training = Convert.ToInt32(CardCustomerBuye[0].Id_Card);

                                var trainingCardData = model.Training_Cards.Where(xCC => xCC.Id == Id_Card_Training).FirstOrDefault();
                                // Only an unexpired training card (Type_Card 100) is charged; with
                                // none, the bill is paid without touching any card.
                                var CardAccPoint = GetCardCustomerBuye(Selected_User_Item.Customer.Id, model);
                                if (trainingCardData != null && CardAccPoint != null)
                                {
                                    Current_Point = (int)CardAccPoint.Current_Money_Card;

                                    // The card is charged in minutes, at most its balance. A
                                    // balance of 120 against 45 played uses 45 and leaves 75; a
                                    // balance of 30 uses 30 and leaves 0.
                                    if (Current_Point < totalMinutesGame)
                                    {
                                        Use_Point = Current_Point;
                                    }
                                    else
                                    {
                                        Use_Point = totalMinutesGame;
                                    }

                                    CardAccPoint.Current_Money_Card -= Use_Point;

                                    if (CardAccPoint.Current_Money_Card < 0) CardAccPoint.Current_Money_Card = 0;

                                    // A null running total is treated as 0 before this use is
                                    // added.
                                    CardAccPoint.Total_Use_Money_Card = (CardAccPoint.Total_Use_Money_Card ?? 0) + Use_Point;

                                    Remaining_Point = (int)CardAccPoint.Current_Money_Card;

                                    MarkFreeProductAsUsed(trainingCardData, Accmulate_Item);
                                    CardAccPoint = null;
                                }
                            }

                        }
                    }

                    // Added only after every field and the voucher and card changes are set, so
                    // the single SaveChanges below writes it together with the order updates.
                    model.Accumulates.Add(Accmulate_Item);

                    // Mở Nhanh Game
                    foreach (Game_And_Product_Orders item in ListView_Game_Orders.SelectedItems)
                    {
                        if (!item.Is_Product)
                        {

                            var itemGame = item.Game_Order_Item;

                            var Id_Table_Off = itemGame.Id_Table.GetValueOrDefault();

                            if (Id_Table_Off > 0)
                            {
                                AutoLightOffManager.Instance.StopTimer(Id_Table_Off);
                            }
                            itemGame = null;
                        }
                    }

                    // From here on, exceptions skip the rollback catch and reach the post-commit
                    // handler, which keeps the payment.
                    model.SaveChanges();
                    transaction.Commit();
                    committed = true;

                    System.Diagnostics.Debug.WriteLine("[PAYMENT] ✅ Transaction committed successfully");

                    // Printer names come from Fixed_Cost rows keyed by Reason_Price. Copy_Number
                    // is set by rows 2, 4 and 5, so the last of these in enumeration order decides
                    // it; a null Copy_Number counts as 1.
                    var Check_List_Printer = new ObservableCollection<Fixed_Cost>(model.Fixed_Cost);
                    String Printer_Restaurent = "";
                    String Printer_Bill = "";
                    String Printer_Cash = "";
                    String Printer_T3 = "";
                    String Printer_T4 = "";
                    int Copy_Number = 1;
                    if (Check_List_Printer.Count != 0)
                    {
                        foreach (var entr in Check_List_Printer)
                        {
                            switch (entr.Reason_Price)
                            {
                                case 0:
                                    Printer_Restaurent = entr.Reason_Name;
                                    break;

                                // Máy in Hóa đơn
                                // C0
                                case 1:
                                    Printer_Bill = entr.Reason_Name;
                                    break;

                                // Máy in Bếp
                                // T2
                                case 2:
                                    Printer_Cash = entr.Reason_Name;
                                    Copy_Number = entr.Copy_Number == null ? 1 : entr.Copy_Number.Value;
                                    break;

                                // Máy in Bar (T3)
                                case 4:
                                    Printer_T3 = entr.Reason_Name;
                                    Copy_Number = entr.Copy_Number == null ? 1 : entr.Copy_Number.Value;
                                    break;

                                // Máy in Bếp Thứ 2 (T4)
                                case 5:
                                    Printer_T4 = entr.Reason_Name;
                                    Copy_Number = entr.Copy_Number == null ? 1 : entr.Copy_Number.Value;
                                    break;
                            }
                        }
                    }

                    // Printing runs on the UI thread through the Dispatcher. Invoke returns the
                    // async lambda's Task, which is awaited, so invoicing starts only after
                    // printing completes.
                    await Application.Current.Dispatcher.Invoke(async () => await PrintAccumulateBillAsync(Accmulate_Item, Check_List_Printer, Type_Payment, Printer_Cash, Copy_Number, Printer_T3, Printer_T4, Current_Point, Use_Point, Remaining_Point));

                    // The combined discount is truncated to int when passed to the invoice call.
                    decimal forDiscountTotal = Discount + Discount_Product;
                    skipSign = false;

                    // ✅ ENHANCED SIGN PROCESSING WITH ERROR HANDLING
                    if (config.isSignAndPublic)
                    {
                        // Invoicing runs after the commit. Its failures only set Customer_Status
                        // to -1 on the Accumulate row, save that, and queue a message, so the
                        // payment stays.
                        try
                        {
                            // Create invoice AFTER transaction is committed
                            var invoiceItems = CreateInvoiceItemsFromCurrentOrder();

                            // ✅ TÍNH TỔNG VÀ VALIDATE
                            decimal invoiceTotal = invoiceItems.Sum(i => i.Amount);

                            // Reconciles invoice lines with the bill. A gap of up to 1000 either
                            // way is added to the last line's Amount and VATAmount: expected
                            // 250000 against lines summing 249400 puts +600 on the last line. A
                            // larger gap, such as 1500, remains and, being over 1, flags the row
                            // and sets skipSign.
                            decimal expectedTotal = (decimal)Total_Money;
                            decimal discrepancy = expectedTotal - invoiceTotal;

                            // ✅ AUTO-CORRECT: Cho phép sai số nhỏ (≤ 1,000đ) do làm tròn
                            if (Math.Abs(discrepancy) > 0 && Math.Abs(discrepancy) <= 1000)
                            {
                                // Adjust last item to make total match exactly
                                var lastItem = invoiceItems[invoiceItems.Count - 1];
                                lastItem.Amount += discrepancy;
                                lastItem.VATAmount += discrepancy;
                                discrepancy = decimal.Zero;
                            }

                            // ✅ FINAL VALIDATION: Chỉ cho phép lệch ≤ 1 đồng
                            if (Math.Abs(discrepancy) > decimal.One)
                            {
                                System.Diagnostics.Debug.WriteLine($"[INVOICE ERROR] Chênh lệch: {discrepancy:N0}đ");

                                Accmulate_Item.Customer_Status = -1;
                                // Saves only the status flag, since the order and payment rows
                                // were already committed.
                                model.SaveChanges();

                                MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi tính toán hóa đơn!\nChênh lệch: {discrepancy:N0}đ");

                                skipSign = true;
                            }

                            // Without dialog buyer data, customerName is empty and the
                            // retail-buyer defaults are sent. Otherwise null buyer fields become
                            // empty strings.
                            if (!skipSign && invoiceItems.Count > 0)
                            {
                                String buyerName = "Bán cho người tiêu dùng";
                                String buyerTaxCode = "";
                                String buyerAddress = "";
                                String buyerPhone = "";
                                String buyerEmail = "";

                                if (!String.IsNullOrEmpty(customerName))
                                {
                                    buyerName = customerName;
                                    buyerTaxCode = customerTaxCode ?? "";
                                    buyerAddress = customerAddress ?? "";
                                    buyerPhone = customerPhone ?? "";
                                    buyerEmail = customerEmail ?? "";
                                }

                                string forMethod = Type_Payment == "Tiền Mặt" ? "TM/CK" : "TM/CK";

                                await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                                    listInvoice: invoiceItems,
                                    customerName: buyerName,
                                    customerTaxCode: buyerTaxCode,
                                    customerAddress: buyerAddress,
                                    customerPhone: buyerPhone,
                                    customerEmail: buyerEmail,
                                    isDraft: false,
                                    paymentMethod: forMethod,
                                    totalDiscountAmount: (int)forDiscountTotal,
                                    Acc_Item: Accmulate_Item
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            Accmulate_Item.Customer_Status = -1;
                            model.SaveChanges();

                            System.Diagnostics.Debug.WriteLine($"[INVOICE API ERROR] {ex.Message}");

                            MainWindow.GlobalMessageQueue?.Enqueue(
                                $"⚠️ Lỗi xuất hóa đơn điện tử:\n{ex.Message}");
                        }
                    }

                    // ✅ DRAFT INVOICE WITH ERROR HANDLING
                    if (config.isDrafAndNoSign && !skipSign)
                    {
                        // The draft path rebuilds a fresh item list and applies the same
                        // up-to-1000 correction on the last line. It is skipped entirely when the
                        // signed path set skipSign.
                        try
                        {
                            // Create invoice items (same logic as above)
                            var drafInvoiceItems = CreateInvoiceItemsFromCurrentOrder();

                            decimal invoiceTotalj = drafInvoiceItems.Sum(i => i.Amount);
                            decimal expectedTotalj = Total_Money;
                            decimal discrepancyj = expectedTotalj - invoiceTotalj;

                            // ✅ AUTO-CORRECT
                            if (Math.Abs(discrepancyj) > 0 && Math.Abs(discrepancyj) <= 1000)
                            {
                                var lastItem = drafInvoiceItems[drafInvoiceItems.Count - 1];
                                lastItem.Amount += discrepancyj;
                                lastItem.VATAmount += discrepancyj;
                                discrepancyj = decimal.Zero;
                            }

                            string forMethod = Type_Payment == "Tiền Mặt" ? "TM" : "CK";

                            if (discrepancyj > decimal.One)
                            {
                                Accmulate_Item.Customer_Status = -1;
                                model.SaveChanges();

                                MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Lỗi tính toán hóa đơn!\nChênh lệch: {discrepancyj:N0}đ");

                                skipSign = true;
                            }

                            if (!skipSign && drafInvoiceItems.Count > 0)
                            {
                                String buyerName = "Bán cho người tiêu dùng";
                                String buyerTaxCode = "";
                                String buyerAddress = "";
                                String buyerPhone = "";
                                String buyerEmail = "";

                                if (!String.IsNullOrEmpty(customerName))
                                {
                                    buyerName = customerName;
                                    buyerTaxCode = customerTaxCode ?? "";
                                    buyerAddress = customerAddress ?? "";
                                    buyerPhone = customerPhone ?? "";
                                    buyerEmail = customerEmail ?? "";
                                }

                                await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                                    listInvoice: drafInvoiceItems,
                                    customerName: buyerName,
                                    customerTaxCode: buyerTaxCode,
                                    customerAddress: buyerAddress,
                                    customerPhone: buyerPhone,
                                    customerEmail: buyerEmail,
                                    isDraft: true,
                                    paymentMethod: "TM/CK",
                                    totalDiscountAmount: (int)forDiscountTotal,
                                    Acc_Item: Accmulate_Item
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handled like the signed invoice: the row is flagged -1, saved, and a
                            // message is queued.
                            Accmulate_Item.Customer_Status = -1;
                            model.SaveChanges();

                            System.Diagnostics.Debug.WriteLine($"[DRAFT INVOICE ERROR] {ex.Message}");

                            MainWindow.GlobalMessageQueue?.Enqueue(
                                $"⚠️ Lỗi tạo hóa đơn nháp:\n{ex.Message}");
                        }
                    }
                }
                catch (Exception ex) when (!committed)
                {
                    // ✅ ROLLBACK on error
                    transactionException = ex;
                    // Only exceptions thrown before Commit land here. A failed rollback is only
                    // logged and the error message still shows.
                    try
                    {
                        transaction.Rollback();
                        System.Diagnostics.Debug.WriteLine($"[PAYMENT ERROR] Transaction rolled back: {ex.Message}");
                    }
                    catch (Exception rollbackEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ROLLBACK ERROR] {rollbackEx.Message}");
                    }

                    transactionFailed = true;

                    // Show error to user
                    System.Windows.MessageBox.Show(
                        $"❌ Lỗi thanh toán:\n\n{ex.Message}\n\n" +
                        "Giao dịch đã được rollback. Vui lòng thử lại!",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // Log detailed error for debugging
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine($"[PAYMENT ERROR DETAILS]");
                    System.Diagnostics.Debug.WriteLine($"Message: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"Stack Trace:\n{ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"Inner Exception: {ex.InnerException.Message}");
                    }
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");

                    // Returning skips the post-payment dialog and the UI reset, so the table is
                    // left as it was for a retry.
                    return;
                }
                catch (Exception ex)
                {
                    // The payment is already committed, so the UI reset below still runs.
                    System.Diagnostics.Debug.WriteLine($"[PAYMENT POST-COMMIT ERROR] {ex.Message}");

                    MainWindow.GlobalMessageQueue?.Enqueue(
                        $"⚠️ Thanh toán đã được lưu, nhưng có lỗi sau đó:\n{ex.Message}");
                }
            }

            // ✅ ONLY PERFORM UI ACTIONS IF TRANSACTION SUCCEEDED
            if (transactionFailed)
            {
                return; // Exit without resetting UI
            }

            // ✅ QR Payment
            if (config.isEnableQRWindow && config.isPrintBeforePayment)
            {
                // With isPrintBeforePayment, the payment dialog opens only now, after the bill is
                // saved and printed. Its result is ignored, so closing it does not undo the
                // payment.
                var pmWindow = new PaymentMethodWindow();
                paymentMethodViewModel = pmWindow.DataContext as PaymentMethodViewModels;
                paymentMethodViewModel.Id_Table = this.Id_Table;
                paymentMethodViewModel.Total_Balance = this.Total_Money;

                pmWindow.ShowActivated = true;
                pmWindow.ShowDialog();

                pmWindow = null;
            }

            // Reset UI
            HomePageMVVM2025.Instance.RefreshTableDatabase(this.Id_Table);
            Check_Add_Product_Orther = 0;
            Load_All_Record();

            // Searches the main window's visual tree for the DetailTableNewVersion control and
            // calls its Game_Orders_Loaded handler with a new RoutedEventArgs. Nothing happens
            // when no such control is found.
            Window mainWindow = Application.Current.MainWindow;
            Lorrovan.UserControlBilliards.DetailTableNewVersion detailTable =
                AddProductToGameViewModels.FindChild<Lorrovan.UserControlBilliards.DetailTableNewVersion>(mainWindow);
            if (detailTable != null)
            {
                detailTable.Game_Orders_Loaded(detailTable, new System.Windows.RoutedEventArgs());
            }

            mainWindow = null;
            detailTable = null;
        }
    }
}
