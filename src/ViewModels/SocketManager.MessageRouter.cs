using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Lorrovan.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        // ==========================================
        // MAIN MESSAGE ROUTER
        // Route all incoming messages to appropriate handlers
        // ==========================================
        private async Task HandleReceivedData(Received_Data rs)
        {
            try
            {
                switch (rs.Prop)
                {
                    case "sendnick":
                        HandleSendNick(rs);
                        break;
                    case "homepage":
                        string _user_name = rs.NickName.Replace("-app-flutter", "");
                        bool x = await Task.Run(() => Check_Existed_User(_user_name, rs.Room));
                        if (x == false) break;
                        await HandleHomePage(rs);
                        break;
                    case "homepagestaff":
                        string _user_name1 = rs.NickName.Replace("-app-flutter", "");
                        bool x1 = await Task.Run(() => Check_Existed_User(_user_name1, rs.Room));
                        if (x1 == false) break;
                        await HandleHomePageStaff(rs);
                        break;
                    case "starttable":
                        await HandleStartTable(rs);
                        break;
                    case "stoptable":
                        await HandleStopTable(rs);
                        break;
                    case "paymenttable":
                        ReceiveCheckoutCommandAsync(rs, Convert.ToInt32(rs.Id_Table));
                        break;
                    case "addproduct":
                        await HandleAddProduct(rs);
                        break;
                    case "detailtable":
                        string _user_name2 = rs.NickName.Replace("-app-flutter", "");
                        bool x2 = await Task.Run(() => Check_Existed_User(_user_name2, rs.Room));
                        if (x2 == false) break;
                        object detail = await HandleDetailTable(rs);
                        if (detail != null) await EmitWpfAsync(detail);
                        break;
                    case "detailorder":
                        await HandleDetailOrder(rs);
                        break;
                    case "deleteorder":
                        await HandleDeleteOrder(rs);
                        break;
                    case "getmenu":
                        await HandleGetMenu(rs);
                        break;
                    case "checkout":
                        await HandleCheckout(rs);
                        break;
                    case "checkout_filter":
                        await HandleCheckoutFilter(rs);
                        break;
                    case "checkout_day":
                        await HandleCheckoutDay(rs);
                        break;
                    case "checkout_day_selected":
                        await HandleCheckoutDaySelected(rs);
                        break;
                    case "get_list_product":
                        await HandleGetListProduct(rs);
                        break;
                    case "get_list_product_month":
                        await HandleGetListProductMonth(rs);
                        break;
                    case "get_list_product_selected_day":
                        await HandleGetListProductSelectedDay(rs);
                        break;
                    case "login":
                        await HandleLogin(rs);
                        break;
                    case "login_web":
                        await HandleLoginWeb(rs);
                        break;
                    case "discountEvent":
                        await HandleDiscountEvent(rs);
                        break;
                    case "discountCustomer":
                        await HandleDiscountCustomer(rs);
                        break;
                    case "loadServiceFeeAndTax":
                        await HandleLoadServiceFeeAndTax(rs);
                        break;
                    // ===== PHÂN TÍCH DOANH THU =====
                    case "get_revenue_analysis":
                        await HandleGetRevenueAnalysis(rs);
                        break;
                    case "register_device_token":
                        await HandleRegisterDeviceToken(rs);
                        break;
                    // ===== QUẢN LÝ NHẬP HÀNG / NHÀ CUNG CẤP =====
                    case "supplier_list":
                    case "supplier_add":
                    case "supplier_edit":
                    case "supplier_delete":
                    case "input_order_init":
                    case "input_order_list":
                    case "input_order_suggest":
                    case "input_order_add":
                    case "input_order_edit":
                    case "input_order_delete":
                    // Menu management
                    case "unit_list":
                    case "unit_add":
                    case "unit_edit":
                    case "unit_delete":
                    case "category_list":
                    case "category_add":
                    case "category_edit":
                    case "category_delete":
                    case "menu_init":
                    case "menu_list":
                    case "menu_add":
                    case "menu_edit":
                    case "menu_delete":
                    case "recipe_init":
                    case "recipe_add":
                    case "recipe_edit":
                    case "recipe_delete":
                    case "ingredient_list":
                    case "ingredient_add":
                    case "ingredient_edit":
                    case "ingredient_delete":
                    case "dashboard_get":
                    case "revenue_summary":
                    case "revenue_orders":
                    case "revenue_shift_list":
                    case "kpi_init":
                    case "kpi_list":
                    case "returnproduct_init":
                    case "returnproduct_list":
                    case "printerconfig_init":
                    case "printerconfig_add":
                    case "printerconfig_edit":
                    case "printerconfig_delete":
                    case "lightcom_init":
                    case "lightcom_save":
                    case "lightcom_delete":
                    case "bankacct_init":
                    case "bankacct_add":
                    case "bankacct_edit":
                    case "bankacct_delete":
                    case "clubinfo_get":
                    case "clubinfo_save":
                    case "clubinfo_qr_delete":
                    case "tabletype_list":
                    case "tabletype_add":
                    case "tabletype_edit":
                    case "tabletype_delete":
                    case "table_init":
                    case "table_list":
                    case "table_add":
                    case "table_edit":
                    case "table_delete":
                    case "priceband_init":
                    case "priceband_add":
                    case "priceband_edit":
                    case "priceband_delete":
                    case "event_init":
                    case "event_add":
                    case "event_edit":
                    case "event_delete":
                    case "eventdetail_list":
                    case "eventdetail_add":
                    case "eventdetail_edit":
                    case "eventdetail_delete":
                    case "card_list":
                    case "card_add":
                    case "card_edit":
                    case "card_delete":
                    case "emppromo_get":
                    case "emppromo_save":
                    case "emppromo_delete":
                    case "combo_init":
                    case "combo_add":
                    case "combo_edit":
                    case "combo_delete":
                    case "combo_detail_list":
                    case "combo_detail_add":
                    case "combo_detail_edit":
                    case "combo_detail_delete":
                    case "trainingcard_init":
                    case "trainingcard_add":
                    case "trainingcard_edit":
                    case "trainingcard_delete":
                    case "trainingtime_list":
                    case "trainingtime_add":
                    case "trainingtime_edit":
                    case "trainingtime_delete":
                    case "taxinv_get":
                    case "taxinv_save":
                    case "useracct_init":
                    case "useracct_add":
                    case "useracct_rollback":
                    case "useracct_self_get":
                    case "useracct_self_update":
                    case "customer_list":
                    case "customer_save":
                    case "customer_delete":
                    case "customer_history":
                    case "customer_cards":
                    case "customer_card_add":
                    case "customer_card_edit":
                    case "customer_card_delete":
                    case "campaign_list":
                    case "campaign_save":
                    case "campaign_delete":
                    case "voucher_list":
                    case "voucher_create":
                    case "stocktake_list":
                    case "stocktake_get":
                    case "stocktake_create":
                    case "stocktake_save":
                    case "stocktake_refresh":
                    case "stocktake_apply":
                    case "stocktake_cancel":
                    case "stocktake_buy_detail":
                    case "stocktake_sale_detail":
                    case "notification_list":
                    case "notification_settings":
                    case "unregister_device_token":
                        await HandleSupplierInput(rs);
                        break;
                    default:
                        Console.WriteLine("[HandleReceivedData] Unknown prop: " + rs.Prop);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleReceivedData] Error handling " + rs.Prop + ": " + ex.Message);
            }
        }

        // ==========================================
        // REVENUE ANALYSIS
        // Get revenue breakdown by day, hour, table type, and category
        // ==========================================
        private async Task HandleGetRevenueAnalysis(Received_Data rs)
        {
            try
            {
#if DUPLICATE_MEMBER
                var result = await Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var response = new RevenueAnalysisResponse
                        {
                            RevenueByDay = new List<RevenueByDay>(),
                            RevenueByHour = new List<RevenueByHour>(),
                            RevenueByShift = new List<RevenueByShift>(),
                            RevenueByTableType = new List<RevenueByTableType>(),
                            RevenueByProductCategory = new List<RevenueByProductCategory>(),
                            TopSellingProducts = new List<TopSellingProduct>(),
                            RevenueByEmployee = new List<RevenueByEmployee>()
                        };

                        // Get all completed orders
                        var allOrders = db.Game_Orders
                            .Where(x => x.Total_Money.HasValue && x.Total_Money.Value > 0)
                            .ToList();

                        // 1. Revenue by Day (group by 2AM shift logic)
                        var ordersWithShift = allOrders.Select(order => new
                        {
                            Order = order,
                            ShiftDay = GetShiftDay(order.Start_Time)
                        }).ToList();

                        var dailyRevenue = ordersWithShift
                            .GroupBy(x => x.ShiftDay)
                            .Select(g => new
                            {
                                MyDate = g.Key,
                                Revenue = g.Sum(x => x.Order.Total_Money ?? 0),
                                OrderCount = g.Count()
                            })
                            .OrderByDescending(x => x.MyDate)
                            .ToList();

                        foreach (var item in dailyRevenue)
                        {
                            response.RevenueByDay.Add(new RevenueByDay
                            {
                                MyDate = item.MyDate.ToString("yyyy-MM-dd"),
                                Revenue = item.Revenue,
                                Order_Count = item.OrderCount
                            });
                        }

                        // 2. Revenue by Hour (group by actual hour, not 2AM shift)
                        var hourlyRevenue = allOrders
                            .Where(x => x.Start_Time != null)
                            .GroupBy(x => x.Start_Time.Value.Hour)
                            .Select(g => new
                            {
                                Hour = g.Key,
                                Revenue = g.Sum(x => x.Total_Money ?? 0),
                                OrderCount = g.Count(),
                                Orders = g.ToList()
                            })
                            .OrderByDescending(x => x.Revenue)
                            .ToList();

                        foreach (var item in hourlyRevenue)
                        {
                            var topCategory = GetTopCategoryName("", item.Hour);

                            response.RevenueByHour.Add(new RevenueByHour
                            {
                                Hour = item.Hour,
                                TimeSlot = $"{item.Hour:D2}-{(item.Hour + 1) % 24:D2}",
                                Revenue = item.Revenue,
                                Order_Count = item.OrderCount,
                                TopCategory = topCategory
                            });
                        }

                        // 3. Revenue by Shift (group by 6 specific shifts)
                        var shiftOrders = allOrders.Select(order => new
                        {
                            Order = order,
                            ShiftDay = GetShiftDay(order.Start_Time)
                        }).ToList();

                        // Define 6 shifts
                        var shifts = new[]
                        {
                            new { Shift = 1, StartHour = 0, EndHour = 2 },
                            new { Shift = 2, StartHour = 2, EndHour = 8 },
                            new { Shift = 3, StartHour = 8, EndHour = 14 },
                            new { Shift = 4, StartHour = 14, EndHour = 18 },
                            new { Shift = 5, StartHour = 18, EndHour = 22 },
                            new { Shift = 6, StartHour = 22, EndHour = 24 }
                        };

                        // Group orders by shift
                        var shiftGroups = shifts.Select(s => new
                        {
                            Shift = s.Shift,
                            StartHour = s.StartHour,
                            EndHour = s.EndHour,
                            TimeRange = $"{s.StartHour:D2}:00 - {s.EndHour:D2}:00",
                            Orders = shiftOrders.Where(x =>
                            {
                                var hour = x.Order.Start_Time.Value.Hour;
                                if (s.Shift == 6) // Shift 6: 22-24
                                    return hour >= 22;
                                else
                                    return hour >= s.StartHour && hour < s.EndHour;
                            }).ToList()
                        });

                        foreach (var group in shiftGroups)
                        {
                            var receipt = group.Orders.Sum(x => x.Order.Total_Money ?? 0);

                            // Use Service_Fee and Tax from database
                            var totalServiceFee = group.Orders.Sum(x => x.Order.Service_Fee ?? 0);
                            var totalTax = group.Orders.Sum(x => x.Order.Tax ?? 0);
                            var beforeDiscount = receipt - totalServiceFee - totalTax;

                            var discountEvent = group.Orders.Sum(x => Convert.ToInt64(x.Order.Discount_Event));
                            var discountCustomer = 0L; // Not available at shift level
                            var expense = beforeDiscount - discountEvent;

                            // Calculate statistics
                            var tablesPlayed = group.Orders.Count(x =>
                                x.Order.End_Time != null &&
                                (x.Order.Total_Money == null || x.Order.Total_Money == 0) &&
                                x.Order.Product_Money == 0);

                            var graceCount = group.Orders.Count(x =>
                                (x.Order.Product_Money == 0 || String.IsNullOrEmpty(x.Order.Product_Money.ToString()))
                                && x.Order.End_Time != null);

                            // Calculate totals from database
                            var longestOpen = CalculateLongestOpen(group.Orders.Select(x => x.Order).ToList());
                            var totalClosed = group.Orders.Count(x => x.Order.End_Time != null);
                            var totalOpen = group.Orders.Count(x => x.Order.End_Time != null && (x.Order.Total_Money == null || x.Order.Total_Money == 0));

                            response.RevenueByShift.Add(new RevenueByShift
                            {
                                Shift = group.Shift,
                                StartHour = group.StartHour,
                                TimeRange = group.TimeRange,
                                Orders = group.Orders.Select(o => o.Order).ToList(),
                                Receipt = receipt,
                                Service_Fee = totalServiceFee,
                                Table_Fee = totalTax,
                                Before_Discount = beforeDiscount,
                                Discount_Event = discountEvent,
                                Discount_Customer = discountCustomer,
                                Expense = expense,
                                Tables_Played = tablesPlayed,
                                Grace_Count = graceCount,
                                // Pre-calculated values for Flutter
                                LongestOpen_Time = longestOpen.longestOpen_time,
                                LongestOpen_Table = longestOpen.longestOpen_table,
                                LongestOpen_TotalMoney = longestOpen.totalMoney,
                                Total_Orders_Closed_His = totalClosed,
                                Total_Orders_Open_His = totalOpen
                            });
                        }

                        // 4. Revenue by Table Type
                        var tableTypeRevenue = allOrders
                            .Where(x => !string.IsNullOrEmpty(x.Table_Type))
                            .GroupBy(x => x.Table_Type)
                            .Select(g => new RevenueByTableType
                            {
                                TableType = g.Key,
                                Revenue = g.Sum(x => x.Total_Money ?? 0),
                                Order_Count = g.Count()
                            })
                            .OrderByDescending(x => x.Revenue)
                            .ToList();

                        response.RevenueByTableType = tableTypeRevenue;

                        // 5. Revenue by Product Category & Top Selling (from Product_Orders + Products_Category)
                        var productOrders = db.Product_Orders.ToList();
                        var categories = db.Product_Categorys.ToList();

                        // Join with categories
                        var productSales = from po in productOrders
                                           join cat in categories on po.Product_Id equals cat.Id
                                           select new
                                           {
                                               ProductOrder = po,
                                               Category = cat,
                                               ProductName = (Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN") ? cat.Vn_Product_Name : cat.Kr_Product_Name,
                                               Revenue = po.People__Quantity * cat.Price_Ouput
                                           };

                        // Revenue by Category
                        var categoryRevenue = productSales
                            .GroupBy(x => x.ProductOrder.TypeProduct)
                            .Select(g => new RevenueByProductCategory
                            {
                                CategoryName = g.Key == "1" ? "Bi-da" : "Nước uống & Đồ ăn",
                                ProductCount = g.Count(),
                                Revenue = (long)g.Sum(x => x.Revenue)
                            })
                            .OrderByDescending(x => x.Revenue)
                            .ToList();

                        response.RevenueByProductCategory = categoryRevenue;

                        // Top 20 Selling Products
                        var topProducts = productSales
                            .GroupBy(x => x.ProductName)
                            .Select(g => new TopSellingProduct
                            {
                                ProductName = g.Key,
                                Category = g.First().ProductOrder.TypeProduct == "1" ? "Bi-da" : "Nước uống & Đồ ăn",
                                Quantity = (long)g.Sum(x => x.ProductOrder.People__Quantity),
                                Revenue = (long)g.Sum(x => x.Revenue)
                            })
                            .OrderByDescending(x => x.Revenue)
                            .Take(20)
                            .ToList();

                        response.TopSellingProducts = topProducts;

                        // 6. Revenue by Employee
                        var employeeRevenue = allOrders
                            .Where(x => !string.IsNullOrEmpty(x.End_Account_Name))
                            .GroupBy(x => x.End_Account_Name)
                            .Select(g => new RevenueByEmployee
                            {
                                EmployeeName = g.Key,
                                Revenue = g.Sum(x => (long)(x.Total_Money ?? 0))
                            })
                            .OrderByDescending(x => x.Revenue)
                            .ToList();

                        response.RevenueByEmployee = employeeRevenue;

                        return response;
                    }
                });
