using Lorrovan;
using Lorrovan.Models;
using Lorrovan.ViewModels.EventDiscountStrategies;
using Lorrovan.ViewModels.Helpers;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Size = System.Drawing.Size;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        private ServerDiscountResult ResolveServerDiscount(
            BilliardsDatabaseEntities db,
            int idTable,
            PaymentData paymentData,
            int totalGameMoney,
            int totalProductMoney,
            List<Game_Orders> gameOrders,
            List<Ouput_Orders> productOrders)
        {
            var result = new ServerDiscountResult
            {
                DiscountGame = paymentData.Discount_Game,
                DiscountProduct = paymentData.Discount_Product
            };

            try
            {
                if (paymentData.Id_Event.HasValue && paymentData.Id_Event.Value > 0)
                {
                    var ev = db.Event_Discounts.FirstOrDefault(e => e.Id == paymentData.Id_Event.Value);
                    if (ev != null)
                    {
                        var request = new DiscountEventRequest
                        {
                            Id_Table = idTable,
                            Id_Event = ev.Id,
                            List_Id_Game = gameOrders.Select(g => g.Id).ToList(),
                            List_Id_Product = productOrders.Select(p => p.Id).ToList()
                        };
                        var ctx = request.ToDiscountContext(db, ev);
                        var r = EventDiscountStrategyFactory.GetStrategy(ev.Event_Type ?? 0).Calculate(ctx);
                        result.DiscountGame = Math.Min(r.Discount, totalGameMoney);
                        result.DiscountProduct = Math.Min(r.DiscountProduct, totalProductMoney);
                        result.UpPriceGame = r.Total_Up_Price_Game;
                        result.UpPriceProduct = r.Total_Up_Price_Product;
                        result.ProductLineDiscounts = r.ProductLineDiscounts;

                        if (result.DiscountGame != paymentData.Discount_Game ||
                            result.DiscountProduct != paymentData.Discount_Product)
                        {
                            Console.WriteLine(
                                $"[Payment] ⚠️ Event {ev.Id}: giảm giá WPF ({result.DiscountGame:N0}/{result.DiscountProduct:N0}) " +
                                $"khác app ({paymentData.Discount_Game:N0}/{paymentData.Discount_Product:N0}) → dùng số của WPF");
                        }
                    }
                }
                else if (paymentData.Id_Customer.HasValue && paymentData.Id_Customer.Value > 0)
                {
                    int idCustomer = paymentData.Id_Customer.Value;
                    var customer = db.Customers.FirstOrDefault(c => c.Id == idCustomer);
                    if (customer != null)
                    {
                        var request = new DiscountCustomerRequest
                        {
                            Id_Table = idTable,
                            Id_Customer = idCustomer,
                            List_Id_Game = gameOrders.Select(g => g.Id).ToList(),
                            List_Id_Product = productOrders.Select(p => p.Id).ToList()
                        };
                        var calculationTrace = new Dictionary<int, int>();
                        var r = CalculateCustomerDiscount(db, request, customer, calculationTrace);
                        result.DiscountGame = Math.Min(r.Discount_Game, totalGameMoney);
                        result.DiscountProduct = Math.Min(r.Discount_Product, totalProductMoney);
                        result.ProductLineDiscounts = calculationTrace;

                        if (result.DiscountGame != paymentData.Discount_Game ||
                            result.DiscountProduct != paymentData.Discount_Product)
                        {
                            Console.WriteLine(
                                $"[Payment] ⚠️ Khách {idCustomer}: giảm giá WPF ({result.DiscountGame:N0}/{result.DiscountProduct:N0}) " +
                                $"khác app ({paymentData.Discount_Game:N0}/{paymentData.Discount_Product:N0}) → dùng số của WPF");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Payment] ⚠️ Không tính lại được Event, giữ số liệu từ app: {ex.Message}");
            }

            return result;
        }

        private Helpers.TaxAndFeeConfig GetTaxAndFeeConfigFromDb(BilliardsDatabaseEntities db)
        {
            var clubInfo = db.Club_Info.SingleOrDefault();
            var appConfig = ConfigManager.LoadConfig();
            
            var config = new Helpers.TaxAndFeeConfig();
            config.TaxGamePercent = (int?)clubInfo?.Tax_Game ?? 0;
            config.TaxProductPercent = (int?)clubInfo?.Tax_Product ?? 0;
            config.ServiceFeeGamePercent = appConfig?.serviceFeeGame ?? 0;
            config.ServiceFeeProductPercent = appConfig?.serviceFeeProduct ?? 0;
            
            return config;
        }

        private DiscountEventResponse CalculateDiscountEvent(DiscountEventRequest request)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var discountEvent = db.Event_Discounts.FirstOrDefault(e => e.Id == request.Id_Event);
                if (discountEvent == null)
                {
                    return new DiscountEventResponse
                    {
                        Status = false,
                        Err_Content = "Event not found"
                    };
                }

                try
                {
                    var strategy = EventDiscountStrategyFactory.GetStrategy(discountEvent.Event_Type ?? 0);
                    var context = request.ToDiscountContext(db, discountEvent);
                    var result = strategy.Calculate(context);

                    // TÍNH THUẾ VÀ PHÍ DỊCH VỤ
                    var taxConfig = GetTaxAndFeeConfigFromDb(db);
                    
                    var productOrders = context.SelectedItems
                        .Where(i => i.Is_Product && !i.Is_Payment)
                        .ToList();
                    
                    // ✅ GROSS recompute from SelectedItems (DB Price_Game may be raw, not rounded).
                    int totalGameGross;
                    int totalProductGross;
                    {
                        if (discountEvent.Event_Type == 3)
                        {
                            // Event type 3: game and product gross taken from the strategy result.
                            totalGameGross = result.GameMoney;
                            totalProductGross = result.ProductMoney;
                        }
                        else
                        {
                            // Other types: sum from SelectedItems and round the game total up
                            totalGameGross = DetailTableNewVersionViewModel.RoundUpToThousand(
                                context.SelectedItems
                                    .Where(i => !i.Is_Product && i.Game_Order_Item != null)
                                    .Sum(i => i.Game_Order_Item.Price_Game ?? 0));
                            totalProductGross = context.SelectedItems
                                .Where(i => i.Is_Product && i.Output_Order_Item != null)
                                .Sum(i => i.Output_Order_Item.Product_Price ?? 0);
                        }
                    }

                    int actualDiscountGame = Math.Min(result.Discount, totalGameGross);
                    int actualDiscountProduct = Math.Min(result.DiscountProduct, totalProductGross);
                    
                    var taxAndFee = BillingHelper.CalculateTaxAndServiceFee(
                        totalGameGross,
                        totalProductGross,
                        actualDiscountGame,
                        actualDiscountProduct,
                        taxConfig,
                        productOrders,
                        result.ProductLineDiscounts,
                        result.Total_Up_Price_Game,
                        result.Total_Up_Price_Product);
                    
                    int calculatedMoney = BillingHelper.CalculateFinalTotal(
                        totalGameGross,
                        totalProductGross,
                        actualDiscountGame,
                        actualDiscountProduct,
                        taxAndFee.TotalSurcharge,
                        taxAndFee.TotalTax);
                    
                    var response = new DiscountEventResponse
                    {
                        Status = true,
                        Err_Content = "",
                        Event_Name = discountEvent.Event_Name,
                        Event_Type = discountEvent.Event_Type ?? 0,
                        Total_Game_Money = totalGameGross,
                        Total_Product_Money = totalProductGross,
                        Discount_Game = actualDiscountGame,
                        Discount_Product = actualDiscountProduct,
                        Up_Price_Game_Money = result.Total_Up_Price_Game + result.Total_Up_Price_Product,
                        Up_Price_Game = result.Total_Up_Price_Game,
                        Up_Price_Product = result.Total_Up_Price_Product,
                        
                        // THUẾ VÀ PHÍ DỊCH VỤ
                        Service_Fee_Game = taxAndFee.ServiceFeeGame,
                        Service_Fee_Product = taxAndFee.ServiceFeeProduct,
                        Total_Service_Fee = taxAndFee.TotalServiceFee,
                        Tax_Game = taxAndFee.TaxGame,
                        Tax_Product = taxAndFee.TaxProduct,
                        Total_Tax = taxAndFee.TotalTax,
                        Total_Money = calculatedMoney
                    };

                    return response;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CalculateDiscountEvent] Error: {ex.Message}");
                    return new DiscountEventResponse
                    {
                        Status = false,
                        Err_Content = $"Calculation error: {ex.Message}"
                    };
                }
            }
        }

        private async Task SendDiscountEventResponse(string myNickName, bool status, string errorContent = "")
        {
            var response = new DiscountEventResponse
            {
                NickName = _nickname,
                My_NickName = myNickName,
                Room = _room,
                Prop = "discountEvent",
                Status = status,
                Err_Content = errorContent
            };

            await EmitWpfAsync(response);
        }

