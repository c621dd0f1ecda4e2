using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

using System.Windows;
using System.Net.Sockets;
using System.Windows.Shapes;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using System.Windows.Media.Effects;
using System.Runtime.ConstrainedExecution;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Windows.Controls;
using System.Security.Cryptography;
using SocketIOClient;
using System.Printing;
using System.Data.Entity;
using System.Windows.Threading;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Buffers.Text;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        // Customers and date-active events, cached for 60 s and keyed by day.
        private void LoadDetailLists(BilliardsDatabaseEntities db, DateTime currentDate, out List<object> customers, out List<object> events)
        {
            // The cache is keyed by this day string, so a new day forces a reload even inside the
            // 60 s window.
            string cacheDay = currentDate.ToString("yyyyMMdd");
            lock (_detailListsLock)
            {
                // Both the expiry and the day must match. If either fails, the lists are reloaded
                // from the database.
                if (_detailListsExpires > DateTime.UtcNow && _detailListsDay == cacheDay)
                {
                    customers = _detailCustomers;
                    events = _detailEvents;
                    return;
                }
            }

            // The queries run outside the lock, so a slow read does not block other callers. Two
            // callers that miss at the same time both load, and the later store wins.
            List<object> customersLoaded = db.Customers
                .AsNoTracking()
                .Select(c => new
                {
                    c.Id,
                    c.Real_Name,
                    c.Number_Phone,
                    c.Discount,
                    c.Discount_Product
                })
                .ToList()
                .Cast<object>()
                .ToList();

            // The date range is inclusive at both ends. Rows whose Event_Active is 1 are left out.
            List<object> eventsLoaded = db.Event_Discounts
                .AsNoTracking()
                .Where(c => currentDate >= c.Start_Date
                            && currentDate <= c.End_Date
                            && c.Event_Active != (byte)1)
                .Select(c => new
                {
                    c.Id,
                    c.Start_Date,
                    c.End_Date,
                    c.Discount_Game,
                    c.Discount_Product,
                    c.Event_Type,
                    c.Event_Name
                })
                .ToList()
                .Cast<object>()
                .ToList();

            // List, day and expiry are stored under one lock, so a reader never sees a new list
            // with an old day or expiry.
            lock (_detailListsLock)
            {
                _detailCustomers = customersLoaded;
                _detailEvents = eventsLoaded;
                _detailListsDay = cacheDay;
                // The expiry is kept in UTC, so it is compared against DateTime.UtcNow above.
                _detailListsExpires = DateTime.UtcNow.AddSeconds(60);
            }

            // On a hit or a miss, callers get the same list instances that the cache holds.
            customers = customersLoaded;
            events = eventsLoaded;
        }

