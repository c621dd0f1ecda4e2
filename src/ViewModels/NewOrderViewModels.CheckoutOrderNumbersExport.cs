/*
 * Builds a per-invoice revenue report. Get_CheckoutOrderNumbers_Async loads the invoice records
 * for a date range, optionally for one table, and joins them in memory against table, staff and
 * event lookups. It computes the money and discount figures in parallel and returns the rows
 * sorted. ProcessDataAndCreateExcelAsync calls it, writes those rows plus a totals row to a
 * one-sheet workbook and saves it at the given path. Both report progress as they go; the second
 * pushes values into a ProgressBar and TextBlock through the application dispatcher so
 * worker-thread code can update the controls. Records whose staff, table or event cannot be
 * resolved are dropped, so the report can have fewer rows than were loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using Lorrovan.Models;
using Lorrovan.Helpers;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {

        // ============================================
        // HÀM ĐỌC DỮ LIỆU - CÓ HIỂN THỊ ĐẾM HÓA ĐƠN + TỔNG SỐ
        // ============================================
        public async Task<ObservableCollection<CheckoutOrderNumbers>> Get_CheckoutOrderNumbers_Async(
    DateTime Start_Date,
    DateTime End_Date,
    int Id_Table,
    IProgress<(double percent, string message)> progress = null,
    CancellationToken cancellationToken = default)
        {
            // Equal start and end dates are allowed. Only a reversed range is rejected, and that
            // happens before any data is fetched.
            if (Start_Date > End_Date)
            {
                throw new ArgumentException("Ngày bắt đầu không thể lớn hơn ngày kết thúc.");
            }

            progress?.Report((0, "Đang lấy dữ liệu giờ...✅ 0"));

            // ============================================
            // 1. Lấy DAO
            // ============================================
            var accumulateDAO = DAOFactory.Instance.accumulateService;
            var gameDAO = DAOFactory.Instance.gameService;
            var subGameDAO = DAOFactory.Instance.subGameService;
            var tableDAO = DAOFactory.Instance.tableService;
            var customerDAO = DAOFactory.Instance.customerService;
            var staffDAO = DAOFactory.Instance.staffService;
            var eventDAO = DAOFactory.Instance.eventService;
            var campaignDAO = DAOFactory.Instance.campaignService;

            // ============================================
            // 2. LẤY DỮ LIỆU CHÍNH
            // ============================================
            List<Accumulate> accumulates;

            // A positive table id narrows the query to that table. Zero or less loads every
            // invoice in the range.
            if (Id_Table > 0)
            {
                accumulates = await accumulateDAO.Accumulate_GetByTimeAndTable_Async(Start_Date, End_Date, Id_Table);
            }
            else
            {
                // LẤY TẤT CẢ HÓA ĐƠN TRONG KHOẢNG THỜI GIAN
                accumulates = await accumulateDAO.Accumulate_GetByTime_Async(Start_Date, End_Date);
            }

            progress?.Report((30, $"Đã tải {accumulates.Count:N0} hóa đơn..."));

            // ============================================
            // 3. TẠO DICTIONARY TRA CỨU TỐI ƯU
            // ============================================
            var allTableIds = new HashSet<int>();
            var allStaffIds = new HashSet<int>();
            var allCustomerIds = new HashSet<int>();
            var allEventIds = new HashSet<int>();
            var allCampaignIds = new HashSet<int>();

            foreach (var acc in accumulates)
            {
                if (Id_Table == 0)
                    allTableIds.Add(acc.Id_Table);

                // Staff IDs
                if (!string.IsNullOrEmpty(acc.Id_Staff))
                {
                    var staffIds = acc.Id_Staff.Split(';');
                    if (staffIds.Length > 0 && int.TryParse(staffIds[0], out int staffId))
                        allStaffIds.Add(staffId);
                }

                // Customer IDs
                if (!string.IsNullOrEmpty(acc.Id_Customer))
                {
                    var customerIds = acc.Id_Customer.Split(';');
                    foreach (var idStr in customerIds)
                    {
                        if (int.TryParse(idStr, out int customerId))
                            allCustomerIds.Add(customerId);
                    }
                }


            }

            // Load data song song
            var tableTask = Id_Table == 0
                ? tableDAO.Table_StaffGetAll_Async()
                : tableDAO.Table_StaffGetById_Async(Id_Table);

            var staffTask = staffDAO.ST_Staff_GetAll_Async();
            var customerTask = customerDAO.Customer_GetAll_Async();
            var eventTask = eventDAO.Event_GetAll_Async();
            var campaignTask = campaignDAO.Campaign_GetAll_Async();

            // The five lookups run concurrently. WhenAll surfaces any failure here, so the awaits
            // below only read results that have already finished.
            await Task.WhenAll(tableTask, staffTask, customerTask, eventTask, campaignTask);

            // Tạo dictionary
            var tableDict = (await tableTask).ToDictionary(t => t.Id, t => t);
            var staffDict = (await staffTask).ToDictionary(s => s.Id, s => s);
            var customerDict = (await customerTask).ToDictionary(c => c.Id, c => c);
            var eventDict = (await eventTask).ToDictionary(e => e.Id, e => e);
            var campaignDict = (await campaignTask).ToDictionary(c => c.Id, c => c);

            // ============================================
            // 4. TÍNH TOÁN SONG SONG TỐI ƯU (PARALLEL)
            // ============================================
            int totalAccs = accumulates.Count;
            int processedAccs = 0;

            progress?.Report((50, $"Đang xử lý {processedAccs}/{totalAccs}..."));

            // Tạo danh sách kết quả
            var resultsPerAccumulate = new CheckoutOrderNumbers[totalAccs];

            // Xử lý song song với PARALLEL.FOR
            await Task.Run(() =>
            {
                // Each iteration writes only its own slot of resultsPerAccumulate, so the array
                // needs no locking and keeps the source order until the sort. A slot left null
                // marks a record that could not be resolved. Running inside Task.Run keeps the
                // awaiting caller's thread free while the loop works.
                Parallel.For(0, totalAccs, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                },
                i =>
                {
                    var acc = accumulates[i];
                    // When a single table was requested, every record is attributed to that id
                    // rather than to its own Id_Table.
                    int tableId = Id_Table > 0 ? Id_Table : acc.Id_Table;
                    CheckoutOrderNumbers finalResult = null;
                    long Discount_Product = 0;
                    long Total_Money = 0;

                    // Records tied to an event take this path, which also fills the event fields
                    // on the result. All other records use the plain path below.
                    if (acc.Id_Event > 0)
                    {
                        int Id_Event = acc.Id_Event;
                        int Id_Staff = 0;
                        // Only the first ';'-separated staff id counts; for example, "12;7" yields
                        // 12. A non-numeric or zero value ends the iteration with the slot still
                        // null, so the record is excluded from the report.
                        if (!int.TryParse(acc.Id_Staff.Split(';')[0], out Id_Staff) || Id_Staff == 0)
                        {
                            return;
                        }
                        // If the table, staff or event lookup is missing, finalResult stays null
                        // and the record drops out of the report.
                        if (tableDict.ContainsKey(tableId) &&
                            staffDict.ContainsKey(Id_Staff) &&
                            eventDict.ContainsKey(Id_Event))
                        {
                            var t = tableDict[tableId];
                            var s = staffDict[Id_Staff];
                            var evt = eventDict[Id_Event];

                            // Calculate_Total_Money takes the payment data and the table price and
                            // returns a product amount and an order pay amount. Their difference
                            // is what the code below treats as the product discount.
                            var (productMoney, totalPayOrder) = Util.Calculate_Total_Money(acc.Payment, t.Price);

                            // An event value of 100 records no product discount and reports
                            // PayMoney unchanged. Any other value adds the computed discount back
                            // onto PayMoney. For example, productMoney 150000 and totalPayOrder
                            // 120000 give a discount of 30000, so a PayMoney of 200000 becomes a
                            // Total_Money of 230000.
                            if (evt.Discount_Product == 100)
                            {
                                Discount_Product = 0;
                                Total_Money = acc.PayMoney;
                            }
                            else
                            {
                                Discount_Product = productMoney - totalPayOrder;
                                Total_Money = (long)acc.PayMoney + Discount_Product;
                            }

                            // Discount_Game is the full game price only when PayInfo is 3,
                            // otherwise 0. Type_Paid is true whenever any amount went through the
                            // bank. Discount_Event_Game is always 0 on this path.
                            finalResult = new CheckoutOrderNumbers
                            {
                                Id_Order_No = acc.Id_Order_No,
                                Id_No = acc.Id_No,
                                Id_Table = tableId,
                                Table_Name = t.Name,
                                Created_Date = acc.Created_Date,
                                Id_Staff = Id_Staff,
                                Staff_Name = s.Staff_Name,
                                Id_Customer = acc.Id_Customer,
                                Customer_Name = acc.Customer_Name,
                                Game_Money = (uint)acc.GamePrice,
                                Product_Money = (uint)productMoney,
                                Discount_Game = (uint)(acc.PayInfo == 3 ? acc.GamePrice : 0),
                                Discount_Product = (uint)Discount_Product,
                                Total_Money = Total_Money,
                                Type_Paid = (acc.Amount_Bank > 0) ? true : false,
                                Id_Event = evt.Id,
                                Event_Name = evt.Name,
                                Discount_Event_Game = 0,
                                Discount_Event_Product = evt.Discount_Product
                            };
                        }
                    }
                    else
                    {
                        int Id_Staff = 0;
                        // A staff string of exactly "0", a non-numeric first id or a non-positive
                        // one leaves the slot null. Unlike the event branch, only the table and
                        // staff lookups must succeed here.
                        if (acc.Id_Staff != "0" && int.TryParse(acc.Id_Staff.Split(';')[0], out Id_Staff) && Id_Staff > 0)
                        {
                            if (tableDict.ContainsKey(tableId) &&
                                staffDict.ContainsKey(Id_Staff))
                            {
                                var t = tableDict[tableId];
                                var s = staffDict[Id_Staff];
                                var (productMoney, totalPayOrder) = Util.Calculate_Total_Money(acc.Payment, t.Price);

                                Discount_Product = productMoney - totalPayOrder;

                                // When the two amounts match, the discount is already 0, so both
                                // arms give PayMoney. Otherwise the difference is added back as in
                                // the event path; for example, 50000 of products against 45000
                                // paid adds 5000 to PayMoney.
                                if (productMoney == totalPayOrder)
                                    Total_Money = acc.PayMoney;
                                else Total_Money = (long)acc.PayMoney + Discount_Product;

                                finalResult = new CheckoutOrderNumbers
                                {
                                    Id_Order_No = acc.Id_Order_No,
                                    Id_No = acc.Id_No,
                                    Id_Table = tableId,
                                    Table_Name = t.Name,
                                    Created_Date = acc.Created_Date,
                                    Id_Staff = Id_Staff,
                                    Staff_Name = s.Staff_Name,
                                    Id_Customer = acc.Id_Customer,
                                    Customer_Name = acc.Customer_Name,
                                    Game_Money = (uint)acc.GamePrice,
                                    Product_Money = (uint)productMoney,
                                    Discount_Game = (uint)(acc.PayInfo == 3 ? acc.GamePrice : 0),
                                    Discount_Product = (uint)Discount_Product,
                                    Total_Money = Total_Money,
                                    Type_Paid = (acc.Amount_Bank > 0) ? true : false
                                };
                            }
                        }
                    }

                    // Every iteration that reaches this line writes its slot, null included. The
                    // early return in the event branch leaves the slot at its default null.
                    resultsPerAccumulate[i] = finalResult;
                });
            }, cancellationToken);

            // ============================================
            // 5. SẮP XẾP KẾT QUẢ
            // ============================================
            progress?.Report((90, "Đang sắp xếp kết quả..."));

            // Null slots are removed and the rest are ordered by creation time, with Id_No
            // breaking ties. This makes the output order independent of how Parallel.For scheduled
            // the work.
            var sortedResults = resultsPerAccumulate
                .Where(r => r != null)
                .OrderBy(r => r.Created_Date)
                .ThenBy(r => r.Id_No)
                .ToList();

            progress?.Report((100, $"✅ Hoàn tất! {sortedResults.Count:N0} hóa đơn | Thời gian: {DateTime.Now:HH:mm:ss}"));
            var tempresult = new ObservableCollection<CheckoutOrderNumbers>(sortedResults);
            return tempresult;
        }

        // ============================================
        // 5.2. XỬ LÝ DỮ LIỆU VÀ TẠO EXCEL
        // ============================================
        private async Task<ObservableCollection<CheckoutOrderNumbers>> ProcessDataAndCreateExcelAsync(
    ProgressBar progressBar, TextBlock statusText, string filePath,
    DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            // Bước 1: Tải dữ liệu
            var data = await Get_CheckoutOrderNumbers_Async(Start_Date, End_Date, Id_Table, progress: new Progress<(double percent, string message)>(p =>
            {
                // The callback goes through Dispatcher.Invoke so the ProgressBar and TextBlock are
                // only changed on the UI thread, whichever thread raises the report.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    progressBar.Value = p.percent * 80; // 0-80%
                    statusText.Text = p.message;
                });
            }));

            // Bước 2: Tạo file Excel với định dạng tối ưu
            await Task.Run(() =>
            {
                // All workbook building runs inside Task.Run. Each UI update uses the synchronous
                // Dispatcher.Invoke, which waits until the UI thread has applied the values before
                // the worker continues.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    progressBar.Value = 80;
                    statusText.Text = "Đang tạo file Excel...";
                });

                // The package exists only inside this using block. Its bytes are taken and written
                // to disk before it is disposed.
                using (ExcelPackage excel = new ExcelPackage())
                {
                    excel.Workbook.Properties.Author = "BilBo";
                    excel.Workbook.Properties.Title = "Báo Cáo Chi Tiết";

                    excel.Workbook.Worksheets.Add("Báo Cáo Chi Tiết");
                    var worksheet = excel.Workbook.Worksheets[0];
                    worksheet.Name = "Báo Cáo Chi Tiết";

                    // THIẾT LẬP STYLE MẶC ĐỊNH
                    worksheet.Cells.Style.Font.Size = 11;
                    // These defaults are set on the whole sheet first, so the per-cell fonts and
                    // sizes set later override them.
                    worksheet.Cells.Style.Font.Name = "Times New Roman";

                    // TIÊu ĐỀ BÁO CÁO - HÀNG 1
                    worksheet.Cells[1, 1].Value = "BÁO CÁO DOANH THU CHI TIẾT";
                    // The title and date rows are merged across columns 1 to 12, matching the
                    // twelve headers. Adding a column means widening these merges and updating the
                    // data loop and the totals row together.
                    worksheet.Cells[1, 1, 1, 12].Merge = true;
                    worksheet.Cells[1, 1].Style.Font.Bold = true;
                    worksheet.Cells[1, 1].Style.Font.Size = 14;
                    worksheet.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    worksheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);

                    // THÔNG TIN THỜI GIAN - HÀNG 2
                    worksheet.Cells[2, 1].Value = $"Từ {Start_Date:dd/MM/yyyy HH:mm} đến {End_Date:dd/MM/yyyy HH:mm}";
                    worksheet.Cells[2, 1, 2, 12].Merge = true;
                    worksheet.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[2, 1].Style.Font.Italic = true;

                    // TIÊU ĐỀ BẢNG - HÀNG 4
                    string[] headers = {
                "STT", "Số HĐ", "Tên Bàn", "Ngày TT", "Tên Khách",
                "Tiền Giờ", "Tiền Đồ", "GG Giờ", "GG Đồ", "Thành Tiền",
                "Loại TT", "NV Thanh Toán"
            };

                    // Row 3 is left blank as a spacer. Headers go in row 4, with column i+1
                    // holding headers[i].
                    int startRow = 4;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = worksheet.Cells[startRow, i + 1];
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                        cell.Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                        cell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                        cell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                        cell.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                        cell.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                        cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    }

                    startRow++; // Dòng bắt đầu dữ liệu: hàng 5

                    // HIỂN THỊ TIẾN TRÌNH
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 85;
                        statusText.Text = $"Đang điền {data.Count:N0} dòng dữ liệu...";
                    });

                    // Totals are accumulated in long while the rows are written, so the footer
                    // needs no second pass and no Excel formula.
                    long totalGameMoney = 0;
                    long totalProductMoney = 0;
                    long totalDiscountGame = 0;
                    long totalDiscountProduct = 0;
                    long totalMoney = 0;

                    // SỐ DÒNG CẦN ĐIỀN
                    int totalRows = data.Count;

                    // ĐIỀN DỮ LIỆU
                    for (int i = 0; i < totalRows; i++)
                    {
                        int col = 1;

                        // The row number and Id_No are written as strings, so Excel stores them as
                        // text rather than as numbers. The numbering is 1-based and follows the
                        // sorted order.
                        worksheet.Cells[startRow, col++].Value = (i + 1).ToString();
                        worksheet.Cells[startRow, col++].Value = data[i].Id_No.ToString();
                        worksheet.Cells[startRow, col++].Value = data[i].Table_Name ?? "";

                        // Quan trọng: Định dạng Ngày Tháng Đẹp
                        worksheet.Cells[startRow, col].Value = data[i].Created_Date;
                        // The cell holds a real DateTime and this format only controls how it is
                        // shown, so the column still sorts as dates.
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                        col++;

                        worksheet.Cells[startRow, col++].Value = data[i].Customer_Name ?? "";

                        // TIỀN - ĐỊNH DẠNG SỐ
                        worksheet.Cells[startRow, col].Value = data[i].Game_Money;
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                        totalGameMoney += data[i].Game_Money;
                        col++;

                        worksheet.Cells[startRow, col].Value = data[i].Product_Money;
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                        totalProductMoney += data[i].Product_Money;
                        col++;

                        worksheet.Cells[startRow, col].Value = data[i].Discount_Game;
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                        totalDiscountGame += data[i].Discount_Game;
                        col++;

                        worksheet.Cells[startRow, col].Value = data[i].Discount_Product;
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                        totalDiscountProduct += data[i].Discount_Product;
                        col++;

                        worksheet.Cells[startRow, col].Value = data[i].Total_Money;
                        worksheet.Cells[startRow, col].Style.Numberformat.Format = "#,##0";
                        worksheet.Cells[startRow, col].Style.Font.Bold = true;
                        totalMoney += data[i].Total_Money;
                        col++;

                        // LOẠI THANH TOÁN
                        worksheet.Cells[startRow, col].Value = data[i].Type_Paid ? "Chuyển Khoản" : "Tiền Mặt";
                        // Type_Paid chooses between the transfer label and the cash label, and the
                        // text is centred.
                        worksheet.Cells[startRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        col++;

                        worksheet.Cells[startRow, col++].Value = data[i].Staff_Name ?? "";

                        // VIỀN CHO DÒNG DỮ LIỆU
                        for (int j = 1; j <= headers.Length; j++)
                        {
                            // Each of the twelve cells gets its own thin box border, empty cells
                            // included, so the grid stays complete.
                            worksheet.Cells[startRow, j].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        }

                        startRow++;

                        // CẬP NHẬT TIẾN TRÌNH MỖI 500 DÒNG
                        if (i % 500 == 0 || i == totalRows - 1)
                        {
                            // Progress moves from 85 to 95 across the rows and is truncated to
                            // int. For example, i = 500 of 2000 rows gives 85 + 0.25 * 10 = 87.5,
                            // shown as 87. Updating only on index 0, every 500th index and the
                            // last row limits the number of blocking Invoke calls.
                            int currentProgress = (int)(85 + (i / (double)totalRows) * 10);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // CẬP NHẬT PROGRESS BAR
                                progressBar.Value = currentProgress;
                                statusText.Text = $"Đang xử lý {i + 1:N0}/{totalRows:N0} dòng...";
                            });
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 95;
                        statusText.Text = "Đang hoàn thiện...";
                    });

                    // TỔNG CỘNG
                    worksheet.Cells[startRow, 1].Value = "TỔNG CỘNG";
                    // startRow now points one past the last data row, so the footer sits directly
                    // under the data. With no rows it lands on row 5 and every total is 0.
                    worksheet.Cells[startRow, 1, startRow, 5].Merge = true;
                    worksheet.Cells[startRow, 1].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                    // Columns 6 to 10 hold the totals in the same order as the five money columns
                    // written in the loop.
                    worksheet.Cells[startRow, 6].Value = totalGameMoney;
                    worksheet.Cells[startRow, 6].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 6].Style.Numberformat.Format = "#,##0";

                    worksheet.Cells[startRow, 7].Value = totalProductMoney;
                    worksheet.Cells[startRow, 7].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 7].Style.Numberformat.Format = "#,##0";

                    worksheet.Cells[startRow, 8].Value = totalDiscountGame;
                    worksheet.Cells[startRow, 8].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 8].Style.Numberformat.Format = "#,##0";

                    worksheet.Cells[startRow, 9].Value = totalDiscountProduct;
                    worksheet.Cells[startRow, 9].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 9].Style.Numberformat.Format = "#,##0";

                    worksheet.Cells[startRow, 10].Value = totalMoney;
                    worksheet.Cells[startRow, 10].Style.Font.Bold = true;
                    worksheet.Cells[startRow, 10].Style.Numberformat.Format = "#,##0";

                    worksheet.Cells[startRow, 11].Value = "";
                    worksheet.Cells[startRow, 12].Value = "";

                    // STYLE CHO DÒNG TỔNG CỘNG
                    worksheet.Cells[startRow, 1, startRow, headers.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    worksheet.Cells[startRow, 1, startRow, headers.Length].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                    for (int j = 1; j <= headers.Length; j++)
                    {
                        worksheet.Cells[startRow, j].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                    }

                    // Auto-fit runs first and the two fixed widths are set after it, so they
                    // replace the measured widths for the date and payment-type columns.
                    worksheet.Cells.AutoFitColumns();

                    worksheet.Column(4).Width = 18;  // Ngày TT
                    worksheet.Column(11).Width = 14; // Loại TT

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 98;
                        statusText.Text = "Đang lưu file...";
                    });

                    // The whole workbook is serialised in memory, then WriteAllBytes creates or
                    // overwrites filePath. A bad or locked path throws here, and the exception
                    // surfaces through the awaited task.
                    byte[] excelBytes = excel.GetAsByteArray();
                    File.WriteAllBytes(filePath, excelBytes);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = 100;
                        statusText.Text = "✅ Hoàn tất!";
                    });
                }
            });

            // The same sorted rows that went into the file are returned, so the caller can also
            // display them.
            return data;
        }
    }
}
