/*
 * Answers socket requests for product sales and stock reports over a date range and sends each
 * result back through a guarded emit path. Each report handler parses the request payload into
 * CheckOutData and works out a date range, either as sent or through CalculateDateRange. On a
 * thread-pool task with its own database context, it builds product rows and appends ingredient
 * rows. It then stores the rows in List_Cust_Check_List_Orders and emits an InventoryData on
 * "wpf-send-data". SafeEmitAsync hands that event to EmitReplyForRequestAsync while a request
 * context is present; otherwise SafeEmitCoreAsync checks the client, serializes sends through
 * _emitLock and reports success as a bool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SocketIOClient;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        /// <summary>
        /// Only "wpf-send-data" can be redirected; any other event name always takes the core path.
        /// The redirect happens only when _requestCtx holds a value, and the caller gets back
        /// whatever the reply path returns.
        /// </summary>
        private async Task<bool> SafeEmitAsync(string eventName, object data)
        {
            var requestCtx = _requestCtx.Value;
            if (requestCtx != null && eventName == "wpf-send-data")
                return await EmitReplyForRequestAsync(requestCtx, data);
            return await SafeEmitCoreAsync(eventName, data);
        }

        /// <summary>
        /// Returns true only after EmitAsync completes. Every skip, timeout or exception is logged
        /// and turned into false instead of being thrown, so callers must check the result to know
        /// whether anything was sent.
        /// </summary>
        private async Task<bool> SafeEmitCoreAsync(string eventName, object data)
        {
            bool lockAcquired = false;
            try
            {
                // A null or cancelled token source counts as shutdown, so nothing is sent and the
                // semaphore is never touched.
                if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Cancelled, skip '{eventName}'");
                    return false;
                }
                SocketIO? currentClient;
                // Copies the client reference under _clientLock so the checks below all look at
                // one instance, even if another thread swaps the field.
                lock (_clientLock) { currentClient = client; }
                if (currentClient == null)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Client null, skip '{eventName}'");
                    return false;
                }
                if (!currentClient.Connected)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Client disconnected, skip '{eventName}'");
                    return false;
                }
                // This readiness check goes beyond Connected; either one failing skips the send
                // before any wait on the lock.
                if (!IsClientReadyToEmit(currentClient))
                {
                    System.Console.WriteLine($"[SafeEmitAsync] WebSocket not ready, skip '{eventName}'");
                    return false;
                }
                try
                {
                    // _emitLock lets one emit through at a time. WaitAsync returns false after 15
                    // seconds instead of throwing, and it throws ObjectDisposedException if the
                    // semaphore has been disposed.
                    lockAcquired = await _emitLock.WaitAsync(TimeSpan.FromSeconds(15));
                }
                catch (ObjectDisposedException)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Emit lock disposed, skip '{eventName}'");
                    return false;
                }
                if (!lockAcquired)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Timeout acquiring lock for '{eventName}'");
                    return false;
                }
                System.Console.WriteLine($"[SafeEmitAsync] Lock acquired for '{eventName}'");
                // The wait above can last up to 15 seconds, so the client is read again and
                // checked again. A client replaced or disconnected meanwhile is caught here,
                // before the send.
                lock (_clientLock) { currentClient = client; }
                if (currentClient == null || !currentClient.Connected)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Client became unavailable for '{eventName}'");
                    return false;
                }
                if (!IsClientReadyToEmit(currentClient))
                {
                    System.Console.WriteLine($"[SafeEmitAsync] WebSocket became not ready for '{eventName}'");
                    return false;
                }
                try
                {
                    // Caps the send at 10 seconds; when the token fires, the
                    // OperationCanceledException is handled by the catch further down and the call
                    // returns false.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await currentClient.EmitAsync(eventName, cts.Token, data);
                    System.Console.WriteLine($"[SafeEmitAsync] ✓ Successfully emitted '{eventName}'");
                    return true;
                }
                catch (ObjectDisposedException ex)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Client disposed for '{eventName}': {ex.Message}");
                    return false;
                }
                catch (InvalidOperationException ex)
                {
                    // The message text only picks the log line; all three branches return false.
                    if (ex.Message.Contains("Aborted"))
                    {
                        System.Console.WriteLine($"[SafeEmitAsync] WebSocket aborted for '{eventName}'");
                    }
                    else if (ex.Message.Contains("WebSocket"))
                    {
                        System.Console.WriteLine($"[SafeEmitAsync] WebSocket error for '{eventName}': {ex.Message}");
                    }
                    else
                    {
                        System.Console.WriteLine($"[SafeEmitAsync] Invalid operation for '{eventName}': {ex.Message}");
                    }
                    return false;
                }
                catch (System.Net.WebSockets.WebSocketException ex)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] WebSocket exception for '{eventName}': State={ex.WebSocketErrorCode}, {ex.Message}");
                    // Only an abort message or the InvalidState code starts a reconnect. Task.Run
                    // starts it without awaiting, so this call returns false at once and the
                    // finally block frees the lock without waiting for the reconnect.
                    if (ex.Message.Contains("Aborted") || ex.WebSocketErrorCode == System.Net.WebSockets.WebSocketError.InvalidState)
                    {
                        System.Console.WriteLine($"[SafeEmitAsync] WebSocket aborted, triggering reconnect");
                        _ = Task.Run(() => SafeReconnect());
                    }
                    return false;
                }
                catch (OperationCanceledException)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Timeout emitting '{eventName}'");
                    return false;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[SafeEmitAsync] Unexpected error for '{eventName}': {ex.GetType().Name} - {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[SafeEmitAsync] Fatal error for '{eventName}': {ex.GetType().Name} - {ex.Message}");
                return false;
            }
            finally
            {
                // Releases only when this call took the lock; releasing without a matching wait
                // would let two emits through at once. A disposed or already full semaphore is
                // ignored so the finally block cannot throw.
                if (lockAcquired)
                {
                    try
                    {
                        _emitLock?.Release();
                        System.Console.WriteLine($"[SafeEmitAsync] Lock released for '{eventName}'");
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine($"[SafeEmitAsync] Error releasing lock: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Uses the start and end dates exactly as sent, with no range adjustment. Product rows
        /// come back sorted by Sum_Ouput, and ingredient rows are appended after them in the order
        /// BuildIngredientRowsForApp returns them.
        /// </summary>
        private async System.Threading.Tasks.Task HandleGetListProductSelectedDay(Received_Data rs)
        {
            try
            {
                // The context is created, used and disposed inside the lambda, so all queries run
                // on one pool thread. Bad JSON or an unparseable date throws out of the await into
                // the catch below, and then no reply is sent.
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // rs.Data is turned back into text and parsed again as CheckOutData.
                        var cd = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());
                        // Convert.ToDateTime parses with the current culture and returns
                        // DateTime.MinValue for null.
                        DateTime start = Convert.ToDateTime(cd.Start_Date);

                        DateTime end = Convert.ToDateTime(cd.End_Date);

                        System.Console.WriteLine($"[HandleGetListProductSelectedDay] User-defined range: {start:yyyy-MM-dd HH:mm:ss} to {end:yyyy-MM-dd HH:mm:ss}");



                        var Cus_Data = BuildProductRowsForApp(db, start, end);
                        Cus_Data.AddRange(BuildIngredientRowsForApp(db, start, end));
                        System.Console.WriteLine($"[HandleGetListProductSelectedDay] Built {Cus_Data.Count} items, sorted by quantity sold");

                        // The named tuple carries the range and rows out of the pool thread so the
                        // reply can be built after the await.
                        return (StartDate: start, EndDate: end, ProductList: Cus_Data);
                    }
                });

                // Replaces the shared collection with a new instance; the same instance goes into
                // the reply below.
                List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders_App>(result.ProductList);

                // Dates are sent as DateTime.ToString() output, so their text follows the current
                // culture.
                var sendData = new InventoryData
                {
                    NickName = _nickname,
                    My_NickName = rs.NickName,
                    Start_Date = result.StartDate.ToString(),
                    End_Date = result.EndDate.ToString(),
                    List_Cust_Check_List_Orders = List_Cust_Check_List_Orders,
                    Room = _room,
                    Prop = "get_list_product_selected_day",
                    Status = true
                };

                // A failed send is only logged; nothing is retried.
                bool success = await SafeEmitAsync("wpf-send-data", sendData);
                if (success)
                {
                    System.Console.WriteLine($"[HandleGetListProductSelectedDay] ✓ Completed - Sent {List_Cust_Check_List_Orders.Count} products (sorted)");
                }
                else
                {
                    System.Console.WriteLine($"[HandleGetListProductSelectedDay] ✗ Failed to send response");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[HandleGetListProductSelectedDay] ✗ Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Same flow as the selected-day handler. The range comes from CalculateDateRange(start,
        /// end, 1, 0, month), while HandleGetListProduct passes (0, days, 0) instead.
        /// </summary>
        private async System.Threading.Tasks.Task HandleGetListProductMonth(Received_Data rs)
        {
            try
            {
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var cd = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());
                        DateTime start = Convert.ToDateTime(cd.Start_Date);
                        DateTime end = Convert.ToDateTime(cd.End_Date);
                        // Convert.ToInt32 turns a null Count_Month into 0.
                        int month = Convert.ToInt32(cd.Count_Month);

                        (DateTime startDate, DateTime endDate) = CalculateDateRange(start, end, 1, 0, month);
                        System.Console.WriteLine($"[HandleGetListProductMonth] Date range: {startDate:yyyy-MM-dd HH:mm} to {endDate:yyyy-MM-dd HH:mm} (Month: {month})");

                        var Cus_Data = BuildProductRowsForApp(db, startDate, endDate);
                        Cus_Data.AddRange(BuildIngredientRowsForApp(db, startDate, endDate));
                        System.Console.WriteLine($"[HandleGetListProductMonth] Built {Cus_Data.Count} items, sorted by quantity sold");

                        return (StartDate: startDate, EndDate: endDate, ProductList: Cus_Data);
                    }
                });

                List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders_App>(result.ProductList);

                var sendData = new InventoryData
                {
                    NickName = _nickname,
                    My_NickName = rs.NickName,
                    Start_Date = result.StartDate.ToString(),
                    End_Date = result.EndDate.ToString(),
                    List_Cust_Check_List_Orders = List_Cust_Check_List_Orders,
                    Room = _room,
                    Prop = "get_list_product_month",
                    Status = true
                };

                bool success = await SafeEmitAsync("wpf-send-data", sendData);
                if (success)
                {
                    System.Console.WriteLine($"[HandleGetListProductMonth] ✓ Completed - Sent {List_Cust_Check_List_Orders.Count} products (sorted)");
                }
                else
                {
                    System.Console.WriteLine($"[HandleGetListProductMonth] ✗ Failed to send response");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[HandleGetListProductMonth] ✗ Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Sends the whole request on to HandleCheckout unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task HandleCheckoutDay(Received_Data rs)
        {
            await HandleCheckout(rs);
        }

        /// <summary>
        /// Sends the whole request on to HandleCheckout, same as HandleCheckoutDay.
        /// </summary>
        private async System.Threading.Tasks.Task HandleCheckoutDaySelected(Received_Data rs)
        {
            await HandleCheckout(rs);
        }

        /// <summary>
        /// Builds the range from Count_Days and, unlike the other two handlers, sorts the merged
        /// product and ingredient rows together before replying.
        /// </summary>
        private async System.Threading.Tasks.Task HandleGetListProduct(Received_Data rs)
        {
            try
            {
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var cd = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());
                        DateTime start = Convert.ToDateTime(cd.Start_Date);
                        DateTime end = Convert.ToDateTime(cd.End_Date);
                        // Convert.ToInt32 turns a null Count_Days into 0.
                        int days = Convert.ToInt32(cd.Count_Days);

                        (DateTime startDate, DateTime endDate) = CalculateDateRange(start, end, 0, days, 0);
                        System.Console.WriteLine($"[HandleGetListProduct] Date range: {startDate:yyyy-MM-dd HH:mm} to {endDate:yyyy-MM-dd HH:mm}");

                        var Cus_Data = BuildProductRowsForApp(db, startDate, endDate);
                        Cus_Data.AddRange(BuildIngredientRowsForApp(db, startDate, endDate));
                        System.Console.WriteLine($"[HandleGetListProduct] Built {Cus_Data.Count} items");

                        return (StartDate: startDate, EndDate: endDate, ProductList: Cus_Data);
                    }
                });

                List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders_App>(result.ProductList);
                // OrderByDescending is a stable sort, so rows with equal Sum_Ouput keep their
                // order, with products before ingredients. Stt values set in
                // BuildProductRowsForApp still follow the product-only ranking.
                List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders_App>(result.ProductList.OrderByDescending(x => x.Sum_Ouput));

                var sendData = new InventoryData
                {
                    NickName = _nickname,
                    My_NickName = rs.NickName,
                    Start_Date = result.StartDate.ToString(),
                    End_Date = result.EndDate.ToString(),
                    List_Cust_Check_List_Orders = List_Cust_Check_List_Orders,
                    Room = _room,
                    Prop = "get_list_product",
                    Status = true
                };

                // The bool result is not checked, so the completion line below is logged even when
                // the emit fails.
                await SafeEmitAsync("wpf-send-data", sendData);
                System.Console.WriteLine($"[HandleGetListProduct] ✓ Completed - Sent {List_Cust_Check_List_Orders.Count} products");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[HandleGetListProduct] ✗ Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Builds the Cus_Check_List_Orders_App rows for products over the given date range.
        /// Returns rows sorted by Sum_Ouput desc.
        /// </summary>
        private static List<Cus_Check_List_Orders_App> BuildProductRowsForApp(
            BilliardsDatabaseEntities db, DateTime startDate, DateTime endDate)
        {
            // Loads every product and every menu category into memory. The category dictionary
            // lets each row find its name without another query.
            var productList = db.Product_Categorys.AsNoTracking().ToList();
            var categoryNames = db.Menu_Categorys
                .AsNoTracking()
                .ToList()
                .ToDictionary(c => c.Id, c => c.Vn_Category_Name);

            // The config is loaded on each call. When allowMinusProduct is set, only output orders
            // with a Paid_Date count toward sales.
            bool allowMinusProduct = ConfigManager.LoadConfig().allowMinusProduct;

            // The range is half-open, from startDate up to but not including endDate. For example,
            // 00:00 to the next 00:00 counts a full day once, and an order stamped exactly at
            // endDate goes to the next range.
            var outputQuery = db.Ouput_Orders
                .AsNoTracking()
                .Where(o => o.Created_Date >= startDate
                         && o.Created_Date < endDate
                         && o.Id_Product != null);
            if (allowMinusProduct)
                outputQuery = outputQuery.Where(o => o.Paid_Date != null);

            // Grouping and summing run in the database. A group whose quantities are all null sums
            // to null and becomes 0.
            var outputStats = outputQuery
                .GroupBy(o => o.Id_Product.Value)
                .Select(g => new { ProductId = g.Key, Total = g.Sum(x => x.Product_Quantity) ?? 0 })
                .ToDictionary(x => x.ProductId, x => x.Total);

            // Input orders use the same half-open range, but they are never filtered by payment.
            var inputStats = db.Input_Orders
                .AsNoTracking()
                .Where(i => i.Created_Date >= startDate
                         && i.Created_Date < endDate
                         && i.Id_Product != null)
                .GroupBy(i => i.Id_Product.Value)
                .Select(g => new { ProductId = g.Key, Total = g.Sum(x => x.Product_Quantity) ?? 0 })
                .ToDictionary(x => x.ProductId, x => x.Total);

            // A product with no orders in the range gets 0 for both sums. The _D fields copy the
            // same values as their plain counterparts.
            var list = productList
                .Select(p => new Cus_Check_List_Orders_App
                {
                    Product_Name     = p.Vn_Product_Name,
                    Quantity         = p.Quantity   ?? 0,
                    Quantity_D       = p.Quantity   ?? 0,
                    Sum_Ouput        = outputStats.TryGetValue(p.Id, out int ou) ? ou : 0,
                    Sum_Input        = inputStats.TryGetValue(p.Id, out int in_) ? in_ : 0,
                    Sum_Ouput_D      = outputStats.TryGetValue(p.Id, out int oud) ? oud : 0,
                    Sum_Input_D      = inputStats.TryGetValue(p.Id, out int ind)  ? ind  : 0,
                    Type_Prod        = 1,
                    Category_Id      = p.Category_Id ?? 0,
                    Category_Name    = p.Category_Id.HasValue && categoryNames.TryGetValue(p.Category_Id.Value, out var cat)
                                        ? cat : "Chưa phân loại",
                    Area             = p.Active ?? 0
                })
                .OrderByDescending(r => r.Sum_Ouput)
                .ToList();

            // Stt is a zero-based rank in sales order, so the product with the highest Sum_Ouput
            // gets 0.
            for (int i = 0; i < list.Count; i++)
                list[i].Stt = i;

            return list;
        }
    }
}