#if DUPLICATE_MEMBER
        /// <summary>
        /// Table detail screen: builds the bill summary and order lines of one table off the
        /// socket-event thread and sends them.
        /// </summary>
        private async Task HandleDetailTable(Received_Data rs)
        {
            try
            {
                // Database work runs on a pool thread. The reply is emitted only after it
                // finishes.
                object payload = await Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        CheckOutData currentData = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());
                        string currentNameTable = currentData.Table_Name;

                        Table tableInfo = db.Tables.AsNoTracking().FirstOrDefault(c => c.Name == currentNameTable);
                        // An unknown table name gives id 0, area 0 and type 0, and the queries
                        // below then match rows whose Id_Table is 0.
                        int tableId = tableInfo?.Id ?? 0;
                        int tableAreaId = tableInfo?.Id_Area ?? 0;
                        int tableAreaType = tableInfo?.Area_Type ?? 0;
                        string eventInfo = tableInfo?.Id_Event;
                        System.Diagnostics.Debug.WriteLine(
                            $"[HandleDetailTable] Table: {currentNameTable}, ID: {tableId}, AreaID: {tableAreaId}, AreaType: {tableAreaType}, Events: {eventInfo}");

                        // Games that have started and are not paid (Is_Paid not 1), newest first.
                        List<Game_Orders> listGameOrder = db.Game_Orders
                            .AsNoTracking()
                            .Where(c => c.Id_Table == tableId && c.Start_Time != null && c.Is_Paid != 1)
                            .OrderByDescending(c => c.Start_Time)
                            .ToList();

                        // Accumulates whose Is_Paid is 1 or 4 are left out.
                        List<Accumulate> listAccumulate = db.Accumulates
                            .AsNoTracking()
                            .Where(c => c.Id_Table == tableId && c.Is_Paid != 1 && c.Is_Paid != 4)
                            .OrderByDescending(c => c.Created_Date)
                            .ToList();

                        // Input rows belong to no accumulate (Id_Accumulate 0), have a status
                        // other than 1, and have Is_Paid 0 or null. They become Is_Input lines and
                        // are subtracted from totalMoney.
                        List<Ouput_Orders> listOutput = db.Ouput_Orders
                            .AsNoTracking()
                            .Where(c => c.Id_Table == tableId
                                        && c.Id_Accumulate == 0
                                        && c.Product_Status != Convert.ToByte(1)
                                        && (c.Is_Paid == 0 || c.Is_Paid == null))
                            .OrderByDescending(c => c.Created_Date)
                            .ToList();

                        int totalGameMoney = 0;
                        int totalProductMoney = 0;
                        int totalDiscountGames = 0;
                        int totalDiscountProducts = 0;
                        int totalCountMinutes = 0;
                        int totalMinusAccumulates = 0;
                        int totalInputProductMoney = 0;

                        HashSet<int> uniqueProductIds = new HashSet<int>();

                        // The day is taken as UTC plus seven hours, cut to its date. For example,
                        // 18:30 UTC becomes 01:30 the next day, so currentDate is the next day.
                        // This date also decides which events are active and keys the list cache.
                        DateTime currentDate = DateTime.UtcNow.AddHours(7).Date;
                        List<object> listCustomerProductsApps = new List<object>();
                        List<object> listCustomerApps;
                        List<object> listEventApps;
                        LoadDetailLists(db, currentDate, out listCustomerApps, out listEventApps);

                        // Event 0 joins every table's eligible list while it is active.
                        Event_Discounts eventZero = db.Event_Discounts
                            .AsNoTracking()
                            .FirstOrDefault(c => c.Id == Convert.ToByte(0));
                        // Event 0 is added only when today is inside its dates, it is not flagged
                        // 1, and it is not already listed. So it appears at most once, and always
                        // first.
                        if (eventZero != null
                            && currentDate >= eventZero.Start_Date
                            && currentDate <= eventZero.End_Date
                            && eventZero.Event_Active != Convert.ToByte(1)
                            && !listEventApps.Cast<dynamic>().Any(e => e.Id == eventZero.Id))
                        {
                            listEventApps.Insert(0, new
                            {
                                eventZero.Id,
                                eventZero.Start_Date,
                                eventZero.End_Date,
                                eventZero.Discount_Game,
                                eventZero.Discount_Product,
                                eventZero.Event_Type,
                                eventZero.Event_Name
                            });
                        }

                        // ===== Games: game lines go in before product lines.
                        List<Game_And_Product_Data> listGameAndProducts = new List<Game_And_Product_Data>();
                        int newStt = 0;
                        // With no club row the tax is 0%. SingleOrDefault throws if the table
                        // holds more than one row.
                        int taxGameClub = (int?)db.Club_Info.SingleOrDefault()?.Tax_Game ?? 0;
                        int taxProductClub = (int?)db.Club_Info.SingleOrDefault()?.Tax_Product ?? 0;
                        // Game money is summed in a long and narrowed to int afterwards.
                        long totalGameMoney64 = 0;

                        foreach (var game in listGameOrder)
                        {
                            // Stt numbers the game lines from 1, and the product lines continue
                            // from the last game number.
                            newStt++;

                            totalCountMinutes += Convert.ToInt32(game.Count_Minutes);

                            // Integer division truncates the tax. For example, 45000 at 8% gives
                            // 3600, and 12345 at 10% gives 1234. Price_Game must not be null here,
                            // or .Value throws.
                            int taxPerGame = game.Price_Game.Value * taxGameClub / 100;
                            totalGameMoney64 += game.Price_Game.Value + taxPerGame;
                            totalDiscountGames += game.Discount_Game;

                            // Price_Game is the line total, Price_Unit the per-hour rate
                            // (60*Commit when it is null).
                            listGameAndProducts.Add(new Game_And_Product_Data
                            {
                                Stt = newStt,
                                Quantity = Convert.ToInt32(game.Count_Minutes),
                                This_Money = Convert.ToInt32(game.Price_Game) + taxPerGame,
                                Price = Convert.ToInt32(game.Price_Unit ?? (double?)((double)game.Commit * 60)) + taxPerGame,
                                Title = $"{game.Title} - {game.Commit}k/h",
                                isStop = true,
                                Id = game.Id,
                                Event_Id = game.Event_Id ?? 0,
                                Discount_Game = game.Discount_Game,
                                isGameOrProduct = true,
                                Created_Date = game.Start_Time.Value,
                                Start_Time = game.Start_Time,
                                End_Time = game.End_Time
                            });
                        }

                        // The cast is unchecked by default, so a sum above int.MaxValue would
                        // wrap.
                        totalGameMoney = (int)totalGameMoney64;

                        // ===== Products (rows linked to an accumulate order).
                        List<Ouput_Orders> listOutputOrder = db.Ouput_Orders
                            .AsNoTracking()
                            .Where(c => c.Id_Table == tableId && c.Id_Accumulate != 0 && c.Is_Paid != 4)
                            .OrderByDescending(c => c.Created_Date)
                            .ToList();

                        // Product numbering starts right after the last game line.
                        int countStt = newStt;
                        foreach (var accumulate in listAccumulate)
                        {
                            // Each accumulate adds its own rows that are not already in the list.
                            // The in-memory id list is sent to the database as a set of values to
                            // exclude.
                            List<int> existingOutputIds = listOutputOrder.Select(x => x.Id).ToList();
                            listOutputOrder.AddRange(db.Ouput_Orders
                                .AsNoTracking()
                                .Where(c => c.Id_Table == tableId
                                            && c.Id_Accumulate == accumulate.Id
                                            && c.Is_Paid != 4
                                            && !existingOutputIds.Contains(c.Id))
                                .OrderByDescending(c => c.Created_Date)
                                .ToList());
                            // A null Minus_Money counts as 0.
                            totalMinusAccumulates += accumulate.Minus_Money ?? 0;
                        }

                        long totalProductMoney64 = 0;
                        int countReduceProduct = 0;
                        HashSet<int> seenOutputIds = new HashSet<int>();

                        foreach (var outputs in listOutputOrder)
                        {
                            // The counter advances even for rows that are skipped or free, so Stt
                            // values can have gaps.
                            countStt++;

                            // Skip if this output row is already listed (avoid duplicates
                            // across multiple accumulates pulled above)
                            if (!seenOutputIds.Add(outputs.Id))
                            {
                                // A repeated row is skipped only when its accumulate is one of
                                // this table's open ones.
                                bool alreadyAdded = listAccumulate.Any(a => a.Id == outputs.Id_Accumulate);
                                if (alreadyAdded) continue;
                            }

                            // Tax is always taken from Product_Price, even when the line is
                            // charged at Price_Unit.
                            int taxPerProduct = outputs.Product_Price.Value * taxProductClub / 100;

                            // Only VON- keep their Product_Price; other V-packages are free.
                            // Anything else pays the unit price.
                            string pt = outputs.Package_Type;
                            // "VON-x" pays Product_Price, while "V" or "VX" is free and only
                            // counted. A null, empty or non-V package pays Price_Unit.
                            bool vlGift = !string.IsNullOrEmpty(pt) && pt.StartsWith("VON-");
                            bool isFreeFromVl = !string.IsNullOrEmpty(pt)
                                                  && pt.StartsWith("V") && !pt.StartsWith("VON-");

                            // Free package rows add no line and no money. They only increase
                            // countReduceProduct.
                            if (isFreeFromVl)
                            {
                                countReduceProduct++;
                            }
                            else
                            {
                                int productPrice = vlGift
                                    ? Convert.ToInt32(outputs.Product_Price) + taxPerProduct
                                    : Convert.ToInt32(outputs.Price_Unit) + taxPerProduct;

                                totalProductMoney64 += productPrice;

                                listGameAndProducts.Add(new Game_And_Product_Data
                                {
                                    Stt = countStt,
                                    Quantity = Convert.ToInt32(outputs.Product_Quantity),
                                    This_Money = productPrice,
                                    Price = Convert.ToInt32(outputs.Price_Unit) + taxPerProduct,
                                    Title = outputs.Product_Name,
                                    Id = outputs.Id,
                                    isGameOrProduct = false,
                                    Created_Date = outputs.Created_Date.Value
                                });

                                // This is one query per charged row. The set counts a product only
                                // once however many rows use it.
                                Product p = db.Products.FirstOrDefault(c => c.Id == outputs.Id_Product);
                                if (p != null) uniqueProductIds.Add(p.Id);
                            }
                        }

                        // This cast is also unchecked, so it can wrap just like the game total.
                        totalProductMoney = (int)totalProductMoney64;

                        foreach (var input in listOutput)
                        {
                            listGameAndProducts.Add(new Game_And_Product_Data
                            {
                                Stt = ++countStt,
                                Quantity = Convert.ToInt32(input.Product_Quantity),
                                This_Money = Convert.ToInt32(input.Product_Price),
                                Price = Convert.ToInt32(input.Price_Unit),
                                Title = input.Product_Name,
                                Id = input.Id,
                                Is_Input = true,
                                isGameOrProduct = false,
                                Created_Date = input.Created_Date.Value
                            });
                            // A null Product_Price counts as 0 in the input total.
                            totalInputProductMoney += input.Product_Price ?? 0;
                        }

                        int countProduct = uniqueProductIds.Count;

                        // For example, games 100000 plus products 50000, less accumulates 20000
                        // and input 10000, gives totalMoney 120000.
                        return (object)new Detail_Cus_Table_Data
                        {
                            totalGameMoney = totalGameMoney,
                            totalProductMoney = totalProductMoney,
                            countDiscountGames = totalDiscountGames,
                            countMinutes = totalCountMinutes,
                            totalMinus_Accumulates = totalMinusAccumulates,
                            countProductsUsed = countProduct,
                            countDiscountProducts = totalDiscountProducts,
                            total_Input_Product_Money = totalInputProductMoney,
                            totalMoney = totalGameMoney + totalProductMoney - totalMinusAccumulates - totalInputProductMoney,

                            List_Customer_Products_Apps = listCustomerProductsApps,
                            List_Customer_Apps = listCustomerApps,
                            List_Event_Apps = listEventApps,
                            List_Game_And_Products = listGameAndProducts,
                            Name_Table = currentNameTable,
                            Is_Free_Table = tableInfo?.Is_Free ?? false,
                            Id_Accumulate = 0,
                            Id_Table = tableId,
                            Id_Area = tableAreaId,
                            Area_Type = tableAreaType,
                            Id_Event_Info = eventInfo?.Split(',')
                                .FirstOrDefault(x => !string.IsNullOrEmpty(x.Trim()))?.Trim(),
                            countReduceProduct = countReduceProduct,

                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Room = _room,
                            Prop = "detail",
                            Status = true
                        };
                    }
                });

                // The lambda always returns an object, so the check only guards the emit.
                if (payload != null)
                    await EmitWpfAsync(payload);
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the caller gets no reply.
                Console.WriteLine($"[HandleDetailTable] Error: {ex.Message}");
            }
        }
