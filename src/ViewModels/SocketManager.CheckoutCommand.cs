/*
 * Handles a checkout command from the mobile app for one table. It serializes work per customer
 * with a semaphore and loads the table's unpaid game and product orders. It replaces the client's
 * discounts with server-resolved ones and recomputes tax, fees and the final total through
 * BillingHelper. It then marks the orders paid and writes one Accumulate record inside a
 * serializable transaction. After commit it may create an electronic invoice, then notifies,
 * refreshes the table, prints in the background and emits a paymenttable result, while failures
 * are reported back to the sender through SendPaymentFailure.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.Helpers; // ← MỚI: Import TaxAndFeeConfig, TaxAndFeeResult
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SocketIOClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using WebSocketSharp;


namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        #region Service Payment Manager

        /// <summary>
        /// Xử lý lệnh thanh toán từ mobile app
        /// </summary>
        /// <param name="rs">Dữ liệu thô từ server</param>
        /// <param name="idTable">Bàn cần thanh toán</param>
        public async void ReceiveCheckoutCommandAsync(Received_Data rs, int idTable)
        {
            // The whole checkout runs on a pool thread, and because the method is async void the
            // caller cannot await it, so the catch inside this lambda is what turns errors into a
            // SendPaymentFailure reply.
            await Task.Run(async () =>
            {
                // ✅ CUSTOMER LOCK
                SemaphoreSlim customerLock = null;
                // Records whether WaitAsync succeeded; the finally block releases the semaphore
                // only when this is true, so a timed-out wait never releases a slot it does not
                // hold.
                bool customerLockAcquired = false;

                try
                {
                    using (var localDbContext = new BilliardsDatabaseEntities())
                    {
                        // rs.Data is turned back into text and parsed as PaymentData; a null Data
                        // or malformed JSON throws here and lands in the outer catch.
                        var paymentData = JsonConvert.DeserializeObject<PaymentData>(rs.Data.ToString());

                        // A customer with no id, or an id of 0 or less, skips locking entirely, so
                        // such payments never wait.
                        if (paymentData.Id_Customer.HasValue && paymentData.Id_Customer.Value > 0)
                        {
                            customerLock = PaymentLockManager.GetCustomerLock(paymentData.Id_Customer.Value);

                            // Waits up to 10 seconds for another checkout of the same customer; on
                            // timeout the payment still goes ahead and the false flag is passed to
                            // CreateAccumulateRecordFixed below.
                            customerLockAcquired = await customerLock.WaitAsync(TimeSpan.FromSeconds(10));

                            if (!customerLockAcquired)
                            {
                                Console.WriteLine($"[Payment] ⚠️ TIMEOUT - Customer {paymentData.Id_Customer} đang xử lý");
                                Console.WriteLine($"[Payment] → Tiếp tục thanh toán KHÔNG CẬP NHẬT A_Current");
                            }
                            else
                            {
                                Console.WriteLine($"[Payment] 🔒 CUSTOMER LOCK acquired #{paymentData.Id_Customer}");
                            }
                        }

                        // ===== BƯỚC 1: LẤY DỮ LIỆU CHƯA THANH TOÁN =====
                        var listGameOrders = localDbContext.Game_Orders.Where(c => c.Paid_Date == null && c.End_Time != null && c.Id_Table == idTable).OrderByDescending(c => c.Created_Date).ToList();
                        // Only product lines with a positive quantity are billed, and game orders
                        // need an End_Time, so a game still running on the table is left out of
                        // this bill.
                        var listProductOrders = localDbContext.Ouput_Orders.Where(c => c.Id_Table == idTable && c.Paid_Date == null && c.Product_Quantity != null && c.Product_Quantity > 0).OrderByDescending(c => c.Created_Date).ToList();

                        // Kiểm tra lại lần cuối (tránh double payment)
                        if ((listGameOrders.Count == 0) && (listProductOrders.Count == 0))
                        {
                            // Reached when both queries come back empty, for example a second
                            // checkout for a table the first one already paid; the finally block
                            // still releases the customer lock after this return.
                            Console.WriteLine($"[Payment] ⚠️ Bàn {idTable} đã thanh toán (double check)");
                            await SendPaymentFailure(rs.NickName, "Bàn đã được thanh toán");
                            return;
                        }

                        // Strips the -app-flutter suffix from the sender's nickname to get the
                        // account name; if no user has that Account, the staff id stays at the
                        // default 1000.
                        string appIdUser = rs.NickName.Replace("-app-flutter", "");
                        int idStaff = 1000;

                        var user = localDbContext.Users.FirstOrDefault(c => c.Account == appIdUser);
                        if (user != null)
                        {
                            idStaff = user.Id;
                        }

                        var paymentSummary = CalculatePaymentSummary(listGameOrders, listProductOrders);
                        var taxAndFeeConfig = GetTaxAndFeeConfigFromDb(localDbContext);
                        // Only product orders are wrapped for the tax/fee helper, each with its
                        // Product_Price as Total_Price; every unpaid product order needs a price,
                        // since .Value on a null price throws.
                        var combinedOrders = listProductOrders.Select(p => new Game_And_Product_Orders()
                        {
                            Id = p.Id,
                            Is_Product = true,
                            Is_Payment = false,
                            Total_Price = p.Product_Price.Value,
                            Output_Order_Item = p
                        }).ToList();

                        // === SERVER-AUTHORITATIVE DISCOUNT: áp dụng trước để phần tính
                        //     thuế/phí bên dưới dùng đúng số giảm giá đã xác thực.
                        var serverDiscount = ResolveServerDiscount(
                            localDbContext, idTable, paymentData,
                            paymentSummary.TotalGameMoney, paymentSummary.TotalProductMoney,
                            listGameOrders, listProductOrders);

                        // The client-sent discounts are overwritten with the server-resolved
                        // totals, so tax, fee and final total below are computed from these
                        // amounts rather than the app's numbers.
                        paymentData.Discount_Game = serverDiscount.DiscountGame;
                        paymentData.Discount_Product = serverDiscount.DiscountProduct;

                        // Besides the totals, this receives the per-line product discounts and the
                        // game/product up-price amounts from ResolveServerDiscount; its
                        // TotalSurcharge and TotalTax feed CalculateFinalTotal next.
                        var taxAndFeeResult = Helpers.BillingHelper.CalculateTaxAndServiceFee(
                            paymentSummary.TotalGameMoney,
                            paymentSummary.TotalProductMoney,
                            paymentData.Discount_Game,    // ← bây giờ đã là tổng server-validated
                            paymentData.Discount_Product,
                            taxAndFeeConfig,
                            combinedOrders,
                            serverDiscount.ProductLineDiscounts,
                            serverDiscount.UpPriceGame,
                            serverDiscount.UpPriceProduct);

                        // Tính lại final total từ waterfall
                        int computedTotal = Helpers.BillingHelper.CalculateFinalTotal(
                            paymentSummary.TotalGameMoney,
                            paymentSummary.TotalProductMoney,
                            paymentData.Discount_Game,
                            paymentData.Discount_Product,
                            taxAndFeeResult.TotalSurcharge,
                            taxAndFeeResult.TotalTax);

                        // Ghi đè Total_Game bằng tổng WPF đã tính khi chênh lệch quá 1000đ
                        int diff = Math.Abs(computedTotal - paymentData.Total_Game);
                        // The app's Total_Game is kept when it is within 1000đ of the computed
                        // total: computed 250,000 against app 250,800 gives diff 800 and no
                        // change, while app 251,500 gives diff 1,500 and Total_Game becomes
                        // 250,000. The record, invoice and print are given computedTotal in either
                        // case.
                        if (diff > 1000)
                        {
                            Console.WriteLine($"[Payment] ⚠️ CHÊNH LỆCH: WPF={computedTotal:N0}đ vs App={paymentData.Total_Game:N0}đ (diff={diff:N0}đ)");
                            // Ghi đè để Metadata in ra đúng số WPF đã tính
                            paymentData.Total_Game = computedTotal;
                        }

                        // These are filled only after the Accumulate row is saved and are read
                        // after the transaction block, so their defaults (0, false, null) mean
                        // nothing was recorded.
                        int checkoutId = 0;
                        bool isSaveAccumulate = false;
                        List<Game_Orders> savedGameOrders = null;
                        List<Ouput_Orders> savedProductOrders = null;
                        int finalTotal = 0;
                        Helpers.TaxAndFeeResult finalTaxAndFee = null;

                        // ===== BƯỚC 3: TRANSACTION DATABASE =====
                        using (var transaction = localDbContext.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                        {
                            // Marking orders paid and inserting the Accumulate row share one
                            // serializable transaction, so a failure before Commit undoes both
                            // together.
                            try
                            {
                                // 1. Cập nhật trạng thái Game Orders
                                UpdateGameOrdersPaidStatus(listGameOrders, paymentData.Id_Customer?.ToString(), idStaff, localDbContext);

                                // 2. Cập nhật trạng thái Product Orders
                                UpdateProductOrdersPaidStatus(listProductOrders, paymentData.Id_Customer, idStaff, localDbContext);

                                // Persists the paid status first; the Accumulate insert below runs
                                // in the same transaction, so a later rollback still undoes these
                                // updates.
                                localDbContext.SaveChanges();

                                // When the summary holds no game or product ids, nothing is
                                // recorded and the paid-status updates just saved are rolled back
                                // in the else branch.
                                if (paymentSummary.ListIdGame.Count > 0 || paymentSummary.ListIdProduct.Count > 0)
                                {
                                    // 3. Tạo Accumulate Record (tổng hợp tất cả)
                                    var accumulateItem = CreateAccumulateRecordFixed(
                                        localDbContext, idTable, paymentData, idStaff,
                                        paymentSummary, taxAndFeeResult, computedTotal, customerLockAcquired);
                                    localDbContext.Accumulates.Add(accumulateItem);
                                    // This save populates accumulateItem.Id, which becomes the
                                    // checkout id used by the invoice, notification, print and
                                    // emitted result.
                                    localDbContext.SaveChanges();
                                    checkoutId = accumulateItem.Id;

                                    isSaveAccumulate = true;
                                    // Copies of the order lists are handed to the background print
                                    // task further down, which runs on its own after this method's
                                    // work has moved on.
                                    savedGameOrders = listGameOrders.ToList();
                                    savedProductOrders = listProductOrders.ToList();
                                    finalTotal = computedTotal;
                                    finalTaxAndFee = taxAndFeeResult;

                                    // Committed before the electronic invoice step, so the payment
                                    // and Accumulate row are already stored when the invoice is
                                    // attempted.
                                    transaction.Commit();

                                    var config = ConfigManager.LoadConfig();
                                    var typePaid = paymentData.isCash ? "Tiền Mặt" : "Chuyển Khoản";

                                    // The electronic invoice is attempted only when a config is
                                    // loaded and isPOSVAT is set; it is awaited, so the
                                    // notification, print and table result wait for it.
                                    if (config != null && config.isPOSVAT)
                                    {
                                        Console.WriteLine("[Payment] 📄 isPOSVAT enabled - Creating electronic invoice...");
                                        await CreateElectronicInvoiceFromPayment(checkoutId, checkoutId.ToString(), idTable, paymentData.Id_Customer, paymentData.Id_Event,
                                            listGameOrders, listProductOrders, paymentData.Discount_Game, paymentData.Discount_Product, computedTotal,
                                            taxAndFeeResult, typePaid, idStaff, accumulateItem);
                                    }

                                    // ✅ LOG PAYMENT SUMMARY
                                    Console.WriteLine("========================================");
                                    Console.WriteLine($"[PAYMENT] ✅ Bàn {idTable} - Hóa đơn #{checkoutId}");
                                    Console.WriteLine($"  Game: {paymentSummary.TotalGameMoney:N0}đ");
                                    Console.WriteLine($"  Product: {paymentSummary.TotalProductMoney:N0}đ");
                                    Console.WriteLine($"  Discount: -{paymentData.Discount_Game:N0}đ / -{paymentData.Discount_Product:N0}đ");
                                    Console.WriteLine($"  Service Fee: {taxAndFeeResult.TotalServiceFee:N0}đ");
                                    Console.WriteLine($"  Tax: {taxAndFeeResult.TotalTax:N0}đ");
                                    Console.WriteLine($"  TỔNG: {computedTotal:N0}đ");
                                    if (paymentData.Id_Customer.HasValue)
                                    {
                                        // The lock state is logged only for customers with an id;
                                        // Skipped means the 10-second wait timed out.
                                        Console.WriteLine($"  Customer Lock: " +
                                            (customerLockAcquired ? "✅ Acquired" : "⚠️ Skipped"));
                                    }
                                    Console.WriteLine("========================================");
                                }
                                else
                                {
                                    transaction.Rollback();
                                    Console.WriteLine("[Payment] ⚠️ Không có gì để thanh toán");
                                }
                            }
                            catch (DbUpdateConcurrencyException ex)
                            {
                                // A concurrency conflict undoes the whole transaction and asks the
                                // sender to retry; returning skips the post-payment steps and the
                                // table result, while finally still releases the lock.
                                transaction.Rollback();
                                Console.WriteLine($"[Payment] ❌ CONCURRENCY ERROR: {ex.Message}");
                                await SendPaymentFailure(rs.NickName, "Xung đột dữ liệu, vui lòng thử lại");
                                return;
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                Console.WriteLine($"[Payment] ❌ TRANSACTION ROLLBACK: {ex.Message}");
                                // Other errors are rethrown after rollback so the outer catch
                                // sends their message to the sender.
                                throw;
                            }
                        }

                        // ===== BƯỚC 6: PHÁT SỰ KIỆN SAU KHI THANH TOÁN =====
                        if (isSaveAccumulate)
                        {
                            // Send notification
                            try
                            {
                                // Errors from the table lookup or the notification are swallowed
                                // so they cannot block the refresh, print or result that follow; a
                                // missing table is named Unknown.
                                var table = localDbContext.Tables.Where(c => c.Id == idTable).FirstOrDefault();
                                string tableName = table != null ? table.Vn_Table_Name : "Unknown";
                                await SendFirebaseNotification(
                                    NotificationType.TablePaid,
                                    idTable,
                                    tableName,
                                    rs.NickName.Replace("-app-flutter", ""),
                                    new Dictionary<string, object>
                                    {
                                        { "TotalMoney", finalTotal },
                                        { "CheckoutId", checkoutId }
                                    });
                            }
                            catch (Exception ex)
                            {
                                // ignore notification failures
                            }

                            HomePageMVVM2025.Instance.RefreshTableDatabase(idTable);

                            var typePaid = paymentData.isCash ? "Tiền Mặt" : "Chuyển Khoản";

                            // Printing is fire-and-forget: its errors reach only debug output and
                            // it does not delay the result emitted below.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await PrintCheckoutInvoiceAsync(rs.NickName.Replace("-app-flutter", ""), checkoutId.ToString(),
                                        typePaid, idTable, paymentData.Id_Customer, paymentData.Id_Event, savedGameOrders, savedProductOrders,
                                        finalTotal, paymentData.Discount_Game, paymentData.Discount_Product, finalTaxAndFee);
                                    System.Diagnostics.Debug.WriteLine($"[Payment] Print thành công #{checkoutId}");
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[Payment] ❌ Print: {ex.Message}");
                                }
                            });
                        }

                        // Emitted both when the payment was recorded and when the else branch
                        // rolled it back; Status carries isSaveAccumulate and Id_Checkout stays 0
                        // in the rolled-back case.
                        await EmitWpfAsync(new Payment_Table
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Id_Checkout = checkoutId,
                            Room = _room,
                            Status = isSaveAccumulate,
                            Prop = "paymenttable"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Catches errors from parsing, the queries, the billing steps, the invoice and
                    // rethrown transaction errors, replying with the exception message.
                    Console.WriteLine($"[Payment] ❌ ERROR IN UI THREAD: {ex.Message}\n{ex.StackTrace}");
                    await SendPaymentFailure(rs.NickName, "Lỗi: " + ex.Message);
                }
                finally
                {
                    if (customerLockAcquired)
                    {
                        // Runs on every exit path once the lock was acquired, including the early
                        // returns above.
                        customerLock.Release();
                    }
                }
            });
        }

        #endregion Service Payment Manager
    }
}
