/*
 * Writes the loaded bills into a one-sheet EPPlus workbook and saves it to the given path. The
 * sheet has a merged title in row 1, headers in row 3, one row per bill from row 4, and a bold
 * totals row right after the last bill. Progress goes to the callback on the caller's thread. It
 * runs up to 90 percent while rows are written, then 95 before the save and 100 after it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Lorrovan.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
        // Khoảng thời gian của lần xuất Excel chi tiết (Export_Excel_Click đọc).
        private DateTime Temp_Start_Date;
        private DateTime Temp_End_Date;

        // Ván chơi dùng để lọc khi xoá tất cả hoá đơn (null = không lọc).
        public Game_Orders Selected_Game_Item { get; set; }

        /// <summary>
        /// Xuất danh sách hoá đơn đã tải ra file Excel phẳng (một dòng một hoá đơn, dòng tổng cuối),
        /// báo tiến trình (phần trăm, thông điệp) qua onProgress.
        /// </summary>
        public void ExportDataToExcelFlat_WithProgress(ObservableCollection<CheckoutOrderNumbers> data, string filePath, Action<double, string> onProgress)
        {
            using (ExcelPackage excel = new ExcelPackage())
            {
                var ws = excel.Workbook.Worksheets.Add("Báo Cáo Chi Tiết");
                ws.Cells[1, 1].Value = "BÁO CÁO DOANH THU CHI TIẾT";
                // The title is merged across 12 columns, one for each header below.
                ws.Cells[1, 1, 1, 12].Merge = true;
                ws.Cells[1, 1].Style.Font.Bold = true;
                ws.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                string[] headers = { "STT", "Số HĐ", "Tên Bàn", "Ngày TT", "Tên Khách", "Tiền Giờ", "Tiền Đồ", "GG Giờ", "GG Đồ", "Thành Tiền", "Loại TT", "NV Thanh Toán" };
                for (int i = 0; i < headers.Length; i++)
                {
                    ws.Cells[3, i + 1].Value = headers[i];
                    ws.Cells[3, i + 1].Style.Font.Bold = true;
                }

                // The totals are added up while each row is written, so the closing row sums
                // exactly the rows in the sheet.
                long totalGame = 0, totalProduct = 0, totalDiscountGame = 0, totalDiscountProduct = 0, totalMoney = 0;
                // Row 2 stays blank. After the loop, row points one past the last bill, which is
                // where the totals row goes. With no bills, the totals row is row 4 and holds
                // zeros.
                int row = 4;
                for (int i = 0; i < data.Count; i++, row++)
                {
                    var d = data[i];
                    ws.Cells[row, 1].Value = i + 1;
                    ws.Cells[row, 2].Value = d.Id_No;
                    ws.Cells[row, 3].Value = d.Table_Name ?? "";
                    ws.Cells[row, 4].Value = d.Created_Date;
                    ws.Cells[row, 4].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                    ws.Cells[row, 5].Value = d.Customer_Name ?? "";
                    ws.Cells[row, 6].Value = d.Game_Money; totalGame += d.Game_Money;
                    ws.Cells[row, 7].Value = d.Product_Money; totalProduct += d.Product_Money;
                    ws.Cells[row, 8].Value = d.Discount_Game; totalDiscountGame += d.Discount_Game;
                    ws.Cells[row, 9].Value = d.Discount_Product; totalDiscountProduct += d.Discount_Product;
                    ws.Cells[row, 10].Value = d.Total_Money; totalMoney += d.Total_Money;
                    ws.Cells[row, 11].Value = d.Type_Paid ? "Chuyển Khoản" : "Tiền Mặt";
                    ws.Cells[row, 12].Value = d.Staff_Name ?? "";
                    // Progress is reported at i = 0, 500, 1000 and so on, plus at the last bill,
                    // scaled to 90 percent. For example, with 1000 bills, i = 500 gives 100 * 501
                    // / 1000 * 0.9 = 45.09. An empty list never enters the loop, so Count is never
                    // a zero divisor.
                    if (i % 500 == 0 || i == data.Count - 1)
                        onProgress?.Invoke(100.0 * (i + 1) / data.Count * 0.9, $"Đang ghi {i + 1:N0}/{data.Count:N0} hóa đơn...");
                }

                ws.Cells[row, 1].Value = "TỔNG CỘNG";
                ws.Cells[row, 1, row, 5].Merge = true;
                ws.Cells[row, 6].Value = totalGame;
                ws.Cells[row, 7].Value = totalProduct;
                ws.Cells[row, 8].Value = totalDiscountGame;
                ws.Cells[row, 9].Value = totalDiscountProduct;
                ws.Cells[row, 10].Value = totalMoney;
                ws.Cells[row, 1, row, 12].Style.Font.Bold = true;
                // The thousands format covers columns 6 to 10 from the first data row through the
                // totals row.
                ws.Cells[4, 6, row, 10].Style.Numberformat.Format = "#,##0";

                onProgress?.Invoke(95, "Đang lưu file...");
                // The whole workbook is built in memory first. WriteAllBytes then replaces any
                // existing file at the path.
                File.WriteAllBytes(filePath, excel.GetAsByteArray());
                onProgress?.Invoke(100, "✅ Hoàn tất!");
            }
        }
    }
}
