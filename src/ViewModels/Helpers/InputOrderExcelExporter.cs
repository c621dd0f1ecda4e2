/*
 * Builds one worksheet with EPPlus in memory and writes it to filePath in a single step. One row
 * counter walks down the sheet: optional club rows, a title and a date range merged across all
 * eleven columns, an optional supplier line, the header row, then one row per order sorted by
 * Created_Date. After the orders come count and total rows and the signature line. Quantity and
 * money cells use a thousands format, and column widths are auto-fitted and then held between 12
 * and 40.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Lorrovan.ViewModels.Helpers
{
    /// <summary>
    /// Writes purchase (input) orders to an .xlsx file laid out like OutputOrderExcelExporter:
    /// optional club header, title, date range (and supplier), the order table, a summary and two
    /// signature blocks. The table headers are the ones the input-order Excel import looks for, so
    /// an exported report can be imported back.
    /// </summary>
    public static class InputOrderExcelExporter
    {
        public static void ExportToExcel(ObservableCollection<Input_Orders> orders,
                                  DateTime startDate,
                                  DateTime endDate,
                                  string filePath,
                                  Club_Info clubInfo = null,
                                  Supplier supplier = null)
        {
            // The package exists only in memory until GetAsByteArray at the end. The using block
            // disposes it whether or not the write succeeds.
            using (var package = new ExcelPackage())
            {
                package.Workbook.Properties.Author = "BilBo";
                package.Workbook.Properties.Title = "Báo Cáo Nhập Hàng";
                package.Workbook.Properties.Created = DateTime.Now;

                var worksheet = package.Workbook.Worksheets.Add("Báo Cáo Nhập Hàng");
                // These set the sheet-wide default font; cells styled later override only the
                // properties they set.
                worksheet.Cells.Style.Font.Size = 11;
                worksheet.Cells.Style.Font.Name = "Times New Roman";

                // The header count fixes lastCol at 11, which every full-width merge and border
                // loop uses. The summary cells hard-code column 10 and the manager block starts at
                // column 8, so adding a column here moves the table but not those cells.
                string[] headers = { "STT", "Ngày Nhập", "Nhà Cung Cấp", "Tên Sản Phẩm", "Loại (SP/NVL)", "Kho", "ĐVT", "Số Lượng", "Đơn Giá", "Thành Tiền", "Người Nhập" };
                int lastCol = headers.Length;
                // Layout example: with club info and a specific supplier, the club rows are 1 to
                // 3, row 4 is blank, the title is row 5, dates row 6, supplier row 7, blank row 8,
                // headers row 9 and the first order row 10. With neither, the title is row 1,
                // dates row 2, blank row 3, headers row 4 and the first order row 5.
                int currentRow = 1;

                // Each club line puts a bold label in column A and the value merged across columns
                // B to D.
                if (clubInfo != null)
                {
                    worksheet.Cells[currentRow, 1].Value = "Tên CLB:";
                    worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                    worksheet.Cells[currentRow, 2, currentRow, 4].Merge = true;
                    worksheet.Cells[currentRow, 2].Value = clubInfo.Club_Name;
                    currentRow++;

                    worksheet.Cells[currentRow, 1].Value = "Địa chỉ:";
                    worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                    worksheet.Cells[currentRow, 2, currentRow, 4].Merge = true;
                    worksheet.Cells[currentRow, 2].Value = clubInfo.Club_Address;
                    currentRow++;

                    worksheet.Cells[currentRow, 1].Value = "SĐT:";
                    worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                    worksheet.Cells[currentRow, 2, currentRow, 4].Merge = true;
                    worksheet.Cells[currentRow, 2].Value = clubInfo.Club_Hotline;
                    // Advances one extra row so a blank line separates the club block from the
                    // title.
                    currentRow += 2;
                }

                worksheet.Cells[currentRow, 1, currentRow, lastCol].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "BÁO CÁO NHẬP HÀNG";
                worksheet.Cells[currentRow, 1].Style.Font.Size = 16;
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                currentRow++;

                worksheet.Cells[currentRow, 1, currentRow, lastCol].Merge = true;
                // Both ends of the range are printed with hours and minutes as passed, not rounded
                // to whole days.
                worksheet.Cells[currentRow, 1].Value = $"Từ {startDate:dd/MM/yyyy HH:mm} đến {endDate:dd/MM/yyyy HH:mm}";
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                currentRow++;

                // Id 0 is the "all suppliers" entry of the filter.
                if (supplier != null && supplier.Id != 0)
                {
                    worksheet.Cells[currentRow, 1, currentRow, lastCol].Merge = true;
                    worksheet.Cells[currentRow, 1].Value = $"Nhà cung cấp: {supplier.Supplier_Name}";
                    worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    currentRow++;
                }
                // Leaves a blank row between the heading block and the table, whether or not a
                // supplier line was written.
                currentRow++;

                for (int i = 0; i < headers.Length; i++)
                {
                    var headerCell = worksheet.Cells[currentRow, i + 1];
                    headerCell.Value = headers[i];
                    headerCell.Style.Font.Bold = true;
                    headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    // Header cells get a solid blue fill with white bold text and a thin border.
                    headerCell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(0, 112, 192));
                    headerCell.Style.Font.Color.SetColor(Color.White);
                    headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }
                currentRow++;

                int stt = 1;
                // Rows are numbered in date order, not list order. Orders without a Created_Date
                // sort first and get an empty date cell.
                foreach (var order in orders.OrderBy(x => x.Created_Date))
                {
                    int col = 1;
                    worksheet.Cells[currentRow, col++].Value = stt++;
                    // The date is written as dd/MM/yyyy HH:mm text, not as a date value.
                    worksheet.Cells[currentRow, col++].Value = order.Created_Date?.ToString("dd/MM/yyyy HH:mm");
                    // Null text fields become empty strings and null numbers become 0.
                    worksheet.Cells[currentRow, col++].Value = order.Suppier_Name ?? "";
                    worksheet.Cells[currentRow, col++].Value = order.Product_Name ?? "";
                    // An order booked against an ingredient is "NVL", every other one "SP".
                    worksheet.Cells[currentRow, col++].Value = order.Id_Ingredients != null ? "NVL" : "SP";
                    // Paid_Or_No holds the store: 1 = kitchen, otherwise bar.
                    worksheet.Cells[currentRow, col++].Value = order.Paid_Or_No == 1 ? "Kho Bếp" : "Kho Bar";
                    worksheet.Cells[currentRow, col++].Value = order.Unit_Product ?? "";
                    // For the three numeric columns (8, 9 and 10), col advances only after the
                    // number format is set, so the value and its format land on the same cell.
                    worksheet.Cells[currentRow, col].Value = order.Product_Quantity ?? 0;
                    worksheet.Cells[currentRow, col++].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[currentRow, col].Value = order.Price_Unit ?? 0;
                    worksheet.Cells[currentRow, col++].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[currentRow, col].Value = order.Price_Order ?? 0;
                    worksheet.Cells[currentRow, col++].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[currentRow, col++].Value = order.Staff_Name ?? "";

                    // Each of the 11 cells in the row gets its own thin border, including empty
                    // ones.
                    for (int i = 1; i <= lastCol; i++)
                        worksheet.Cells[currentRow, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    currentRow++;
                }

                // One blank row follows the last order; with no orders, the summary follows the
                // header row after that gap.
                currentRow++;
                worksheet.Cells[currentRow, 1, currentRow, lastCol].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "TỔNG KẾT";
                worksheet.Cells[currentRow, 1].Style.Font.Size = 14;
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                currentRow++;

                worksheet.Cells[currentRow, 1, currentRow, 3].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "Tổng số phiếu nhập:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                // The count and the total sit in column 10, under the Thành Tiền header. The count
                // covers every order passed in, and the total sums Price_Order with nulls as 0.
                worksheet.Cells[currentRow, 10].Value = orders.Count;
                currentRow++;

                worksheet.Cells[currentRow, 1, currentRow, 3].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "Tổng tiền nhập:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 10].Value = orders.Sum(x => x.Price_Order ?? 0);
                worksheet.Cells[currentRow, 10].Style.Numberformat.Format = "#,##0";
                currentRow += 2;

                worksheet.Cells[currentRow, 1, currentRow, 3].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "Người lập biểu";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                // The manager signature is merged over columns 8 to 11, opposite the preparer
                // block over columns 1 to 3.
                worksheet.Cells[currentRow, 8, currentRow, lastCol].Merge = true;
                worksheet.Cells[currentRow, 8].Value = "Quản lý";
                worksheet.Cells[currentRow, 8].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 8].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                for (int i = 1; i <= lastCol; i++)
                {
                    // AutoFit first, then clamp: a column narrower than 12 is widened to 12, and
                    // one wider than 40 is cut to 40, so 55 becomes 40.
                    worksheet.Column(i).AutoFit();
                    if (worksheet.Column(i).Width < 12) worksheet.Column(i).Width = 12;
                    if (worksheet.Column(i).Width > 40) worksheet.Column(i).Width = 40;
                }

                worksheet.PrinterSettings.Orientation = eOrientation.Landscape;
                // Landscape orientation and fit-to-page apply when the sheet is printed.
                worksheet.PrinterSettings.FitToPage = true;

                // The whole file is written at once and replaces any existing file at filePath. An
                // I/O error propagates to the caller.
                File.WriteAllBytes(filePath, package.GetAsByteArray());
            }
        }
    }
}