#if DUPLICATE_MEMBER
        private async Task HandleAddProduct(Received_Data rs)
        {
            try
            {
                // Kiểm tra dữ liệu
                if (rs.List_Ouput_Order == null || rs.List_Ouput_Order.Count == 0)
                {
                    var errorEmitTask = EmitWpfAsync(new Received_Data
                    {
                        NickName = _nickname,
                        My_NickName = rs.NickName,
                        Room = _room,
                        Prop = "addproduct",
                        Status = false,
                        Err_Content = "Danh sách gọi đồ trống."
                    });
                    return;
                }

                Task.Run(async () =>
                {
                    decimal approvedTotal = 0m;
                    try
                    {
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            var result = AddOrderProducts.Handle(db, rs.List_Ouput_Order);
                            if (!result.ok)
                            {
                                var errEmit = EmitWpfAsync(new Received_Data
                                {
                                    NickName = _nickname,
                                    My_NickName = rs.NickName,
                                    Room = _room,
                                    Prop = "addproduct",
                                    Status = false,
                                    Err_Content = result.err
                                });
                                return;
                            }

                            approvedTotal = result.approvedTotal;
                        }

                        await EmitWpfAsync(new Received_Data
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Room = _room,
                            Prop = "addproduct",
                            Status = true,
                            Err_Content = ""
                        });
                    }
                    catch (Exception ex)
                    {
                        // Lỗi nội bộ -> ở Status:false
                        var taskError3 = EmitWpfAsync(new Received_Data
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Room = _room,
                            Prop = "addproduct",
                            Status = false,
                            Err_Content = "Lỗi : " + ex.Message
                        });
                        return;
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HandleAddProduct] Error: {ex.Message}");
            }
        }

        private async Task PrintProductReceipts(
            BilliardsDatabaseEntities db,
            List<Ouput_Orders> listProductBar,
            List<Ouput_Orders> listProductKitchen,
            List<Ouput_Orders> listProductCall,
            List<Ouput_Orders> listProductCash,
            List<Ouput_Orders> listProductBarAndCash,
            List<Ouput_Orders> listProductKitchenAndCash,
            int idTable,
            string tableName,
            string printerName)
        {
            await PrinterJobRunner.RunAsync(async () =>
            {
                try
                {
                    await Task.Run(async () =>
                    {
                        var a4OutputFolder = AppPaths.OutputFolder;
                        var config = ConfigManager.LoadConfig();

                        for (int copy = 1; copy <= 2; copy++)
                        {
                            // Gọi Bar
                            try
                            {
                                if (listProductBar != null && listProductBar.Count > 0)
                                {
                                    bool shouldPrint = (copy == 1 && (config.isPrintQROneTime ?? false)) ||
                                                      (copy == 2 && (config.isPrintQRSecond ?? false));
                                    if (shouldPrint)
                                    {
                                        var productGroups = listProductBar.GroupBy(p => p.Product_Name);
                                        foreach (var group in productGroups)
                                        {
                                            string productName = group.Key;
                                            int totalQty = group.Sum(p => p.Product_Quantity ?? 0);
                                            await PrinterHelpers.PrintOrderBar(a4OutputFolder, printerName, config.pageWidth, tableName, productName, totalQty);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { Console.WriteLine("Lỗi Gọi Bar: " + ex.Message); }

                            // Gọi Bếp
                            try
                            {
                                if (listProductKitchen != null && listProductKitchen.Count > 0)
                                {
                                    bool shouldPrint = (copy == 1 && (config.isPrintQROneTime ?? false)) ||
                                                      (copy == 2 && (config.isPrintQRSecond ?? false));
                                    if (shouldPrint)
                                    {
                                        var productGroups = listProductKitchen.GroupBy(p => p.Product_Name);
                                        foreach (var group in productGroups)
                                        {
                                            string productName = group.Key;
                                            int totalQty = group.Sum(p => p.Product_Quantity ?? 0);
                                            await PrinterHelpers.PrintKitchenOrder(a4OutputFolder, printerName, config.pageWidth, tableName, productName, totalQty);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { Console.WriteLine("Lỗi Gọi Bếp: " + ex.Message); }

                            // Tiền Mặt
                            try
                            {
                                if (listProductCash != null && listProductCash.Count > 0)
                                {
                                    bool shouldPrint = (copy == 1 && (config.isPrintQROneTime ?? false)) ||
                                                      (copy == 2 && (config.isPrintQRSecond ?? false));
                                    if (shouldPrint)
                                    {
                                        var productGroups = listProductCash.GroupBy(p => p.Product_Name);
                                        foreach (var group in productGroups)
                                        {
                                            string productName = group.Key;
                                            int totalQty = group.Sum(p => p.Product_Quantity ?? 0);
                                            await PrinterHelpers.PrintOrderCash(
                                                a4OutputFolder, printerName, config.pageWidth,
                                                config.isPrintToA4PaymentCash ?? false, config.isPrintToA4PaymentMomo ?? false,
                                                config.isPrintToA4PaymentBank ?? false, config.isPrintToA4HideQR ?? false,
                                                tableName, productName, totalQty, config.Qr_Link_Image, config.Qr_Content);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { Console.WriteLine("Lỗi Tiền Mặt: " + ex.Message); }

                            // Bar và Tiền Mặt
                            try
                            {
                                if (listProductBarAndCash != null && listProductBarAndCash.Count > 0)
                                {
                                    bool shouldPrint = (copy == 1 && (config.isPrintQROneTime ?? false)) ||
                                                      (copy == 2 && (config.isPrintQRSecond ?? false));
                                    if (shouldPrint)
                                    {
                                        var productGroups = listProductBarAndCash.GroupBy(p => p.Product_Name);
                                        foreach (var group in productGroups)
                                        {
                                            string productName = group.Key;
                                            int totalQty = group.Sum(p => p.Product_Quantity ?? 0);
                                            await PrinterHelpers.PrintOrderBarAndCash(
                                                a4OutputFolder, printerName, config.pageWidth,config.isPrintToA4PaymentCash ?? false, config.isPrintToA4PaymentMomo ?? false,
                                                config.isPrintToA4PaymentBank ?? false, config.isPrintToA4HideQR ?? false,
                                                tableName, productName, totalQty, config.Qr_Link_Image, config.Qr_Content);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { Console.WriteLine("Lỗi Bar + Tiền Mặt: " + ex.Message); }

                            // Bếp và Tiền Mặt
                            try
                            {
                                if (listProductKitchenAndCash != null && listProductKitchenAndCash.Count > 0)
                                {
                                    bool shouldPrint = (copy == 1 && (config.isPrintQROneTime ?? false)) ||
                                                      (copy == 2 && (config.isPrintQRSecond ?? false));
                                    if (shouldPrint)
                                    {
                                        var productGroups = listProductKitchenAndCash.GroupBy(p => p.Product_Name);
                                        foreach (var group in productGroups)
                                        {
                                            string productName = group.Key;
                                            int totalQty = group.Sum(p => p.Product_Quantity ?? 0);
                                            await PrinterHelpers.PrintOrderKitchenAndCash(
                                                a4OutputFolder, printerName, config.pageWidth,config.isPrintToA4PaymentCash ?? false, config.isPrintToA4PaymentMomo ?? false,
                                                config.isPrintToA4PaymentBank ?? false, config.isPrintToA4HideQR ?? false,
                                                tableName, productName, totalQty, config.Qr_Link_Image, config.Qr_Content);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { Console.WriteLine("Lỗi Bếp + Tiền Mặt: " + ex.Message); }

                            if (config.isPageTwoEnabled == false) break;
                        }
                    });
                    await Task.Delay(3000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PrintProductReceipts] Error: {ex.Message}");
                }
            });
        }
#endif

#if DUPLICATE_MEMBER // the payment job stands fuller in SocketManager.CheckoutCommand.cs ReceiveCheckoutCommandAsync, which the router calls
        private async Task HandlePaymentTable(Received_Data rs)
        {
            var idTable = Convert.ToInt32(rs.Id_Table);
            
            // ✅ CRITICAL FIX: Lấy table lock TRƯỚC khi Dispatcher.Invoke
            // Điều này ngăn THẬT SỰ nhiều thread enter database operation cùng lúc
            var tableLock = PaymentLockManager.GetTableLock(idTable);
            SemaphoreSlim customerLock = null;
            bool tableLockAcquired = false;
            bool customerLockAcquired = false;
            
            try
            {
                // Step 1: Acquire table lock (timeout 30 seconds)
                tableLockAcquired = await tableLock.WaitAsync(TimeSpan.FromSeconds(30));
                if (!tableLockAcquired)
                {
                    Console.WriteLine($"[Payment] ❌ TIMEOUT - Bàn {idTable} đang được thanh toán");
                    await SendPaymentFailure(rs.NickName, "Bàn đang được thanh toán, vui lòng thử lại");
                    return;
                }
                
                Console.WriteLine($"[Payment] 🔒 TABLE LOCK acquired cho bàn {idTable}");
                
                // Step 2: Bây giờ mới Dispatcher.Invoke (toàn bộ logic sẽ chạy trong dispatcher thread)
                // Lock đã được lấy bên ngoài nên sẽ tin cậy rằng chỉ 1 thread ở đây
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        Console.WriteLine($"[Payment] HandlePaymentTable START - Bàn {idTable}");
                
                var paymentData = rs.Payment;
                var checkoutItem = rs.Checkout;
                
                // === INSERT VÀO DEPENDENCY QUEUE ===
                
                // Step 3.1: Populate Customer data nếu có
                Lorrovan.Models.Customer customer = null;
                if (paymentData.Id_Customer > 0)
                {
                    using (var dbCustomer = new BilliardsDatabaseEntities())
                    {
                        var dbCust = dbCustomer.Customers.FirstOrDefault(c => c.Id == paymentData.Id_Customer);
                        if (dbCust != null)
                        {
                            customer = dbCust;
                            Console.WriteLine($"[Payment] Đã lấy Customer data từ DB: Id={customer.Id}");
                        }
                        else
                        {
                            Console.WriteLine($"[Payment] ⚠️ Không tìm thấy Customer Id={paymentData.Id_Customer} trong DB");
                        }
                    }
                }
                
                // Step 3.2: INSERT VÀO DEPENDENCY QUEUE
                // AckPrintingAsync sẽ block UNTIL tất cả dependencies (Insert, Customer, Product) complete
                var jobId = $"payment_{idTable}_{DateTime.Now:yyyyMMddHHmmssfff}";
                PrintQueueManager.Instance.AckPrintingAsync(
                    jobType: "Payment",
                    jobData: new { 
                        IdTable = idTable, 
                        CheckoutItem = checkoutItem, 
                        PaymentData = paymentData 
                    },
                    tableName: paymentData.Table_Name ?? "Unknown",
                    jobId: jobId,
                    addInsertDependency: true,
                    idCustomer: paymentData.Id_Customer > 0 ? paymentData.Id_Customer : null,
                    customer: customer  // ← CRITICAL: Pass actual Customer data
                );
                Console.WriteLine($"[Payment] v {jobId} đã inserted vào DEPENDENCY QUEUE");
                
                // Acknowledge rằng Payment job đã được nhận
                // (Actual INSERT + Print sẽ xảy ra khi Insert dependency completes)
                await SendPaymentSuccess(
                    rs.NickName,
                    $"✓ Thanh toán bàn {paymentData.Table_Name} đã tiếp nhận, đang xử lý...",
                    long.MinValue,
                    paymentData.Discount_Game,
                    paymentData.Discount_Product,
                    paymentData.Total_Money,
                    paymentData.Id_Customer.GetValueOrDefault(),
                    "" // clubHotline sẽ được xử lý bởi print job
                );
                
                Console.WriteLine($"[Payment] HandlePaymentTable COMPLETED (Job queued) - Bàn {idTable}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Payment] ❌ ERROR: {ex.Message}\n{ex.StackTrace}");
                        await SendPaymentFailure(rs.NickName, $"Lỗi: {ex.Message}");
                    }
                });  // END Dispatcher.Invoke
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Payment] ❌ FATAL ERROR: {ex.Message}\n{ex.StackTrace}");
                await SendPaymentFailure(rs.NickName, $"Lỗi: {ex.Message}");
            }
            finally
            {
                // Release BOTH locks
                if (customerLockAcquired && customerLock != null)
                {
                    try 
                    { 
                        customerLock.Release();
                        Console.WriteLine($"[Payment] 🔓 CUSTOMER LOCK released");
                    } 
                    catch (System.Threading.SemaphoreFullException)
                    {
                        Console.WriteLine("[Payment] ⚠️ Customer lock already released");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Payment] ⚠️ Error releasing customer lock: {ex.Message}");
                    }
                }
                
                if (tableLockAcquired)
                {
                    try 
                    { 
                        tableLock.Release();
                        Console.WriteLine($"[Payment] 🔓 TABLE LOCK released cho bàn {idTable}");
                    } 
                    catch (System.Threading.SemaphoreFullException)
                    {
                        Console.WriteLine("[Payment] ⚠️ Table lock already released");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Payment] ⚠️ Error releasing table lock: {ex.Message}");
                    }
                }
            }
        }
#endif
        /// <summary>
        /// Create electronic invoice from payment data with tax and service fee breakdown
        /// </summary>
        private async Task CreateElectronicInvoiceFromPayment(
            int checkoutId,
            string invoiceId,
            int idTable,
            int? idCustomer,
            int? idEvent,
            List<Game_Orders> gameOrders,
            List<Ouput_Orders> productOrders,
            int discountGame,
            int discountProduct,
            int totalMoney,
            Helpers.TaxAndFeeResult taxAndFee,
            string typePaid,
            int idStaff,
            Lorrovan.Models.Accumulate accumulate)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    Console.WriteLine("[CreateElectronicInvoiceFromPayment] ══════ START ══════");

                    // 1. Verify POS VAT is enabled
                    var config = ConfigManager.LoadConfig();
                    if (config == null || !config.isPOSVAT)
                    {
                        Console.WriteLine("[CreateElectronicInvoiceFromPayment] ⚠️ isPOSVAT is disabled, skipping invoice creation");
                        return;
                    }

                    // 🔑 KEY FIX: Determine isDraft from IsSignAndPublic config
                    // If IsSignAndPublic = true → isDraft = false (create real invoice)
                    // If IsSignAndPublic = false → isDraft = true (create draft invoice only)
                    bool isDraft = true; // Default: create draft
                    if (config.isSignAndPublic == false)
                    {
                        isDraft = true;
                    }
                    else
                    {
                        isDraft = false;
                    }

                    // 2. Get club info for company name
                    var clubInfo = db.Club_Info.FirstOrDefault();
                    string clubName = clubInfo?.Club_Name ?? "Billiards Club";
                    // ✅ USE CLUB TAX CODE from config - This is YOUR TAX ID for invoicing
                    // Config contains the correct tax code for this billiard club
                    string taxCode = config.EasyInvoice_TaxCode ?? clubInfo?.Club_Hotline ?? "";
                    
                    Console.WriteLine($"[CreateElectronicInvoiceFromPayment] Club: {clubName}, TaxCode: {taxCode}");

                    // 3. Get customer info
                    Lorrovan.Models.Customer customer = null;
                    string customerName = "Bán cho người tiêu dùng";
                    string customerPhone = "";
                    string customerTaxCode = "";
                    string customerAddress = "";
                    string customerEmail = "";

                    if (idCustomer.HasValue)
                    {
                        customer = db.Customers.FirstOrDefault(c => c.Id == idCustomer.Value);
                        if (customer != null)
                        {
                            customerName = customer.Real_Name ?? "Bán cho người tiêu dùng";
                            customerPhone = customer.Number_Phone ?? "";
                        }
                    }

                    Console.WriteLine($"[CreateElectronicInvoiceFromPayment] Customer: {customerName}, Phone: {customerPhone}");

                    // 4. Get event info
                    Lorrovan.Models.Event_Discounts eventDiscount = null;
                    if (idEvent.HasValue)
                        eventDiscount = db.Event_Discounts.FirstOrDefault(e => e.Id == idEvent.Value);

                    // 5. BUILD INVOICE ITEMS THROUGH ONE TESTED ENGINE.
                    // ✅ Round game gross up - matches Service_Fee_Game/Tax_Game calc basis
                    var taxConfigInvoice = GetTaxAndFeeConfigFromDb(db);
                    int gameGross = DetailTableNewVersionViewModel.RoundUpToThousand(gameOrders.Sum(g => g.Price_Game.Value));
                    var gameInput = new InvoiceGameInput
                    {
                        Ids = gameOrders.Select(g => g.Id).ToList(),
                        TotalMinutes = gameOrders.Sum(g => (decimal)(g.Count_Minutes ?? 0)),
                        Gross = gameGross,
                        Discount = discountGame,
                        UpPrice = taxAndFee.UpPriceGame,
                        ServiceFee = taxAndFee.ServiceFeeGame,
                        Vat = taxAndFee.TaxGame,
                        VatRate = taxConfigInvoice.TaxGamePercent
                    };

                    var productIdsForNames = productOrders
                        .Where(p => p.Id_Product.HasValue)
                        .Select(p => p.Id_Product.Value)
                        .Distinct()
                        .ToList();
                    var categoryLookup = db.Product_Categorys
                        .AsNoTracking()
                        .Where(pc => productIdsForNames.Contains(pc.Id))
                        .ToList()
                        .ToDictionary(pc => pc.Id);
                    var orderById = productOrders.ToDictionary(p => p.Id);

                    var productInputs = new List<InvoiceProductInput>();
                    foreach (var line in taxAndFee.ProductLines)
                    {
                        if (!orderById.TryGetValue(line.Key, out var order))
                            continue;

                        categoryLookup.TryGetValue(line.ProductId, out var category);
                        productInputs.Add(new InvoiceProductInput
                        {
                            Id = order.Id,
                            ProductId = line.ProductId,
                            Name = category?.Vn_Product_Name ?? order.Product_Name,
                            Unit = category?.Unit_Product,
                            Quantity = order.Product_Quantity ?? 0,
                            Line = line
                        });
                    }

                    var invoiceItems = InvoiceItemBuilder.Build(gameInput, productInputs, totalMoney);

                    if (invoiceItems.Count == 0)
                    {
                        Console.WriteLine("[CreateElectronicInvoiceFromPayment] ⚠️ No items to invoice");
                        return;
                    }
                    
                    // Log invoice summary
                    decimal invoiceTotalBeforeTax = invoiceItems.Sum(i => i.Total);
                    decimal invoiceTotalTax = invoiceItems.Sum(i => i.VATAmount);
                    decimal invoiceTotalAfterTax = invoiceItems.Sum(i => i.Amount);
                    Console.WriteLine($"[CreateElectronicInvoiceFromPayment] Invoice Total: {invoiceTotalBeforeTax:N0}đ + {invoiceTotalTax:N0}đ (VAT) = {invoiceTotalAfterTax:N0}đ");

                    Console.WriteLine("[CreateElectronicInvoiceFromPayment] Calling EasyInvoiceHelper...");
                    
                    // 6. Create invoice using EasyInvoiceHelper
                    // ✅ USING isDraft determined from IsSignAndPublic config
                    // ✅ Pass accumulate to record points + balance on invoice
                    int totalDiscountAmount = discountGame + discountProduct;
                    string paymentMethod = "TM/CK"; // Default payment method
                    
                    await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                        listInvoice: invoiceItems,
                        customerName: customerName,
                        customerTaxCode: customerTaxCode,
                        customerAddress: customerAddress,
                        customerPhone: customerPhone,
                        customerEmail: customerEmail,
                        isDraft: isDraft,  // ✅ From IsSignAndPublic config
                        paymentMethod: paymentMethod,
                        totalDiscountAmount: totalDiscountAmount,  // Total discount applied
                        Acc_Item: accumulate
                    );

                    Console.WriteLine("[CreateElectronicInvoiceFromPayment] ══════ END ══════");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CreateElectronicInvoiceFromPayment] ❌ ERROR: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
