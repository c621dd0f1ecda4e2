/*
 * Builds the commands of a sales report screen: moving the reporting range by business day and by
 * month, clearing the filters, and three Excel exports. The range commands read the club's opening
 * and closing times, move the clock reading back a day when it falls before opening, and turn it
 * into Start_Date/End_Date and the matching Start_Time_Filter/End_Time_Filter pair. The day and
 * month navigation commands, Order_Filter and WindowLoaded then hand off to ApplyFilters.
 * Count_Days and Count_Months are shared offsets: the previous/next commands step them, and most
 * other commands set them back to zero. The exports first ask for a path. They then use EPPlus to
 * build a sales sheet from Ouput_Orders rows paid inside the range and narrowed by the selected
 * staff, product, category and area, add a returns sheet, and write the file to disk.
 */
using Lorrovan.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Lorrovan.ViewModels
{
    partial class OpenKPIViewModels : BaseViewModels
    {
        /// <summary>
        /// Holds the culture that is current when the view model is created, and the range commands
        /// parse short-date text with its DateTimeFormat. The text comes from ToShortDateString,
        /// which uses the thread's culture at the moment of the call, so the round trip stays
        /// consistent while the two cultures match.
        /// </summary>
        System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// Offset in business days from today, used by the previous/next day commands: each press
        /// adds or subtracts one, and the range is rebuilt from today plus this offset. Every other
        /// command sets it back to 0, so after a month, today, filter, reset, load or export
        /// command the day buttons count from today again.
        /// </summary>
        public int Count_Days = 0;
        /// <summary>
        /// Offset in months from the current month for the previous/next month commands; AddMonths
        /// applies it before the month bounds are taken. The day commands leave it untouched, while
        /// the current month, today, filter, reset, load and export commands set it to 0.
        /// </summary>
        public int Count_Months = 0;


        
        
        // Command lọc chi tiết bán ra
        public OpenKPIViewModels()
        {
            // Xóa Lọc
            Remove_Order_Filter = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Puts the screen back in its default state: clears the totals and every
                // selection, computes today's business-day range, reloads the return list and the
                // lookup lists, and refetches the sales rows for that range. Any exception,
                // including a missing club row, is caught below and shown in an error box, and the
                // confirmation appears only when every step has finished.
                try
                {
                    // The context lives only for this command; the ObservableCollection
                    // constructors below enumerate its sets straight away, so the lists hold their
                    // rows before the using block disposes the context.
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        // The running totals are zeroed before the new range is loaded, so figures
                        // from the previous filter do not stay on screen.
                        Total_Sum_Product = 0;
                        Total_Product_Money = 0;
                        Total_Discount_Product = 0;
                        Count_Months = 0;
                        Count_Days = 0;
                        // Clearing the four selections is what removes the filters: the exports
                        // read a null staff, product or category as 0 and a null area as 2, which
                        // are the values that skip each condition.
                        Selected_Order_Staff = null;
                        Selected_Product_Item = null;
                        Selected_Category_Item = null;
                        Selected_Area_Item = null;
                        // A fresh, empty collection replaces the old return list before
                        // Get_Return_Products_By_Date runs further down.
                        List_Cus_Return_Product = new System.Collections.ObjectModel.ObservableCollection<Cus_ReturnProducts>();
                        // SingleOrDefault expects at most one club row. With none it returns null
                        // and the next line throws; with more than one it throws itself; either
                        // way the catch shows the message. Start_Time and End_Time must both have
                        // values because .Value is read.
                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        // Only the time-of-day parts are kept; the dates stored in these two
                        // fields play no role in the range.
                        TimeSpan Start_Time = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Club_Infos.End_Time.Value.TimeOfDay;


                        // The business day starts at the opening time, not at midnight. If the
                        // clock reads a time earlier than opening, the moment still belongs to the
                        // previous day's session, so the reference date moves back one day.
                        // Example: opening at 10:00 and now 01:30 on day D give a reference of D-1
                        // 01:30.
                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        // Formatting to the short date and parsing it back drops the time of day
                        // and leaves midnight of the reference date; the end date starts as
                        // midnight of the following date. With the reference D-1 01:30 these are
                        // D-1 00:00 and D 00:00.
                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        // A closing time of exactly 23:59, or one later than the opening time,
                        // means the club closes before midnight, so the range must end on the same
                        // date.
                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        // Example: opening 08:00 with closing 22:00 passes the test, so the end
                        // date moves back onto the start date. Opening 10:00 with closing 02:00
                        // passes neither check, so the end stays on the next date.
                        if (End_Time == Condition || End_Time > Start_Time)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // The opening and closing times are added to those midnights. Opening
                        // 10:00, closing 02:00 and reference D-1 give D-1 10:00 to D 02:00;
                        // opening 08:00, closing 22:00 and reference D give D 08:00 to D 22:00.
                        Start_Date = Drarovik_Start_Date + Start_Time; ;
                        End_Date = Drarovik_End_Date + End_Time;

                        // The Start_Time_Filter/End_Time_Filter pair gets the same two instants,
                        // so after a reset it agrees with Start_Date/End_Date.
                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;
                        // Called with the new range before the lookup lists are rebuilt; the
                        // export commands also read List_Cus_Return_Product right after calling
                        // this method with the current range.
                        Get_Return_Products_By_Date(Start_Date, End_Date);



                        // Copies every user and then appends a placeholder with Id 0. Because it
                        // is added last it sits at the end of the list, and Id 0 is the value the
                        // exports treat as no staff filter.
                        List_Users = new System.Collections.ObjectModel.ObservableCollection<Models.User>(DB.Users);
                        List_Users.Add(new Models.User() { Id = 0, Real_Name = "Tất Cả" });

                        // The area list is built in code rather than read from the database.
                        // Id_Area 2 stands for all areas, while 0 and 1 are the values compared
                        // with Product_Categorys.Active. The exports label code 1 as the kitchen
                        // and every other code as the bar.
                        List_Area = new System.Collections.ObjectModel.ObservableCollection<Product_Area>();
                        List_Area.Add(new Product_Area() { Id_Area = 2, Name_Area = "Tất Cả" });
                        List_Area.Add(new Product_Area() { Id_Area = 0, Name_Area = "BAR/Thu Ngân" });
                        List_Area.Add(new Product_Area() { Id_Area = 1, Name_Area = "Bếp" });
                        // Categories and products follow the same pattern as users: all rows plus
                        // a trailing entry with Id 0, which the exports read as no category or
                        // product filter.
                        List_Category = new System.Collections.ObjectModel.ObservableCollection<Menu_Categorys>(DB.Menu_Categorys);
                        List_Category.Add(new Menu_Categorys() { Id = 0, Vn_Category_Name = "Tất Cả", Kr_Category_Name = "Tất Cả" });

                        List_Product = new System.Collections.ObjectModel.ObservableCollection<Product_Categorys>(DB.Product_Categorys);
                        List_Product.Add(new Product_Categorys() { Id = 0, Vn_Product_Name = "Tất Cả", Kr_Product_Name = "Tất Cả" });


                        // The sales rows are reloaded by a direct call with the fresh range rather
                        // than through ApplyFilters, and the result replaces
                        // List_Checkout_Product.
                        List_Checkout_Product = Get_Output_Orders_By_Date_Optimized(Start_Date, End_Date
                                , 0
                                , 0, 0, 2); ;

                        // Reached only when every step above has succeeded; an exception jumps to
                        // the catch instead.
                        MessageBox.Show("Đã xóa tất cả điều kiện lọc!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ACC)
                {
                    // Shows only the exception's message; fields that were reset before the
                    // failure keep their new values.
                    MessageBox.Show(ACC.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });


            // Exports an area summary workbook. Sheet one sums sold quantity and money per area
            // for orders paid in the current range under the current selections; sheet two sums
            // returned quantity per area. The path is chosen on the calling thread, the workbook
            // is built on a new thread, and the file is opened afterwards.
            Order_Filter_Excel_Area = new RelayCommand<object>((p) => { return true; }, (p) =>
            {

                // Both offsets go back to zero but Start_Date and End_Date are kept, so the export
                // covers the range currently shown, while the next previous/next press counts from
                // today again.
                Count_Months = 0;
                Count_Days = 0;
                // Stays empty when the dialog is cancelled, which leads to the invalid-path
                // message below.
                string filePath = "";


                // The suggested file name carries a timestamp down to the second, so two exports
                // in the same minute still get different default names.
                var sfd = new Microsoft.Win32.SaveFileDialog() { Filter = "Excel | *.xlsx | Excel 2003 | *.xls", FileName = $"BaoCao_KhuVuc_{DateTime.Now:yyyyMMdd_HHmmss}" };
                // ShowDialog returns a nullable bool; only an explicit true, a confirmed dialog,
                // sets the path.
                if (sfd.ShowDialog() == true)
                {
                    filePath = sfd.FileName;
                }

                // Covers the cancelled dialog; nothing is exported in that case.
                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!");
                }
                else
                {
                    // EPPlus requires a license context to be set before any ExcelPackage is
                    // created.
                    // ExcelPackage.LicenseContext = LicenseContext.Commercial; (EPPlus 4.5 has no licence context)
                    // The workbook is built on a separate thread. Start_Date, End_Date and the
                    // Selected_* properties are read from that thread while it runs.
                    Thread t1 = new Thread((ThreadStart)(() =>
                    {
                        // Everything from the query to the file write sits inside this try, so a
                        // database, EPPlus or file error ends in the error box rather than as an
                        // unhandled exception on the new thread, which would bring the process
                        // down.
                        try
                        {
                        // A new context is created on this thread and lives for the whole export.
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // The package is built entirely in memory and turned into bytes only
                            // at the end; disposing it releases that memory even if an exception
                            // is thrown.
                            using (var excelPackage = new ExcelPackage())
                            {
                                excelPackage.Workbook.Properties.Author = "BilBo";
                                excelPackage.Workbook.Properties.Title = "Báo Cáo Khu Vực Bán Ra";
                                excelPackage.Workbook.Worksheets.Add("Báo Cáo Bán Ra");

                                var ws1 = excelPackage.Workbook.Worksheets[0];
                                ws1.Name = "Báo Cáo Bán Ra";
                                // Font size and face set on the sheet-wide Cells range act as the
                                // default for every cell; per-cell styles set later override them.
                                ws1.Cells.Style.Font.Size = 11;
                                ws1.Cells.Style.Font.Name = "Times New Roman";

                                // Header chính
                                ws1.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ THEO KHU VỰC BÁN RA";
                                // The merge spans columns 1 to 5 of row 1, the width of the table
                                // below, so the centred title sits over the whole table. The style
                                // set on cell [1,1] is what the merged block shows.
                                ws1.Cells[1, 1, 1, 5].Merge = true;
                                ws1.Cells[1, 1].Style.Font.Bold = true;
                                ws1.Cells[1, 1].Style.Font.Size = 14;
                                ws1.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws1.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws1.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightBlue);

                                // Thời gian
                                ws1.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                // The range line is merged across the same five columns as the
                                // title.
                                ws1.Cells[2, 1, 2, 5].Merge = true;
                                ws1.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws1.Cells[2, 1].Style.Font.Italic = true;

                                // This column order fixes where the data loop writes: sequence
                                // number, area, quantity, percentage and money in columns 1 to 5.
                                // EPPlus cell indexes are 1-based, hence i + 1 in the loop.
                                string[] cus_header = { "STT", "Khu Vực Bán", "Số Lượng Bán", "Tỷ Lệ (%)", "Thành Tiền" };
                                // Row 3 stays blank between the range line and the table. The
                                // header goes on row 4, and data starts on row 5 after the
                                // increment below.
                                int startRow = 4;

                                for (int i = 0; i < cus_header.Length; i++)
                                {
                                    var cell = ws1.Cells[startRow, i + 1];
                                    cell.Value = cus_header[i];
                                    cell.Style.Font.Bold = true;
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                    cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                }
                                startRow++;

                                // A null selection falls back to the no-filter value: 0 for staff,
                                // product and category, and 2 for area. The values are copied into
                                // plain ints before the query, so the LINQ expression captures
                                // numbers rather than the selected objects.
                                int selectedStaffId = Selected_Order_Staff?.Id ?? 0;
                                int selectedProductId = Selected_Product_Item?.Id ?? 0;
                                int selectedCategoryId = Selected_Category_Item?.Id ?? 0; // 0 = Tất Cả
                                // Each condition below is added only when its value differs from
                                // the no-filter value, so with every selection empty the query is
                                // just the paid-date range, inclusive at both ends. The staff
                                // condition compares Status with the selected user's Id.
                                int selectedAreaId = Selected_Area_Item?.Id_Area ?? 2;    // 2 = Tất Cả

                                // Query cơ bản theo thời gian thanh toán
                                var ordersQuery = db.Ouput_Orders
                                    .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date);

                                // Lọc theo nhân viên thanh toán
                                if (selectedStaffId != 0)
                                    ordersQuery = ordersQuery.Where(c => c.Status == selectedStaffId);

                                // Lọc theo sản phẩm cụ thể
                                if (selectedProductId != 0)
                                    ordersQuery = ordersQuery.Where(c => c.Id_Product == selectedProductId);

                                // Lọc theo danh mục (sử dụng Product_Categorys thay vì Categorys)
                                if (selectedCategoryId != 0)
                                {
                                    // The category condition first runs its own query and loads
                                    // the matching product ids into memory. The list is then
                                    // passed to Contains, which Entity Framework turns into an IN
                                    // list in the order query. An empty list matches nothing, so a
                                    // category without products yields no orders.
                                    var productIdsInCategory = db.Product_Categorys
                                        .Where(c => c.Category_Id == selectedCategoryId)
                                        .Select(c => c.Id).ToList();
                                    // Conditions combine with AND: an order must meet the date
                                    // range and every condition that has been added.
                                    ordersQuery = ordersQuery.Where(c => productIdsInCategory.Contains((int)c.Id_Product));
                                }

                                // Lọc theo khu vực (thông qua Orders -> Product_Categorys -> Active)
                                if (selectedAreaId != 2) // 2 = Tất Cả
                                {
                                    // Areas are matched through Product_Categorys.Active: a value
                                    // of 0 or 1 keeps the products with that code, and only the
                                    // value 2 skips this step.
                                    var productIdsInArea = db.Product_Categorys
                                        .Where(c => c.Active == selectedAreaId)
                                        .Select(c => c.Id).ToList();
                                    ordersQuery = ordersQuery.Where(c => productIdsInArea.Contains((int)c.Id_Product));
                                }

                                // ToList runs the composed query once; everything after this works
                                // on the in-memory list. Sorting by product name does not change
                                // the grouped sums.
                                var orders = ordersQuery.OrderBy(c => c.Product_Name).ToList();
 
                                // With no orders the export stops here: no file is saved, and
                                // because the return leaves the thread's lambda it also skips the
                                // attempt to open the file further down.
                                if (orders.Count == 0)
                                {
                                    MessageBox.Show("Không có dữ liệu !", "Thông báo");
                                    return;
                                }

                                // 📊 TÍNH TOÁN THỐNG KÊ THEO KHU VỰC (SAU QUERY)
                                var staffAreaQuantities = new Dictionary<int, (string AreaName, long TotalQuantity, long TotalAmount)>();

                                // Tạo Dictionary để lookup nhanh Id_Product -> Category (Active)
                                var productAreaLookup = new Dictionary<int, int>();
                                // The product ids of the fetched orders are looked up once in
                                // Product_Categorys to build a product-to-area map, instead of one
                                // query per order. The per-area totals built from it feed the
                                // count in the success message.
                                var allProductIds = orders.Select(o => (int)o.Id_Product).Distinct().ToList();

                                // Only Id and Active are selected, so whole product rows are not
                                // loaded.
                                var productCategories = db.Product_Categorys
                                    .Where(pc => allProductIds.Contains(pc.Id))
                                    .Select(pc => new { pc.Id, pc.Active })
                                    .ToList();

                                // Assigning through the indexer keeps the last value for a
                                // repeated id, where Add would throw.
                                foreach (var pc in productCategories)
                                {
                                    productAreaLookup[pc.Id] = (int)pc.Active;
                                }

                                // Tính toán theo khu vực
                                foreach (var order in orders)
                                {
                                    // Lấy caategory code từ Product_Categorys (Active)
                                    int categoryCode = 0;
                                    // Products missing from Product_Categorys keep code 0 and are
                                    // counted with the bar area.
                                    if (productAreaLookup.ContainsKey((int)order.Id_Product))
                                    {
                                        categoryCode = productAreaLookup[(int)order.Id_Product];
                                    }

                                    // Xác định khu vực theo Category code (sau query)
                                    string areaName = categoryCode == 1 ? "KITCHEN (Bếp)" : "BAR (Thu ngân)";

                                    // The first order of an area creates its entry with zero
                                    // totals, so the update below can read earlier values.
                                    if (!staffAreaQuantities.ContainsKey(categoryCode))
                                    {
                                        staffAreaQuantities[categoryCode] = (areaName, 0, 0);
                                    }

                                    // A null quantity counts as zero. For money, Payment_Money
                                    // comes first and Product_Price is the fallback: an order with
                                    // no Payment_Money and a Product_Price of 50,000 adds 50,000.
                                    int currentQuantity = order.Product_Quantity ?? 0;
                                    long currentAmount = order.Payment_Money ?? (order.Product_Price ?? 0);

                                    // The dictionary indexer returns a copy of the tuple, so the
                                    // entry is replaced with a new tuple rather than changed in
                                    // place. Example: an area at (name, 3, 90,000) that receives
                                    // an order of 2 for 60,000 becomes (name, 5, 150,000).
                                    staffAreaQuantities[categoryCode] = (
                                        staffAreaQuantities[categoryCode].AreaName,
                                        staffAreaQuantities[categoryCode].TotalQuantity + currentQuantity,
                                        staffAreaQuantities[categoryCode].TotalAmount + currentAmount
                                    );
                                }

                                // 🔥 KHỞI TẠO BIẾN CỘNG DỒN ĐÚNG VỊ TRÍ
                                long totalProductQty = 0;

                                // Preload maps
                                Get_Return_Products_By_Date(Start_Date, End_Date); var returnProducts2 = List_Cus_Return_Product.Select(c => c.ReturnProduct).ToList();
                                var returnTableIds2 = returnProducts2.Where(o => o.Id_Table != null).Select(o => (int)o.Id_Table).Distinct().ToList();
                                var tableMap2 = returnTableIds2.Any() ? db.Tables.Where(t => returnTableIds2.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Models.Table>();

                                // 3. HÀM XÁC ĐỊNH KHU VỰC
                                string GetProductArea(int categoryCode)
                                {
                                    // This local function labels areas for both the return
                                    // grouping and the sales grouping, so both sheets use the same
                                    // names: code 1 is the kitchen and anything else the bar.
                                    return categoryCode == 1 ? "KITCHEN (Bếp)" : "BAR (Thu ngân)";
                                }

                                // 4. TÍNH TOÁN THỐNG KÊ THEO KHU VỰC (SỬ DỤNG STRING)
                                var staffValue2 = new Dictionary<int, (string AreaName, long TotalQuantity)>();

                                // Tạo Dictionary để lookup nhanh
                                var productAreaLookup2 = new Dictionary<int, int>();
                                // The return side mirrors the sales side. Its rows are taken from
                                // List_Cus_Return_Product right after Get_Return_Products_By_Date
                                // is called with the current range, and their product ids are
                                // mapped to area codes. No staff, product, category or area
                                // condition is applied to them here.
                                var allProductIds2 = returnProducts2.Select(o => (int)o.Id_Product).Distinct().ToList();

                                // One query selects just Id and Active for all returned products.
                                var productCategories2 = db.Product_Categorys
                                    .Where(pc => allProductIds2.Contains(pc.Id))
                                    .Select(pc => new { pc.Id, pc.Active })
                                    .ToList();

                                // This map is separate from productAreaLookup because the set of
                                // returned products can differ from the set of sold ones.
                                foreach (var pc in productCategories2)
                                {
                                    productAreaLookup2[pc.Id] = (int)pc.Active;
                                }

                                // Tính toán theo khu vực
                                foreach (var order in returnProducts2)
                                {
                                    // Lấy Category từ Product_Categorys (Active)
                                    int categoryCode = 0;
                                    // Returned products with no Product_Categorys row fall into
                                    // code 0 and are counted as the bar.
                                    if (productAreaLookup2.ContainsKey((int)order.Id_Product))
                                    {
                                        categoryCode = productAreaLookup2[(int)order.Id_Product];
                                    }

                                    // Xác định khu vực theo Category (SAU QUERY)
                                    string areaName = GetProductArea(categoryCode);

                                    // An area's first return creates its entry with zero quantity.
                                    if (!staffValue2.ContainsKey(categoryCode))
                                        staffValue2[categoryCode] = (areaName, 0);

                                    // A null returned quantity counts as zero. Only quantities are
                                    // summed on this side; returns get no money total.
                                    int quantity = order.Quantity_Product ?? 0;
                                    // The tuple is rebuilt with the added quantity. Example:
                                    // kitchen at 4 plus a return of 3 becomes 7.
                                    staffValue2[categoryCode] = (staffValue2[categoryCode].AreaName, staffValue2[categoryCode].TotalQuantity + quantity);
                                }

                                // Nhóm theo khu vực và tính tổng
                                var areaStats = orders
                                    .GroupBy(o => productAreaLookup.ContainsKey((int)o.Id_Product) ? productAreaLookup[(int)o.Id_Product] : 0)
                                    .Select(g => new
                                    {
                                        AreaName = GetProductArea(g.Key),
                                        TotalQuantity = g.Sum(o => o.Product_Quantity ?? 0),
                                        TotalMoney = g.Sum(o => o.Payment_Money ?? (o.Product_Price ?? 0))
                                    })
                                    .OrderByDescending(a => a.TotalQuantity)
                                    .ToList();

                                // Cộng vào grand total
                                totalProductQty += areaStats.Sum(a => a.TotalQuantity);

                                // Xuất data trong vòng lặp (WRITE LOOP CHỈ ĐỂ XUẤT)
                                // Sheet 1 - Data Processing
                                for (int i = 0; i < areaStats.Count; i++)
                                {
                                    // areaStats regroups the in-memory orders by area code, using
                                    // the same lookup and the same money fallback, and sorts by
                                    // quantity so the busiest area is the first row.
                                    // totalProductQty is the sum over all groups, which makes it
                                    // the denominator for the percentages written here.
                                    var area = areaStats[i];
                                    // col moves on after each cell, which keeps the writes in the
                                    // header's column order.
                                    int col = 1;

                                    // The sequence number is stored as text, not as a number.
                                    ws1.Cells[startRow, col++].Value = (i + 1).ToString();
                                    ws1.Cells[startRow, col++].Value = area.AreaName;
                                    ws1.Cells[startRow, col].Value = area.TotalQuantity;
                                    ws1.Cells[startRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    col++;

                                    // Tỷ lệ %
                                    decimal percentage = totalProductQty > 0 ? ((decimal)area.TotalQuantity / totalProductQty) * 100 : 0;
                                    // Share of the total quantity, rounded to two places with
                                    // Math.Round's default round-half-to-even rule. Example:
                                    // kitchen 30 of 40 gives 75.00 and bar 10 of 40 gives 25.00.
                                    // When the total is 0, the guard above writes 0 instead of
                                    // dividing.
                                    ws1.Cells[startRow, col].Value = Math.Round(percentage, 2);
                                    // The number format only changes how the value is displayed;
                                    // the cell stores the rounded decimal.
                                    ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0.00";
                                    ws1.Cells[startRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    col++;

                                    // Money is the group's summed Payment_Money, with
                                    // Product_Price used where the payment is null.
                                    ws1.Cells[startRow, col].Value = area.TotalMoney;
                                    ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                                    col++;

                                    // Borders are drawn cell by cell across all five columns.
                                    for (int c = 1; c <= cus_header.Length; c++)
                                    {
                                        ws1.Cells[startRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    }
                                    // After the loop, startRow points at the first row below the
                                    // data, which is where the total row goes.
                                    startRow++;
                                }

                                // Tổng cộng Sheet 1
                                ws1.Cells[startRow, 1].Value = "TỔNG CỘNG";
                                // The total label spans the sequence and area columns.
                                ws1.Cells[startRow, 1, startRow, 2].Merge = true;
                                ws1.Cells[startRow, 1].Style.Font.Bold = true;
                                ws1.Cells[startRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // The grand quantity equals the sum of the area rows.
                                ws1.Cells[startRow, 3].Value = totalProductQty;
                                ws1.Cells[startRow, 3].Style.Font.Bold = true;
                                ws1.Cells[startRow, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // The percentage total is the constant 100, not a sum of the
                                // rounded row values. Three equal areas show 33.33 each, and the
                                // total still shows 100.
                                ws1.Cells[startRow, 4].Value = 100;
                                ws1.Cells[startRow, 4].Style.Font.Bold = true;
                                ws1.Cells[startRow, 4].Style.Numberformat.Format = "#,##0.00";
                                ws1.Cells[startRow, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // The fill and the medium borders set the total row apart from the
                                // thin-bordered data rows.
                                ws1.Cells[startRow, 1, startRow, cus_header.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws1.Cells[startRow, 1, startRow, cus_header.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                for (int c = 1; c <= cus_header.Length; c++)
                                {
                                    ws1.Cells[startRow, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                }

                                // AutoFitColumns sizes columns to their content; the fixed width
                                // set next for column 2 replaces the fitted width.
                                ws1.Cells.AutoFitColumns();
                                ws1.Column(2).Width = 30; // Độ rộng tên khu vực


                                // === SHEET 2: SẢN PHẨM TRẢ LẠI ===
                                excelPackage.Workbook.Worksheets.Add("Báo Cáo Trả Về");
                                // Sheet two repeats sheet one's layout for returns, with a coral
                                // title fill, and is filled from staffValue2, computed above.
                                var ws2 = excelPackage.Workbook.Worksheets[1];
                                ws2.Name = "Báo Cáo Trả Về";
                                ws2.Cells.Style.Font.Size = 11;
                                ws2.Cells.Style.Font.Name = "Times New Roman";

                                // Header cho Sheet 2
                                ws2.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ THEO KHU VỰC TRẢ LẠI";
                                // The title and range lines span the five table columns, as on
                                // sheet one.
                                ws2.Cells[1, 1, 1, 5].Merge = true;
                                ws2.Cells[1, 1].Style.Font.Bold = true;
                                ws2.Cells[1, 1].Style.Font.Size = 14;
                                ws2.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws2.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws2.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);

                                ws2.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                ws2.Cells[2, 1, 2, 5].Merge = true;
                                ws2.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws2.Cells[2, 1].Style.Font.Italic = true;

                                string[] headerReturn = { "STT", "Khu Vực", "Số Lượng Trả", "Tỷ Lệ (%)", "Giá Trị" };
                                // Header on row 4, data from row 5.
                                int returnStartRow = 4;

                                for (int i = 0; i < headerReturn.Length; i++)
                                {
                                    var cell = ws2.Cells[returnStartRow, i + 1];
                                    cell.Value = headerReturn[i];
                                    cell.Style.Font.Bold = true;
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                    cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                }
                                returnStartRow++;

                              

                                // 🔥 XUẤT STATS THEO KHU VỰC TRẢ LẠI (GROUPED)
                                long totalReturnValue = staffValue2.Values.Sum(v => v.TotalQuantity);
                                // workRow2 numbers the rows from 1. The summed returned quantity
                                // just above is the denominator for the percentages.
                                int workRow2 = 0;

                                // Areas are written in descending order of returned quantity; ties
                                // follow the dictionary's enumeration order.
                                foreach (var userStat in staffValue2.OrderByDescending(kv => kv.Value.TotalQuantity))
                                {
                                    workRow2++;
                                    int col = 1;
                                    string nhanVien = userStat.Value.AreaName;

                                    // Tỷ lệ %
                                    decimal percentage = totalReturnValue > 0 ? ((decimal)userStat.Value.TotalQuantity / totalReturnValue) * 100 : 0;

                                    // The sequence number counts the area rows from 1.
                                    ws2.Cells[returnStartRow, col++].Value = workRow2.ToString();
                                    ws2.Cells[returnStartRow, col++].Value = nhanVien;

                                    ws2.Cells[returnStartRow, col].Value = userStat.Value.TotalQuantity;
                                    ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center; //Số lượng
                                    col++;

                                    // Rounded to two places, as on sheet one. Example: 7 of 10
                                    // returned items gives 70.00. If every returned quantity is
                                    // null or 0, the total is 0 and the guard writes 0 rather than
                                    // dividing.
                                    ws2.Cells[returnStartRow, col].Value = Math.Round(percentage, 2);
                                    ws2.Cells[returnStartRow, col].Style.Numberformat.Format = "#,##0.00";
                                    ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                    for (int c = 1; c <= headerReturn.Length; c++)
                                    {
                                        ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    }
                                    // After the loop, returnStartRow is the total row, directly
                                    // below the data.
                                    returnStartRow++;
                                }

                                // Tổng cộng Sheet 2
                                ws2.Cells[returnStartRow, 1].Value = "TỔNG TRẢ LẠI";
                                // Same total-row layout as sheet one: a merged label, the summed
                                // quantity and the constant 100.
                                ws2.Cells[returnStartRow, 1, returnStartRow, 2].Merge = true;
                                ws2.Cells[returnStartRow, 1].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // totalReturnValue is the sum of all area quantities.
                                ws2.Cells[returnStartRow, 3].Value = totalReturnValue;
                                ws2.Cells[returnStartRow, 3].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // Written as 100 even when there were no returns.
                                ws2.Cells[returnStartRow, 4].Value = 100;
                                ws2.Cells[returnStartRow, 4].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 4].Style.Numberformat.Format = "#,##0.00";
                                ws2.Cells[returnStartRow, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                for (int c = 1; c <= headerReturn.Length; c++)
                                {
                                    ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                }

                                // Columns are fitted first, then column 2 is fixed at 30.
                                ws2.Cells.AutoFitColumns();
                                ws2.Column(2).Width = 30; // Độ rộng tên khu vực

                                // The whole workbook is serialised to a byte array and written in
                                // one call, which creates the file or overwrites the chosen path.
                                byte[] fileBytes = excelPackage.GetAsByteArray();
                                File.WriteAllBytes(filePath, fileBytes);
                                // The first count is the number of entries in staffAreaQuantities
                                // and the second the number of return areas.
                                MessageBox.Show($"✅ Xuất Excel thành công!\n\n" +
                                                $"📊 Sheet 1: {staffAreaQuantities.Count} khu vực bán ra\n" +
                                                $"📊 Sheet 2: {staffValue2.Count} khu vực trả lại",
                                                "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }

                        }
                        catch (Exception ex)
                        {
                            // Reports any failure from the query to the file write; the thread
                            // then goes on to the open attempt below.
                            MessageBox.Show($"Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        // Hands the saved path to Process.Start. It sits outside the try/catch, so
                        // it also runs after an error message, and any exception it throws is
                        // discarded. The early return on empty data leaves the lambda before
                        // reaching it.
                        try { System.Diagnostics.Process.Start(filePath); } catch { }
                    }));
                    // Start returns at once, so the command ends while the workbook is still being
                    // built. A new Thread is a foreground thread by default, so the process keeps
                    // running until the export ends.
                    t1.Start();
                }

            });

            // Applies the current selections and range as they stand; only the offsets are reset,
            // so the next day or month press starts from today again.
            Order_Filter = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    Count_Days = 0;
                    Count_Months = 0;
                    // ApplyFilters takes no arguments and works from the view model's current
                    // state.
                    ApplyFilters();
                }
                catch (Exception ACC)
                {
                    // Errors are shown with their message only, without a caption.
                    MessageBox.Show(ACC.Message);
                }
            });

            // Tháng này
            Order_Filter_Current_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Sets the range to the whole current business month, from opening time on the 1st
                // to the closing time that ends the last day's session, then applies the filters.
                // The computation is shared with the next and previous month commands; this one
                // resets Count_Months to 0 first, so AddMonths below adds nothing.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        Count_Days = 0;
                        Count_Months = 0;

                        // Same club-row requirement as the other range commands: exactly one row,
                        // with both times set.
                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Times = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Times = Club_Infos.End_Time.Value.TimeOfDay;


                        // Count_Months shifts the reference by whole months before the
                        // opening-time check. AddMonths clamps the day to the target month's
                        // length, so the 31st moved into a 30-day month lands on the 30th.
                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        Temp_Current_Time = Temp_Current_Time.AddMonths(Count_Months);

                        // The before-opening test uses the real clock. On the 1st at 01:00 with
                        // opening at 10:00, the reference moves back to the last day of the
                        // previous month, so that month is the one reported.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = Temp_Current_Time.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Tính đúng tháng hiện tại
                        var currentDate = Temp_Current_Time;
                        // The month comes from the adjusted reference. Its first day is taken at
                        // midnight and round-tripped through the short-date text like the other
                        // dates.
                        DateTime Start_Date_Drarovik = new DateTime(currentDate.Year, currentDate.Month, 1);
                        Start_Date_Drarovik = Convert.ToDateTime(Start_Date_Drarovik.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Ngày cuối tháng đúng: lấy ngày cuối cùng của tháng hiện tại
                        DateTime Last_Day_Of_Month = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                        // DaysInMonth accounts for month length and leap years, so this is the
                        // real last day: 28 or 29 for February, 30 or 31 for the other months.
                        Last_Day_Of_Month = Convert.ToDateTime(Last_Day_Of_Month.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Điều chỉnh cho ca đêm
                        DateTime End_Date_Drarovik = Last_Day_Of_Month.AddDays(1);
                        // With a 23:59 close, or one later than the opening, the range ends on the
                        // last day of the month itself.
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            // Example with opening 10:00 and closing 02:00: the end stays on the
                            // 1st of the next month at 02:00 and covers the last night's session.
                            // With opening 08:00 and closing 22:00 it moves back to the last day
                            // at 22:00.
                            End_Date_Drarovik = End_Date_Drarovik.AddDays(-1);
                        }

                        // Adds the opening time to the first day and the closing time to the
                        // chosen end date, giving for example the 1st at 10:00 to the 1st of the
                        // next month at 02:00.
                        Start_Date_Drarovik = Start_Date_Drarovik + Start_Times;
                        End_Date_Drarovik = End_Date_Drarovik + End_Times;

                        // 🔥 QUAN TRỌNG
                        Start_Time_Filter = Start_Date_Drarovik;
                        // The Start_Time_Filter/End_Time_Filter pair and Start_Date/End_Date
                        // receive the same month range before ApplyFilters runs.
                        End_Time_Filter = End_Date_Drarovik;

                        Start_Date = Start_Date_Drarovik;
                        End_Date = End_Date_Drarovik;

                        // Filtering runs inside the using block, after the context's last use in
                        // this command.
                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    // Any exception, including a missing club row, is shown as its message.
                    MessageBox.Show(ACC.Message);
                }
            });

            // xem tháng tới
            Order_Filter_Next_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Moves the month offset one step forward and recomputes the range relative to the
                // current month. Presses add up, so three presses show the month three ahead of
                // the current one.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        Count_Days = 0;
                        // Count_Days is cleared so a later day press starts from today; the month
                        // offset is incremented before it is used below.
                        Count_Months++;

                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Times = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Times = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // With Count_Months at 1, the reference is one month after the clock
                        // reading, so the 15th of this month becomes the 15th of next month, and
                        // the month bounds are then taken from it.
                        Temp_Current_Time = Temp_Current_Time.AddMonths(Count_Months);

                        // This compares the real time of day, which equals the shifted one because
                        // AddMonths keeps the time.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = Temp_Current_Time.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Tính đúng tháng hiện tại
                        var currentDate = Temp_Current_Time;
                        // First day of the shifted month at midnight.
                        DateTime Start_Date_Drarovik = new DateTime(currentDate.Year, currentDate.Month, 1);
                        Start_Date_Drarovik = Convert.ToDateTime(Start_Date_Drarovik.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Ngày cuối tháng đúng: lấy ngày cuối cùng của tháng hiện tại
                        DateTime Last_Day_Of_Month = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                        // Last day of the shifted month, so a shift into February gives the 28th
                        // or 29th.
                        Last_Day_Of_Month = Convert.ToDateTime(Last_Day_Of_Month.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Điều chỉnh cho ca đêm
                        DateTime End_Date_Drarovik = Last_Day_Of_Month.AddDays(1);
                        // A same-day closing ends the range on the last day; otherwise it ends on
                        // the first day of the following month.
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            End_Date_Drarovik = End_Date_Drarovik.AddDays(-1);
                        }

                        Start_Date_Drarovik = Start_Date_Drarovik + Start_Times;
                        // The closing time is added to whichever end date the test chose.
                        End_Date_Drarovik = End_Date_Drarovik + End_Times;

                        // 🔥 QUAN TRỌNG
                        Start_Time_Filter = Start_Date_Drarovik;
                        // Both the filter pair and Start_Date/End_Date receive the shifted month
                        // range.
                        End_Time_Filter = End_Date_Drarovik;

                        Start_Date = Start_Date_Drarovik;
                        End_Date = End_Date_Drarovik;

                        // Filters are reapplied with the shifted range and the current selections.
                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    MessageBox.Show(ACC.Message);
                }
            });

            // xem tháng trước
            Order_Filter_Prev_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Mirror of the next-month command: the offset is decremented, so each press goes
                // one more month back from the current month, and the range is rebuilt the same
                // way.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        Count_Days = 0;
                        // Negative offsets work with AddMonths; going back from the 31st into a
                        // shorter month lands on that month's last day.
                        Count_Months--;

                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Times = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Times = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // Moves the clock reading back by the size of the negative offset in
                        // months before the month bounds are taken.
                        Temp_Current_Time = Temp_Current_Time.AddMonths(Count_Months);

                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = Temp_Current_Time.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Tính đúng tháng hiện tại
                        var currentDate = Temp_Current_Time;
                        // First day of the earlier month.
                        DateTime Start_Date_Drarovik = new DateTime(currentDate.Year, currentDate.Month, 1);
                        Start_Date_Drarovik = Convert.ToDateTime(Start_Date_Drarovik.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Ngày cuối tháng đúng: lấy ngày cuối cùng của tháng hiện tại
                        DateTime Last_Day_Of_Month = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                        // Last day of that month, through DaysInMonth.
                        Last_Day_Of_Month = Convert.ToDateTime(Last_Day_Of_Month.ToShortDateString(), Current_Culture.DateTimeFormat);

                        // Điều chỉnh cho ca đêm
                        DateTime End_Date_Drarovik = Last_Day_Of_Month.AddDays(1);
                        // Same closing-time test as the other month commands.
                        if (End_Times == Condition || End_Times > Start_Times)
                        {
                            End_Date_Drarovik = End_Date_Drarovik.AddDays(-1);
                        }

                        Start_Date_Drarovik = Start_Date_Drarovik + Start_Times;
                        // Closing time added to the chosen end date for the earlier month.
                        End_Date_Drarovik = End_Date_Drarovik + End_Times;

                        // 🔥 QUAN TRỌNG
                        Start_Time_Filter = Start_Date_Drarovik;
                        End_Time_Filter = End_Date_Drarovik;

                        Start_Date = Start_Date_Drarovik;
                        End_Date = End_Date_Drarovik;

                        // Filters are reapplied with the earlier month.
                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    MessageBox.Show(ACC.Message);
                }
            });

            // Hôm nay
            Order_Filter_Today = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Returns to the current business day's range with both offsets reset, then
                // reapplies the filters. The calculation matches the reset command's, but the
                // selections and lists are left alone.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        Count_Days = 0;
                        Count_Months = 0;

                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Time = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // Same opening-time rule: before opening, the session that began yesterday
                        // is still the current business day.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        // Midnight of the reference date and of the following date, before the
                        // closing-time test.
                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        // Pulls the end back onto the start date when the club closes before
                        // midnight.
                        if (End_Time == Condition || End_Time > Start_Time)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // The opening and closing times complete the range, for example D 08:00 to
                        // D 22:00, or D-1 10:00 to D 02:00 as traced in the reset command.
                        Start_Date = Drarovik_Start_Date + Start_Time; ;
                        End_Date = Drarovik_End_Date + End_Time;

                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;

                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    MessageBox.Show(ACC.Message);
                }
            });

            // Ngày trước
            Order_Filter_Prev_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Steps back one business day per press, counted from the current business day.
                // The offset adds up, so three presses show the day three before today; the month
                // offset is not reset here.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        // The offset is decremented before the range is computed, so the first
                        // press already shows yesterday.
                        Count_Days--;

                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Time = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // The current business day is found first, with the same before-opening
                        // rule, and the offset is applied to it afterwards.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        // The closing-time test does not depend on the offset, so every day gets
                        // the same session shape.
                        if (End_Time == Condition || End_Time > Start_Time)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Both ends move by the same number of days. Example: offset -1, opening
                        // 10:00, closing 02:00 and today's session D-1 10:00 to D 02:00 give D-2
                        // 10:00 to D-1 02:00.
                        Start_Date = Drarovik_Start_Date.AddDays(Count_Days) + Start_Time; ;
                        End_Date = Drarovik_End_Date.AddDays(Count_Days) + End_Time;

                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;

                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    MessageBox.Show(ACC.Message);
                }
            });

            // Ngày sau
            Order_Filter_Next_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Steps forward one business day per press, relative to today; after two previous
                // presses, one next press gives offset -1, the day before today.
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        // Incrementing before the calculation means the first press from offset 0
                        // shows tomorrow.
                        Count_Days++;

                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Time = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // The reference business day comes from the real clock, as in the other
                        // day commands.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        // A same-day closing keeps start and end on one date.
                        if (End_Time == Condition || End_Time > Start_Time)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Example: offset 1, opening 08:00, closing 22:00 and today D give D+1
                        // 08:00 to D+1 22:00.
                        Start_Date = Drarovik_Start_Date.AddDays(Count_Days) + Start_Time; ;
                        End_Date = Drarovik_End_Date.AddDays(Count_Days) + End_Time;

                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;

                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    MessageBox.Show(ACC.Message);
                }
            });


            // Runs the startup sequence: clears the totals, offsets, staff and product selections,
            // sets today's business-day range, fills the lookup lists and applies the filters.
            // Unlike the reset command, it leaves the category and area selections and the
            // discount total as they are and does not call Get_Return_Products_By_Date itself.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    using (BilliardsDatabaseEntities DB = new BilliardsDatabaseEntities())
                    {
                        Total_Sum_Product = 0;
                        Total_Product_Money = 0;
                        Count_Months = 0;
                        Count_Days = 0;
                        Selected_Order_Staff = null;
                        Selected_Product_Item = null;
                        // The return list is replaced with a new empty collection rather than
                        // cleared.
                        List_Cus_Return_Product = new System.Collections.ObjectModel.ObservableCollection<Cus_ReturnProducts>();


                        // Needs exactly one club row with both times set; otherwise the load stops
                        // in the catch and nothing after this line runs.
                        var Club_Infos = DB.Club_Info.SingleOrDefault();

                        TimeSpan Start_Time = Club_Infos.Start_Time.Value.TimeOfDay;
                        TimeSpan End_Time = Club_Infos.End_Time.Value.TimeOfDay;


                        DateTime Temp_Current_Time = (DateTime)PreciseClockService.Instance.CurrentTime.DateTime;
                        // Same opening-time rule as the other range commands.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Club_Infos.Start_Time.Value.TimeOfDay)
                            Temp_Current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);

                        DateTime Drarovik_Start_Date = Convert.ToDateTime(Temp_Current_Time.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Drarovik_End_Date = Convert.ToDateTime(Temp_Current_Time.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);

                        TimeSpan Condition = new TimeSpan(23, 59, 00);
                        // Same closing-time test as the other range commands.
                        if (End_Time == Condition || End_Time > Start_Time)
                        {
                            Drarovik_End_Date = Drarovik_End_Date.AddDays(-1);
                        }

                        // Start_Date and End_Date hold the business day's opening and closing
                        // instants.
                        Start_Date = Drarovik_Start_Date + Start_Time; ;
                        End_Date = Drarovik_End_Date + End_Time;

                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;
                        // The user list is built here, and its Id 0 entry is added a few lines
                        // down, after the area list.
                        List_Users = new System.Collections.ObjectModel.ObservableCollection<Models.User>(DB.Users);

                        // Same fixed area entries as the reset command: 2 for all areas, with 0
                        // and 1 compared against Product_Categorys.Active.
                        List_Area = new System.Collections.ObjectModel.ObservableCollection<Product_Area>();
                        List_Area.Add(new Product_Area() { Id_Area = 2, Name_Area = "Tất Cả" });
                        List_Area.Add(new Product_Area() { Id_Area = 0, Name_Area = "BAR/Thu Ngân" });
                        List_Area.Add(new Product_Area() { Id_Area = 1, Name_Area = "Bếp" });

                        // Appended last, so the placeholder user sits at the end of the list.
                        List_Users.Add(new Models.User() { Id = 0, Real_Name = "Tất Cả" });
                        // Categories and products are loaded, each with its Id 0 placeholder.
                        List_Category = new System.Collections.ObjectModel.ObservableCollection<Menu_Categorys>(DB.Menu_Categorys);
                        List_Category.Add(new Menu_Categorys() { Id = 0, Vn_Category_Name = "Tất Cả", Kr_Category_Name = "Tất Cả" });
                        List_Product = new System.Collections.ObjectModel.ObservableCollection<Product_Categorys>(DB.Product_Categorys);
                        List_Product.Add(new Product_Categorys() { Id = 0, Vn_Product_Name = "Tất Cả", Kr_Product_Name = "Tất Cả" });

                        // Runs last, once the range and the lists are set.
                        ApplyFilters();
                    }
                }
                catch (Exception ACC)
                {
                    // Load errors show only the message.
                    MessageBox.Show(ACC.Message);
                }
            });


            // Exports a detailed workbook: one row per paid order that matches the selections,
            // with table, customer and staff names looked up, and a second sheet listing every
            // return in the range. The path is chosen first, and the export then runs through the
            // dispatcher.
            Order_Filter_Excel = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // The offsets are reset as in the other exports; the range itself is kept.
                Count_Months = 0;
                Count_Days = 0;
                string filePath = "";

                // The suggested name carries a timestamp to the second.
                var sfd = new Microsoft.Win32.SaveFileDialog() { Filter = "Excel | *.xlsx | Excel 2003 | *.xls", FileName = $"BaoCao_ChiTiet_{DateTime.Now:yyyyMMdd_HHmmss}" };
                if (sfd.ShowDialog() == true)
                {
                    filePath = sfd.FileName;
                }
                // A cancelled dialog leaves the path empty, and nothing is exported.
                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!");
                }

                else
                {
                    // ExcelPackage.LicenseContext = LicenseContext.Commercial; (EPPlus 4.5 has no licence context)
                    Thread t1 = new Thread((ThreadStart)(() =>
                    {
                        // The new thread immediately hands all the work to the application's
                        // dispatcher and waits in Invoke until it returns, so the queries and the
                        // sheet building run on the UI thread and the view model's properties are
                        // read there.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                // Rebuilds the range from the date parts of Start_Date and
                                // End_Date and the times of day of the filter pair, and stores the
                                // result back. Example: Start_Date at D 00:00 with
                                // Start_Time_Filter at 10:00 becomes D 10:00, and the properties
                                // keep this value after the export.
                                Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                                End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;

                                // A context created for this export only.
                                using (var db = new BilliardsDatabaseEntities())
                                {
                                    using (var excelPackage = new ExcelPackage())
                                    {
                                        excelPackage.Workbook.Properties.Author = "BilBo";
                                        excelPackage.Workbook.Properties.Title = "Báo Cáo Chi Tiết";
                                        // The sales sheet is added first; the return sheet follows
                                        // later.
                                        excelPackage.Workbook.Worksheets.Add("Báo Cáo Chi Tiết");

                                        var ws1 = excelPackage.Workbook.Worksheets[0];
                                        ws1.Name = "Báo Cáo Chi Tiết";
                                        ws1.Cells.Style.Font.Size = 11;
                                        ws1.Cells.Style.Font.Name = "Times New Roman";

                                        // Header
                                        ws1.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ CHI TIẾT";
                                        // The title spans columns 1 to 11, the width of the detail
                                        // table.
                                        ws1.Cells[1, 1, 1, 11].Merge = true;
                                        ws1.Cells[1, 1].Style.Font.Bold = true;
                                        ws1.Cells[1, 1].Style.Font.Size = 14;
                                        ws1.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                        ws1.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        ws1.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightBlue);

                                        // The range line is printed from the adjusted Start_Date
                                        // and End_Date.
                                        ws1.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                        ws1.Cells[2, 1, 2, 11].Merge = true;
                                        ws1.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                        ws1.Cells[2, 1].Style.Font.Italic = true;

                                        // Tiêu đề bảng
                                        string[] headerBanRa = { "STT", "Ngày Order", "Tên Bàn", "Tên Khách", "NV Order", "Tên Sản Phẩm",
                         "Số Lượng", "Đơn Giá", "Thành Tiền", "NV Thanh Toán", "Ngày Thanh Toán" };
                                        // Header on row 4; order rows start on row 5.
                                        int startRow = 4;
                                        for (int i = 0; i < headerBanRa.Length; i++)
                                        {
                                            var cell = ws1.Cells[startRow, i + 1];
                                            cell.Value = headerBanRa[i];
                                            cell.Style.Font.Bold = true;
                                            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                            cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                        }
                                        startRow++;

                                        // A null selection maps to 0 for staff, product and
                                        // category and to 2 for area, the values that skip the
                                        // matching conditions below.
                                        int staffId = Selected_Order_Staff?.Id ?? 0;
                                        int productId = Selected_Product_Item?.Id ?? 0;
                                        int categoryId = Selected_Category_Item?.Id ?? 0; // 0 = Tất Cả
                                        // The query below matches the area export's: a paid-date
                                        // range inclusive at both ends, then Status, product,
                                        // category and area conditions added only for values other
                                        // than the defaults.
                                        int areaId = Selected_Area_Item?.Id_Area ?? 2;    // 2 = Tất Cả

                                        // Query cơ bản theo thời gian thanh toán
                                        var ordersQuery = db.Ouput_Orders
                                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date);

                                        // Lọc theo nhân viên thanh toán
                                        if (staffId != 0)
                                            ordersQuery = ordersQuery.Where(c => c.Status == staffId);

                                        // Lọc theo sản phẩm cụ thể
                                        if (productId != 0)
                                            ordersQuery = ordersQuery.Where(c => c.Id_Product == productId);

                                        // Lọc theo danh mục (sử dụng Product_Categorys thay vì Categorys)
                                        if (categoryId != 0)
                                        {
                                            // The category's product ids are loaded first and then
                                            // used as an IN list; an empty category matches no
                                            // orders.
                                            var productIdsInCategory = db.Product_Categorys
                                                .Where(c => c.Category_Id == categoryId)
                                                .Select(c => c.Id).ToList();
                                            // Conditions add up with AND.
                                            ordersQuery = ordersQuery.Where(c => productIdsInCategory.Contains((int)c.Id_Product));
                                        }

                                        // Lọc theo khu vực (thông qua Orders -> Product_Categorys -> Active)
                                        if (areaId != 2) // 2 = Tất Cả
                                        {
                                            // The area code is matched against
                                            // Product_Categorys.Active.
                                            var productIdsInArea = db.Product_Categorys
                                                .Where(c => c.Active == areaId)
                                                .Select(c => c.Id).ToList();
                                            ordersQuery = ordersQuery.Where(c => productIdsInArea.Contains((int)c.Id_Product));
                                        }

                                        // The composed query runs once here. Rows are sorted by
                                        // product name, which is the order in which they appear on
                                        // the sheet.
                                        var orders = ordersQuery.OrderBy(c => c.Product_Name).ToList();

                                        // With an empty result, the dispatcher action returns
                                        // before any sheet is saved, so no file is written or
                                        // opened.
                                        if (orders.Count == 0)
                                            {
                                                MessageBox.Show("Không có dữ liệu!", "Thông báo");
                                                return;
                                            }

                                            // Preload maps
                                            var tableIds = orders.Where(o => o.Id_Table != null).Select(o => (int)o.Id_Table).Distinct().ToList();
                                        // Staff ids come from Status here; below they are merged
                                        // with the Id_Staff ids so that one user query serves both
                                        // staff columns.
                                        var staffIds = orders.Where(o => o.Status != null).Select(o => (int)o.Status).Distinct().ToList();
                                        // Id_Customer is read through its text form: empty text is
                                        // skipped, and every other value must parse as an int.
                                        var customerIds = orders.Where(o => !string.IsNullOrEmpty(o.Id_Customer.ToString())).Select(o => int.Parse(o.Id_Customer.ToString())).Distinct().ToList();
                                        // Each lookup runs one query with an IN list, or is
                                        // skipped with an empty dictionary when there are no ids;
                                        // ToDictionary keys the rows by Id.
                                        var tableMap = tableIds.Any() ? db.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Models.Table>();
                                        // Union drops duplicates, so a user who appears in both
                                        // Status and Id_Staff is fetched once.
                                        var allStaffIds = staffIds.Union(orders.Where(o => o.Id_Staff != null).Select(o => (int)o.Id_Staff.Value).Distinct()).ToList();
                                        var userMap = allStaffIds.Any() ? db.Users.Where(u => allStaffIds.Contains(u.Id)).ToDictionary(u => u.Id) : new Dictionary<int, Models.User>();
                                        // Customers are looked up the same way.
                                        var customerMap = customerIds.Any() ? db.Customers.Where(c => customerIds.Contains(c.Id)).ToDictionary(c => c.Id) : new Dictionary<int, Models.Customer>();

                                        // Totals for the yellow summary row, added up as the rows
                                        // are written.
                                        long totalQty = 0;
                                        long totalAmount = 0;
                                        for (int i = 0; i < orders.Count; i++)
                                            {
                                                var item = orders[i];
                                                int col = 1;

                                                // Row numbers as text, counting from 1 in
                                                // product-name order.
                                                ws1.Cells[startRow, col++].Value = (i + 1).ToString();
                                                // Dates are written as DateTime values with a
                                                // display format, so they stay sortable and
                                                // filterable in Excel.
                                                ws1.Cells[startRow, col].Value = item.Created_Date;
                                                ws1.Cells[startRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                                                col++;

                                                // Blank when the order has no table or the table id
                                                // is not found.
                                                ws1.Cells[startRow, col++].Value = item.Id_Table != null && tableMap.TryGetValue((int)item.Id_Table, out var tbl) ? tbl.Vn_Table_Name : "";

                                                // The customer name is written only when the id text
                                                // parses and a matching customer exists; otherwise
                                                // the cell is blank.
                                                ws1.Cells[startRow, col++].Value = !string.IsNullOrEmpty(item.Id_Customer.ToString()) && int.TryParse(item.Id_Customer.ToString(), out int cusId) && customerMap.TryGetValue(cusId, out var cus) ? cus.Real_Name : "";

                                                // Column 5 comes from Status, the same field the
                                                // staff filter compares.
                                                ws1.Cells[startRow, col++].Value = item.Status != null && userMap.TryGetValue((int)item.Status, out var us) ? us.Real_Name : "";

                                                ws1.Cells[startRow, col++].Value = item.Product_Name ?? "";

                                                // The quantity is cast without a default, so every
                                                // exported order needs a quantity; a null ends the
                                                // export in the catch.
                                                int qty = (int)item.Product_Quantity;
                                                ws1.Cells[startRow, col].Value = qty;
                                                ws1.Cells[startRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                                totalQty += qty;
                                                col++;

                                                // The unit price is written as stored and is not
                                                // part of any total.
                                                ws1.Cells[startRow, col].Value = item.Price_Unit;
                                                ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                                                col++;

                                                // The line amount comes from Product_Price, also
                                                // cast without a default; this sheet sums
                                                // Product_Price, while the area sheets prefer
                                                // Payment_Money.
                                                long amount = (long)item.Product_Price;
                                                ws1.Cells[startRow, col].Value = amount;
                                                ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                                                // totalAmount adds up the same values written in
                                                // column 9.
                                                totalAmount += amount;
                                                col++;

                                                // Column 10 shows the Id_Staff user, resolved from
                                                // the same merged user map.
                                                ws1.Cells[startRow, col++].Value = item.Id_Staff != null && userMap.TryGetValue((int)item.Id_Staff, out var ust) ? ust.Real_Name : "";

                                                // Paid date in column 11, with the same display
                                                // format as column 2.
                                                ws1.Cells[startRow, col].Value = item.Paid_Date;
                                                ws1.Cells[startRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";

                                                // Thin borders on all eleven columns of the row.
                                                for (int c = 1; c <= headerBanRa.Length; c++)
                                                {
                                                    ws1.Cells[startRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                                }
                                                startRow++;
                                            }

                                            // Tổng cộng Sheet 1
                                            ws1.Cells[startRow, 1].Value = "TỔNG CỘNG";
                                            // The label spans columns 1 to 6, so the quantity
                                            // total lands under column 7 and the money total under
                                            // column 9.
                                            ws1.Cells[startRow, 1, startRow, 6].Merge = true;
                                            ws1.Cells[startRow, 1].Style.Font.Bold = true;
                                            ws1.Cells[startRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                            ws1.Cells[startRow, 7].Value = totalQty;
                                            ws1.Cells[startRow, 7].Style.Font.Bold = true;
                                            ws1.Cells[startRow, 7].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                            // The money total sits under the line-amount column 9;
                                            // the unit price column 8 has no total.
                                            ws1.Cells[startRow, 9].Value = totalAmount;
                                            ws1.Cells[startRow, 9].Style.Font.Bold = true;
                                            ws1.Cells[startRow, 9].Style.Numberformat.Format = "#,##0";

                                            ws1.Cells[startRow, 1, startRow, headerBanRa.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                            ws1.Cells[startRow, 1, startRow, headerBanRa.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                            for (int c = 1; c <= headerBanRa.Length; c++)
                                            {
                                                ws1.Cells[startRow, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                            }

                                            // Columns are auto-fitted first, then fixed widths for
                                            // the order date, product and paid-date columns
                                            // replace the fitted ones.
                                            ws1.Cells.AutoFitColumns();
                                            ws1.Column(2).Width = 18;
                                            ws1.Column(6).Width = 25;
                                            ws1.Column(11).Width = 18;


                                            // === SHEET 2: SẢN PHẨM TRẢ LẠI ===
                                            excelPackage.Workbook.Worksheets.Add("Sản Phẩm Trả Lại");
                                            // The return sheet has one row per return record in
                                            // the range, with no staff, product, category or area
                                            // condition.
                                            var ws2 = excelPackage.Workbook.Worksheets[1];
                                            ws2.Name = "Sản Phẩm Trả Lại";
                                            ws2.Cells.Style.Font.Size = 11;
                                            ws2.Cells.Style.Font.Name = "Times New Roman";

                                            // Header cho Sheet 2
                                            ws2.Cells[1, 1].Value = "BÁO CÁO SẢN PHẨM TRẢ LẠI";
                                            // The title and range lines span the eight return
                                            // columns.
                                            ws2.Cells[1, 1, 1, 8].Merge = true;
                                            ws2.Cells[1, 1].Style.Font.Bold = true;
                                            ws2.Cells[1, 1].Style.Font.Size = 14;
                                            ws2.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                            ws2.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                            ws2.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);

                                            ws2.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                            ws2.Cells[2, 1, 2, 8].Merge = true;
                                            ws2.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                            ws2.Cells[2, 1].Style.Font.Italic = true;

                                            string[] headerReturn = { "STT", "Ngày Trả", "Tên Bàn", "Tên Sản Phẩm", "Số Lượng",
                                            "Lý Do",  "Nhân Viên" , "Tồn Kho Hiện Tại"};
                                            // Header on row 4, data from row 5.
                                            int returnStartRow = 4;

                                            for (int i = 0; i < headerReturn.Length; i++)
                                            {
                                                var cell = ws2.Cells[returnStartRow, i + 1];
                                                cell.Value = headerReturn[i];
                                                cell.Style.Font.Bold = true;
                                                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                                cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                            }
                                            returnStartRow++;

                                            // Preload maps
                                            var returnProducts = db.Return_Products
                                                .Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date)
                                                .OrderBy(c => c.Created_Date).ToList();
                                            // Returns are read straight from Return_Products by
                                            // Created_Date, over an inclusive range and oldest
                                            // first, rather than through List_Cus_Return_Product
                                            // as in the area exports; their table names get their
                                            // own lookup.
                                            var returnTableIds = returnProducts.Where(o => o.Id_Table != null).Select(o => (int)o.Id_Table).Distinct().ToList();
                                            var returnTableMap = returnTableIds.Any() ? db.Tables.Where(t => returnTableIds.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Models.Table>();
                                            // Sum of returned quantities for the total row.
                                            long totalQtyReturn = 0;
                                            for (int i = 0; i < returnProducts.Count; i++)
                                            {
                                                var item = returnProducts[i];
                                                int col = 1;

                                                // Numbered from 1 in date order.
                                                ws2.Cells[returnStartRow, col++].Value = (i + 1).ToString();
                                                ws2.Cells[returnStartRow, col].Value = item.Created_Date;
                                                ws2.Cells[returnStartRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                                                col++;

                                                // Table name, or blank, as on the sales sheet.
                                                ws2.Cells[returnStartRow, col++].Value = item.Id_Table != null && returnTableMap.TryGetValue((int)item.Id_Table, out var table) ? table.Vn_Table_Name : "";

                                                ws2.Cells[returnStartRow, col++].Value = item.Name_Product ?? "";

                                                // A null quantity counts as zero here.
                                                int qty = item.Quantity_Product ?? 0;
                                                ws2.Cells[returnStartRow, col].Value = qty;
                                                ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                                totalQtyReturn += qty;
                                                col++;

                                                // The reason and the staff name are stored on the
                                                // return row itself and written as they are, blank
                                                // when null.
                                                ws2.Cells[returnStartRow, col++].Value = item.Reason_Product ?? "";

                                                ws2.Cells[returnStartRow, col++].Value = item.Name_Staff ?? "";

                                                // Current_Quantity is written as stored, 0 when
                                                // null, and is not totalled.
                                                ws2.Cells[returnStartRow, col].Value = item.Current_Quantity ?? 0;
                                                ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                                for (int c = 1; c <= headerReturn.Length; c++)
                                                {
                                                    ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                                }
                                                returnStartRow++;
                                            }

                                            // Tổng cộng Sheet 2
                                            ws2.Cells[returnStartRow, 1].Value = "TỔNG CỘNG";
                                            // The label spans columns 1 to 4, so the quantity
                                            // total lands under column 5.
                                            ws2.Cells[returnStartRow, 1, returnStartRow, 4].Merge = true;
                                            ws2.Cells[returnStartRow, 1].Style.Font.Bold = true;
                                            ws2.Cells[returnStartRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                            ws2.Cells[returnStartRow, 5].Value = totalQtyReturn;
                                            ws2.Cells[returnStartRow, 5].Style.Font.Bold = true;
                                            ws2.Cells[returnStartRow, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                            ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                            ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                            for (int c = 1; c <= headerReturn.Length; c++)
                                            {
                                                ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                            }

                                            // Columns are fitted first, then fixed widths are set
                                            // for the date, product and reason columns.
                                            ws2.Cells.AutoFitColumns();
                                            ws2.Column(2).Width = 18;
                                            ws2.Column(4).Width = 25;
                                            ws2.Column(6).Width = 30; // Lý do...

                                            // The workbook is serialised in memory and written in
                                            // one call, which overwrites the chosen file.
                                            byte[] fileBytes = excelPackage.GetAsByteArray();
                                            File.WriteAllBytes(filePath, fileBytes);
                                            // The counts shown are the number of order rows and
                                            // return rows written.
                                            MessageBox.Show($"✅ Xuất Excel thành công!\n\n" +
                                                            $"📊 Sheet 1: {orders.Count:N0} sản phẩm bán ra\n" +
                                                            $"📊 Sheet 2: {returnProducts.Count:N0} sản phẩm trả lại",
                                                            "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                                        }
                                    }

                                    // Inside the try, so the file is opened only after a
                                    // successful write; errors from opening it are ignored.
                                    try { System.Diagnostics.Process.Start(filePath); } catch { }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the query, the sheet building or the write
                                    // ends up here, on the dispatcher thread.
                                    MessageBox.Show($"Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }));
                    }));
                    // The thread's only task is the Invoke call above, so it ends when the export
                    // finishes.
                    t1.Start();
                }
            });
               

            // 📋 EXCEL TỔNG HỢP THEO YÊU CẦU USER - 2 SHEET
            Order_Filter_Excel_Detail = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                
                // Exports the area summary with a money total. Sheet one groups the filtered paid
                // orders by area, with quantity, share and money; sheet two groups the returns by
                // area. Path handling, threading and file opening follow the area export, and the
                // offsets are reset but the range is kept.
                Count_Months = 0;
                Count_Days = 0;
                string filePath = "";

                // The suggested name carries a timestamp to the second.
                var sfd = new Microsoft.Win32.SaveFileDialog() { Filter = "Excel | *.xlsx | Excel 2003 | *.xls", FileName = $"BaoCao_TongHop_{DateTime.Now:yyyyMMdd_HHmmss}" };
                if (sfd.ShowDialog() == true)
                {
                    filePath = sfd.FileName;
                }
                // Without a path, nothing is exported.
                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!");
                }
                else
                {
                    // ExcelPackage.LicenseContext = LicenseContext.Commercial; (EPPlus 4.5 has no licence context)
                    // The workbook is built on a separate thread. Start_Date, End_Date and the
                    // Selected_* properties are read from that thread while it runs.
                    Thread t1 = new Thread((ThreadStart)(() =>
                    {
                        try
                        {
                        // Context for this export's queries, created on the worker thread.
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            using (var excelPackage = new ExcelPackage())
                            {
                                excelPackage.Workbook.Properties.Author = "BilBo";
                                excelPackage.Workbook.Properties.Title = "Báo Cáo Tổng Hợp Khu Vực";
                                excelPackage.Workbook.Worksheets.Add("Báo Cáo Bán Ra");

                                var ws1 = excelPackage.Workbook.Worksheets[0];
                                ws1.Name = "Báo Cáo Bán Ra";
                                ws1.Cells.Style.Font.Size = 11;
                                ws1.Cells.Style.Font.Name = "Times New Roman";

                                // Header chính
                                ws1.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ THEO KHU VỰC BÁN RA";
                                // The title spans the five table columns.
                                ws1.Cells[1, 1, 1, 5].Merge = true;
                                ws1.Cells[1, 1].Style.Font.Bold = true;
                                ws1.Cells[1, 1].Style.Font.Size = 14;
                                ws1.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws1.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws1.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightBlue);

                                // Thời gian
                                ws1.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                ws1.Cells[2, 1, 2, 5].Merge = true;
                                ws1.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws1.Cells[2, 1].Style.Font.Italic = true;

                                // Tiêu đề bảng
                                string[] headerBanRa = { "STT", "Khu Vực Bán", "Số Lượng Bán", "Tỷ Lệ (%)", "Thành Tiền" };
                                // Header on row 4, data from row 5.
                                int startRow = 4;

                                for (int i = 0; i < headerBanRa.Length; i++)
                                {
                                    var cell = ws1.Cells[startRow, i + 1];
                                    cell.Value = headerBanRa[i];
                                    cell.Style.Font.Bold = true;
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                    cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                }
                                startRow++;

                                // A null selection becomes the no-filter value: 0, or 2 for area.
                                int staffId = Selected_Order_Staff?.Id ?? 0;
                                int productId = Selected_Product_Item?.Id ?? 0;
                                int categoryId = Selected_Category_Item?.Id ?? 0; // 0 = Tất Cả
                                // The query that follows mirrors the other exports: an inclusive
                                // paid-date range, then optional Status, product, category and
                                // area conditions.
                                int areaId = Selected_Area_Item?.Id_Area ?? 2;    // 2 = Tất Cả

                                // Query cơ bản theo thời gian thanh toán
                                var ordersQuery = db.Ouput_Orders
                                    .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date);

                                // Lọc theo nhân viên thanh toán
                                if (staffId != 0)
                                    ordersQuery = ordersQuery.Where(c => c.Status == staffId);

                                // Lọc theo sản phẩm cụ thể
                                if (productId != 0)
                                    ordersQuery = ordersQuery.Where(c => c.Id_Product == productId);

                                // Lọc theo danh mục (sử dụng Product_Categorys thay vì Categorys)
                                if (categoryId != 0)
                                {
                                    // The category's products are loaded first and then used as an
                                    // IN list.
                                    var productIdsInCategory = db.Product_Categorys
                                        .Where(c => c.Category_Id == categoryId)
                                        .Select(c => c.Id).ToList();
                                    // Conditions combine with AND.
                                    ordersQuery = ordersQuery.Where(c => productIdsInCategory.Contains((int)c.Id_Product));
                                }

                                // Lọc theo khu vực (thông qua Orders -> Product_Categorys -> Active)
                                if (areaId != 2) // 2 = Tất Cả
                                {
                                    // The area condition matches Product_Categorys.Active.
                                    var productIdsInArea = db.Product_Categorys
                                        .Where(c => c.Active == areaId)
                                        .Select(c => c.Id).ToList();
                                    ordersQuery = ordersQuery.Where(c => productIdsInArea.Contains((int)c.Id_Product));
                                }

                                // The query runs once here, sorted by product name.
                                var orders = ordersQuery.OrderBy(c => c.Product_Name).ToList();

                                // With no orders nothing is saved, and because the return leaves
                                // the thread's lambda, the file is not opened either.
                                if (orders.Count == 0)
                                {
                                    MessageBox.Show("Không có dữ liệu !", "Thông báo");
                                    return;
                                }

                                // Preload maps
                                var tableIds = orders.Where(o => o.Id_Table != null).Select(o => (int)o.Id_Table).Distinct().ToList();
                                var staffIdsExcel = orders.Where(o => o.Status != null).Select(o => (int)o.Status).Distinct().ToList();
                                var tableMap = tableIds.Any() ? db.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Models.Table>();
                                var userMap = staffIdsExcel.Any() ? db.Users.Where(u => staffIdsExcel.Contains(u.Id)).ToDictionary(u => u.Id) : new Dictionary<int, Models.User>();

                                // 🔥 KHỞI TẠO BIẾN CỘNG DỒN ĐÚNG VỊ TRÍ
                                long totalProductQty = 0;
                                // totalMoney is set from the grouped sums further down, like
                                // totalProductQty.
                                long totalMoney = 0;

                                // Returns
                                Get_Return_Products_By_Date(Start_Date, End_Date); var returnProducts2 = List_Cus_Return_Product.Select(c => c.ReturnProduct).ToList();

                                // Preload maps
                                var returnTableIds2 = returnProducts2.Where(o => o.Id_Table != null).Select(o => (int)o.Id_Table).Distinct().ToList();
                                var tableMap2 = returnTableIds2.Any() ? db.Tables.Where(t => returnTableIds2.Contains(t.Id)).ToDictionary(t => t.Id) : new Dictionary<int, Models.Table>();

                                // 3. HÀM XÁC ĐỊNH KHU VỰC
                                string GetProductArea(int categoryCode)
                                {
                                    // Local labelling function: code 1 is the kitchen and any
                                    // other code the bar.
                                    return categoryCode == 1 ? "KITCHEN (Bếp)" : "BAR (Thu ngân)";
                                }

                                // 4. TÍNH TOÁN THỐNG KÊ THEO KHU VỰC (SỬ DỤNG STRING)
                                var staffValue2 = new Dictionary<int, (string AreaName, long TotalQuantity)>();

                                // Tạo Dictionary để lookup nhanh
                                var productAreaLookup2 = new Dictionary<int, int>();
                                // Product ids of the returned rows, which come from
                                // List_Cus_Return_Product right after Get_Return_Products_By_Date
                                // is called with the current range; no selection condition is
                                // applied to them here.
                                var allProductIds2 = returnProducts2.Select(o => (int)o.Id_Product).Distinct().ToList();

                                // One query loads the Id and Active of all returned products.
                                var productCategories2 = db.Product_Categorys
                                    .Where(pc => allProductIds2.Contains(pc.Id))
                                    .Select(pc => new { pc.Id, pc.Active })
                                    .ToList();

                                foreach (var pc in productCategories2)
                                {
                                    // Assigning through the indexer keeps the last value for a
                                    // repeated id.
                                    productAreaLookup2[pc.Id] = (int)pc.Active;
                                }

                                // Tính toán theo khu vực
                                foreach (var order in returnProducts2)
                                {
                                    // Lấy Category từ Product_Categorys (Active)
                                    int categoryCode = 0;
                                    // Returned products without a Product_Categorys row count
                                    // under code 0, the bar.
                                    if (productAreaLookup2.ContainsKey((int)order.Id_Product))
                                    {
                                        categoryCode = productAreaLookup2[(int)order.Id_Product];
                                    }

                                    // Xác định khu vực theo Category (SAU QUERY)
                                    string areaName = GetProductArea(categoryCode);

                                    // An area's first return creates its entry at zero.
                                    if (!staffValue2.ContainsKey(categoryCode))
                                        staffValue2[categoryCode] = (areaName, 0);

                                    // A null quantity counts as zero, and only quantities are
                                    // summed.
                                    int quantity = order.Quantity_Product ?? 0;
                                    // Example: bar at 2 plus a return of 5 becomes 7.
                                    staffValue2[categoryCode] = (staffValue2[categoryCode].AreaName, staffValue2[categoryCode].TotalQuantity + quantity);
                                }

                                // Nhóm theo khu vực và tính tổng
                                var orderProductIds = orders.Select(o => (int)o.Id_Product).Distinct().ToList();
                                // This sales map is built with ToDictionary straight from the
                                // query, which throws on a repeated key, so each product Id must
                                // occur once.
                                var productAreaLookup = db.Product_Categorys
                                    .Where(pc => orderProductIds.Contains(pc.Id))
                                    .ToDictionary(pc => pc.Id, pc => (int)pc.Active);
                                // Orders are grouped by area code, with unknown products under 0.
                                // Each group sums quantity, and sums money with Payment_Money
                                // first and Product_Price as the fallback; the busiest area comes
                                // first. Example: kitchen orders of 3 and 2 for 90,000 and 60,000
                                // make a group of 5 and 150,000.
                                var areaStats = orders
                                    .GroupBy(o => productAreaLookup.ContainsKey((int)o.Id_Product) ? productAreaLookup[(int)o.Id_Product] : 0)
                                    .Select(g => new
                                    {
                                        AreaName = GetProductArea(g.Key),
                                        TotalQuantity = g.Sum(o => o.Product_Quantity ?? 0),
                                        TotalMoney = g.Sum(o => o.Payment_Money ?? (o.Product_Price ?? 0))
                                    })
                                    .OrderByDescending(a => a.TotalQuantity)
                                    .ToList();

                                // Cộng vào grand total
                                totalProductQty = areaStats.Sum(a => a.TotalQuantity);
                                // The grand totals are taken from the grouped sums.
                                totalMoney = areaStats.Sum(a => a.TotalMoney);

                                // workRow numbers the area rows; startRow2 keeps the row after the
                                // last area for placing the total row.
                                int workRow = 0;
                                int startRow2 = 0;
                                foreach (var area in areaStats)
                                {
                                    workRow++;
                                    int col = 1;

                                    // The sequence number counts the area rows from 1.
                                    ws1.Cells[startRow, col++].Value = workRow.ToString();
                                    ws1.Cells[startRow, col++].Value = area.AreaName;

                                    ws1.Cells[startRow, col].Value = area.TotalQuantity;
                                    ws1.Cells[startRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    col++;

                                    // Share of the total quantity, rounded to two places, and 0
                                    // when the total is 0. Example: 5 of 20 gives 25.00.
                                    ws1.Cells[startRow, col].Value = Math.Round(totalProductQty > 0 ? (decimal)area.TotalQuantity / totalProductQty * 100 : 0, 2);
                                    ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0.00";
                                    col++;

                                    // The group's money goes in column 5.
                                    ws1.Cells[startRow, col].Value = area.TotalMoney;
                                    ws1.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                                    col++;

                                    // Thin borders across all five columns.
                                    for (int c = 1; c <= headerBanRa.Length; c++)
                                    {
                                        ws1.Cells[startRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    }
                                    startRow++;
                                }
                                // After the loop, startRow is the first free row.
                                startRow2 = startRow;

                                // Tổng cộng
                                ws1.Cells[2 + startRow2, 1].Value = "TỔNG CỘNG";
                                // The total row goes two rows below the first free row, which
                                // leaves two blank rows. Example: two areas on rows 5 and 6 make
                                // startRow2 7, so the total goes on row 9.
                                ws1.Cells[2 + startRow2, 1, 2 + startRow2, 2].Merge = true;
                                ws1.Cells[2 + startRow2, 1].Style.Font.Bold = true;
                                ws1.Cells[2 + startRow2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // The quantity total equals the sum of the groups.
                                ws1.Cells[2 + startRow2, 3].Value = totalProductQty;
                                ws1.Cells[2 + startRow2, 3].Style.Font.Bold = true;
                                ws1.Cells[2 + startRow2, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                
                                // The share total is 100 when anything was sold and 0 otherwise;
                                // the format below shows it without decimals.
                                ws1.Cells[2 + startRow2, 4].Value = totalProductQty != 0 ? 100 : 0;
                                ws1.Cells[2 + startRow2, 4].Style.Font.Bold = true;
                                ws1.Cells[2 + startRow2, 4].Style.Numberformat.Format = "#,##0";
                                ws1.Cells[2 + startRow2, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // The money total equals the sum of the groups' money.
                                ws1.Cells[2 + startRow2, 5].Value = totalMoney;
                                ws1.Cells[2 + startRow2, 5].Style.Font.Bold = true;
                                ws1.Cells[2 + startRow2, 5].Style.Numberformat.Format = "#,##0";
                                ws1.Cells[2 + startRow2, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // Yellow fill and medium borders mark the total row.
                                ws1.Cells[2 + startRow2, 1, 2 + startRow2, headerBanRa.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws1.Cells[2 + startRow2, 1, 2 + startRow2, headerBanRa.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                for (int c = 1; c <= headerBanRa.Length; c++)
                                {
                                    ws1.Cells[2 + startRow2, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                }

                                // Columns are fitted to their content; this sheet sets no fixed
                                // widths.
                                ws1.Cells.AutoFitColumns();

                                // === SHEET 2: SẢN PHẨM TRẢ LẠI ===
                                excelPackage.Workbook.Worksheets.Add("Báo Cáo Trả Về");
                                // The return sheet uses the same five-column layout.
                                var ws2 = excelPackage.Workbook.Worksheets[1];
                                ws2.Name = "Báo Cáo Trả Về";
                                ws2.Cells.Style.Font.Size = 11;
                                ws2.Cells.Style.Font.Name = "Times New Roman";

                                // Header cho Sheet 2
                                ws2.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ THEO KHU VỰC TRẢ LẠI";
                                // The title and range lines span five columns.
                                ws2.Cells[1, 1, 1, 5].Merge = true;
                                ws2.Cells[1, 1].Style.Font.Bold = true;
                                ws2.Cells[1, 1].Style.Font.Size = 14;
                                ws2.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws2.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws2.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);

                                ws2.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                                ws2.Cells[2, 1, 2, 5].Merge = true;
                                ws2.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws2.Cells[2, 1].Style.Font.Italic = true;

                                string[] headerReturn = { "STT", "Khu Vực", "Số Lượng Trả", "Tỷ Lệ (%)", "Giá Trị" };
                                // Header on row 4, data from row 5.
                                int returnStartRow = 4;

                                for (int i = 0; i < headerReturn.Length; i++)
                                {
                                    var cell = ws2.Cells[returnStartRow, i + 1];
                                    cell.Value = headerReturn[i];
                                    cell.Style.Font.Bold = true;
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                                    cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                    cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                }
                                returnStartRow++;

                                // 🔥 XUẤT STATS THEO KHU VỰC TRẢ LẠI (GROUPED)
                                long totalReturnValue = staffValue2.Values.Sum(v => v.TotalQuantity);
                                // The summed returned quantity is the denominator for the shares;
                                // workRow2 numbers the rows.
                                int workRow2 = 0;

                                // Areas with the most returned items come first; ties follow the
                                // dictionary's enumeration order.
                                foreach (var userStat in staffValue2.OrderByDescending(kv => kv.Value.TotalQuantity))
                                {
                                    workRow2++;
                                    int col = 1;
                                    string nhanVien = userStat.Value.AreaName;

                                    // Tỷ lệ %
                                    decimal percentage = totalReturnValue > 0 ? ((decimal)userStat.Value.TotalQuantity / totalReturnValue) * 100 : 0;

                                    ws2.Cells[returnStartRow, col++].Value = workRow2.ToString();
                                    ws2.Cells[returnStartRow, col++].Value = nhanVien;

                                    ws2.Cells[returnStartRow, col].Value = userStat.Value.TotalQuantity;
                                    ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center; //Số lượng
                                    col++;

                                    // Rounded share, for example 3 of 12 gives 25.00.
                                    ws2.Cells[returnStartRow, col].Value = Math.Round(percentage, 2);
                                    ws2.Cells[returnStartRow, col].Style.Numberformat.Format = "#,##0.00";
                                    ws2.Cells[returnStartRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                    for (int c = 1; c <= headerReturn.Length; c++)
                                    {
                                        ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                    }
                                    // After the loop, this is the total row, directly below the
                                    // data.
                                    returnStartRow++;
                                }

                                // Tổng cộng Sheet 2
                                ws2.Cells[returnStartRow, 1].Value = "TỔNG TRẢ LẠI";
                                ws2.Cells[returnStartRow, 1, returnStartRow, 2].Merge = true;
                                ws2.Cells[returnStartRow, 1].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                ws2.Cells[returnStartRow, 3].Value = totalReturnValue;
                                ws2.Cells[returnStartRow, 3].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                // 100 when any item was returned and 0 otherwise, shown without
                                // decimals.
                                ws2.Cells[returnStartRow, 4].Value = totalReturnValue != 0 ? 100 : 0;
                                ws2.Cells[returnStartRow, 4].Style.Font.Bold = true;
                                ws2.Cells[returnStartRow, 4].Style.Numberformat.Format = "#,##0";
                                ws2.Cells[returnStartRow, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                                ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws2.Cells[returnStartRow, 1, returnStartRow, headerReturn.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                                for (int c = 1; c <= headerReturn.Length; c++)
                                {
                                    ws2.Cells[returnStartRow, c].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                                }

                                ws2.Cells.AutoFitColumns();

                                // The whole workbook is written in one call, replacing the chosen
                                // file.
                                byte[] fileBytes = excelPackage.GetAsByteArray();
                                File.WriteAllBytes(filePath, fileBytes);
                                // The second figure is returnProducts2.Count, the number of return
                                // records read, not the number of area rows.
                                MessageBox.Show($"✅ Xuất Excel thành công!\n\n" +
                                                $"📊 Sheet 1: {areaStats.Count} khu vực bán ra\n" +
                                                $"📊 Sheet 2: {returnProducts2.Count} khu vực trả lại",
                                                "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }

                        }
                        catch (Exception ex)
                        {
                            // Any failure from the query to the write is shown here; the thread
                            // then goes on to the open attempt.
                            MessageBox.Show($"Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        // Outside the try/catch, so it also runs after an error message, and its
                        // own exceptions are discarded; the no-data return skips it.
                        try { System.Diagnostics.Process.Start(filePath); } catch { }
                    }));
                    // Starts the worker thread; the command returns at once.
                    t1.Start();
                }
            });
        }
    }
}
