/*
 * Builds an outbound-stock report as an Excel workbook with EPPlus and writes it to a file path. A
 * single static method places every block from the top down using a row cursor: optional club
 * details, a title and date-range line, a header row, one row per order sorted by creation date, a
 * summary with the order count, and two signature captions. Column widths and print settings are
 * applied only after all cells are filled, so auto-fit measures the final content. The workbook is
 * held in memory and written to disk in one step at the end.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Lorrovan.Helpers
{
    public static class OutputOrderExcelExporter
    {
        /// <summary>
        /// Fills an eight-column sheet from the given orders and overwrites the file at filePath.
        /// startDate and endDate only appear in the subtitle text; they do not filter orders. When
        /// clubInfo is null, the three club rows and their spacer row are left out and everything
        /// moves up by four rows. File and I/O errors from the final write are not caught here.
        /// </summary>
        public static void ExportToExcel(ObservableCollection<Output_Product_Orders> orders,
                                  DateTime startDate,
                                  DateTime endDate,
                                  string filePath,
                                  Club_Info clubInfo = null)
        {

            // The package is disposed when the using block ends, so the bytes must be taken from
            // it inside the block.
            using (var package = new ExcelPackage())
            {
                package.Workbook.Properties.Author = "BilBo";
                package.Workbook.Properties.Title = "Báo Cáo Xuất Kho";
                package.Workbook.Properties.Created = DateTime.Now;

                var worksheet = package.Workbook.Worksheets.Add("Báo Cáo Xuất Kho");
                // These sheet-wide defaults apply to every cell; title and summary cells later
                // override only the size or weight they set.
                worksheet.Cells.Style.Font.Size = 11;
                worksheet.Cells.Style.Font.Name = "Times New Roman";

                // This is a 1-based row cursor that every block advances. With club info, the
                // title lands on row 5, the date range on row 6, the headers on row 8 and the
                // first order on row 9. Without club info, those rows are 1, 2, 4 and 5.
                int currentRow = 1;

                // Each club field gets a bold label in column A and a value merged across B to D.
                // The final += 2 leaves one empty row before the title.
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
                    currentRow += 2;
                }

                // The merge spans columns 1 to 8 to match the eight header columns. Because of the
                // merge, the value and style set on cell 1 cover the whole band.
                worksheet.Cells[currentRow, 1, currentRow, 8].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "BÁO CÁO XUẤT KHO";
                worksheet.Cells[currentRow, 1].Style.Font.Size = 16;
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                currentRow++;

                worksheet.Cells[currentRow, 1, currentRow, 8].Merge = true;
                // Both dates are shown to the minute, for example "01/03/2024 08:00", in
                // day/month/year order.
                worksheet.Cells[currentRow, 1].Value = $"Từ {startDate:dd/MM/yyyy HH:mm} đến {endDate:dd/MM/yyyy HH:mm}";
                worksheet.Cells[currentRow, 1].Style.Font.Size = 12;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                currentRow += 2;

                // The length of this array sets how many columns get borders in each data row and
                // how many columns are auto-fitted. The data loop itself writes exactly eight
                // cells, so the two must stay in step.
                string[] headers = { "STT", "Ngày Xuất", "Tên Sản Phẩm", "Kho", "ĐVT", "Số Lượng", "Lý Do", "Người Xuất" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var headerCell = worksheet.Cells[currentRow, i + 1];
                    headerCell.Value = headers[i];
                    headerCell.Style.Font.Bold = true;
                    headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    headerCell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(192, 0, 0));
                    headerCell.Style.Font.Color.SetColor(Color.White);
                    headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }
                currentRow++;

                int stt = 1;
                // Rows are sorted by Created_Date. With the default comparer for nullable values,
                // orders without a date come first. stt numbers the rows 1, 2, 3… in that sorted
                // order.
                foreach (var order in orders.OrderBy(x => x.Created_Date))
                {
                    // col is post-incremented only on the last statement that touches a cell. The
                    // date, warehouse and quantity cells therefore get both a value and a style
                    // before the cursor moves to the next column.
                    int col = 1;

                    worksheet.Cells[currentRow, col++].Value = stt++;
                    // A null date leaves the cell empty, because the null-conditional call yields
                    // null.
                    worksheet.Cells[currentRow, col].Value = order.Created_Date?.ToString("dd/MM/yyyy HH:mm");
                    worksheet.Cells[currentRow, col++].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[currentRow, col++].Value = order.Product_Name ?? "";
                    // Warehouse_Type 0 selects the first label; any other value, including a null
                    // one, selects the second.
                    worksheet.Cells[currentRow, col].Value = order.Warehouse_Type == 0 ? "Kho Bar" : "Kho Bếp";
                    worksheet.Cells[currentRow, col++].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[currentRow, col++].Value = order.Unit_Product ?? "";
                    // A null quantity is written as 0. The "#,##0" format groups thousands, so
                    // 1500 shows as 1,500 with the locale's separator.
                    worksheet.Cells[currentRow, col].Value = order.Quantity ?? 0;
                    worksheet.Cells[currentRow, col].Style.Numberformat.Format = "#,##0";
                    worksheet.Cells[currentRow, col++].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                    worksheet.Cells[currentRow, col++].Value = order.Reason ?? "";
                    worksheet.Cells[currentRow, col++].Value = order.Staff_Name ?? "";

                    // Each of the eight cells gets its own thin box, which gives the table a full
                    // grid.
                    for (int i = 1; i <= headers.Length; i++)
                        worksheet.Cells[currentRow, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                    currentRow++;
                }

                // This skips one blank row. With club info and 3 orders, the data fills rows 9–11,
                // the summary band is row 13, the count is row 14 and the signature captions are
                // row 16.
                currentRow++;
                worksheet.Cells[currentRow, 1, currentRow, 8].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "TỔNG KẾT";
                worksheet.Cells[currentRow, 1].Style.Font.Size = 14;
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[currentRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(192, 0, 0));
                worksheet.Cells[currentRow, 1].Style.Font.Color.SetColor(Color.White);
                currentRow++;

                worksheet.Cells[currentRow, 1, currentRow, 3].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "Tổng số phiếu xuất:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 4, currentRow, 5].Merge = true;
                // The count is the size of the whole collection, which equals the number of data
                // rows written above.
                worksheet.Cells[currentRow, 4].Value = orders.Count;
                currentRow += 2;

                // Chữ ký
                worksheet.Cells[currentRow, 1, currentRow, 3].Merge = true;
                worksheet.Cells[currentRow, 1].Value = "Người lập biểu";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                // The second caption sits in columns 6–8, leaving columns 4–5 empty between the
                // two signature blocks.
                worksheet.Cells[currentRow, 6, currentRow, 8].Merge = true;
                worksheet.Cells[currentRow, 6].Value = "Quản lý";
                worksheet.Cells[currentRow, 6].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 6].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                for (int i = 1; i <= headers.Length; i++)
                {
                    // Auto-fit measures the finished content. The result is then clamped to
                    // between 12 and 40, so narrow columns such as the row number stay readable
                    // and long names cannot stretch the sheet.
                    worksheet.Column(i).AutoFit();
                    if (worksheet.Column(i).Width < 12) worksheet.Column(i).Width = 12;
                    if (worksheet.Column(i).Width > 40) worksheet.Column(i).Width = 40;
                }

                // Landscape orientation with fit-to-page keeps all eight columns on one printed
                // page width.
                worksheet.PrinterSettings.Orientation = eOrientation.Landscape;
                worksheet.PrinterSettings.FitToPage = true;

                // The workbook is serialized in memory and then written in a single call, which
                // replaces any existing file at that path.
                var excelBytes = package.GetAsByteArray();
                File.WriteAllBytes(filePath, excelBytes);
            }
        }
    }
}