#endif

        /// <summary>
        /// Order detail: sends the game and product lines of one accumulate order together with
        /// its customer, staff and event names. Replies on "detailorder".
        /// </summary>
        private async Task HandleDetailOrder(Received_Data rs)
        {
            try
            {
                // This runs on the UI dispatcher at Background priority. The lambda's own task is
                // awaited too, so the request ends when the emit has finished.
                await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // A null Id_Order converts to 0.
                        int idOrder = Convert.ToInt32(rs.Id_Order);
                        Accumulate currentOrder = db.Accumulates.FirstOrDefault(c => c.Id == idOrder);

                        if (currentOrder == null)
                        {
                            await EmitWpfAsync(new Detail_Order_Data
                            {
                                NickName = _nickname,
                                My_NickName = rs.NickName,
                                Room = _room,
                                Prop = "detailorder",
                                Status = false,
                                Err_Content = "Order not found"
                            });
                            // An unknown order gets a Status false reply and no lines.
                            return;
                        }

                        string customerNameInfo = db.Customers.FirstOrDefault(c => c.Id == currentOrder.Id_Customer)?.Real_Name ?? "Unknown";
                        string customerStaffInfo = db.Users.FirstOrDefault(c => c.Id == currentOrder.Id_Staff)?.Real_Name ?? "Unknown";
                        string eventInfo = db.Event_Discounts.FirstOrDefault(c => c.Id == currentOrder.Id_Event)?.Event_Name ?? "";

                        // The first '/' segment of Id_Game holds the comma-separated game ids.
                        string[] listIdGame = currentOrder.Id_Game.Split('/');
                        ObservableCollection<Game_And_Product_Data> listGameAndProducts = new ObservableCollection<Game_And_Product_Data>();
                        int countStt = 0;

                        // Line totals include the club's game and product tax.
                        Club_Info club = db.Club_Info.SingleOrDefault();
                        int taxGameClub = (int?)club?.Tax_Game ?? 0;
                        int taxProductClub = (int?)club?.Tax_Product ?? 0;

                        // Game lines, matched by the order's game ids.
                        if (listIdGame[0] != "" && listIdGame[0].Length > 0)
                        {
                            // Blank entries are dropped. A non-numeric entry makes int.Parse
                            // throw.
                            List<int> gameIds = listIdGame[0].Split(',')
                                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse).ToList();
                            List<Game_Orders> listGameOrders = db.Game_Orders
                                .Where(g => gameIds.Contains(g.Id)).ToList();
                            foreach (Game_Orders item in listGameOrders)
                            {
                                countStt++;
                                // Tax uses the same truncating integer percentage as the table
                                // detail.
                                int taxGame = item.Price_Game.Value * taxGameClub / 100;
                                listGameAndProducts.Add(new Game_And_Product_Data
                                {
                                    Stt = countStt,
                                    Quantity = Convert.ToInt32(item.Count_Minutes),
                                    This_Money = Convert.ToInt32(item.Price_Game) + taxGame,
                                    Price = Convert.ToInt32(item.Price_Unit * 60) + taxGame,
                                    Title = "Tiền giờ",
                                    isStop = true,
                                    Id = item.Id,
                                    isGameOrProduct = true,
                                    Created_Date = item.Start_Time.Value,
                                    Start_Time = item.Start_Time,
                                    End_Time = item.End_Time
                                });
                            }
                        }

                        if (string.IsNullOrEmpty(currentOrder.Id_Product) == false)
                        {
                            // Product ids are comma-separated. Blank entries are skipped.
                            List<int> productIds = currentOrder.Id_Product.Split(',')
                                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(int.Parse).ToList();
                            List<Ouput_Orders> listProductOrders = db.Ouput_Orders
                                .Where(g => productIds.Contains(g.Id)).ToList();
                            foreach (Ouput_Orders item in listProductOrders)
                            {
                                countStt++;
                                int taxProduct = item.Product_Price.Value * taxProductClub / 100;
                                listGameAndProducts.Add(new Game_And_Product_Data
                                {
                                    Stt = countStt,
                                    Quantity = Convert.ToInt32(item.Product_Quantity),
                                    This_Money = Convert.ToInt32(item.Product_Price) + taxProduct,
                                    Price = Convert.ToInt32(item.Price_Unit) + taxProduct,
                                    Title = item.Product_Name,
                                    Id = item.Id,
                                    isGameOrProduct = false,
                                    Created_Date = item.Created_Date.Value
                                });
                            }
                        }

                        // Game lines come before product lines, and Stt runs on across both.
                        await EmitWpfAsync(new Detail_Order_Data
                        {
                            Customer_Name_Info = customerNameInfo,
                            Customer_Staff_Info = customerStaffInfo,
                            Event_Info = eventInfo,
                            Accumulate_Info = currentOrder,
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            List_Game_And_Products = listGameAndProducts,
                            Room = _room,
                            Prop = "detailorder",
                            Status = true
                        });
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HandleDetailOrder] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes one unpaid order line (Id_Order) as the desktop's return of a line's whole
        /// quantity does (MinusQuantityViewModels): a Return_Products row, product and ingredient
        /// stock back, the line's quantity and price to 0. Replies on "deleteorder"; a line that is
        /// unknown, paid or already removed is refused.
        /// </summary>
        private async Task HandleDeleteOrder(Received_Data rs)
        {
            bool ok = false;
            string err = null;
            int idTable = 0;
            try
            {
                await Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        int idOrder = Convert.ToInt32(rs.Id_Order);
                        Ouput_Orders line = db.Ouput_Orders.FirstOrDefault(c => c.Id == idOrder && c.Paid_Date == null && c.Product_Quantity > 0);
                        if (line == null) { err = "Order not found"; return; }
                        idTable = Convert.ToInt32(line.Id_Table);
                        int quantity = line.Product_Quantity.Value;
                        Product_Categorys product = db.Product_Categorys.FirstOrDefault(c => c.Id == line.Id_Product);
                        if (product != null)
                        {
                            string account = (rs.NickName ?? "").Replace("-app-flutter", "");
                            User staff = db.Users.FirstOrDefault(c => c.Account == account);
                            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                            db.Return_Products.Add(new Return_Products
                            {
                                Id_Category = product.Category_Id, Id_Product = product.Id, Name_Product = product.Vn_Product_Name,
                                Quantity_Product = quantity, Reason_Product = "Xóa từ điện thoại", Current_Quantity = quantity,
                                Created_Date = now, Edited_Date = now, Id_Staff = staff?.Id, Name_Staff = staff?.Real_Name, Id_Table = line.Id_Table
                            });
                            foreach (ProductIngredient use in db.ProductIngredients.Where(c => c.Id_Product == product.Id).ToList())
                            {
                                Ingredient ingredient = db.Ingredients.FirstOrDefault(c => c.Id == use.Id_Ingredient);
                                ingredient.Current_Quantity = ingredient.Current_Quantity + use.Use_Quantity * quantity;
                            }
                            product.Quantity = product.Quantity + quantity;
                        }
                        line.Product_Price = 0;
                        line.Product_Quantity = 0;
                        line.Active = -quantity;
                        db.SaveChanges();
                        ok = true;
                    }
                });
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Console.WriteLine($"[HandleDeleteOrder] Error: {ex.Message}");
            }
            await SafeEmitAsync("wpf-send-data", new Received_Data
            {
                NickName = _nickname,
                My_NickName = rs.NickName,
                Room = _room,
                Prop = "deleteorder",
                Id_Order = rs.Id_Order,
                Status = ok,
                Err_Content = err
            });
            if (ok) RefreshHomeTable(idTable);
        }

        // The home page shows the table anew on its own thread, as after a line is returned there.
        private static void RefreshHomeTable(int idTable) =>
            Application.Current?.Dispatcher.InvokeAsync(() => HomePageMVVM2025.Instance.RefreshTableDatabase(idTable), DispatcherPriority.Background);

        private async Task HandleCheckout(Received_Data rs)
        {
            // The semaphore scope keeps checkout and filter handlers from running at once. Both
            // reset and fill the same shared total properties.
            using (new OperationScope(_operationSemaphore))
            {
                try
                {
                    Console.WriteLine("[HandleCheckout] ═══════ START ═══════");

                    // Prep runs off the socket-event thread.
                    var result = await Task.Run(() =>
                    {
                        CheckOutData currentData = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());

                        DateTime startDate = Convert.ToDateTime(currentData.Start_Date);
                        DateTime endDate = Convert.ToDateTime(currentData.End_Date);
                        int isMonth = Convert.ToInt32(currentData.Is_Month);
                        int countDays = Convert.ToInt32(currentData.Count_Days);
                        int countMonth = Convert.ToInt32(currentData.Count_Month);

                        (startDate, endDate) = CalculateDateRange(startDate, endDate, isMonth, countDays, countMonth);
                        Console.WriteLine($"[HandleCheckout] Date range: {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");

                        // The totals are reset before each fill, so a failure partway through
                        // leaves zeros rather than the previous range's values.
                        Total_Money = 0;
                        Total_Game_Money = 0;
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;

                        Get_Total_Game_Money_By_Time(startDate, endDate);
                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(startDate, endDate, 0);
                        Total_Product_Money = Get_Total_Product_Money_By_Date(startDate, endDate, 0);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date(startDate, endDate, 0);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(startDate, endDate, 0);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(startDate, endDate, 0);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(startDate, endDate, 0);
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(startDate, endDate);

                        // Use Get_Total_Money_From_Accumulates_By_Date for ListOrdersPaid data and calculations
                        Accumulate_Info calculationResult = Get_Total_Money_From_Accumulates_By_Date(startDate, endDate, 0, 0);
                        // This value is replaced by the RevenueInsights figures further down.
                        Total_Money = calculationResult.Total_Money - Total_Input_Product_Money;

                        // Net sales: money collected less input product money.
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            var figures = RevenueInsights.Figures(
                                db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate));
                            // The final figures come from accumulates created inside the inclusive
                            // date range. Discounts are narrowed to int.
                            Total_Money = figures.Collected - Total_Input_Product_Money;
                            Total_Game_Money = figures.Game;
                            Total_Product_Money = figures.Product;
                            Total_Discount_Games = (int)figures.DiscGame;
                            Total_Discount_Products = (int)figures.DiscProduct;
                        }

                        return (
                            StartDate: startDate,
                            EndDate: endDate,
                            TotalCountMinutes: Total_Count_Minutes,
                            TotalProductMoney: Total_Product_Money,
                            TotalDiscountGames: Total_Discount_Games,
                            TotalDiscountProducts: Total_Discount_Products,
                            TotalMinusAccumulates: Total_Minus_Accumulates,
                            TotalInputProductMoney: Total_Input_Product_Money,
                            TotalMoney: Total_Money,
                            TotalGameMoney: Total_Game_Money,
                            AllId: calculationResult.AllId,
                            ListOrdersPaid: calculationResult.List_Orders_Paid
                        );
                    });

                    // The order list must not be null here, or this line throws.
                    Console.WriteLine($"[HandleCheckout] ✓ Processing completed - {result.ListOrdersPaid.Count} orders");

                    // 1. Send summary data first (without orders)
                    bool summarySuccess = await SafeEmitAsync("wpf-send-data",
                        new HomePage_Data
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            List_Table = new ObservableCollection<Cus_Table_Item>(),
                            Total_Game_Money = result.TotalGameMoney,
                            Total_Product_Money = result.TotalProductMoney,
                            Total_Discount_Games = result.TotalDiscountGames,
                            Total_Count_Minutes = result.TotalCountMinutes,
                            Total_Minus_Accumulates = result.TotalMinusAccumulates,
                            Total_Discount_Products = result.TotalDiscountProducts,
                            Total_Input_Product_Money = result.TotalInputProductMoney,
                            Total_Money = result.TotalMoney,
                            Total_Table_Running = result.AllId,
                            List_Orders_Paid = null, // Send orders separately
                            List_Report_Money = _List_Report_Money,
                            List_Report_Money_Hours = _List_Report_Money_Hours,
                            List_Product_Best_Sale = this.List_Product_Best_Sale,
                            Start_Date = result.StartDate.ToString(),
                            End_Date = result.EndDate.ToString(),
                            Room = _room,
                            Prop = "checkout",
                            Status = true
                        });

                    // If the summary fails, no order batches are sent.
                    if (!summarySuccess)
                    {
                        Console.WriteLine("[HandleCheckout] ✗ Failed to send summary");
                        return;
                    }

                    Console.WriteLine("[HandleCheckout] ✓ Summary sent successfully");

                    // 2. Send orders in batches
                    int totalOrders = result.ListOrdersPaid.Count;
                    // Batches hold 500 orders each. For example, 1201 orders make 3 batches of
                    // 500, 500 and 201. With 0 orders there are 0 batches and nothing is sent.
                    int totalBatches = (int)Math.Ceiling((double)totalOrders / 500);

                    Console.WriteLine($"[HandleCheckout] Sending {totalOrders} orders in {totalBatches} batches");

                    for (int i = 0; i < totalBatches; i++)
                    {
                        var batch = result.ListOrdersPaid
                            .Skip(i * 500)
                            .Take(500)
                            .ToList();

                        // The receiver can reassemble the orders using BatchIndex (from 0) and
                        // TotalBatches.
                        var batchPayload = new
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Room = _room,
                            Prop = "checkout-orders-batch",
                            Status = true,
                            BatchIndex = i,
                            TotalBatches = totalBatches,
                            Orders = batch
                        };

                        // Log batch details before sending
                        Console.WriteLine($"[HandleCheckout] ══════ Batch {i + 1}/{totalBatches} ══════");
                        Console.WriteLine($"  My_NickName: {batchPayload.My_NickName}");
                        Console.WriteLine($"  Prop: {batchPayload.Prop}");
                        Console.WriteLine($"  BatchIndex: {batchPayload.BatchIndex}");
                        Console.WriteLine($"  TotalBatches: {batchPayload.TotalBatches}");
                        Console.WriteLine($"  Orders.Count: {batchPayload.Orders.Count}");

                        // Log first and last order details in batch
                        if (batch.Count > 0)
                        {
                            var firstOrder = batch[0];
                            var lastOrder = batch[batch.Count - 1];
                            Console.WriteLine($"  First Order: Id={firstOrder.Id_No}, Total={firstOrder.Total_Money:N0}đ, Table={firstOrder.Table_Name}");
                            Console.WriteLine($"  Last Order: Id={lastOrder.Id_No}, Total={lastOrder.Total_Money:N0}đ, Table={lastOrder.Table_Name}");
                        }

                        bool batchSuccess = await SafeEmitAsync("wpf-send-data", batchPayload);

                        // A failed batch is only logged, and the loop still sends the rest.
                        if (batchSuccess)
                        {
                            Console.WriteLine($"[HandleCheckout] ✓ Batch {i + 1}/{totalBatches} sent successfully ({batch.Count} orders)");
                        }
                        else
                        {
                            Console.WriteLine($"[HandleCheckout] ✗ Failed to send batch {i + 1}/{totalBatches}");
                        }

                        // Micro-pause between batches to prevent overwhelming the network
                        await Task.Delay(100);
                    }

                    // This line is printed even when a batch has failed.
                    Console.WriteLine($"[HandleCheckout] ✓✓✓ All data sent successfully ✓✓✓");
                    Console.WriteLine("[HandleCheckout] ═══════ END ═══════");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[HandleCheckout] ✗ FATAL ERROR: {ex.Message}\n{ex.StackTrace}");
                }
            }
        }

        private async Task HandleCheckoutFilter(Received_Data rs)
        {
            using (new OperationScope(_operationSemaphore))
            {
                try
                {
                    Console.WriteLine("[HandleCheckoutFilter] Started");

                    // Prep off the socket-event thread (see HandleCheckout).
                    var result = await Task.Run(() =>
                    {
                        CheckOutData currentData = JsonConvert.DeserializeObject<CheckOutData>(rs.Data.ToString());

                        (DateTime startDate, DateTime endDate) = CalculateDateRange(
                            Convert.ToDateTime(currentData.Start_Date),
                            Convert.ToDateTime(currentData.End_Date),
                            Convert.ToInt32(currentData.Is_Month),
                            Convert.ToInt32(currentData.Count_Days),
                            Convert.ToInt32(currentData.Count_Month));

                        Total_Money = 0;
                        Total_Game_Money = 0;
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;

                        Get_Total_Game_Money_By_Time(startDate, endDate);
                        // Only the filter handler refreshes the best-sale list. Checkout sends
                        // whatever that list already holds.
                        Get_Product_Best_Sale(startDate, endDate);

                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(startDate, endDate, 0);
                        Total_Product_Money = Get_Total_Product_Money_By_Date(startDate, endDate, 0);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date(startDate, endDate, 0);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(startDate, endDate, 0);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date(startDate, endDate, 0);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date(startDate, endDate, 0);
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(startDate, endDate);

                        // Use Get_Total_Money_From_Accumulates_By_Date for ListOrdersPaid data and calculations
                        Accumulate_Info calculationResult = Get_Total_Money_From_Accumulates_By_Date(startDate, endDate, 0, 0);
                        Total_Money = calculationResult.Total_Money - Total_Input_Product_Money;

                        // Same rule as HandleCheckout: collected − input = net sales.
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            var figures = RevenueInsights.Figures(
                                db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate));
                            Total_Money = figures.Collected - Total_Input_Product_Money;
                            Total_Game_Money = figures.Game;
                            Total_Product_Money = figures.Product;
                            Total_Discount_Games = (int)figures.DiscGame;
                            Total_Discount_Products = (int)figures.DiscProduct;
                        }

                        // Only the dates are returned. The totals are read from the shared
                        // properties after the await, and the semaphore keeps them stable until
                        // then.
                        return (
                            StartDate: startDate,
                            EndDate: endDate
                        );
                    });

                    // Send the response with all required data
                    bool success = await SafeEmitAsync("wpf-send-data",
                        new HomePage_Data
                        {
                            NickName = _nickname,
                            My_NickName = rs.NickName,
                            Total_Game_Money = Total_Game_Money,
                            Total_Product_Money = Total_Product_Money,
                            Total_Discount_Games = Total_Discount_Games,
                            Total_Count_Minutes = Total_Count_Minutes,
                            Total_Minus_Accumulates = Total_Minus_Accumulates,
                            Total_Discount_Products = Total_Discount_Products,
                            Total_Input_Product_Money = Total_Input_Product_Money,
                            Total_Money = Total_Money,
                            List_Report_Money = _List_Report_Money,
                            List_Report_Money_Hours = _List_Report_Money_Hours,
                            List_Product_Best_Sale = this.List_Product_Best_Sale,
                            Start_Date = result.StartDate.ToString(),
                            End_Date = result.EndDate.ToString(),
                            Room = _room,
                            Prop = "checkout_filter",
                            Status = true
                        });

                    // A failed send is only logged, and nothing is retried.
                    if (!success)
                    {
                        Console.WriteLine("[HandleCheckoutFilter] Failed to send response");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[HandleCheckoutFilter] Error: {ex.Message}");
                }
            }
        }
    }
}
