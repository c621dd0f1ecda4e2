/*
 * Builds a two-sheet Excel workbook with EPPlus that reports sales and returns for the period set
 * in the view model, split into a kitchen area and a bar/cashier area, writes it to the given path
 * and then tries to open it. The period bounds come from combining the Start_Date/End_Date dates
 * with the Start_Time_Filter/End_Time_Filter times. Product rows are split into the two areas by
 * their Active value, and that split drives the order queries, the discount lookups and the return
 * queries alike. All database work runs inside one context, and each query is materialized before
 * its rows are written. Any exception raised before the file is opened ends in a single error
 * message box.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using OfficeOpenXml;
using System;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;

namespace Lorrovan.ViewModels
{
    internal partial class OpenKPIViewModels : BaseViewModels
    {
        /// <summary>
        /// Does the whole export in one call. filePath must be a writable location, and a file
        /// already at that path is replaced by the write at the end.
        /// </summary>
        private void ExportKhuVucReport(string filePath)
        {
            // The outer try covers package building, every query and the file write. The catch at
            // the end shows only ex.Message, so no stack trace is shown to the user.
            try
            {
                // The workbook lives entirely in memory and is only turned into bytes after both
                // sheets are filled. Leaving this using block disposes the package.
                using (ExcelPackage pck = new ExcelPackage())
                {
                    // Author and title go into the workbook's document properties, not into any
                    // cell.
                    pck.Workbook.Properties.Author = "LorroVan";
                    pck.Workbook.Properties.Title = "Báo Cáo Theo Khu Vực";

                    pck.Workbook.Worksheets.Add("Báo Cáo Khu Vực");
                    ExcelWorksheet worksheet = pck.Workbook.Worksheets[0];
                    worksheet.Name = "Báo Cáo Khu Vực";
                    // Setting font size and name on the whole Cells range gives every cell of this
                    // sheet that default before any content is written. Later per-cell styles only
                    // change size, weight, alignment or fill on top of it.
                    worksheet.Cells.Style.Font.Size = 11;
                    worksheet.Cells.Style.Font.Name = "Times New Roman";

                    // Each bound takes the date part of one property and the time of day of
                    // another. For example, a Start_Date at any hour plus a Start_Time_Filter of
                    // 08:30 gives that day at 08:30. Every query below uses both bounds
                    // inclusively, with >= and <=.
                    DateTime startDate = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                    DateTime endDate = End_Date.Date + End_Time_Filter.TimeOfDay;

                    // The queries built inside this block are deferred until ToList. They must be
                    // materialized before the context is disposed at the closing brace.
                    using (var context = new BilliardsDatabaseEntities())
                    {
                        // === TITLE ===
                        worksheet.Cells[1, 1].Value = "BÁO CÁO DOANH SỐ THEO KHU VỰC";
                        // The title and period rows are merged across columns 1 to 8, one column
                        // wider than the seven-column tables below.
                        worksheet.Cells[1, 1, 1, 8].Merge = true;
                        worksheet.Cells[1, 1, 1, 8].Style.Font.Bold = true;
                        worksheet.Cells[1, 1, 1, 8].Style.Font.Size = 14;
                        worksheet.Cells[1, 1, 1, 8].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        // The period is written as day/month/year with 24-hour time. The returns
                        // sheet repeats the same text on its own row 2.
                        worksheet.Cells[2, 1].Value = $"Từ {startDate:dd/MM/yyyy HH:mm} đến {endDate:dd/MM/yyyy HH:mm}";
                        worksheet.Cells[2, 1, 2, 8].Merge = true;
                        worksheet.Cells[2, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                        // Get product IDs
                        var productIdsBep = context.Product_Categorys
                            .Where(c => c.Active == 1)
                            .Select(c => c.Id)
                            .ToList();

                        // Areas are decided only by the Active field. Rows with 1 feed every
                        // kitchen query, rows with 0 feed every bar query, and rows with any other
                        // value appear in neither section.
                        var productIdsBar = context.Product_Categorys
                            .Where(c => c.Active == 0)
                            .Select(c => c.Id)
                            .ToList();

                        // The union of both id lists feeds one dictionary of product rows keyed by
                        // Id. The four table loops look products up in it by id instead of
                        // querying per row. Ordering by name before ToDictionary does not give the
                        // dictionary any useful order.
                        var allProductIds = productIdsBep.Union(productIdsBar).ToList();

                        // Load ALL products upfront
                        var allProducts = context.Product_Categorys
                            .Where(c => allProductIds.Contains(c.Id))
                            .OrderBy(c => c.Vn_Product_Name)
                            .ToDictionary(c => c.Id);

                        // ✅ Get aggregated data using query
                        var bepDataQuery = context.Ouput_Orders
                            .Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate && productIdsBep.Contains((int)c.Id_Product))
                            .GroupBy(i => i.Id_Product);

                        // Kitchen orders are filtered by inclusive Paid_Date and by membership of
                        // Id_Product in the kitchen list, then grouped per product. Each group
                        // yields the Product_Name of whichever row FirstOrDefault returns, the
                        // summed Product_Quantity and the summed Product_Price. The groups are
                        // then ordered by that name.
                        var bepDataMaterializedQuery = bepDataQuery
                            .Select(i => new
                            {
                                Id_Product = i.Key,
                                Product_Namex = i.FirstOrDefault().Product_Name,
                                Total_Quantity = i.Sum(b => b.Product_Quantity),
                                Total_Money = i.Sum(b => b.Product_Price),

                            }).OrderBy(x => x.Product_Namex);

                        // ToList sends the grouped query once. The kitchen loop below only reads
                        // this list.
                        var bepData = bepDataMaterializedQuery.ToList(); // Materialize here


                        // Bar orders use the same inclusive Paid_Date range and the same
                        // aggregation shape, but against the bar id list. Because an id sits in
                        // only one of the two lists, an order row is counted in at most one
                        // section.
                        var barDataQuery = context.Ouput_Orders
                           .Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate && productIdsBar.Contains((int)c.Id_Product))
                           .OrderBy(c => c.Product_Name)
                           .GroupBy(i => i.Id_Product);


                        var barDataMaterializedQuery = barDataQuery
                            .Select(i => new
                            {
                                Id_Product = i.Key,
                                Product_Namex = i.FirstOrDefault().Product_Name,
                                Total_Quantity = i.Sum(b => b.Product_Quantity),
                                Total_Money = i.Sum(b => b.Product_Price),

                            }).OrderBy(x => x.Product_Namex);

                        // Both order lists are in memory before the discount maps are fetched, so
                        // the worksheet loops run no further aggregation queries.
                        var barData = barDataMaterializedQuery.ToList(); // Materialize here


                        // ✅ Get discounts
                        var discountsBep = CalculateDiscountByAreaOptimized(startDate, endDate, 1, context);
                        // The two maps come from CalculateDiscountByAreaOptimized with the same
                        // period, the same context and the same 1 and 0 values that split the
                        // product lists. The loops read each map by product id, and an id missing
                        // from a map counts as zero discount.
                        var discountsBar = CalculateDiscountByAreaOptimized(startDate, endDate, 0, context);

                        // Row 1 holds the title, row 2 the period and row 3 stays empty, so the
                        // kitchen banner starts at row 4.
                        int row = 4;

                        // === BẾP/KITCHEN SECTION ===
                        worksheet.Cells[row, 1].Value = "KHU VỰC BẾP";
                        // The banner is merged across columns 1 to 8, and its bold font, size and
                        // fill are set on the first cell of the merged range.
                        worksheet.Cells[row, 1, row, 8].Merge = true;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 1].Style.Font.Size = 13;
                        worksheet.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                        row++;

                        // Headers
                        string[] headers = { "STT", "Tên Sản Phẩm", "Số Lượng", "Đơn Giá", "Tổng Tiền", "Giảm Giá", "Thực Nhận" };
                        // The same seven headers are reused for the bar section. Array index i
                        // goes to sheet column i + 1 because EPPlus cell addresses start at 1.
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = worksheet.Cells[row, i + 1];
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                        }
                        // With the banner on row 4 and the headers on row 5, the first kitchen
                        // item lands on row 6.
                        row++;

                        // stt is the running line number shown in column 1. The three long totals
                        // accumulate across the loop and are reused both for the section total row
                        // and for the overall summary.
                        int stt = 0;
                        long bepTotalQty = 0;
                        long bepTotalMoney = 0;
                        long bepTotalDiscount = 0;

                        foreach (var item in bepData)
                        {
                            stt++;
                            // TryGetValue leaves product null when the id is not in the lookup,
                            // and then the unit price falls back to 0. The name comes from the
                            // grouped order name first, then the catalog name, then the literal
                            // Unknown.
                            allProducts.TryGetValue(item.Id_Product.Value, out var product);
                            // A product with no entry in the kitchen discount map gets 0, so its
                            // net amount equals its total.
                            long discount = discountsBep.ContainsKey(item.Id_Product.Value) ? discountsBep[item.Id_Product.Value] : 0;

                            worksheet.Cells[row, 1].Value = stt;
                            worksheet.Cells[row, 2].Value = item?.Product_Namex ?? product?.Vn_Product_Name ?? "Unknown";
                            worksheet.Cells[row, 3].Value = item.Total_Quantity;
                            // The unit price is the Price_Ouput currently stored on the product
                            // row, not something derived from the orders. Total Money therefore
                            // need not equal quantity times this value.
                            worksheet.Cells[row, 4].Value = product?.Price_Ouput ?? 0;
                            worksheet.Cells[row, 5].Value = item.Total_Money;
                            worksheet.Cells[row, 6].Value = discount;
                            // The net column is total minus discount. For example, a total of
                            // 150000 with a discount of 20000 writes 130000, which the #,##0
                            // format below shows as 130,000.
                            worksheet.Cells[row, 7].Value = item.Total_Money.Value - discount;

                            // #,##0 adds thousands separators and hides decimals. Any fractional
                            // amount is rounded only on screen; the stored cell value is
                            // unchanged.
                            worksheet.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 7].Style.Numberformat.Format = "#,##0";

                            // Value on the nullable sums throws if a group's sum is null. That
                            // exception stops the export and is reported by the outer catch.
                            bepTotalQty += item.Total_Quantity.Value;
                            bepTotalMoney += item.Total_Money.Value;
                            bepTotalDiscount += discount;
                            row++;
                        }

                        // Kitchen total
                        worksheet.Cells[row, 1].Value = "TỔNG CỘNG";
                        // The TỔNG CỘNG label is merged over columns 1 and 2. Column 4, the unit
                        // price, is left empty in this total row.
                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3].Value = bepTotalQty;
                        worksheet.Cells[row, 5].Value = bepTotalMoney;
                        worksheet.Cells[row, 6].Value = bepTotalDiscount;
                        worksheet.Cells[row, 7].Value = bepTotalMoney - bepTotalDiscount;
                        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 7].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 1, row, 7].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1, row, 7].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        // Advancing three rows leaves two blank rows between sections. For
                        // example, with three kitchen items on rows 6 to 8, the total lands on row
                        // 9 and the bar banner on row 12.
                        row += 3;

                        // === BAR/THU NGÂN SECTION ===
                        worksheet.Cells[row, 1].Value = "KHU VỰC BAR/THU NGÂN";
                        // The bar section repeats the kitchen layout row for row. Only its source
                        // list, its discount map and the banner colour differ.
                        worksheet.Cells[row, 1, row, 8].Merge = true;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 1].Style.Font.Size = 13;
                        worksheet.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);
                        row++;

                        // Headers
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = worksheet.Cells[row, i + 1];
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                        }
                        // Bar data starts on the row right after its header row, wherever the
                        // kitchen section ended.
                        row++;

                        // stt restarts at 0 so bar rows are numbered from 1. The bar totals are
                        // kept apart from the kitchen ones so the summary can show each area.
                        stt = 0;
                        long barTotalQty = 0;
                        long barTotalMoney = 0;
                        long barTotalDiscount = 0;

                        foreach (var item in barData)
                        {
                            stt++;
                            allProducts.TryGetValue(item.Id_Product.Value, out var product);
                            // Discounts here come from the bar map only. A kitchen discount for
                            // the same id can never apply, since ids do not cross areas.
                            long discount = discountsBar.ContainsKey(item.Id_Product.Value) ? discountsBar[item.Id_Product.Value] : 0;

                            worksheet.Cells[row, 1].Value = stt;
                            worksheet.Cells[row, 2].Value = item?.Product_Namex ?? product?.Vn_Product_Name ?? "Unknown";
                            worksheet.Cells[row, 3].Value = item.Total_Quantity;
                            worksheet.Cells[row, 4].Value = product?.Price_Ouput ?? 0;
                            worksheet.Cells[row, 5].Value = item.Total_Money;
                            worksheet.Cells[row, 6].Value = discount;
                            // The net is computed exactly as in the kitchen loop: summed
                            // Product_Price minus this product's bar discount.
                            worksheet.Cells[row, 7].Value = item.Total_Money.Value - discount;

                            worksheet.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                            worksheet.Cells[row, 7].Style.Numberformat.Format = "#,##0";

                            // The same Value calls apply here, so a null sum in the bar data also
                            // aborts the export.
                            barTotalQty += item.Total_Quantity.Value;
                            barTotalMoney += item.Total_Money.Value;
                            barTotalDiscount += discount;
                            row++;
                        }

                        // Bar total
                        worksheet.Cells[row, 1].Value = "TỔNG CỘNG";
                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3].Value = barTotalQty;
                        worksheet.Cells[row, 5].Value = barTotalMoney;
                        worksheet.Cells[row, 6].Value = barTotalDiscount;
                        // The bar net total is computed from the accumulated totals, which equals
                        // the sum of the per-row nets written above.
                        worksheet.Cells[row, 7].Value = barTotalMoney - barTotalDiscount;
                        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 7].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 1, row, 7].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1, row, 7].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        // This leaves the same two blank rows before the summary block.
                        row += 3;

                        // === OVERALL SUMMARY ===
                        worksheet.Cells[row, 1].Value = "TỔNG HỢP CHUNG";
                        // The summary banner spans seven columns. The table beneath sits in
                        // columns 2 to 6, with no unit price column: quantity in 3, total in 4,
                        // discount in 5 and net in 6, one column left of where the section tables
                        // put them.
                        worksheet.Cells[row, 1, row, 7].Merge = true;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 1].Style.Font.Size = 13;
                        worksheet.Cells[row, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        worksheet.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.Orange);
                        row++;

                        worksheet.Cells[row, 2].Value = "Khu Vực";
                        worksheet.Cells[row, 3].Value = "Tổng SL";
                        worksheet.Cells[row, 4].Value = "Tổng Tiền";
                        worksheet.Cells[row, 5].Value = "Giảm Giá";
                        worksheet.Cells[row, 6].Value = "Thực Nhận";
                        worksheet.Cells[row, 2, row, 6].Style.Font.Bold = true;
                        row++;

                        // Each area row repeats the totals already accumulated, so it always
                        // matches that section's TỔNG CỘNG row.
                        worksheet.Cells[row, 2].Value = "Bếp";
                        worksheet.Cells[row, 3].Value = bepTotalQty;
                        worksheet.Cells[row, 4].Value = bepTotalMoney;
                        worksheet.Cells[row, 5].Value = bepTotalDiscount;
                        worksheet.Cells[row, 6].Value = bepTotalMoney - bepTotalDiscount;
                        worksheet.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                        row++;

                        worksheet.Cells[row, 2].Value = "Bar/Thu Ngân";
                        worksheet.Cells[row, 3].Value = barTotalQty;
                        worksheet.Cells[row, 4].Value = barTotalMoney;
                        worksheet.Cells[row, 5].Value = barTotalDiscount;
                        worksheet.Cells[row, 6].Value = barTotalMoney - barTotalDiscount;
                        worksheet.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                        row++;

                        // The grand totals add the two areas. For example, kitchen 150000 and bar
                        // 80000 give 230000 in column 4. The net subtracts the summed discounts
                        // from the summed totals, which equals adding the two area nets.
                        worksheet.Cells[row, 2].Value = "TỔNG";
                        worksheet.Cells[row, 2].Style.Font.Bold = true;
                        worksheet.Cells[row, 3].Value = bepTotalQty + barTotalQty;
                        worksheet.Cells[row, 4].Value = bepTotalMoney + barTotalMoney;
                        worksheet.Cells[row, 5].Value = bepTotalDiscount + barTotalDiscount;
                        worksheet.Cells[row, 6].Value = (bepTotalMoney + barTotalMoney) - (bepTotalDiscount + barTotalDiscount);
                        worksheet.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[row, 2, row, 6].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 2, row, 6].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);

                        // AutoFit runs only after every row of the first sheet is written, so
                        // column widths account for all sections and the summary.
                        worksheet.Cells.AutoFitColumns();


                        // ===== SHEET 2: SẢN PHẨM TRẢ LẠI =====
                        pck.Workbook.Worksheets.Add("Sản Phẩm Trả Lại");
                        // The returns sheet needs its own default font, because the earlier Cells
                        // style applied only to the first sheet.
                        ExcelWorksheet returnsSheet = pck.Workbook.Worksheets[1];
                        returnsSheet.Name = "Sản Phẩm Trả Lại";
                        returnsSheet.Cells.Style.Font.Size = 11;
                        returnsSheet.Cells.Style.Font.Name = "Times New Roman";

                        // Title
                        returnsSheet.Cells[1, 1].Value = "BÁO CÁO SẢN PHẨM TRẢ LẠI THEO KHU VỰC";
                        returnsSheet.Cells[1, 1, 1, 7].Merge = true;
                        returnsSheet.Cells[1, 1].Style.Font.Bold = true;
                        returnsSheet.Cells[1, 1].Style.Font.Size = 14;
                        returnsSheet.Cells[1, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        returnsSheet.Cells[1, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnsSheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.Orange);

                        // This is the same period text as on the first sheet, here in italics and
                        // merged over columns 1 to 7.
                        returnsSheet.Cells[2, 1].Value = $"Từ {startDate:dd/MM/yyyy HH:mm} đến {endDate:dd/MM/yyyy HH:mm}";
                        returnsSheet.Cells[2, 1, 2, 7].Merge = true;
                        returnsSheet.Cells[2, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        returnsSheet.Cells[2, 1].Style.Font.Italic = true;

                        // The layout mirrors the first sheet: title on row 1, period on row 2, an
                        // empty row 3 and the kitchen banner on row 4.
                        int returnRow = 4;

                        // === KITCHEN RETURNS ===
                        returnsSheet.Cells[returnRow, 1].Value = "KHU VỰC BẾP - SẢN PHẨM TRẢ LẠI";
                        // The banner is merged over seven columns, while the returns table below
                        // uses only five.
                        returnsSheet.Cells[returnRow, 1, returnRow, 7].Merge = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Size = 12;
                        returnsSheet.Cells[returnRow, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnsSheet.Cells[returnRow, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                        returnRow++;

                        // The five columns are line number, product name, total returned quantity,
                        // the most frequent reason and the number of return records.
                        string[] returnHeaders = { "STT", "Tên Sản Phẩm", "Tổng SL Trả", "Lý Do Chính", "Số Lần Trả" };
                        for (int i = 0; i < returnHeaders.Length; i++)
                        {
                            var cell = returnsSheet.Cells[returnRow, i + 1];
                            cell.Value = returnHeaders[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                        }
                        returnRow++;

                        // Kitchen data
                        var bepReturnsQuery = context.Return_Products
                            .Where(r => r.Created_Date >= startDate && r.Created_Date <= endDate
                                && productIdsBep.Contains((int)r.Id_Product))
                            .GroupBy(r => r.Id_Product)
                            .Select(g => new
                            {
                                Id_Product = g.Key,
                                Total_Quantity = g.Sum(r => r.Quantity_Product),
                                Count_Returns = g.Count(),
                                Most_Common_Reason = g.GroupBy(r => r.Reason_Product)
                                    .OrderByDescending(rg => rg.Count())
                                    .Select(rg => rg.Key)
                                    .FirstOrDefault()
                            });

                        // The query filters Return_Products by Created_Date, not Paid_Date, within
                        // the same inclusive period and the kitchen id list. Per product it sums
                        // Quantity_Product, counts the return rows and takes the key of the
                        // largest reason group. For example, reasons A, A and B write A. On a tie,
                        // the query fixes no further order between the tied reasons.
                        var bepReturns = bepReturnsQuery.ToList();

                        // These counters feed only the kitchen total row on this sheet. They are
                        // not added to the sales summary.
                        int bepReturnNo = 0;
                        long bepTotalReturnQty = 0;
                        int bepTotalReturnCount = 0;

                        foreach (var item in bepReturns)
                        {
                            bepReturnNo++;
                            // Id_Product is nullable here, so a null key is looked up as 0. Any id
                            // missing from the lookup shows Unknown. Unlike the sales tables, the
                            // name comes only from the product lookup.
                            allProducts.TryGetValue(item.Id_Product ?? 0, out var product);

                            returnsSheet.Cells[returnRow, 1].Value = bepReturnNo;
                            returnsSheet.Cells[returnRow, 2].Value = product?.Vn_Product_Name ?? "Unknown";
                            returnsSheet.Cells[returnRow, 3].Value = item.Total_Quantity ?? 0;
                            returnsSheet.Cells[returnRow, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            // A null quantity sum counts as 0 both in the cell and in the total,
                            // instead of throwing as the sales loops do.
                            bepTotalReturnQty += (int)(item.Total_Quantity ?? 0);
                            // A null reason writes an empty string, so the cell stays blank.
                            returnsSheet.Cells[returnRow, 4].Value = item.Most_Common_Reason ?? "";
                            returnsSheet.Cells[returnRow, 5].Value = item.Count_Returns;
                            returnsSheet.Cells[returnRow, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            // Count_Returns is the number of return rows for the product, not a
                            // quantity. The total is therefore the number of return records in the
                            // area.
                            bepTotalReturnCount += item.Count_Returns;
                            returnRow++;
                        }

                        // Kitchen total
                        returnsSheet.Cells[returnRow, 1].Value = "TỔNG CỘNG";
                        // The total row fills columns 3 and 5. Column 4 is left empty, since
                        // reasons have no total, and the yellow fill covers columns 1 to 5.
                        returnsSheet.Cells[returnRow, 1, returnRow, 2].Merge = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 3].Value = bepTotalReturnQty;
                        returnsSheet.Cells[returnRow, 3].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 5].Value = bepTotalReturnCount;
                        returnsSheet.Cells[returnRow, 5].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 1, returnRow, 5].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnsSheet.Cells[returnRow, 1, returnRow, 5].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        // This leaves the same two-row gap as on the first sheet before the bar
                        // returns banner.
                        returnRow += 3;



                        // === BAR RETURNS ===
                        returnsSheet.Cells[returnRow, 1].Value = "KHU VỰC BAR/THU NGÂN - SẢN PHẨM TRẢ LẠI";
                        // The bar returns block repeats the kitchen block's layout with a coral
                        // banner.
                        returnsSheet.Cells[returnRow, 1, returnRow, 7].Merge = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Size = 12;
                        returnsSheet.Cells[returnRow, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnsSheet.Cells[returnRow, 1].Style.Fill.BackgroundColor.SetColor(Color.LightCoral);
                        returnRow++;

                        for (int i = 0; i < returnHeaders.Length; i++)
                        {
                            var cell = returnsSheet.Cells[returnRow, i + 1];
                            cell.Value = returnHeaders[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                        }
                        returnRow++;

                        // Bar returns
                        var barReturnsQuery = context.Return_Products
                            .Where(r => r.Created_Date >= startDate && r.Created_Date <= endDate
                                && productIdsBar.Contains((int)r.Id_Product))
                            .GroupBy(r => r.Id_Product)
                            .Select(g => new
                            {
                                Id_Product = g.Key,
                                Total_Quantity = g.Sum(r => r.Quantity_Product),
                                Count_Returns = g.Count(),
                                Most_Common_Reason = g.GroupBy(r => r.Reason_Product)
                                    .OrderByDescending(rg => rg.Count())
                                    .Select(rg => rg.Key)
                                    .FirstOrDefault()
                            });

                        // This is the same grouped returns query, run against the bar id list
                        // instead. It is materialized once here.
                        var barReturns = barReturnsQuery.ToList();

                        int barReturnNo = 0;
                        long barTotalReturnQty = 0;
                        int barTotalReturnCount = 0;

                        foreach (var item in barReturns)
                        {
                            barReturnNo++;
                            // A missing or null id shows Unknown, exactly as in the kitchen
                            // returns loop.
                            allProducts.TryGetValue(item.Id_Product ?? 0, out var product);

                            returnsSheet.Cells[returnRow, 1].Value = barReturnNo;
                            returnsSheet.Cells[returnRow, 2].Value = product?.Vn_Product_Name ?? "Unknown";
                            returnsSheet.Cells[returnRow, 3].Value = item.Total_Quantity ?? 0;
                            returnsSheet.Cells[returnRow, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            // A null quantity sum again counts as 0 in both the cell and the bar
                            // total.
                            barTotalReturnQty += (int)(item.Total_Quantity ?? 0);
                            returnsSheet.Cells[returnRow, 4].Value = item.Most_Common_Reason ?? "";
                            returnsSheet.Cells[returnRow, 5].Value = item.Count_Returns;
                            returnsSheet.Cells[returnRow, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                            barTotalReturnCount += item.Count_Returns;
                            returnRow++;
                        }

                        // Bar total
                        returnsSheet.Cells[returnRow, 1].Value = "TỔNG CỘNG";
                        returnsSheet.Cells[returnRow, 1, returnRow, 2].Merge = true;
                        returnsSheet.Cells[returnRow, 1].Style.Font.Bold = true;
                        // The bar returns totals sit in the same columns, 3 and 5, as the kitchen
                        // returns totals.
                        returnsSheet.Cells[returnRow, 3].Value = barTotalReturnQty;
                        returnsSheet.Cells[returnRow, 3].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 5].Value = barTotalReturnCount;
                        returnsSheet.Cells[returnRow, 5].Style.Font.Bold = true;
                        returnsSheet.Cells[returnRow, 1, returnRow, 5].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        returnsSheet.Cells[returnRow, 1, returnRow, 5].Style.Fill.BackgroundColor.SetColor(Color.Yellow);

                        // AutoFit runs first. The fixed widths of 25 and 30 then replace the
                        // fitted widths of the name and reason columns, so those two columns keep
                        // that width whatever their content.
                        returnsSheet.Cells.AutoFitColumns();
                        returnsSheet.Column(2).Width = 25;
                        returnsSheet.Column(4).Width = 30;
                    }

                    // The bytes are produced after the context has been disposed, because every
                    // value is already stored in the package. WriteAllBytes then creates filePath
                    // or overwrites it.
                    byte[] bin = pck.GetAsByteArray();
                    File.WriteAllBytes(filePath, bin);
                    // Success is announced once the file is on disk, before any attempt to open
                    // it.
                    MessageBox.Show("Xuất Excel thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Opening the file has its own try with an empty catch. If the file cannot be
                // opened, the export still counts as successful and no error box appears.
                try
                {
                    Process.Start(filePath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any exception from building, querying or writing ends here, showing only its
                // message. Nothing is rethrown, so the method returns normally whether or not the
                // file was written.
                MessageBox.Show($"Lỗi xuất Excel: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