#else
                var result = await GetRevenueAnalysis(rs); // the fuller analysis (SocketManager.RevenueAnalysis.cs) is the one sent
#endif

                result.NickName = _nickname;
                result.My_NickName = rs.NickName;
                result.Room = _room;
                result.Prop = "get_revenue_analysis";

                var success = await SafeEmitAsync("wpf-send-data", result);

                if (success)
                {
                    Console.WriteLine($"[HandleGetRevenueAnalysis] ✓ Completed - Days: {result.RevenueByDay.Count}, Hours: {result.RevenueByHour.Count}, TableTypes: {result.RevenueByTableType.Count}, Categories: {result.RevenueByProductCategory.Count}, Top Products: {result.TopSellingProducts.Count}");
                }
                else
                {
                    Console.WriteLine("[HandleGetRevenueAnalysis] ✗ Failed to send response");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleGetRevenueAnalysis] ✗ Error: " + ex.Message + "\n" + ex.StackTrace);
                await SafeEmitAsync("wpf-send-data", new RevenueAnalysisResponse
                {
                    NickName = _nickname,
                    My_NickName = rs.NickName,
                    Room = _room,
                    Prop = "get_revenue_analysis",
                    Status = false,
                    Err_Content = ex.Message
                });
            }
        }

        // ==========================================
        // HANDLER: sendnick
        // Store nickname and room for this connection
        // ==========================================
        private void HandleSendNick(Received_Data rs)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var account = db.Server_Accounts.FirstOrDefault();
                    if (account != null)
                    {
                        _nickname = account.Account_Name + "-wpf";
                        _room = account.Account_Name;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleSendNick] Error: " + ex.Message);
            }
        }

        // ==========================================
        // HANDLER: homepage
        // Send all tables with their state, food, and order data
        // ==========================================
        private async Task HandleHomePage(Received_Data rs)
        {
            try
            {
#if FOREIGN_SCHEMA // written against another schema (PerfTrace, PanelCalculation, ReportDataset, Table.Flag_Time, Game_Orders by Table_Name)
                var result = await Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // LORROVAN_PERF: one-shot timer, NO-OP unless LORROVAN_PERF=1
                        var __pt = PerfTrace.Start("homepage", db);

                        // Get all active tables (Flag_Time = 1)
                        var tablesActive = db.Tables
                            .Where(x => x.Flag_Time == 1)
                            .OrderBy(x => x.Id)
                            .ToList();

                        // Get all running orders in ONE query (not N queries in loop!)
                        var tableNames = tablesActive.Select(t => t.Table_Name).ToList();
                        var allRunningOrders = db.Game_Orders
                            .Where(x => x.End_Time == null && tableNames.Contains(x.Table_Name))
                            .ToList()
                            .ToDictionary(x => x.Table_Name); // Dictionary for O(1) lookup

                        var tableItems = new ObservableCollection<Cus_Table_Item>();

                        // Statistics accumulators
                        long totalGameMoney = 0;
                        long totalProductMoney = 0;
                        int totalDiscountGames = 0;
                        int totalDiscountProducts = 0;
                        int totalCountMinutes = 0;
                        int totalMinusAccumulate = 0;
                        long totalInputProductMoney = 0;
                        int totalTableRunning = 0;
                        int moneyTemp = 0;
                        int totalOrders = 0;

                        foreach (var table in tablesActive)
                        {
                            // Determine Stop_State from Color field: 0=active, 1=stopped, 2=done/grace
                            int stopState = 0; // Default: active
                            if (table.Color != null)
                            {
                                if (table.Color == PanelCalculation.stoppedColorRGB)
                                    stopState = 1; // Stopped
                                else if (table.Color == PanelCalculation.doneAloOrderColorRGB)
                                    stopState = 2; // Auto-order done / grace period
                            }

                            // Lookup running order from dictionary
                            Game_Orders gameOrder = allRunningOrders.ContainsKey(table.Table_Name)
                                ? allRunningOrders[table.Table_Name]
                                : null;

                            if (gameOrder != null)
                            {
                                totalTableRunning++;
                                totalOrders++;

                                // Create table item with running order
                                var item = new Cus_Table_Item
                                {
                                    My_Id_Table = table.Id,
                                    Table_Id = table.Id,
                                    Table_Name = table.Table_Name,
                                    Start_Time = gameOrder.Start_Time,
                                    End_Time = gameOrder.End_Time,
                                    Table_Type = table.Table_Type,
                                    Player = gameOrder.Player_Name,
                                    Money = gameOrder.Total_Money,
                                    Product_Amount = gameOrder.Product_Money,
                                    Login_Name_Start = gameOrder.Start_Account_Name,
                                    Payment_Account_Name = gameOrder.End_Account_Name,
                                    Stop_State = stopState
                                };

                                // Calculate playing times
                                TimeSpan playingTime = (gameOrder.End_Time ?? DateTime.Now) - gameOrder.Start_Time.Value;
                                item.Played_Hour = (int)playingTime.TotalHours;
                                item.Played_Minute = (int)playingTime.TotalMinutes;
                                item.Played_Total_Minute = playingTime.Minutes % 60;

                                // Accumulate statistics
                                totalGameMoney += Convert.ToInt64(gameOrder.Total_Money);
                                totalProductMoney += Convert.ToInt64(gameOrder.Product_Money);
                                totalDiscountGames += Convert.ToInt32(gameOrder.Discount_Event);
                                totalDiscountProducts += Convert.ToInt32(gameOrder.Discount_Customer);
                                totalCountMinutes += (int)playingTime.TotalMinutes;
                                totalMinusAccumulate += Convert.ToInt32(gameOrder.Discount_Points);
                                totalInputProductMoney += Convert.ToInt64(gameOrder.Input_Product_Money);

                                tableItems.Add(item);
                            }
                            else
                            {
                                // Table not playing - create minimal table item
                                var item = new Cus_Table_Item
                                {
                                    My_Id_Table = table.Id,
                                    Table_Id = table.Id,
                                    Table_Name = table.Table_Name,
                                    Start_Time = table.StartTimeString,
                                    Table_Type = table.Table_Type,
                                    Played_Hour = -1,  // -1 = not playing (sentinel value)
                                    Stop_State = stopState
                                };
                                tableItems.Add(item);
                            }

                            // Count food/products needing payment
                            var productsUnpaid = db.Products.Where(x => x.Table_Name == table.Table_Name && x.Payment == 0).ToList();
                            moneyTemp += Convert.ToInt32(productsUnpaid.Sum(x => x.Money));
                        }

                        long totalMoney = totalGameMoney + totalProductMoney - totalDiscountGames - totalDiscountProducts - totalMinusAccumulate + totalInputProductMoney;

                        // Build report datasets in one pass
                        var rj = ReportDataset.Build(db);

                        if (__pt != null) PerfTrace.Stamp(__pt, "queries-done");

                        // Load report data (from dataset, with fallback to db)
                        var list_Report_Money = Load_List_Report_Money(rj.Report) ?? Load_List_Report_Money(db);
                        if (__pt != null) PerfTrace.Stamp(__pt, "report-money-done");
                        var list_Report_Money_Hours = Load_List_Report_Money_Hours(rj.Report) ?? Load_List_Report_Money_Hours(db);
                        if (__pt != null) PerfTrace.Stamp(__pt, "report-hours-done");
                        var list_Product_Best_Sale = Load_List_Product_Best_Sale(rj.Product) ?? Load_List_Product_Best_Sale(db);
                        if (__pt != null) PerfTrace.Stamp(__pt, "best-sale-done");

                        // Store report data for later use
                        _List_Report_Money = list_Report_Money;
                        _List_Report_Money_Hours = list_Report_Money_Hours;
                        List_Product_Best_Sale = list_Product_Best_Sale;

                        // Return aggregated data
                        return new
                        {
                            TableItems = tableItems,
                            TotalGameMoney = totalGameMoney,
                            TotalProductMoney = totalProductMoney,
                            TotalDiscount = totalDiscountGames,
                            TotalDiscountProduct = totalDiscountProducts,
                            TotalCountMinutes = totalCountMinutes,
                            TotalMinusAccumulate = totalMinusAccumulate,
                            TotalInputProductMoney = totalInputProductMoney,
                            TotalMoney = totalMoney,
                            TotalTableRunning = totalTableRunning,
                            MoneyTemp = moneyTemp,
                            TotalOrders = totalOrders
                        };
                    }
                });
