/*
 * Exports the paid bills in the selected period to a one-sheet Excel workbook, with one row for
 * each game session or product line on a bill. The method opens a small progress window on the UI
 * thread and runs the database queries and workbook building inside Task.Run, sending each
 * progress update back through the dispatcher. It reads the bills, collects the IDs they
 * reference, and loads the related records into in-memory dictionaries. It then writes the rows,
 * spreading each bill's surcharges and discounts across that bill's lines. The filters are read
 * from view-model state (Temp_Start_Date, Temp_End_Date and the three selected items) on the
 * worker thread. The method returns true once the file is written and false when no bill matches.
 */
using Lorrovan.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Writes the report to filePath, replacing any existing file there. The returned task
        /// completes with false when the query finds no bills and with true after the file is
        /// written. Any exception thrown on the worker thread comes back out of the await, and the
        /// progress window is closed in the finally block at the end.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> Export_Excel_Click(string filePath)
        {
            // Hiện Progress Window
            var progressWindow = new Window
            {
                Title = "Đang xuất Excel...",
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };

            // The bar starts indeterminate and is never switched off in this method, so the Value
            // assignments below change the stored number but the bar may keep animating.
            var progressBar = new ProgressBar
            {
                Height = 35,
                Margin = new Thickness(20, 20, 20, 10),
                IsIndeterminate = true
            };

            var statusText = new TextBlock
            {
                Text = "Đang xử lý dữ liệu...",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20),
                FontSize = 14
            };

            // The window and its controls are built on the calling thread, which must be the UI
            // thread. For that reason the worker below touches them only through
            // Application.Current.Dispatcher.Invoke.
            var stackPanel = new StackPanel();
            stackPanel.Children.Add(progressBar);
            stackPanel.Children.Add(statusText);
            progressWindow.Content = stackPanel;

            // Show is non-modal, so the method keeps going and the window stays open while the
            // worker runs.
            progressWindow.Show();

            // The lambda returns bool, so work is a Task<bool>. Each early return inside it
            // decides the method's result.
            var work = System.Threading.Tasks.Task.Run(() =>
            {
                // The context is created and disposed entirely on the worker thread. Every entity
                // is loaded with AsNoTracking and never saved.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // With change detection, lazy loading and proxies switched off, the loaded
                    // entities are plain objects. All related data must therefore come from the
                    // explicit bulk queries below, not from navigation properties.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    db.Configuration.LazyLoadingEnabled = false;
                    db.Configuration.ProxyCreationEnabled = false;

                    // Invoke blocks the worker until the UI thread applies the update. This keeps
                    // the progress text in step with the stage the worker is in.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 20;
                        statusText.Text = "Đang truy vấn hóa đơn...";
                    });

                    // Query
                    var query = db.Accumulates.AsNoTracking().Where(c => c.Play_Paid >= Temp_Start_Date && c.Play_Paid < Temp_End_Date);

                    // A null selection becomes 0, and 0 means no filter on that column. The date
                    // filter above is half-open: Play_Paid must be at or after the start and
                    // strictly before the end.
                    int Id_Table = Selected_Table_Item?.Id ?? 0;
                    int Id_Staff = Selected_Paid_Staff?.Id ?? 0;
                    int Id_Event = Selected_Event_Discount?.Id ?? 0;

                    // Each non-zero selection adds one more Where clause. The filters combine with
                    // AND, so choosing a table and a staff member keeps only bills that match
                    // both.
                    if (Id_Table != 0) query = query.Where(c => c.Id_Table == Id_Table);
                    if (Id_Staff != 0) query = query.Where(c => c.Id_Staff == Id_Staff);
                    if (Id_Event != 0) query = query.Where(c => c.Id_Event == Id_Event);

                    // Newest payments come first, and the rows in the sheet follow this order.
                    var accumulates = query.OrderByDescending(c => c.Play_Paid).ToList();

                    // The MessageBox is shown inside the dispatcher call, so it runs on the UI
                    // thread after the progress window is closed.
                    if (accumulates.Count == 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressWindow.Close();
                            MessageBox.Show("Không có dữ liệu để xuất!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                        // Returns false from the lambda with the window already closed. No file is
                        // written.
                        return false;
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 30;
                        statusText.Text = $"Đã tải {accumulates.Count:N0} hóa đơn...";
                    });

                    // ✅ Xử lý tách ID an toàn - loại bỏ dấu phẩy thừa và kiểm tra null/empty
                    var tempGameIds = new HashSet<int>();
                    // Sets are used so that an ID shared by many bills is queried only once.
                    var tempProductIds = new HashSet<int>();
                    var allTableIds = new HashSet<int>();
                    var allStaffIds = new HashSet<int>();
                    var allCustomerIds = new HashSet<int>();
                    var allEventIds = new HashSet<int>();
                    var allCampaignIds = new HashSet<int>();

                    // First pass over the bills: it gathers every foreign-key value and every game
                    // or product ID, so that related rows can be fetched in a few bulk queries
                    // instead of one query per bill.
                    foreach (var acc in accumulates)
                    {
                        // Thu thập IDs từ FK columns
                        if (acc.Id_Table.HasValue) allTableIds.Add(acc.Id_Table.Value);
                        if (acc.Id_Staff.HasValue) allStaffIds.Add(acc.Id_Staff.Value);
                        if (acc.Id_Customer.HasValue) allCustomerIds.Add(acc.Id_Customer.Value);
                        if (acc.Id_Event.HasValue) allEventIds.Add(acc.Id_Event.Value);
                        if (acc.Campaign_Id.HasValue) allCampaignIds.Add(acc.Campaign_Id.Value);

                        // Thu thập Game/Product IDs từ text columns
                        if (!string.IsNullOrEmpty(acc.Id_Game) && acc.Id_Game.Contains(":"))
                        {
                            // Id_Game holds text shaped like "games/products:rest". For
                            // "12,15/30,31:x", parts[0] is "12,15/30,31". This pass skips any
                            // value without a colon.
                            var parts = acc.Id_Game.Split(':');
                            if (parts[0].Length > 0)
                            {
                                // gameGroups[0] holds the comma-separated game order IDs and
                                // gameGroups[1], if present, the product order IDs. For the
                                // example, the games are 12 and 15 and the products are 30 and 31.
                                var gameGroups = parts[0].Split('/');
                                if (gameGroups[0].Length > 0)
                                {
                                    // Blank entries from stray or repeated commas are dropped.
                                    // Tokens that do not parse as int are ignored without error.
                                    foreach (var s in gameGroups[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                    {
                                        if (int.TryParse(s, out int gId)) tempGameIds.Add(gId);
                                    }
                                }
                                // A value with no slash has only game IDs, so the Length check is
                                // needed before reading gameGroups[1].
                                if (gameGroups.Length > 1 && gameGroups[1].Length > 0)
                                {
                                    foreach (var s in gameGroups[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                    {
                                        if (int.TryParse(s, out int pId)) tempProductIds.Add(pId);
                                    }
                                }
                            }
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 40;
                        statusText.Text = "Đang tải dữ liệu liên quan...";
                    });

                    // ✅ Bulk query với Take(2000) và NoTracking
                    var gameOrders = new Dictionary<int, Game_Orders>();
                    // IDs are sent in chunks of 2000, so each Contains query carries at most 2000
                    // values. For example, 4500 IDs become three queries of 2000, 2000 and 500.
                    if (tempGameIds.Count > 0)
                    {
                        var listGameIds = tempGameIds.ToList();
                        for (int i = 0; i < listGameIds.Count; i += 2000)
                        {
                            // Skip and Take run on the in-memory list. Only the Where with
                            // batch.Contains is translated to SQL.
                            var batch = listGameIds.Skip(i).Take(2000).ToList();
                            var batchResults = db.Game_Orders.AsNoTracking().Where(g => batch.Contains(g.Id)).ToList();
                            foreach (var go in batchResults) gameOrders[go.Id] = go;
                        }
                    }

                    // Product lines are loaded the same way as game orders and keyed by
                    // Ouput_Orders.Id. An ID with no matching row is simply missing from the
                    // dictionary and is skipped when rows are written.
                    var productOrders = new Dictionary<int, Ouput_Orders>();
                    if (tempProductIds.Count > 0)
                    {
                        var listProdIds = tempProductIds.ToList();
                        for (int i = 0; i < listProdIds.Count; i += 2000)
                        {
                            var batch = listProdIds.Skip(i).Take(2000).ToList();
                            var batchResults = db.Ouput_Orders.AsNoTracking().Where(c => batch.Contains(c.Id)).ToList();
                            foreach (var po in batchResults) productOrders[po.Id] = po;
                        }
                    }

                    // ✅ Dictionary lookups với TÊN THỰC TẾ
                    var tablesDict = allTableIds.Any()
                        ? db.Tables.AsNoTracking().Where(t => allTableIds.Contains(t.Id)).ToDictionary(t => t.Id, t => t.Vn_Table_Name)
                        : new Dictionary<int, string>();

                    // The lookups for tables, staff, customers, events and campaigns are not
                    // batched. Each one is a single Contains query over its whole ID set, and it
                    // is skipped when the set is empty.
                    var staffDict = allStaffIds.Any()
                        ? db.Users.AsNoTracking().Where(u => allStaffIds.Contains(u.Id)).ToDictionary(u => u.Id, u => u.Real_Name)
                        : new Dictionary<int, string>();

                    var customersDict = allCustomerIds.Any()
                        ? db.Customers.AsNoTracking().Where(c => allCustomerIds.Contains(c.Id)).ToDictionary(c => c.Id, c => c.Real_Name)
                        : new Dictionary<int, string>();

                    // Only the four fields this method and the discount helper read are copied
                    // into EventDiscountInfo.
                    var eventsDict = allEventIds.Any()
                        ? db.Event_Discounts.AsNoTracking().Where(e => allEventIds.Contains(e.Id)).ToDictionary(e => e.Id, e => new EventDiscountInfo
                        {
                            Event_Name = e.Event_Name,
                            Event_Type = e.Event_Type,
                            Discount_Product = e.Discount_Product,
                            Id_Staff = e.Id_Staff
                        })
                        : new Dictionary<int, EventDiscountInfo>();

                    // ✅ Campaign Name - LẤY TỪ DATABASE THỰC TẾ
                    var campaignsDict = allCampaignIds.Any()
                        ? db.Campaigns.AsNoTracking()
                            .Where(c => allCampaignIds.Contains(c.Id))
                            .ToDictionary(c => c.Id, c => c.Campaign_Name)
                        : new Dictionary<int, string>();

                    // ✅ Detail Event Combos
                    var detailCombosDict = allEventIds.Any()
                        ? db.Detail_Event_Combos.AsNoTracking()
                            .Where(d => allEventIds.Contains((int)d.Id_Event))
                            .ToList()
                            .GroupBy(d => (int?)d.Id_Event)
                            .ToDictionary(g => g.Key, g => g.ToList())
                        : new Dictionary<int?, List<Detail_Event_Combos>>();

                    // Everything the rows need is now in memory. From here on, the only database
                    // use is the db passed to the discount helper.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 50;
                        statusText.Text = "Đang tạo file Excel...";
                    });

                    // 2️⃣ Tạo Excel
                    using (var package = new ExcelPackage())
                    {
                        package.Workbook.Properties.Author = "IxtaBex";
                        package.Workbook.Properties.Title = "Báo Cáo Chi Tiết";

                        package.Workbook.Worksheets.Add("Báo Cáo Chi Tiết");
                        // The sheet uses Times New Roman 11 for every cell. Later Style calls on
                        // single cells override it.
                        var ws = package.Workbook.Worksheets[0];
                        ws.Name = "Báo Cáo Chi Tiết";
                        ws.Cells.Style.Font.Size = 11;
                        ws.Cells.Style.Font.Name = "Times New Roman";

                        ws.Cells[1, 1].Value = "BÁO CÁO DOANH THU CHI TIẾT";
                        // The title and the date range each span columns 1 to 19, the same count
                        // as the headers array. Adding a header needs these merges and the border
                        // loops widened to match.
                        ws.Cells[1, 1, 1, 19].Merge = true;
                        ws.Cells[1, 1].Style.Font.Bold = true;
                        ws.Cells[1, 1].Style.Font.Size = 14;
                        ws.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        ws.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        ws.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGreen);

                        // The range is printed with minutes, the same precision used by the
                        // filter. Row 3 is left empty as a spacer.
                        ws.Cells[2, 1].Value = $"Từ {Temp_Start_Date:dd/MM/yyyy HH:mm} đến {Temp_End_Date:dd/MM/yyyy HH:mm}";
                        ws.Cells[2, 1, 2, 19].Merge = true;
                        ws.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        ws.Cells[2, 1].Style.Font.Italic = true;

                        // Column positions are fixed by this order, so the write loops below and
                        // the width settings near the end depend on it. Name is column 3, actual
                        // amount 12, payment date 14, promotion 17, campaign 18 and note 19.
                        string[] headers = { "Số HĐ", "Loại", "Tên DV/SP", "Bàn", "Số Giờ", "ĐG/Giờ", "SL", "Đơn Giá", "Thành Tiền", "Tăng Giá + Phí/VAT", "Giảm Giá + Tích Lũy", "Thực Tế", "Loại TT", "Ngày TT", "NV TT", "Khách Hàng", "Khuyến Mãi", "Chiến Dịch", "Ghi Chú" };

                        // Headers go on row 4, and data starts on row 5 after the increment below.
                        int row = 4;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = ws.Cells[row, i + 1];
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                            cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        }
                        row++;

                        // These counters drive only the progress updates, not the row layout.
                        int totalAccs = accumulates.Count;
                        int processedAccs = 0;

                        foreach (var acc in accumulates)
                        {
                            processedAccs++;

                            // ✅ Lookup với tên thực tế thay vì "Bàn X" hay "NV X"
                            string sTab = acc.Id_Table.HasValue && tablesDict.ContainsKey(acc.Id_Table.Value)
                                ? tablesDict[acc.Id_Table.Value] : "N/A";
                            // A missing foreign key or a key with no looked-up name shows "N/A"
                            // for table and staff, and "-" for customer, promotion and campaign.
                            string sFee = acc.Id_Staff.HasValue && staffDict.ContainsKey(acc.Id_Staff.Value)
                                ? staffDict[acc.Id_Staff.Value] : "N/A";
                            string sKH = acc.Id_Customer.HasValue && customersDict.ContainsKey(acc.Id_Customer.Value)
                                ? customersDict[acc.Id_Customer.Value] : "-";
                            // The payment-type label depends only on whether Play_Date has a
                            // value, not on its date.
                            string sPayType = acc.Play_Date.HasValue ? "Chuyển Khoản" : "Tiền Mặt";
                            string sKM = acc.Id_Event.HasValue && eventsDict.ContainsKey(acc.Id_Event.Value)
                                ? eventsDict[acc.Id_Event.Value].Event_Name : "-";
                            string sCampaign = acc.Campaign_Id.HasValue && campaignsDict.ContainsKey(acc.Campaign_Id.Value)
                                ? campaignsDict[acc.Campaign_Id.Value] : "-";
                            // Every line of a bill repeats that bill's table, staff, customer,
                            // promotion, campaign and note.
                            string sNote = acc.Note ?? "";

                            // Tính tổng
                            int sumGPrice = acc.Total_Game ?? 0;
                            int sumPPrice = acc.Total_Product ?? 0;
                            int sumGroupDiscount = acc.Discount ?? 0;
                            int sumProductDiscount = acc.Discount_Product ?? 0;
                            // The game surcharge and tax are added into one amount, and so are the
                            // product ones. Each total is later split across that bill's game
                            // lines or product lines.
                            int totalBaseGameAmt = (acc.Up_Price_Game ?? 0) + (acc.Taxt_Game ?? 0);
                            int totalProdBase = (acc.Up_Price_Product ?? 0) + (acc.Taxt_Product ?? 0);

                            // A_Minus is added to the bill discount, so the per-game discount
                            // column includes it.
                            sumGroupDiscount += acc.A_Minus ?? 0;

                            // Parse IDs an toàn
                            List<int> realGameIds = new List<int>(), realProdIds = new List<int>();
                            // Second parse: the IDs are rebuilt per bill in order and with
                            // duplicates kept, unlike the sets in the first pass. Each occurrence
                            // in the list becomes its own row.
                            if (!string.IsNullOrEmpty(acc.Id_Game))
                            {
                                // Here a value without a colon is still parsed, because parts[0]
                                // is then the whole string.
                                var parts = acc.Id_Game.Split(':');
                                var gameGroups = parts[0].Split('/');

                                if (gameGroups.Length > 0 && !string.IsNullOrEmpty(gameGroups[0]))
                                {
                                    foreach (var s in gameGroups[0].Split(',').Where(x => !string.IsNullOrEmpty(x)))
                                    {
                                        if (int.TryParse(s, out int id)) realGameIds.Add(id);
                                    }
                                }
                                if (gameGroups.Length > 1 && !string.IsNullOrEmpty(gameGroups[1]))
                                {
                                    // Chỉ parse product IDs, không lấy discount amounts
                                    var prodPart = gameGroups[1].Split(':')[0];
                                    foreach (var s in prodPart.Split(',').Where(x => !string.IsNullOrEmpty(x)))
                                    {
                                        if (int.TryParse(s, out int id)) realProdIds.Add(id);
                                    }
                                }
                            }

                            // The game split divides by all parsed game IDs, including any that
                            // are not found in gameOrders.
                            int totalGameItems = realGameIds.Count;
                            int gameItemCounter = 0;

                            // ✅ Calculate per-product discount based on event type
                            Dictionary<int, int> productDiscountMap = new Dictionary<int, int>();
                            // A bill whose event was found uses the helper's per-product amounts.
                            // Any other bill splits Discount_Product evenly over its product IDs.
                            if (acc.Id_Event.HasValue && eventsDict.ContainsKey(acc.Id_Event.Value))
                            {
                                var evtInfo = eventsDict[acc.Id_Event.Value];
                                int evtType = evtInfo.Event_Type ?? 0;

                                // The helper gets the event type (0 when Event_Type is null), the
                                // bill's product IDs, the loaded product orders, the grouped combo
                                // details, the bill's product discount and the open context. A
                                // product missing from the map it returns gets a discount of 0
                                // below.
                                productDiscountMap = CalculateProductDiscountByEventType(
                                    evtType, 
                                    acc.Id_Event.Value, 
                                    realProdIds, 
                                    productOrders, 
                                    detailCombosDict, 
                                    sumProductDiscount, 
                                    db
                                );
                                // The Debug output is for tracing the discount split. It does not
                                // affect the file.
                                Debug.WriteLine($"[Excel Export] Acc #{acc.Id}: Event Type {evtType}, Total Discount: {sumProductDiscount}");
                                foreach (var kvp in productDiscountMap)
                                {
                                    Debug.WriteLine($"  Product #{kvp.Key}: Discount = {kvp.Value}");
                                }
                            }
                            else
                            {
                                // Chia đều nếu không có sự kiện
                                int count = realProdIds.Count;
                                // Integer division drops the remainder. For example, a discount of
                                // 10 over 3 products gives 3 to each, and a bill with no products
                                // gets no entries.
                                int avgProdDisc = count > 0 ? sumProductDiscount / count : 0;
                                foreach (var pid in realProdIds)
                                {
                                    productDiscountMap[pid] = avgProdDisc;
                                }
                                Debug.WriteLine($"[Excel Export] Acc #{acc.Id}: No Event, dividing evenly: {avgProdDisc} per product");
                            }

                            // Only the first row written for a bill carries its bill number. The
                            // rows after it get an empty string so the merge at the end of the
                            // bill can span them.
                            bool isFirstLineOfThisBill = true;

                            // ✅ Xuất từng Game instance
                            int countedItems = 0;
                            // Game rows are written before product rows, in the order of the IDs
                            // in Id_Game.
                            foreach (var gid in realGameIds)
                            {
                                // An ID not found in gameOrders writes no row and leaves
                                // gameItemCounter unchanged.
                                if (!gameOrders.ContainsKey(gid)) continue;
                                var go = gameOrders[gid];

                                // The first (total % count) written rows get one extra unit, so
                                // the shares sum to the total when every ID is found. For example,
                                // a discount of 10 over 3 games gives 4, 3 and 3. The surcharge is
                                // split the same way on the next line.
                                int distGameDisc = sumGroupDiscount / totalGameItems + (gameItemCounter < (sumGroupDiscount % totalGameItems) ? 1 : 0);
                                int distGameBase = totalBaseGameAmt / totalGameItems + (gameItemCounter < (totalBaseGameAmt % totalGameItems) ? 1 : 0);
                                gameItemCounter++;

                                // Minutes become decimal hours. For example, 90 minutes shows as
                                // 1.50 with the format below.
                                double calcTime = go.Count_Minutes.HasValue ? (go.Count_Minutes.Value / 60.0) : 0;
                                // The game price is passed through
                                // DetailTableNewVersionViewModel.RoundUpToThousand before it is
                                // written and used in the actual amount.
                                int finalGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(go.Price_Game ?? 0);
                                // Actual amount = rounded price + surcharge share - discount
                                // share. For example, 50000 + 5000 - 4000 gives 51000.
                                int gameTotalThucTe = finalGamePrice + distGameBase - distGameDisc;

                                // col is advanced by hand after each cell. Every row must end up
                                // filling exactly 19 columns, in header order.
                                int col = 1;
                                if (isFirstLineOfThisBill) { ws.Cells[row, col++].Value = acc.Id; isFirstLineOfThisBill = false; }
                                else ws.Cells[row, col++].Value = "";

                                // The type and name for game rows are fixed strings. The
                                // unit-price column holds Price_Unit and the amount column holds
                                // the rounded price.
                                ws.Cells[row, col++].Value = "Giờ Chơi";
                                ws.Cells[row, col++].Value = "DV Giờ Chơi Billiards";
                                ws.Cells[row, col++].Value = sTab;
                                ws.Cells[row, col].Value = calcTime; 
                                ws.Cells[row, col].Style.Numberformat.Format = "0.00"; 
                                col++;
                                ws.Cells[row, col].Value = go.Price_Unit ?? 0; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                // Game rows put "-" in the quantity and unit-price columns (7 and
                                // 8). Product rows put "-" in the hours and rate columns (5 and
                                // 6).
                                ws.Cells[row, col++].Value = "-";
                                ws.Cells[row, col++].Value = "-";
                                ws.Cells[row, col].Value = finalGamePrice; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = distGameBase; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = distGameDisc; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                // The actual-amount column is bold with a light yellow fill on
                                // every line, so per-line totals stand out.
                                ws.Cells[row, col].Value = gameTotalThucTe; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0";
                                ws.Cells[row, col].Style.Font.Bold = true; 
                                ws.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid; 
                                ws.Cells[row, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightYellow); 
                                col++;
                                ws.Cells[row, col++].Value = sPayType;
                                // The stored DateTime is written with a date-time number format,
                                // so Excel treats it as a date, not as text.
                                ws.Cells[row, col].Value = acc.Play_Paid; 
                                ws.Cells[row, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm"; 
                                col++;
                                ws.Cells[row, col++].Value = sFee;
                                ws.Cells[row, col++].Value = sKH;
                                ws.Cells[row, col++].Value = sKM;
                                ws.Cells[row, col++].Value = sCampaign;
                                ws.Cells[row, col++].Value = sNote;

                                // Border
                                for (int c = 1; c <= 19; c++) ws.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                                // countedItems counts rows actually written for this bill, both
                                // game and product rows. The merge below relies on this count.
                                row++; countedItems++;
                            }

                            // ✅ Xuất từng Product instance
                            int countedProds = 0;
                            foreach (var pid in realProdIds)
                            {
                                // A product ID not found in productOrders writes no row and does
                                // not advance countedProds.
                                if (!productOrders.ContainsKey(pid)) continue;
                                var p = productOrders[pid];

                                // Same remainder split as for games, over all parsed product IDs.
                                // For example, a surcharge of 7 over 2 products gives 4 and 3.
                                int distProdBase = totalProdBase / realProdIds.Count + (countedProds < (totalProdBase % realProdIds.Count) ? 1 : 0);
                                countedProds++;
                                int basePrice = p.Product_Price ?? 0;
                                // The discount comes from productDiscountMap. A repeated ID in
                                // realProdIds reads the same entry for each of its rows.
                                int prodDiscAmount = productDiscountMap.ContainsKey(pid) ? productDiscountMap[pid] : 0;
                                // Actual product amount = Product_Price + surcharge share -
                                // discount. This can go negative if the discount is larger than
                                // the rest.
                                int finalTotalProduct = basePrice + distProdBase - prodDiscAmount;

                                int col = 1;
                                if (isFirstLineOfThisBill) { ws.Cells[row, col++].Value = acc.Id; isFirstLineOfThisBill = false; }
                                else ws.Cells[row, col++].Value = "";
                                ws.Cells[row, col++].Value = "Sản Phẩm";
                                ws.Cells[row, col++].Value = p.Product_Name;
                                ws.Cells[row, col++].Value = sTab;
                                ws.Cells[row, col++].Value = "-";
                                ws.Cells[row, col++].Value = "-";
                                ws.Cells[row, col].Value = p.Product_Quantity ?? 0; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = p.Price_Unit ?? 0; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = basePrice; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = distProdBase; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = prodDiscAmount; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0"; 
                                col++;
                                ws.Cells[row, col].Value = finalTotalProduct; 
                                ws.Cells[row, col].Style.Numberformat.Format = "#,##0";
                                ws.Cells[row, col].Style.Font.Bold = true; 
                                ws.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid; 
                                ws.Cells[row, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightYellow); 
                                col++;
                                ws.Cells[row, col++].Value = sPayType;
                                ws.Cells[row, col].Value = acc.Play_Paid; 
                                ws.Cells[row, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm"; 
                                col++;
                                ws.Cells[row, col++].Value = sFee;
                                ws.Cells[row, col++].Value = sKH;
                                ws.Cells[row, col++].Value = sKM;
                                ws.Cells[row, col++].Value = sCampaign;
                                ws.Cells[row, col++].Value = sNote;

                                // Border
                                for (int c = 1; c <= 19; c++) ws.Cells[row, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                                row++; countedItems++;
                            }

                            // ✅ Merge các ô của bill này (nếu có nhiều items)
                            if (countedItems > 1)
                            {
                                // The bill's rows are the last countedItems rows. For example, 2
                                // game rows and 1 product row starting at row 10 leave row at 13,
                                // so rows 10 to 12 are merged.
                                int mergeStartRow = row - countedItems;
                                int mergeEndRow = row - 1;
                                // Only column 1, the bill number, is merged, and the first row
                                // holds the value. A bill with a single written row is not merged,
                                // and a bill with none leaves no rows.
                                ws.Cells[mergeStartRow, 1, mergeEndRow, 1].Merge = true;
                                ws.Cells[mergeStartRow, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                ws.Cells[mergeStartRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            }

                            // Update progress mỗi 10 bills
                            if (processedAccs % 10 == 0 || processedAccs == totalAccs)
                            {
                                // Progress maps 50 to 95 across the bills. For example, 20 of 40
                                // gives 50 + (int)22.5 = 72. The check above updates every tenth
                                // bill and on the last one.
                                int currentProgress = 50 + (int)((processedAccs / (double)totalAccs) * 45);
                                // currentProgress is a new local on each pass, so the lambda
                                // captures the value of this update. processedAccs is captured by
                                // reference, but Invoke blocks until the lambda has run, so it
                                // reads the current count.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    progressBar.Value = currentProgress;
                                    statusText.Text = $"Đang xử lý {processedAccs:N0}/{totalAccs:N0}...";
                                });
                            }
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressBar.Value = 95;
                            statusText.Text = "Đang hoàn thiện...";
                        });

                        // Auto-fit columns
                        ws.Cells.AutoFitColumns();
                        // AutoFit runs first. These five columns then get fixed widths that
                        // replace its result, to suit long names, dates and notes.
                        ws.Column(3).Width = 30;  // Tên DV/SP
                        ws.Column(14).Width = 18; // Ngày TT
                        ws.Column(17).Width = 20; // Khuyến Mãi
                        ws.Column(18).Width = 20; // Chiến Dịch
                        ws.Column(19).Width = 30; // Ghi Chú

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressBar.Value = 98;
                            statusText.Text = "Đang lưu file...";
                        });

                        // The whole workbook is built in memory, turned into bytes and written in
                        // one call. A failure here surfaces through the await at the end.
                        var bin = package.GetAsByteArray();
                        File.WriteAllBytes(filePath, bin);

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressBar.Value = 100;
                            statusText.Text = "✅ Hoàn tất!";
                        });
                        // The package and context are disposed as the using blocks exit, and then
                        // the task completes with true.
                        return true;
                    }
                }
            });
            // The window is closed also when the export fails; the caller shows the error.
            try { return await work; } finally { progressWindow.Close(); }
        }
    }
}
