/*
 * Handles the payment side of the socket manager. It totals game and product orders and checks a
 * client-sent total against a recomputed one. It builds Accumulate ledger rows, stamps orders as
 * paid, prints checkout invoices on the WPF dispatcher and answers service-fee/tax requests. Where
 * these methods sum game orders themselves, the game total goes through RoundUpToThousand while
 * product totals are summed as is. Replies go out through EmitWpfAsync, with _nickname as sender
 * and _room as room. Printer name and copy count come from the Fixed_Cost row whose Reason_Price
 * is 2.
 */
using Lorrovan.Services;
using Lorrovan.Models;
using Lorrovan.ViewModels.Helpers;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Management;
using System.Printing;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Drawing.Printing;
using System.Runtime.Remoting.Contexts;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;


namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {

        /// <summary>
        /// Opens its own database context, builds the invoice document on the UI dispatcher and
        /// prints it only when a cash printer is configured. Every exception is logged and
        /// swallowed, so the caller never learns whether printing failed.
        /// </summary>
        private async Task PrintCheckoutInvoiceAsync(
            string staffName, string invoiceId, string typePaid,
            int idTable, int? customerId, int? eventId,
            List<Game_Orders> gameOrders,
            List<Ouput_Orders> productOrders,
            int totalMoney,
            int discountGame, int discountProduct,
            Helpers.TaxAndFeeResult taxAndFee)
        {
            try
            {
                // The context is disposed when the try block ends, after the awaited dispatcher
                // work has finished.
                using var db = new BilliardsDatabaseEntities();

                var checkListPrinter = db.Fixed_Cost.ToList();
                // The printer setting is the first Fixed_Cost row with Reason_Price 2. Its
                // Reason_Name is used as the print queue name and Copy_Number as the copy count.
                var checkPrinter = checkListPrinter.FirstOrDefault(c => c.Reason_Price == 2);

                string printerCash = "";
                // Defaults apply when no such row exists: an empty printer name, which skips
                // printing below, and one copy when Copy_Number is null.
                int copyNumber = 1;
                if (checkPrinter != null)
                {
                    printerCash = checkPrinter.Reason_Name;
                    copyNumber = checkPrinter.Copy_Number ?? 1;
                }

                // A null Price_Game makes .Value throw InvalidOperationException, which lands in
                // the catch and prints nothing.
                int totalGameMoney = gameOrders.Sum(g => g.Price_Game!.Value);
                totalGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(totalGameMoney);
                // Every product order is summed here, unrounded, including any with zero or null
                // quantity, unlike CalculatePaymentSummary.
                int totalProductMoney = productOrders.Sum(p => p.Product_Price!.Value);

                var capturedGameOrders = gameOrders;

                // InvokeAsync with an async lambda yields an operation wrapping a Task. The first
                // await gets that Task and the second waits for document creation and printing, so
                // their exceptions reach the catch below.
                await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // The lists are copied into new ObservableCollections, which is the type the
                    // document builder takes.
                    var doc = await CreateFlowDocumentCheckoutNew(
                        staffName, invoiceId, typePaid, idTable,
                        customerId, eventId,
                        new ObservableCollection<Game_Orders>(capturedGameOrders),
                        new ObservableCollection<Ouput_Orders>(productOrders),
                        totalGameMoney, totalProductMoney,
                        discountGame, discountProduct,
                        totalMoney, taxAndFee.TotalTax, taxAndFee.TotalServiceFee);

                    if (doc != null && !string.IsNullOrEmpty(printerCash))
                    {
                        var printDialog = new PrintDialog();
                        // The queue is looked up by name on the local print server. An unknown
                        // name throws and is caught below.
                        printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerCash);

                        IDocumentPaginatorSource idpSource = doc;
                            // Each copy is a separate print job whose title carries its copy
                            // number. A copy count of 0 or less prints nothing, but the success
                            // line still logs.
                            for (int i = 0; i < copyNumber; i++)
                            {
                                printDialog.PrintDocument(idpSource.DocumentPaginator,
                                    $"Invoice #{invoiceId} - Copy {i + 1}");
                            }
                        Console.WriteLine($"[Print] ✅ Printed {copyNumber} copies of invoice #{invoiceId}");
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Only the message is logged, with no stack trace and no reply to the client.
                Console.WriteLine($"[PrintCheckoutInvoiceAsync] ❌ Error: {ex.Message}");
            }
        }

        // ========== SEND PAYMENT FAILURE ==========
        private async Task SendPaymentFailure(string targetNickname, string errorMessage = "Payment failed")
        {
            try
            {
                // Tells the target client that payment failed: Status false and Id_Checkout 0,
                // routed by Prop "paymenttable". Send errors are only logged.
                await EmitWpfAsync(new Payment_Table
                {
                    NickName = _nickname,
                    My_NickName = targetNickname,
                    Id_Checkout = 0,
                    Room = _room,
                    Status = false,
                    Prop = "paymenttable"
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SendPaymentFailure] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first failed check as (false, message), or (true, "") when all pass. The
        /// total check runs before the discount checks.
        /// </summary>
        private (bool isValid, string errorMessage) ValidatePaymentData(
    PaymentData coData,
    PaymentSummary summary,
    Helpers.TaxAndFeeResult taxAndFee)
        {
            // ✅ Cho phép sai số 1.000đ (do làm tròn trong BillingHelper)
            int calculatedTotal = BillingHelper.CalculateFinalTotal(
                summary.TotalGameMoney,
                summary.TotalProductMoney,
                coData.Discount_Game,
                coData.Discount_Product,
                taxAndFee.TotalServiceFee,
                taxAndFee.TotalTax);

            // The client's Total_Game is compared with the recomputed final total. For example,
            // 251,000 against 250,000 gives a diff of 1,000 and passes, while 252,000 gives 2,000
            // and fails.
            int roundingDiff = Math.Abs(calculatedTotal - coData.Total_Game);
            if (roundingDiff > 1000)
            {
                return (false, $"Chênh lệch tiền: WPF={calculatedTotal:N0}đ vs App={coData.Total_Game:N0}đ (diff={roundingDiff:N0}đ)");
            }

            // Discount phải hợp lệ
            if (coData.Discount_Game > summary.TotalGameMoney)
                return (false, $"Discount Game ({coData.Discount_Game:N0}đ) > Total Game ({summary.TotalGameMoney:N0}đ)");

            // A discount equal to its total is allowed. Only a discount strictly larger than the
            // total is rejected.
            if (coData.Discount_Product > summary.TotalProductMoney)
                return (false, $"Discount Product ({coData.Discount_Product:N0}đ) > Total Product ({summary.TotalProductMoney:N0}đ)");

            // The empty message goes with a valid result.
            return (true, "");
        }

        // ========== CREATE ACCUMULATE - DÙNG WPF CALCULATION ==========
        private Accumulate CreateAccumulateRecordFixed(
            BilliardsDatabaseEntities db,
            int idTable,
            PaymentData coData,
            int idStaff,
            PaymentSummary summary,
            Helpers.TaxAndFeeResult taxAndFee,
            int verifiedTotal,
            bool hasCustomerLock = true)
        {
            // Both stay 0 for walk-in bills with no customer, so the row then records the bill
            // with a zero balance.
            int currentAccumulate = 0;
            int accumulatePlus = 0;

            // Only a positive customer id triggers lookups. Null and 0 are both treated as no
            // customer.
            if (coData.Id_Customer.HasValue && coData.Id_Customer > 0)
            {
                // Get customer
                var customer = db.Customers
                    .FirstOrDefault(c => c.Id == coData.Id_Customer);

                // ========== GET CURRENT ACCUMULATE - ONLY IF WE HAVE LOCK ==========
                if (hasCustomerLock)
                {
                    // The newest row by Created_Date holds the customer's running balance in
                    // A_Current.
                    var lastAccumulate = db.Accumulates
                        .Where(c => c.Id_Customer == coData.Id_Customer)
                        .OrderByDescending(c => c.Created_Date)
                        .FirstOrDefault();

                    if (lastAccumulate != null)
                    {
                        // A null A_Current here throws, unlike the null-safe read in the no-lock
                        // branch.
                        currentAccumulate = lastAccumulate.A_Current.Value;
                    }

                    // ========== CALCULATE ACCUMULATE PLUS (CASHBACK) ==========
                    if (customer != null)
                    {
                        int netGameAmount = summary.TotalGameMoney - coData.Discount_Game;
                        // Cashback is the discounted game amount times the customer's Accumulate
                        // percent, with integer division. For example, (150,000 − 20,000) × 5 /
                        // 100 = 6,500, and any fraction is dropped.
                        accumulatePlus = (netGameAmount * customer.Accumulate.Value) / 100;
                    }

                    Console.WriteLine($"[CreateAccumulate] Customer {coData.Id_Customer}: A_Current={currentAccumulate}, A_Plus={accumulatePlus}, New A_Current={currentAccumulate + accumulatePlus}");
                }
                else
                {
                    // No lock = No point accumulation
                    Console.WriteLine($"[CreateAccumulate] ⚠️ Customer {coData.Id_Customer} - SKIP A_Current update (no lock)");
                    // Without the customer lock the row still records the bill, carrying over the
                    // last A_Current with no new points.
                    var lastAccumulate = db.Accumulates
                        .Where(c => c.Id_Customer == coData.Id_Customer)
                        .OrderByDescending(c => c.Created_Date)
                        .FirstOrDefault();
                    // A missing row or a null A_Current both give 0.
                    currentAccumulate = lastAccumulate?.A_Current ?? 0;
                    // No points are earned, so the new A_Current equals the carried balance.
                    accumulatePlus = 0;
                }
            }

            // Format ID strings
            string idGameStr = string.Join(",", summary.ListIdGame);
            // Product ids come only from products that CalculatePaymentSummary kept, meaning those
            // with positive quantity.
            string idProductStr = string.Join(",", summary.ListIdProduct);
            // Encodes the bill as "games/products:total". For example, games 10 and 11, product 7
            // and total 250000 give "10,11/7:250000".
            string idGameString = $"{idGameStr}/{idProductStr}:{verifiedTotal}";

            // Cash payments leave Play_Date null; other payment types stamp the current time.
            DateTime? playDate = coData.isCash ? (DateTime?)null : PreciseClockService.Instance.CurrentTime.DateTime;

            // Total_Price is the verified total, not the client's figure. Each Taxt_ field adds
            // the service fee and tax for its side. The clock is read separately for each
            // timestamp, so these values need not be identical.
            return new Accumulate
            {
                A_Start = 0,
                A_Minus = 0,
                A_Plus = accumulatePlus,
                A_Current = currentAccumulate + accumulatePlus,
                Id_Table = idTable,
                Id_Game = idGameString,
                Id_Customer = coData.Id_Customer,
                Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                Play_Date = playDate,
                Discount = coData.Discount_Game,
                Discount_Product = coData.Discount_Product,
                Total_Price = verifiedTotal,
                Total_Game = summary.TotalGameMoney,
                Total_Product = summary.TotalProductMoney,
                Up_Price_Game = taxAndFee.UpPriceGame,
                Up_Price_Product = taxAndFee.UpPriceProduct,
                Taxt_Game = taxAndFee.ServiceFeeGame + taxAndFee.TaxGame,
                Taxt_Product = taxAndFee.ServiceFeeProduct + taxAndFee.TaxProduct,
                Id_Event = coData.Id_Event,
                Id_Product = idProductStr,
                Id_Staff = idStaff,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
            };
        }

        /// <summary>
        /// Returns the game and product ids and totals that the Accumulate builders and validation
        /// use.
        /// </summary>
        private PaymentSummary CalculatePaymentSummary(
          List<Game_Orders> gameOrders,
          List<Ouput_Orders> productOrders)
        {
            // The summary starts from zero totals and its own id lists.
            var summary = new PaymentSummary();

            // Every game order counts regardless of state, and a null Price_Game throws.
            foreach (var go in gameOrders)
            {
                summary.ListIdGame.Add(go.Id);
                summary.TotalGameMoney += go.Price_Game!.Value;
            }
            // Rounding is applied once to the summed game total, not to each order.
            summary.TotalGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(summary.TotalGameMoney);

            foreach (var po in productOrders)
            {
                // Chỉ tính product có quantity > 0
                if (po.Product_Quantity == null || po.Product_Quantity <= 0)
                {
                    // Skipped products contribute neither their id nor their price.
                    Console.WriteLine($"[CalculatePaymentSummary] ⚠️ Bỏ qua Product {po.Id} (Quantity = {po.Product_Quantity})");
                    continue;
                }

                summary.ListIdProduct.Add(po.Id);
                // A kept product with a null price throws here.
                summary.TotalProductMoney += po.Product_Price!.Value;
            }

            // The logged totals are after rounding for games and unrounded for products.
            Console.WriteLine($"[CalculatePaymentSummary] Games: {summary.ListIdGame.Count} = {summary.TotalGameMoney:N0}đ");
            Console.WriteLine($"[CalculatePaymentSummary] Products: {summary.ListIdProduct.Count} = {summary.TotalProductMoney:N0}đ");

            // The same summary object is returned, holding both the id lists and the totals.
            return summary;
        }

        /// <summary>
        /// Sets paid time, customer and staff on the given entities in memory. Nothing is saved
        /// here, and the customer id is a string for game orders.
        /// </summary>
        private void UpdateGameOrdersPaidStatus(
            List<Game_Orders> gameOrders,
            string customerId,
            int staffId,
            BilliardsDatabaseEntities db)
        {
            // Each order reads the clock on its own, so timestamps within one bill can differ
            // slightly.
            foreach (var go in gameOrders)
            {
                go.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                go.Id_Customer = customerId;
                go.Id_Staff = staffId;
            }
        }

        /// <summary>
        /// Works the same way for product orders, with a nullable int customer id, and also saves
        /// nothing.
        /// </summary>
        private void UpdateProductOrdersPaidStatus(
            List<Ouput_Orders> productOrders,
            int? customerId,
            int staffId,
            BilliardsDatabaseEntities db)
        {
            // Every product in the list is stamped, including any that CalculatePaymentSummary
            // skipped for zero quantity.
            foreach (var po in productOrders)
            {
                po.Paid_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                po.Id_Customer = customerId;
                po.Id_Staff = staffId;
            }
        }
        /// <summary>
        /// Builds an Accumulate row that earns no points: A_Plus is 0 and A_Current carries over
        /// the last balance. Totals come from the client's Total_Game rather than a verified value.
        /// </summary>
        private Accumulate CreateAccumulateRecord(
           BilliardsDatabaseEntities db,
           int idTable,
           PaymentData coData,
           int idStaff,
           PaymentSummary summary,
           Helpers.TaxAndFeeResult taxAndFee)
        {
            // Stays 0 when the customer has no earlier Accumulate row.
            int currentAccumulate = 0;

            // ========== GET CURRENT ACCUMULATE ==========
            if (coData.Id_Customer.HasValue)
            {
                // Unlike the Fixed variant, any customer id with a value is looked up, including
                // 0.
                var lastAccumulate = db.Accumulates
                    .Where(c => c.Id_Customer == coData.Id_Customer)
                    .OrderByDescending(c => c.Created_Date)
                    .FirstOrDefault();

                if (lastAccumulate != null)
                {
                    // A null A_Current on the latest row throws.
                    currentAccumulate = lastAccumulate.A_Current!.Value;
                }
            }

            // ========== FORMAT ID STRINGS ==========
            string idGameStr = string.Join(",", summary.ListIdGame);
            string idProductStr = string.Join(",", summary.ListIdProduct);
            // The encoded string ends with the client's Total_Game.
            string idGameString = $"{idGameStr}/{idProductStr}:{coData.Total_Game}";

            // Cash payments leave Play_Date null, the same as in the Fixed variant.
            DateTime? playDate = coData.isCash ? (DateTime?)null : PreciseClockService.Instance.CurrentTime.DateTime;

            // Total_Price converts the client's Total_Game to int.
            return new Accumulate
            {
                A_Start = 0,
                A_Minus = 0,
                A_Plus = 0,
                A_Current = currentAccumulate,
                Id_Table = idTable,
                Id_Game = idGameString,
                Id_Customer = coData.Id_Customer,
                Play_Paid = PreciseClockService.Instance.CurrentTime.DateTime,
                Play_Date = playDate,
                Discount = coData.Discount_Game,
                Discount_Product = coData.Discount_Product,
                Total_Price = Convert.ToInt32(coData.Total_Game),
                Total_Game = summary.TotalGameMoney,
                Total_Product = summary.TotalProductMoney,
                Up_Price_Game = taxAndFee.UpPriceGame,
                Up_Price_Product = taxAndFee.UpPriceProduct,
                Taxt_Game = taxAndFee.ServiceFeeGame + taxAndFee.TaxGame,
                Taxt_Product = taxAndFee.ServiceFeeProduct + taxAndFee.TaxProduct,
                Id_Event = coData.Id_Event,
                Id_Product = idProductStr,
                Id_Staff = idStaff,
                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
            };
        }
        /// <summary>
        /// Prints using the caller's database context and precomputed totals. Unlike
        /// PrintCheckoutInvoiceAsync, it still prints when no printer name is configured.
        /// </summary>
        private async Task PrintCheckoutInvoice(
            BilliardsDatabaseEntities db,
            string staffName,
            string invoiceId,
            string typePaid,
            int idTable,
            int? customerId,
            int? eventId,
            List<Game_Orders> gameOrders,
            List<Ouput_Orders> productOrders,
            int totalGameMoney,
            int totalProductMoney,
            int discountGame,
            int discountProduct,
            Helpers.TaxAndFeeResult taxAndFee,
            int totalMoney)
        {
            // Any error, including a missing printer queue, is logged and swallowed.
            try
            {
                // 🔧 GET PRINTER CONFIGURATION
                var checkListPrinter = db.Fixed_Cost.ToList();
                // Reads the same Fixed_Cost row (Reason_Price 2) that the other print method uses.
                var Check_Printer = checkListPrinter.FirstOrDefault(c => c.Reason_Price == 2);

                // Empty means no configured queue, so the dialog's own queue is used.
                string printerCash = "";
                // One copy when there is no config row or Copy_Number is null.
                int Copy_Number = 1;
                if (Check_Printer != null)
                {
                    printerCash = Check_Printer.Reason_Name;
                    Copy_Number = Check_Printer.Copy_Number ?? 1;
                }

                // ✅ ON UI THREAD - Create document
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // Built on the dispatcher because the flow document is a UI object.
                    var doc = await CreateFlowDocumentCheckoutNew(
                        staffName,
                        invoiceId,
                        typePaid,
                        idTable,
                        customerId,
                        eventId,
                        new ObservableCollection<Game_Orders>(gameOrders),
                        new ObservableCollection<Ouput_Orders>(productOrders),
                        totalGameMoney,
                        totalProductMoney,
                        discountGame,
                        discountProduct,
                        totalMoney,
                        taxAndFee.TotalTax,
                        taxAndFee.TotalServiceFee
                    );

                    // A null document means nothing is printed and no error is raised.
                    if (doc != null)
                    {
                        var printDialog = new PrintDialog();
                        // Only a non-empty name replaces the dialog's queue.
                        if (!string.IsNullOrEmpty(printerCash))
                        {
                            // Print to specific printer
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerCash);
                        }

                        // Execute print
                            IDocumentPaginatorSource idpSource = doc;
                            // Each copy is a separate job, and 0 or fewer copies print nothing.
                            for (int i = 0; i < Copy_Number; i++)
                            {
                                // Jobs are submitted with an empty description.
                                printDialog.PrintDocument(idpSource.DocumentPaginator, "");
                            }
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // The caller cannot tell that printing failed.
                Console.WriteLine($"[PrintCheckoutInvoice] Error: {ex.Message}");
            }
        }

        // ========== LOAD SERVICE FEE & TAX ==========
        private async Task HandleLoadServiceFeeAndTax(Received_Data rs)
        {
            // Any failure, including bad JSON or a null request, still gets a Status=false reply.
            try
            {
                // rs.Data is turned into a string and then deserialized as JSON.
                var request = JsonConvert.DeserializeObject<LoadServiceFeeAndTaxRequest>(rs.Data.ToString());

                // ✅ ON BACKGROUND THREAD
                var response = await Task.Run(() =>
                {
                    // The context is created inside the background task and disposed there once
                    // the calculation returns.
                    using var db = new BilliardsDatabaseEntities();
                    return CalculateServiceFeeAndTax(db, request);
                });

                // The reply goes to the requesting client named in rs.NickName.
                await SendLoadServiceFeeAndTaxResponse(rs.NickName, response);

                // These logs run only after the reply has been sent.
                Console.WriteLine($"[HandleLoadServiceFeeAndTax] Table #{request.Id_Table}");
                Console.WriteLine($"  Service Fee: {response.Total_Service_Fee:N0}đ, Tax: {response.Total_Tax:N0}đ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HandleLoadServiceFeeAndTax] Error: {ex.Message}");
                // The reply carries the exception message as Err_Content so the client gets an
                // answer either way.
                await SendLoadServiceFeeAndTaxResponse(rs.NickName,
                    new LoadServiceFeeAndTaxResponse { Status = false, Err_Content = ex.Message });
            }
        }

        /// <summary>
        /// Computes a pre-discount preview of fees, tax and final total for the requested order
        /// ids, and echoes the configured percentages.
        /// </summary>
        private LoadServiceFeeAndTaxResponse CalculateServiceFeeAndTax(
            BilliardsDatabaseEntities db,
            LoadServiceFeeAndTaxRequest request)
        {
            // Starts as a success and is filled in step by step.
            var response = new LoadServiceFeeAndTaxResponse { Status = true, Err_Content = "" };

            // Get tax rates
            var setting = GetTaxAndFeeConfigFromDb(db);
            // The rates are sent back so the client can show them beside the amounts.
            response.Service_Fee_Game_Percent = setting.ServiceFeeGamePercent;
            response.Service_Fee_Product_Percent = setting.ServiceFeeProductPercent;
            response.Tax_Game_Percent = setting.TaxGamePercent;
            response.Tax_Product_Percent = setting.TaxProductPercent;

            // Get games and products
            var games = request.List_Id_Game.Count > 0
                ? db.Game_Orders.Where(g => request.List_Id_Game.Contains(g.Id)).ToList()
                : new List<Game_Orders>();

            // An empty id list skips the query and gives an empty product list.
            var products = request.List_Id_Product.Count > 0
                ? db.Ouput_Orders.Where(p => request.List_Id_Product.Contains(p.Id)).ToList()
                : new List<Ouput_Orders>();

            // Calculate totals
            int totalGameMoney = 0, totalProductMoney = 0;
            // Game prices are summed and the total is rounded; product prices are summed
            // unrounded.
            foreach (var g in games) totalGameMoney += g.Price_Game!.Value;
            totalGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(totalGameMoney);
            foreach (var p in products) totalProductMoney += p.Product_Price!.Value;

            response.Total_Game_Money = totalGameMoney;
            response.Total_Product_Money = totalProductMoney;

            // Only products are wrapped as items, each flagged Is_Product and not yet paid, so the
            // per-product calculation can see each one.
            var allItems = products.Select(p => new Game_And_Product_Orders
            {
                Id = p.Id,
                Is_Product = true,
                Is_Payment = false,
                Total_Price = p.Product_Price!.Value,
                Output_Order_Item = p
            }).ToList();
            // Both discounts are passed as 0, so these figures are before discounts.
            var taxResult = BillingHelper.CalculateTaxAndServiceFee(
                gameMoney: totalGameMoney,
                productMoney: totalProductMoney,
                discountGame: 0,
                discountProduct: 0,
                config: setting,
                productItems: allItems);

            // The split and total fee and tax figures are copied into the response one by one.
            response.Service_Fee_Game = taxResult.ServiceFeeGame;
            response.Service_Fee_Product = taxResult.ServiceFeeProduct;
            response.Total_Service_Fee = taxResult.TotalServiceFee;
            response.Tax_Game = taxResult.TaxGame;
            response.Tax_Product = taxResult.TaxProduct;
            response.Total_Tax = taxResult.TotalTax;
            // The final total passes taxResult.TotalSurcharge as the fee argument, with both
            // discounts at 0.
            response.Total_Money = BillingHelper.CalculateFinalTotal(
                totalGameMoney, totalProductMoney, 0, 0,
                taxResult.TotalSurcharge, taxResult.TotalTax);

            // The response keeps Status true and an empty Err_Content on this path.
            return response;
        }

        private async Task SendLoadServiceFeeAndTaxResponse(string targetNickname, LoadServiceFeeAndTaxResponse response)
        {
            // The payload flattens the main figures for the client and also nests the full
            // response as ResponseData.
            await EmitWpfAsync(new
            {
                NickName = _nickname,
                My_NickName = targetNickname,
                Room = _room,
                Prop = "loadServiceFeeAndTax",
                Status = response.Status,
                ServiceFee = response.Total_Service_Fee,
                TaxGame = response.Tax_Game,
                TaxProduct = response.Tax_Product,
                TotalTax = response.Total_Tax,
                TotalMoney = response.Total_Money,
                ResponseData = response
            });
        }

        // ========== LOAD TABLE TYPES ==========
        private List<Table_Type_Item> LoadTableTypeItems()
        {
            // Returns an empty list on any database error, so callers never get null.
            try
            {
                using var db = new BilliardsDatabaseEntities();
                // The query is read-only and ordered by Id. It is materialized before projecting
                // each type to its Vn_Table_Name.
                return db.TableTypes
                        .AsNoTracking()
                        .OrderBy(t => t.Id)
                        .ToList()
                        .Select(t => new Table_Type_Item { Id = t.Id, Name = t.Vn_Table_Name })
                        .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoadTableTypeItems] {ex.Message}");
                // The error is only logged.
                return new List<Table_Type_Item>();
            }
        }

        /// <summary>
        /// Marks the shared detail-list cache as expired by setting its expiry to
        /// DateTime.MinValue. It does so under _detailListsLock, so the write never interleaves
        /// with other code holding that lock.
        /// </summary>
        internal static void InvalidateDetailLists()
        {
            lock (_detailListsLock)
                _detailListsExpires = DateTime.MinValue;
        }

    }
}