#else
                // This program's own home-page data (SocketManager.HomePageData.cs); it also fills the report lists sent below
                var result = await Task.Run(() => GetHomePageData());
#endif

                if (result != null)
                {
                    await EmitWpfAsync(new HomePage_Data
                    {
                        NickName = _nickname,
                        My_NickName = rs.NickName,
                        List_Table = result.Tables,
                        Total_Game_Money = result.TotalGameMoney,
                        Total_Product_Money = result.TotalProductMoney,
                        Total_Discount_Games = result.TotalDiscountGames,
                        Total_Discount_Products = result.TotalDiscountProducts,
                        Total_Count_Minutes = result.TotalCountMinutes,
                        Total_Minus_Accumulates = result.TotalMinusAccumulates,
                        Total_Input_Product_Money = result.TotalInputProductMoney,
                        Total_Money = result.TotalMoney,
                        Total_Table_Running = result.TotalRunning,
                        Money_Temp = result.MoneyTemp,
                        Room = _room,
                        Total_Table_App = List_Table.Count,
                        Total_Order_Payment = result.TotalOrderPayment,
                        List_Report_Money = _List_Report_Money,
                        List_Report_Money_Hours = _List_Report_Money_Hours,
                        List_Product_Best_Sale = List_Product_Best_Sale,
                        List_Table_Type = LoadTableTypeItems(),
                        Prop = "homepage",
                        Status = true
                    });

                    Console.WriteLine($"[HandleHomePage] ✓ Sent {result.Tables.Count} tables, Total: {result.TotalMoney:N0}đ");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleHomePage] Error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // ==========================================
        // HANDLER: homepagestaff
        // Send simplified table list for staff role
        // ==========================================
        private async Task HandleHomePageStaff(Received_Data rs)
        {
            try
            {
#if FOREIGN_SCHEMA // written against another schema (PerfTrace, PanelCalculation, ReportDataset, Table.Flag_Time, Game_Orders by Table_Name)
                var result = await Task.Run(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var tablesActive = db.Tables
                            .Where(x => x.Flag_Time == 1)
                            .OrderBy(x => x.Id)
                            .ToList();

                        // Get running orders in batch
                        var tableNames = tablesActive.Select(t => t.Table_Name).ToList();
                        var allRunningOrders = db.Game_Orders
                            .Where(x => x.End_Time == null && tableNames.Contains(x.Table_Name))
                            .ToList()
                            .ToDictionary(x => x.Table_Name);

                        var tableItems = new ObservableCollection<Cus_Table_Item>();
                        int totalTableRunning = 0;

                        foreach (var table in tablesActive)
                        {
                            // Determine Stop_State from Color field: 0=active, 1=stopped, 2=done/grace
                            int stopState = 0; // Default: active
                            if (table.Color != null)
                            {
                                if (table.Color == PanelCalculation.stoppedColorRGB)
                                    stopState = 1; // Stopped
                                else if (table.Color == PanelCalculation.doneAloOrderColorRGB)
                                    stopState = 2; // Auto-order done / grace period
                            }

                            var gameOrder = allRunningOrders.ContainsKey(table.Table_Name)
                                ? allRunningOrders[table.Table_Name]
                                : null;

                            var item = new Cus_Table_Item
                            {
                                My_Id_Table = table.Id,
                                Table_Id = table.Id,
                                Table_Name = table.Table_Name,
                                Start_Time = table.StartTimeString,
                                Table_Type = table.Table_Type,
                                Stop_State = stopState
                            };

                            if (gameOrder != null)
                            {
                                totalTableRunning++;
                                item.Start_Time = gameOrder.Start_Time;
                                item.End_Time = gameOrder.End_Time;
                                item.Player = gameOrder.Player_Name;
                                item.Money = gameOrder.Total_Money;
                                item.Product_Amount = gameOrder.Product_Money;
                                item.Login_Name_Start = gameOrder.Start_Account_Name;
                                item.Payment_Account_Name = gameOrder.End_Account_Name;
                            }

                            tableItems.Add(item);
                        }

                        return new
                        {
                            TableItems = tableItems,
                            TotalTableRunning = totalTableRunning
                        };
                    }
                });
