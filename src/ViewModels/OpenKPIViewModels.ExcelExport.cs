/*
 * Builds a two-sheet Excel workbook with EPPlus that summarizes products sold and products
 * returned within a date-and-time window, writes it to a file and then tries to open it.
 * ExportExcel first folds the time-of-day filters into Start_Date and End_Date, and these shared
 * properties then drive every query and the range line printed on both sheets. The first sheet
 * groups Ouput_Orders by product and looks up Product_Categorys for the name fallback, the area
 * and the unit price. It also subtracts the per-product discounts from
 * CalculateProductDiscountsOptimized to get a net column. The second sheet groups Return_Products
 * by product, showing the total quantity, the number of returns and the most frequent reason. On
 * both sheets, running totals are summed inside the row loop and written to a yellow total row
 * afterwards, and errors end in a message box rather than an exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data;
using Lorrovan.Models;
using OfficeOpenXml;
using System.IO;
using System.Transactions;
using System.Data.Entity;
using System.ComponentModel.Design;
using System.Printing;
using System.Drawing.Printing;
using epos_printer = Lorrovan.XC80ePOS.EposPrinter;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNet.SignalR;




namespace Lorrovan.ViewModels
{
    internal partial class OpenKPIViewModels: BaseViewModels
    {
        #region ExportExcel
        /// <summary>
        /// Writes the workbook to filePath and shows a message either way. Nothing is returned, so
        /// the caller cannot tell success from failure. If the window holds no sales, the method
        /// stops before the return sheet exists and writes no file, even when returns exist.
        /// </summary>
        public void ExportExcel(string filePath)
        {
            try
            {
                // Keeps the date part of Start_Date and takes the time of day from
                // Start_Time_Filter. For example, a start date at midnight with a filter of 08:30
                // becomes that date at 08:30. The properties themselves are overwritten, but the
                // date part is unchanged, so calling the export again gives the same window.
                Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;

                // One context serves both sheet queries and the discount calculation. It is
                // disposed before the file is opened.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The package is built in memory only; nothing touches the disk until
                    // GetAsByteArray and WriteAllBytes at the end.
                    using (var excel = new ExcelPackage())
                    {
                        // ETC: Thiết lập properties cho worksheet
                        excel.Workbook.Properties.Author = "LorroVan";
                        excel.Workbook.Properties.Title = "Báo Cáo Tổng Hợp";
                        excel.Workbook.Worksheets.Add("Báo Cáo Tổng Hợp");
                        var worksheet = excel.Workbook.Worksheets[0];
                        worksheet.Name = "Báo Cáo Tổng Hợp";

                        // Set default font
                        worksheet.Cells.Style.Font.Size = 11;
                        worksheet.Cells.Style.Font.Name = "Times New Roman";

                        // ETC: Header của báo cáo Products
                        worksheet.Cells[1, 1].Value = "BÁO CÁO TỔNG HỢP SẢN PHẨM BÁN RA";
                        // Merges A1:H1 so the title spans all eight table columns. The styling
                        // below is applied to A1, the anchor cell of the merged range.
                        worksheet.Cells[1, 1, 1, 8].Merge = true;
                        worksheet.Cells[1, 1].Style.Font.Bold = true;
                        worksheet.Cells[1, 1].Style.Font.Size = 14;
                        worksheet.Cells[1, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        worksheet.Cells[1, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);

                        // Prints the combined range in 24-hour time, so the sheet shows exactly
                        // the bounds used by the queries.
                        worksheet.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                        worksheet.Cells[2, 1, 2, 8].Merge = true;
                        worksheet.Cells[2, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        worksheet.Cells[2, 1].Style.Font.Italic = true;

                        // ETC: Phần Products
                        string[] headers = { "STT", "Tên Sản Phẩm", "Khu Vực", "Số Lượng", "Đơn Giá", "Tổng Tiền", "Giảm Giá", "Thực Nhận" };
                        // Row 3 is left empty as a spacer: headers go on row 4 and data starts on
                        // row 5.
                        int r = 4;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = worksheet.Cells[r, i + 1];
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            cell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                        }

                        r++;

                        // ETC: Query products
                        var groupedProducts = db.Ouput_Orders
                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date)
                            .GroupBy(i => i.Id_Product)
                            .Select(g => new
                            {
                                Id_Product = g.Key,
                                Product_Namex = g.FirstOrDefault().Product_Name,
                                Total_Quantity = g.Sum(b => b.Product_Quantity),
                                Total_Money = g.Sum(b => b.Product_Price)
                            })
                            .OrderBy(c => c.Product_Namex)
                            .ToList();

                        // The query above keeps orders with Paid_Date inside the window, with both
                        // ends inclusive. It groups them by Id_Product, takes the name from the
                        // first row of each group, sums Product_Quantity and Product_Price, and
                        // sorts by that name. If nothing matches, the return exits both using
                        // blocks, so they are disposed and no file is produced.
                        if (groupedProducts.Count == 0)
                        {
                            MessageBox.Show("Không có dữ liệu trong khoảng thời gian này!", "Thông báo");
                            return;
                        }

                        // ⭐ Lấy product categories
                        var productIds = groupedProducts.Select(c => c.Id_Product.Value).ToList();
                        // Loads all needed categories in one query keyed by Id, with Contains
                        // becoming an IN list. The productIds line above calls Id_Product.Value,
                        // so a sold group with a null product id raises an exception that the
                        // outer catch reports.
                        var productCategories = db.Product_Categorys
                            .Where(c => productIds.Contains(c.Id))
                            .ToDictionary(c => c.Id);

                        // ⭐ Calculate discounts - Using optimized method
                        var discounts = CalculateProductDiscountsOptimized(Start_Date, End_Date, db);

                        // ⭐ Totals
                        int totalQty = 0;
                        // Money totals are long so that sums over many rows stay in range. All
                        // four totals are filled inside the loop and written only to the total
                        // row.
                        long totalMoney = 0;
                        long totalDiscount = 0;
                        long totalNet = 0;

                        // Each product group becomes one row, starting at row 5, with i + 1 as the
                        // running number.
                        for (int i = 0; i < groupedProducts.Count; i++)
                        {
                            var item = groupedProducts[i];
                            // col is a 1-based column cursor that advances after each value. The
                            // order of the writes below must stay in step with the headers array.
                            int col = 1;

                            // STT
                            worksheet.Cells[r, col++].Value = (i + 1).ToString();

                            // Tên sản phẩm
                            var productCategory = productCategories.ContainsKey(item.Id_Product.Value)
                                ? productCategories[item.Id_Product.Value]
                                : null;

                            // The name falls back from the order's product name, to the category's
                            // Vn_Product_Name, to "Unknown" when both are null.
                            worksheet.Cells[r, col++].Value = item.Product_Namex ?? productCategory?.Vn_Product_Name ?? "Unknown";

                            // Khu vực
                            string area = "Unknown";
                            if (productCategory != null)
                            {
                                // Active == 1 maps to the kitchen area with a green fill; any
                                // other Active value maps to bar/cashier with a coral fill.
                                // Products without a category keep "Unknown" and no fill.
                                area = productCategory.Active == 1 ? "Bếp" : "Bar/Thu Ngân";
                                // ✅ THÊM MÀU CHO CELL KHU VỰC
                                if (productCategory.Active == 1)
                                {
                                    worksheet.Cells[r, col].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                    worksheet.Cells[r, col].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                                }
                                else
                                {
                                    worksheet.Cells[r, col].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                    worksheet.Cells[r, col].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);
                                }
                            }
                            // The fill is set first, then the value and alignment go to the same
                            // cell. col is advanced separately because it is used several times
                            // for this column.
                            worksheet.Cells[r, col].Value = area;
                            worksheet.Cells[r, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            col++;

                            // Số lượng
                            int qty = item.Total_Quantity.Value;
                            // The quantity is stored as a number, not text, so Excel can calculate
                            // with it. It is also added to totalQty for the total row.
                            worksheet.Cells[r, col].Value = qty;
                            worksheet.Cells[r, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            totalQty += qty;
                            col++;

                            // Đơn giá
                            worksheet.Cells[r, col].Value = productCategory?.Price_Ouput ?? 0;
                            // The unit price comes from the category's Price_Ouput, not from the
                            // orders, and is 0 when the category is missing. The number format
                            // only changes how the value is displayed.
                            worksheet.Cells[r, col].Style.Numberformat.Format = "#,##0"; // Sẽ hiển thị 2,617,000
                            col++;

                            // Tổng tiền
                            long total = (long)item.Total_Money;
                            // The summed Product_Price, cast to long, is the gross amount for this
                            // product. It feeds both totalMoney and the net calculation below.
                            worksheet.Cells[r, col].Value = total;
                            worksheet.Cells[r, col].Style.Numberformat.Format = "#,##0";
                            totalMoney += total;
                            col++;

                            // Giảm giá
                            long discount = discounts.ContainsKey(item.Id_Product.Value) ? discounts[item.Id_Product.Value] : 0;
                            // Products with no entry in the discount dictionary get 0. The lookup
                            // uses the same Id_Product key as the category lookup.
                            worksheet.Cells[r, col].Value = discount;
                            worksheet.Cells[r, col].Style.Numberformat.Format = "#,##0";
                            totalDiscount += discount;
                            col++;

                            // Thực nhận
                            long net = total - discount;
                            // Net is gross minus discount. For example, a total of 150,000 with a
                            // 20,000 discount gives 130,000. Nothing clamps it, so a discount
                            // larger than the total gives a negative value.
                            worksheet.Cells[r, col].Value = net;
                            worksheet.Cells[r, col].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[r, col].Style.Font.Bold = true;
                            totalNet += net;

                            // Border cho tất cả cells
                            for (int c = 1; c <= headers.Length; c++)
                            {
                                // Each cell in the row gets its own thin box, so every column has
                                // visible grid lines.
                                worksheet.Cells[r, c].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            }

                            // After the last pass, r points at the first row below the data, which
                            // becomes the total row.
                            r++;
                        }

                        // ⭐ Total row
                        worksheet.Cells[r, 1].Value = "TỔNG CỘNG";
                        // The label is merged across columns 1 to 3. Column 5 (unit price) is
                        // given no total.
                        worksheet.Cells[r, 1, r, 3].Merge = true;
                        worksheet.Cells[r, 1].Style.Font.Bold = true;
                        worksheet.Cells[r, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        // Totals are written as numbers, in the same columns as their per-row
                        // values.
                        worksheet.Cells[r, 4].Value = totalQty;
                        worksheet.Cells[r, 4].Style.Font.Bold = true;
                        worksheet.Cells[r, 4].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        worksheet.Cells[r, 6].Value = totalMoney; // ✅ Giá trị thực
                        worksheet.Cells[r, 6].Style.Font.Bold = true;
                        worksheet.Cells[r, 6].Style.Numberformat.Format = "#,##0"; // Sẽ hiển thị 2,617,000

                        worksheet.Cells[r, 7].Value = totalDiscount; // ✅ Giá trị thực
                        worksheet.Cells[r, 7].Style.Font.Bold = true;
                        worksheet.Cells[r, 7].Style.Numberformat.Format = "#,##0"; // Sẽ hiển thị 2,617,000

                        worksheet.Cells[r, 8].Value = totalNet; // ✅ Giá trị thực
                        worksheet.Cells[r, 8].Style.Font.Bold = true;
                        worksheet.Cells[r, 8].Style.Numberformat.Format = "#,##0"; // Sẽ hiển thị 2,617,000

                        // Style cho total row
                        worksheet.Cells[r, 1, r, headers.Length].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        // The yellow fill is applied to the whole total row range at once, columns
                        // 1 to 8.
                        worksheet.Cells[r, 1, r, headers.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        for (int c = 1; c <= headers.Length; c++)
                        {
                            // A medium border on each total cell replaces the thin style used on
                            // the data rows.
                            worksheet.Cells[r, c].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Medium);
                        }

                        // AutoFit runs first, and then the fixed widths for columns 2 and 3
                        // override it. Swapping the order would let AutoFit discard those widths.
                        worksheet.Cells.AutoFitColumns();
                        worksheet.Column(2).Width = 25; // ✅ Chỉnh lại Tên SP
                        worksheet.Column(3).Width = 15; // ✅ Chỉnh lại Khu Vực

                        // ETC: Sheet 2 - Returns
                        excel.Workbook.Worksheets.Add("Sản Phẩm Trả Lại");
                        // The return sheet is added to the same package, after the sales sheet.
                        var returnSheet = excel.Workbook.Worksheets[1];
                        returnSheet.Name = "Sản Phẩm Trả Lại";
                        returnSheet.Cells.Style.Font.Size = 11;
                        returnSheet.Cells.Style.Font.Name = "Times New Roman";

                        returnSheet.Cells[1, 1].Value = "BÁO CÁO TỔNG HỢP SẢN PHẨM TRẢ LẠI";
                        // The return table has six columns, so the title and range lines are
                        // merged over A to F.
                        returnSheet.Cells[1, 1, 1, 6].Merge = true;
                        returnSheet.Cells[1, 1].Style.Font.Bold = true;
                        returnSheet.Cells[1, 1].Style.Font.Size = 14;
                        returnSheet.Cells[1, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        returnSheet.Cells[1, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnSheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);

                        returnSheet.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                        returnSheet.Cells[2, 1, 2, 6].Merge = true;
                        returnSheet.Cells[2, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        returnSheet.Cells[2, 1].Style.Font.Italic = true;

                        string[] returnHeaders = { "STT", "Tên Sản Phẩm", "Khu Vực", "Tổng SL Trả", "Lý Do Chính", "Số Lần Trả" };
                        // Same layout as the first sheet: header on row 4, data from row 5.
                        int returnR = 4;
                        for (int i = 0; i < returnHeaders.Length; i++)
                        {
                            var cell = returnSheet.Cells[returnR, i + 1];
                            cell.Value = returnHeaders[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            cell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                        }

                        returnR++;

                        // Return records with Created_Date inside the window, both ends inclusive,
                        // are grouped by Id_Product. Each group gets its summed Quantity_Product,
                        // its record count, and the Reason_Product with the highest count among
                        // its records.
                        var groupedReturns = db.Return_Products
                            .Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date)
                            .OrderBy(c => c.Name_Product)
                            .GroupBy(rp => rp.Id_Product)
                            .Select(g => new
                            {
                                Id_Product = g.Key,
                                Total_Quantity = g.Sum(rp => rp.Quantity_Product),
                                Count_Returns = g.Count(),
                                Most_Common_Reason = g.GroupBy(rp => rp.Reason_Product)
                                                     .OrderByDescending(rg => rg.Count())
                                                     .Select(rg => rg.Key)
                                                     .FirstOrDefault()
                            })
                            .ToList();

                        // ⭐ Lấy product categories cho returns
                        var returnProductIds = groupedReturns.Where(rp => rp.Id_Product.HasValue)
                                                           .Select(rp => rp.Id_Product.Value)
                                                           .ToList();
                        // When no group has a product id, the database query is skipped and an
                        // empty dictionary is used instead.
                        var returnProductCategories = returnProductIds.Any()
                            ? db.Product_Categorys.Where(c => returnProductIds.Contains(c.Id)).ToDictionary(c => c.Id)
                            : new Dictionary<int, Product_Categorys>();

                        // totalReturnQty sums units, while totalReturns counts return records.
                        long totalReturnQty = 0;
                        int totalReturns = 0;

                        // Unlike the sales sheet, an empty return list is not an early exit. The
                        // header and a total row of zeros are still written.
                        for (int i = 0; i < groupedReturns.Count; i++)
                        {
                            var item = groupedReturns[i];
                            int col = 1;

                            returnSheet.Cells[returnR, col++].Value = (i + 1).ToString();

                            // Tên sản phẩm
                            var productCategory = item.Id_Product.HasValue && returnProductCategories.TryGetValue(item.Id_Product.Value, out var pc)
                                ? pc : null;
                            // The name comes only from the category. Groups with a null Id_Product
                            // or no matching category show "Unknown".
                            returnSheet.Cells[returnR, col++].Value = productCategory?.Vn_Product_Name ?? "Unknown";

                            // Khu vực
                            string area = "Unknown";
                            if (productCategory != null)
                            {
                                // The area and its colour follow the same Active == 1 rule as on
                                // the sales sheet.
                                area = productCategory.Active == 1 ? "Bếp" : "Bar/Thu Ngân";
                                if (productCategory.Active == 1)
                                {
                                    returnSheet.Cells[returnR, col].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                    returnSheet.Cells[returnR, col].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                                }
                                else
                                {
                                    returnSheet.Cells[returnR, col].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                    returnSheet.Cells[returnR, col].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);
                                }
                            }
                            returnSheet.Cells[returnR, col].Value = area;
                            returnSheet.Cells[returnR, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            col++;

                            // A null summed quantity is treated as 0.
                            int returnQty = item.Total_Quantity ?? 0;
                            returnSheet.Cells[returnR, col].Value = returnQty;
                            returnSheet.Cells[returnR, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            totalReturnQty += returnQty;
                            col++;

                            // A group with no reason gets an empty cell rather than a missing
                            // value.
                            returnSheet.Cells[returnR, col++].Value = item.Most_Common_Reason ?? "";

                            // Count_Returns counts records, not units. For example, three returns
                            // of 2 units each show a quantity of 6 and a count of 3.
                            int returnCount = item.Count_Returns;
                            returnSheet.Cells[returnR, col].Value = returnCount;
                            returnSheet.Cells[returnR, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            totalReturns += returnCount;

                            for (int c = 1; c <= returnHeaders.Length; c++)
                            {
                                returnSheet.Cells[returnR, c].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            }

                            returnR++;
                        }

                        // Return total
                        returnSheet.Cells[returnR, 1].Value = "TỔNG CỘNG";
                        // The total label is merged across columns 1 to 3, as on the sales sheet.
                        returnSheet.Cells[returnR, 1, returnR, 3].Merge = true;
                        returnSheet.Cells[returnR, 1].Style.Font.Bold = true;
                        returnSheet.Cells[returnR, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        // Column 5 (reason) has no total; columns 4 and 6 carry the unit and
                        // record totals.
                        returnSheet.Cells[returnR, 4].Value = totalReturnQty;
                        returnSheet.Cells[returnR, 4].Style.Font.Bold = true;
                        returnSheet.Cells[returnR, 4].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        returnSheet.Cells[returnR, 6].Value = totalReturns;
                        returnSheet.Cells[returnR, 6].Style.Font.Bold = true;
                        returnSheet.Cells[returnR, 6].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        returnSheet.Cells[returnR, 1, returnR, returnHeaders.Length].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnSheet.Cells[returnR, 1, returnR, returnHeaders.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        // Medium borders mark the total row, matching the first sheet.
                        for (int c = 1; c <= returnHeaders.Length; c++)
                        {
                            returnSheet.Cells[returnR, c].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Medium);
                        }

                        // AutoFit runs first, and then fixed widths for the name column and the
                        // wider reason column override it.
                        returnSheet.Cells.AutoFitColumns();
                        returnSheet.Column(2).Width = 25;
                        returnSheet.Column(5).Width = 30;


                        // Save file
                        byte[] excelBytes = excel.GetAsByteArray();
                        // The whole workbook is serialized into a byte array and written at once,
                        // creating or overwriting filePath. A file locked by another program
                        // throws, and the outer catch reports it.
                        File.WriteAllBytes(filePath, excelBytes);

                        // The success message is shown while the package and context are still
                        // open, before the file is launched.
                        MessageBox.Show("Xuất Excel thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);

                    } // using excel kết thúc Ở Đây
                } // using db kết thúc Ở Đây

                // MỞ FILE EXCEL SAU KHI NGOID
                try
                {
                    // Opens the saved file with whatever program the system associates with it.
                    // Any failure is swallowed, so a missing viewer does not turn a finished
                    // export into an error message.
                    System.Diagnostics.Process.Start(filePath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Reports every exception from the queries, the discount calculation, the null
                // lookups or the file write, and returns normally without rethrowing.
                MessageBox.Show($"Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