#else
                // This program's own home-page data (SocketManager.HomePageData.cs)
                var result = await Task.Run(() => GetHomePageData());
#endif

                await EmitWpfAsync(new HomePage_Data
                {
                    NickName = _nickname,
                    My_NickName = rs.NickName,
                    List_Table = result.Tables,
                    Total_Game_Money = 0,
                    Total_Product_Money = 0,
                    Total_Discount_Games = 0,
                    Total_Discount_Products = 0,
                    Total_Count_Minutes = 0,
                    Total_Minus_Accumulates = 0,
                    Total_Input_Product_Money = 0,
                    Total_Money = 0,
                    Total_Table_Running = result.TotalRunning,
                    Total_Table_App = List_Table.Count,
                    Money_Temp = 0,
                    Room = _room,
                    Total_Order_Payment = 0,
                    List_Table_Type = LoadTableTypeItems(),
                    Prop = "homepagestaff",
                    Status = true
                });

                Console.WriteLine($"[HandleHomePageStaff] ✓ Sent {result.Tables.Count} tables, {result.TotalRunning} running");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleHomePageStaff] Error: " + ex.Message);
            }
        }

        // ==========================================
        // HANDLER: getmenu
        // Send categories and menu items
        // ==========================================
        private async Task HandleGetMenu(Received_Data rs)
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        List_Product_Draft = new ObservableCollection<Ouput_Orders>();
                        List_Category = new ObservableCollection<Menu_Categorys>();

                        // Add "All" category option
                        var itemAll = new Menu_Categorys { Id = 0, Vn_Category_Name = "Tất Cả", Kr_Category_Name = "Tất Cả" };
                        List_Category.Add(itemAll);

                        // Load categories
                        var categoryList = db.Menu_Categorys.ToList();
                        foreach (var category in categoryList)
                        {
                            List_Category.Add(category);
                        }

                        // Load menu items
                        var products = db.Product_Categorys.ToList();
                        List_Menu = new ObservableCollection<Cus_Product_Category>();
                        int count = 0;

                        foreach (var p in products)
                        {
                            count += 1;
                            if (count < 1000)
                            {
                                var item = new Cus_Product_Category
                                {
                                    Id = p.Id,
                                    Vn_Product_Name = (Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN") ? p.Vn_Product_Name : p.Kr_Product_Name,
                                    Kr_Product_Name = p.Kr_Product_Name,
                                    Price_Ouput = p.Price_Ouput,
                                    Quantity = p.Quantity,
                                    Note = "",
                                    Unit_Product = p.Unit_Product,
                                    Category_Id = p.Category_Id,
                                    Active = p.Active
                                };

                                if (string.IsNullOrEmpty(p.Product_Image))
                                    item.Product_Image = null;
                                else
                                    item.Product_Image = LoadImage.LoadImageSource(p.Product_Image).ToString();

                                List_Menu.Add(item);
                            }
                            else
                            {
                                // Limit to 999 items
                                break;
                            }
                        }
                    }

                    EmitWpfAsync(new Menu_Data
                    {
                        NickName = _nickname,
                        My_NickName = rs.NickName,
                        List_Category = List_Category,
                        List_Menu = List_Menu,
                        Room = _room,
                        Prop = "getmenu",
                        Status = true
                    });
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleGetMenu] Error: " + ex.Message);
            }
        }

        // ==========================================
        // HANDLER: login
        // Authenticate user with username and password
        // ==========================================
        private async Task HandleLogin(Received_Data rs)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var z = JsonConvert.DeserializeObject<User_Login>(rs.Data.ToString());
                    var checkLogin = db.Server_Accounts.SingleOrDefault();

                    if (checkLogin != null)
                    {
                        if (checkLogin.Account_Name == z.User_Name && checkLogin.Account_Password == z.User_Password)
                        {
                            await EmitWpfAsync(new Received_Data
                            {
                                User_Permission = z.User_Permission,
                                NickName = _nickname,
                                My_NickName = _nickname + "-flutter",
                                Room = _room,
                                Prop = "login",
                                Status = true,
                                Club_Name = (db.Club_Info.FirstOrDefault()?.Club_Name ?? "")
                            });
                        }
                        else
                        {
                            await EmitWpfAsync(new Received_Data
                            {
                                NickName = _nickname,
                                My_NickName = _nickname + "-flutter",
                                Room = _room,
                                Prop = "login",
                                Status = false,
                                Err_Content = "Sai tên đăng nhập / mật khẩu !"
                            });
                        }
                    }

                    // Pre-load table data
                    ObservableCollection<Table> listTableDatabase = new ObservableCollection<Table>(db.Tables);
                    ObservableCollection<Game_Orders> listTablePlaying = new ObservableCollection<Game_Orders>(
                        db.Game_Orders.Where(c => c.End_Time == null));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleLogin] Error: " + ex.Message);
            }
        }

        // ==========================================
        // HANDLER: login_web
        // Web-based login variant
        // ==========================================
        private async Task HandleLoginWeb(Received_Data rs)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    var z = JsonConvert.DeserializeObject<User_Login>(rs.Data.ToString());
                    var checkLogin = db.Server_Accounts.SingleOrDefault();
                    string currentNicknameFlutter = z.User_Name + "-app-flutter"; // Flutter app appends -app-flutter

                    await EmitWpfAsync(new Received_Data
                    {
                        User_Permission = z.User_Permission,
                        NickName = _nickname,
                        My_NickName = z.User_Name + "-app-flutter", // Flutter login: account + "-app-flutter"
                        Room = _room,
                        Prop = "login_web",
                        Status = true,
                        Club_Name = (db.Club_Info.FirstOrDefault()?.Club_Name ?? "")
                    });

                    // Pre-load table data
                    ObservableCollection<Table> listTableDatabase = new ObservableCollection<Table>(db.Tables);
                    ObservableCollection<Game_Orders> listTablePlaying = new ObservableCollection<Game_Orders>(
                        db.Game_Orders.Where(c => c.End_Time == null));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleLoginWeb] Error: " + ex.Message);
            }
        }

        // ==========================================
        // HANDLER: discountEvent
        // Apply event-based discounts (happy hour, etc)
        // ==========================================
        private async Task HandleDiscountEvent(Received_Data rs)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<DiscountEventRequest>(rs.Data.ToString());

                if (request == null || request.Id_Event == 0)
                {
                    await SendDiscountEventResponse(rs.NickName, false, "Invalid request data");
                    return;
                }

                var result = await Task.Run(() => CalculateDiscountEvent(request));

                if (result != null)
                {
                    result.NickName = _nickname;
                    result.My_NickName = rs.NickName;
                    result.Room = _room;
                    result.Prop = "discountEvent";

                    await EmitWpfAsync(result);
                    Console.WriteLine($"[HandleDiscountEvent] Event #{request.Id_Event} - Discount: {result.Discount_Game}đ/{result.Discount_Product}đ, Total: {result.Total_Money}đ");
                }
                else
                {
                    await SendDiscountEventResponse(rs.NickName, false, "Failed to calculate discount");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleDiscountEvent] Error: " + ex.Message + "\n" + ex.StackTrace);
                await SendDiscountEventResponse(rs.NickName, false, ex.Message);
            }
        }

        // ==========================================
        // HANDLER: supplier/input order, menu, settings, customers, stocktake, notifications
        // Quyền = quyền do web trả về (/api/check-user-billiards); Flutter chỉ dùng khi web không trả.
        // ==========================================
        private async Task HandleSupplierInput(Received_Data rs)
        {
            string prop = rs.Prop;
            string requestId = null;
            // Permission gui trong body (chi dung khi web khong tra quyen)
            string clientPermission = null;
            try
            {
                if (rs.Data != null)
                {
                    JObject dataObject = JObject.Parse(rs.Data.ToString());
                    requestId = dataObject["Request_Id"]?.ToString();
                    clientPermission = dataObject["Permission"]?.ToString();
                }
            }
            catch
            {
                // Data khong phai JSON hop le -> se bao loi gon o ben duoi
            }

            StockResult result;
            try
            {
                string account = (rs.NickName ?? "").Replace("-app-flutter", "");
                NotificationService.RememberNick(rs.NickName); // FCM: nhớ device token của user này
                string webPermission = null;
                bool allowed = await Task.Run(() => TryGetStockWebUser(account, rs.Room, out webPermission));
                if (!allowed)
                {
                    result = new StockResult { Status = false, Err_Content = "Tài khoản không thuộc câu lạc bộ này." };
                }
                else
                {
                    // Quyền lấy từ web; chỉ dùng giá trị Flutter gửi khi web không trả.
                    string permission = string.IsNullOrWhiteSpace(webPermission) ? clientPermission : webPermission;
                    Console.WriteLine("[HandleSupplierInput] " + prop + " - " + account + " - quyền web: " + (permission ?? "(không có)") + " (" + (string.IsNullOrWhiteSpace(webPermission) ? "từ app" : "từ API web") + ")");
                    string json = rs.Data == null ? "{}" : rs.Data.ToString();
                    result = await Task.Run(() =>
                    {
                        NotificationEvents.AppUser = account; // FCM toast: bỏ thông báo do chính mình tạo
                        if (MenuManageService.Handles(prop)) return MenuManageService.Execute(prop, json, permission);
                        if (ComboTrainingTaxService.Handles(prop)) return ComboTrainingTaxService.Execute(prop, json, account, permission);
                        if (EmpPromoService.Handles(prop)) return EmpPromoService.Execute(prop, json, permission);
                        if (UserAccountService.Handles(prop)) return UserAccountService.Execute(prop, json, account, permission);
                        if (CustomerService.Handles(prop)) return CustomerService.Execute(prop, json, permission);
                        if (CampaignService.Handles(prop)) return CampaignService.Execute(prop, json, account, permission);
                        if (StocktakeService.Handles(prop)) return StocktakeService.Execute(prop, json, account, permission);
                        if (NotificationFeedService.Handles(prop)) return NotificationFeedService.Execute(prop, json, account, permission);
                        if (DashboardService.Handles(prop)) return DashboardService.Execute(prop, json, permission);
                        if (RevenueListService.Handles(prop)) return RevenueListService.Execute(prop, json, permission);
                        if (KpiStaffService.Handles(prop)) return KpiStaffService.Execute(prop, json, permission);
                        if (ReturnProductService.Handles(prop)) return ReturnProductService.Execute(prop, json, permission);
                        if (PrinterBankService.Handles(prop)) return PrinterBankService.Execute(prop, json, permission);
                        if (LightComService.Handles(prop)) return LightComService.Execute(prop, json, permission);
                        if (ClubInfoService.Handles(prop)) return ClubInfoService.Execute(prop, json, permission);
                        if (TableSettingService.Handles(prop)) return TableSettingService.Execute(prop, json, permission);
                        var r = SupplierInputService.Execute(prop, json, account, permission);
                        // Sau khi THÊM / SỬA / XÓA thì tải lại danh mục từ CSDL → các thiết bị khác nhận danh mục mới ngay
                        if (r.Status && (prop.EndsWith("_add") || prop.EndsWith("_edit") || prop.EndsWith("_delete")))
                            WpfCacheRefresher.Refresh(false, typeof(Supplier), typeof(Input_Orders), typeof(Product_Categorys), typeof(Ingredient));
                        return r;
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HandleSupplierInput] " + prop + " lỗi: " + ex.Message);
                result = new StockResult { Status = false, Err_Content = ex.Message };
            }

            // Gửi kèm My_NickName = nick của Flutter để gửi đúng máy yêu cầu
            await EmitWpfAsync(new
            {
                Nick_Name = _nickname,
                My_NickName = rs.NickName,
                Room = _room,
                Prop = prop,
                Request_Id = requestId,
                Status = result.Status,
                Err_Content = result.Err_Content,
                Need_Confirm = result.Need_Confirm,
                Confirm_Message = result.Confirm_Message,
                Data = result.Data
            });
        }

        // Xac thuc user qua web + cache. Tra ve true neu duoc phep; webPermission = quyen web tra.
        private bool TryGetStockWebUser(string account, string room, out string webPermission)
        {
            webPermission = null;
            string key = account + "|" + room;
            lock (_stockUserCheckCache)
            {
                StockWebUser cached;
                if (_stockUserCheckCache.TryGetValue(key, out cached) && cached.Expires > DateTime.UtcNow)
                {
                    webPermission = cached.Permission;
                    return true;
                }
            }
            bool allowed = false;
            string permission = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("check-user-billiards"));
                req.Method = "POST";
                req.Timeout = 5000;
                string postData = "account_name=" + Uri.EscapeDataString(account ?? "") + "&clb_room=" + Uri.EscapeDataString(room ?? "");
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "application/json";
                req.ContentLength = byteArray.Length;
                using (var stream = req.GetRequestStream()) { stream.Write(byteArray, 0, byteArray.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    JObject o = JObject.Parse(reader.ReadToEnd());
                    // Web tra status = 1 khi user thuoc cau lac bo
                    allowed = (int?)o["status"] == 1;
                    // Quyen do web tra ve
                    permission = (string)(o["user_permission"] ?? o["permission"] ?? o["UserPermission"]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TryGetStockWebUser] Lỗi hỏi web: " + ex.Message);
                return false;
            }
            if (allowed)
            {
                lock (_stockUserCheckCache) { _stockUserCheckCache[key] = new StockWebUser { Expires = DateTime.UtcNow.AddMinutes(5), Permission = permission }; }
            }
            webPermission = permission;
            return allowed;
        }
    }
}
