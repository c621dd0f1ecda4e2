/*
 * Drives an electronic-invoice web service from a WPF desktop app through a set of static async
 * routines. Each routine loads EasyInvoiceConfig, stops if the feature is disabled or the settings
 * fail Validate, and builds an EasyInvoice client from the URL, credentials and tax code. It then
 * makes one service call (create, draft, sign, query, list, cancel or delete), reports the outcome
 * and disposes the client. The numbered examples use fixed customers and line items and show
 * results in MessageBox dialogs; Example9 derives its line amounts and invoice-wide discount from
 * flags, and the Example10 routines call it with preset flag sets. ComprehensiveInvoiceCreation
 * instead takes the caller's line items, normalises customer and payment inputs, reports through
 * MainWindow.GlobalMessageQueue and records the result on an Accumulate database row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Ví dụ sử dụng EasyInvoice API
    /// </summary>
    public class EasyInvoiceExample
    {
        /// <summary>
        /// Ví dụ 1: Tạo và phát hành hóa đơn mới
        /// </summary>
        public static async Task Example1_CreateAndIssueInvoice()
        {
            // Everything from loading the settings to the service call sits in this try, so an
            // exception thrown by the config load, the client constructor or the awaited call ends
            // in the catch below, which shows only the exception's Message text in a dialog.
            try
            {
                // Load config
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                // The enabled flag is checked before Validate, so a disabled feature gets an
                // information notice rather than the configuration error; both paths return before
                // any client is created.
                if (!config.IsEnabled)
                {
                    MessageBox.Show("Hóa đơn điện tử chưa được kích hoạt!", "Thông báo",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Validate runs only once the feature is known to be enabled; a false result stops
                // here, so EasyInvoice is not constructed with settings that failed the check.
                if (!config.Validate())
                {
                    MessageBox.Show("Cấu hình EasyInvoice không hợp lệ!", "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Khởi tạo EasyInvoice
                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Tạo danh sách sản phẩm/dịch vụ
                var items = new List<InvoiceItem>
                {
                    new InvoiceItem
                    {
                        // Each line's amounts are typed in, not computed: 2 hours × 50000 gives
                        // Total 100000, 10% VAT on that is 10000, and Amount = Total + VATAmount =
                        // 110000. The second line follows the same rule: 2 × 15000 = 30000, VAT
                        // 3000, Amount 33000. Changing a quantity or price here means updating
                        // Total, VATAmount and Amount by hand.
                        Code = "DV001",
                        Feature = 1, // Hàng hóa
                        ProdName = "Dịch vụ chơi Billiards - Bàn VIP",
                        ProdUnit = "Giờ",
                        ProdQuantity = 2,
                        ProdPrice = 50000,
                        Discount = 0,
                        DiscountAmount = 0,
                        Total = 100000,
                        VATRate = 10,
                        VATAmount = 10000,
                        Amount = 110000,
                        Extra = ""
                    },
                    new InvoiceItem
                    {
                        Code = "SP001",
                        Feature = 1,
                        ProdName = "Nước ngọt Coca Cola",
                        ProdUnit = "Lon",
                        ProdQuantity = 2,
                        ProdPrice = 15000,
                        Discount = 0,
                        DiscountAmount = 0,
                        Total = 30000,
                        VATRate = 10,
                        VATAmount = 3000,
                        Amount = 33000,
                        Extra = ""
                    }
                };

                // Tính tổng
                decimal totalBeforeVAT = 130000;
                // Both totals are literals that match the lines above: 100000 + 30000 = 130000
                // before VAT, and 10000 + 3000 = 13000 VAT. They do not follow edits to the items.
                // The pre-VAT sum is what this example sends as totalAmount.
                decimal totalVAT = 13000;

                // Tạo mã tích hợp duy nhất
                string ikey = $"HDDTMTT_DRAFT_{DateTime.Now:yyyyMMddHHmmss}";

                // Tạo hóa đơn
                var response = await easyInvoice.CreateInvoiceFromOrderAsync(
                    ikey: ikey,
                    customerName: "Nguyễn Văn A",
                    customerTaxCode: "",
                    customerAddress: "123 Đường ABC, Quận 1, TP.HCM",
                    customerPhone: "0901234567",
                    customerEmail: "customer@example.com",
                    items: items,
                    totalAmount: totalBeforeVAT,
                    taxAmount: totalVAT,
                    pattern: config.Pattern,
                    serial: config.Serial,
                    paymentMethod: "TM", // Tiền mặt
                    promotion: 0
                );

                // Success selects the branch, but the response's Data can still be null, which is
                // why every read below goes through the null-conditional operator.
                if (response.Success)
                {
                    // Lấy số hóa đơn từ dictionary
                    string invoiceNo = "";
                    // The service returns invoice numbers in a dictionary keyed by the integration
                    // key that was sent, so the lookup uses the same ikey. If Data, the dictionary
                    // or the key is missing, invoiceNo stays empty and the dialog shows a blank
                    // number instead of throwing.
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    // Pattern and Serial are read from the response, not from config, so they show
                    // what the service returned; a null Data prints them as empty text.
                    MessageBox.Show(
                        $"✅ Tạo hóa đơn thành công!\n\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"Số hóa đơn: {invoiceNo}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // Hiển thị chi tiết lỗi
                    string errorDetails = response.Message;
                    // On failure, the per-key message is appended under the general Message when
                    // the service sent one for this ikey, so the dialog carries both levels of
                    // detail.
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }
                    
                    MessageBox.Show(
                        $"❌ Lỗi tạo hóa đơn:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // The client is disposed after whichever result branch ran has shown its dialog.
                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                // Only the exception's Message is shown; the stack trace and any inner exception
                // are not displayed.
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 2: Tìm hóa đơn theo mã tích hợp (Ikey)
        /// </summary>
        public static async Task Example2_QueryInvoiceByIkey()
        {
            try
            {
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                // Unlike Example1, a disabled feature or invalid settings end this routine
                // silently, with no dialog.
                if (!config.IsEnabled || !config.Validate()) return;

                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Tìm hóa đơn theo Ikey
                var ikeys = new List<string> { "TEST_20241225120000" };
                // The query takes a list of integration keys. This one asks for a single fixed
                // key, so it finds only an invoice created earlier under exactly that text.
                var response = await easyInvoice.GetInvoicesByIkeysAsync(ikeys);

                // Count on a null Invoices or a null Data yields a null int?, and a lifted
                // comparison of null with 0 is false. A missing payload, a failed call and an
                // empty list therefore all fall through to the not-found dialog.
                if (response.Success && response.Data?.Invoices?.Count > 0)
                {
                    // Only the first returned invoice is displayed, even if the service sends
                    // several.
                    var invoice = response.Data.Invoices[0];
                    // Amount is formatted with N0, which gives thousands separators and no
                    // decimals, and the numeric status is turned into a label by
                    // GetInvoiceStatusText.
                    MessageBox.Show(
                        $"Thông tin hóa đơn:\n\n" +
                        $"Số hóa đơn: {invoice.No}\n" +
                        $"Pattern: {invoice.Pattern}\n" +
                        $"Serial: {invoice.Serial}\n" +
                        $"Khách hàng: {invoice.CustomerName}\n" +
                        $"MST: {invoice.CustomerTaxCode}\n" +
                        $"Ngày lập: {invoice.ArisingDate}\n" +
                        $"Ngày phát hành: {invoice.IssueDate}\n" +
                        $"Tổng tiền: {invoice.Amount:N0} VNĐ\n" +
                        $"Trạng thái: {GetInvoiceStatusText(invoice.InvoiceStatus)}\n" +
                        $"Link xem: {invoice.LinkView}",
                        "Thông tin hóa đơn",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Không tìm thấy hóa đơn!", "Thông báo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 3: Tra cứu danh sách hóa đơn
        /// </summary>
        public static async Task Example3_GetInvoiceList()
        {
            try
            {
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                if (!config.IsEnabled || !config.Validate()) return;

                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Tra cứu hóa đơn theo khoảng thời gian
                string fromDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("dd/MM/yyyy"); // Đầu tháng
                // The range runs from the first day of the current month to today, both written as
                // day/month/year strings; for a run on the 17th, fromDate is the 1st of that
                // month.
                string toDate = DateTime.Now.ToString("dd/MM/yyyy"); // Hôm nay

                // Only page 1 is requested, with 50 as the page size, filtered by the configured
                // pattern and with option passed as 0.
                var response = await easyInvoice.GetInvoiceByDateRangeAsync(
                    fromDate: fromDate,
                    toDate: toDate,
                    pattern: config.Pattern,
                    pageSize: 50,
                    page: 1,
                    option: 0
                );

                // A successful response with a non-null list, even an empty one, goes to the
                // listing; a null list or a failed call shows the service Message as an error.
                if (response.Success && response.Data?.Invoices != null)
                {
                    // The count heads the message, so an empty list produces a dialog reporting
                    // zero invoices and no bullet lines.
                    string message = $"Tìm thấy {response.Data.Invoices.Count} hóa đơn:\n\n";
                    
                    foreach (var invoice in response.Data.Invoices)
                    {
                        // Each invoice adds one bullet line with its number, customer, amount and
                        // status label. The whole list goes into a single dialog, so a full page
                        // of 50 makes a long one.
                        message += $"• {invoice.No} - {invoice.CustomerName} - " +
                                  $"{invoice.Amount:N0} VNĐ - {GetInvoiceStatusText(invoice.InvoiceStatus)}\n";
                    }

                    MessageBox.Show(message, "Danh sách hóa đơn",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // This branch also runs when Success is true but Invoices is null, so the
                    // dialog then shows the error prefix over whatever Message the service sent.
                    MessageBox.Show("Lỗi: " + response.Message, "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 4: Hủy hóa đơn
        /// </summary>
        public static async Task Example4_CancelInvoice()
        {
            try
            {
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                if (!config.IsEnabled || !config.Validate()) return;

                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Hủy hóa đơn
                string ikey = "TEST_20241225120000"; // Ikey của hóa đơn cần hủy
                
                // Cancellation names the target by ikey together with the configured pattern and
                // serial. The key here is fixed, so the call acts on whichever invoice was created
                // with that exact key.
                var response = await easyInvoice.CancelInvoiceAsync(
                    ikey: ikey,
                    pattern: config.Pattern,
                    serial: config.Serial
                );

                // Only Success is checked. Unlike the create routines, the per-key message
                // dictionary is not read on failure, so just the general Message is shown.
                if (response.Success)
                {
                    MessageBox.Show(
                        $"✅ Hủy hóa đơn thành công!\n\nIkey: {ikey}",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"❌ Lỗi hủy hóa đơn:\n{response.Message}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 5: Tạo hóa đơn có chiết khấu
        /// </summary>
        public static async Task Example5_CreateInvoiceWithDiscount()
        {
            try
            {
                // Load config
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                if (!config.IsEnabled || !config.Validate()) return;

                // Khởi tạo EasyInvoice
                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Tạo danh sách sản phẩm/dịch vụ CÓ CHIẾT KHẤU
                var items = new List<InvoiceItem>
                {
                    new InvoiceItem
                    {
                        Code = "DV001",
                        Feature = 1,
                        ProdName = "Dịch vụ chơi Billiards - Bàn VIP",
                        ProdUnit = "Giờ",
                        ProdQuantity = 3,
                        ProdPrice = 50000,
                        Discount = 10, // Giảm 10%
                        DiscountAmount = 15000, // 3 * 50000 * 10% = 15000
                        Total = 135000, // (3 * 50000) - 15000 = 135000
                        VATRate = 10,
                        VATAmount = 13500,
                        Amount = 148500,
                        Extra = "Khách hàng VIP - Giảm 10%"
                    },
                    new InvoiceItem
                    {
                        Code = "SP001",
                        Feature = 1,
                        ProdName = "Combo đồ ăn nhẹ",
                        ProdUnit = "Combo",
                        ProdQuantity = 2,
                        ProdPrice = 100000,
                        Discount = 0, // Không giảm %
                        DiscountAmount = 30000, // Giảm cố định 30K
                        Total = 170000, // (2 * 100000) - 30000 = 170000
                        VATRate = 10,
                        VATAmount = 17000,
                        Amount = 187000,
                        Extra = "Khuyến mãi đặc biệt -30K"
                    },
                    new InvoiceItem
                    {
                        Code = "SP002",
                        Feature = 1,
                        ProdName = "Nước ngọt Coca Cola",
                        ProdUnit = "Lon",
                        ProdQuantity = 5,
                        ProdPrice = 15000,
                        Discount = 0,
                        DiscountAmount = 0,
                        Total = 75000,
                        VATRate = 10,
                        VATAmount = 7500,
                        Amount = 82500,
                        Extra = ""
                    }
                };

                // Tính tổng với chiết khấu
                decimal totalBeforeVAT = items.Sum(i => i.Total); // 135000 + 170000 + 75000 = 380000
                decimal totalVAT = items.Sum(i => i.VATAmount); // 13500 + 17000 + 7500 = 38000
                // The after-VAT sum of 418000, not the 380000 pre-VAT sum, is what this example
                // passes as totalAmount, with the 38000 VAT sum as taxAmount.
                decimal totalAmount = items.Sum(i => i.Amount); // 148500 + 187000 + 82500 = 418000
                // The discount total is only shown in the success dialog. It is not sent, and
                // promotion stays 0.
                decimal totalDiscount = items.Sum(i => i.DiscountAmount); // 15000 + 30000 = 45000

                // Tạo mã tích hợp duy nhất
                string ikey = $"HDDTMTT_DISCOUNT_{DateTime.Now:yyyyMMddHHmmss}";

                // Tạo hóa đơn
                var response = await easyInvoice.CreateInvoiceFromOrderAsync(
                    ikey: ikey,
                    customerName: "Nguyễn Thị B - Khách VIP",
                    customerTaxCode: "",
                    customerAddress: "456 Đường XYZ, Quận 3, TP.HCM",
                    customerPhone: "0912345678",
                    customerEmail: "vip.customer@example.com",
                    items: items,
                    totalAmount: totalAmount,
                    taxAmount: totalVAT,
                    pattern: config.Pattern,
                    serial: config.Serial,
                    paymentMethod: "TM",
                    promotion: 0
                );

                // Result handling matches Example1: the invoice number comes from KeyInvoiceNo
                // under this ikey, and on failure the per-key message is appended to the general
                // one.
                if (response.Success)
                {
                    // Lấy số hóa đơn từ dictionary
                    string invoiceNo = "";
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    // The summary figures are the locally summed values, not numbers read back
                    // from the service, so they show what was sent rather than what the service
                    // stored.
                    MessageBox.Show(
                        $"✅ Tạo hóa đơn có chiết khấu thành công!\n\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"Số hóa đơn: {invoiceNo}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}\n\n" +
                        $"📊 Chi tiết:\n" +
                        $"Tổng chiết khấu: {totalDiscount:N0} VNĐ\n" +
                        $"Tiền trước thuế: {totalBeforeVAT:N0} VNĐ\n" +
                        $"Tiền thuế VAT: {totalVAT:N0} VNĐ\n" +
                        $"Tổng thanh toán: {totalAmount:N0} VNĐ",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }
                    
                    MessageBox.Show(
                        $"❌ Lỗi tạo hóa đơn có chiết khấu:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 6: Tạo hóa đơn nháp (Draft)
        /// </summary>
        public static async Task Example6_CreateDraftInvoice()
        {
            try
            {
                // Load config
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                // As in the other routines after Example1, a disabled or invalid configuration
                // ends the method without a dialog.
                if (!config.IsEnabled || !config.Validate()) return;

                // Khởi tạo EasyInvoice
                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Tạo danh sách sản phẩm/dịch vụ
                var items = new List<InvoiceItem>
                {
                    new InvoiceItem
                    {
                        // Same hand-computed pattern as before: 2 × 30000 = 60000 with 6000 VAT
                        // and 66000 Amount, and 2 × 10000 = 20000 with 2000 VAT and 22000 Amount.
                        Code = "DV001",
                        Feature = 1,
                        ProdName = "Dịch vụ chơi Billiards - Bàn Thường",
                        ProdUnit = "Giờ",
                        ProdQuantity = 2,
                        ProdPrice = 30000,
                        Discount = 0,
                        DiscountAmount = 0,
                        Total = 60000,
                        VATRate = 10,
                        VATAmount = 6000,
                        Amount = 66000,
                        Extra = "Hóa đơn nháp - có thể chỉnh sửa"
                    },
                    new InvoiceItem
                    {
                        Code = "SP001",
                        Feature = 1,
                        ProdName = "Nước suối Lavie",
                        ProdUnit = "Chai",
                        ProdQuantity = 2,
                        ProdPrice = 10000,
                        Discount = 0,
                        DiscountAmount = 0,
                        Total = 20000,
                        VATRate = 10,
                        VATAmount = 2000,
                        Amount = 22000,
                        Extra = ""
                    }
                };

                // Tính tổng
                decimal totalAmount = items.Sum(i => i.Amount); // 66000 + 22000 = 88000
                // The draft is sent with the after-VAT total of 88000 as totalAmount and 8000 as
                // taxAmount. Its key uses the DRAFT_ prefix and a second-resolution timestamp, the
                // same shape as the fixed keys in Example7 and Example8.
                decimal totalVAT = items.Sum(i => i.VATAmount); // 6000 + 2000 = 8000
                // Tạo mã tích hợp duy nhất cho Draft
                string ikey = $"DRAFT_{DateTime.Now:yyyyMMddHHmmss}";

                // Tạo hóa đơn NHÁP
                var response = await easyInvoice.CreateDraftInvoiceAsync(
                    ikey: ikey,
                    customerName: "Nguyễn Văn C",
                    customerTaxCode: "",
                    customerAddress: "789 Đường DEF, Quận 5, TP.HCM",
                    customerPhone: "0923456789",
                    customerEmail: "customer.c@example.com",
                    items: items,
                    totalAmount: totalAmount,
                    taxAmount: totalVAT,
                    pattern: config.Pattern,
                    serial: config.Serial,
                    paymentMethod: "TM",
                    promotion: 0
                );

                // For a draft, the value stored under ikey in KeyInvoiceNo is shown as the draft's
                // ID; it is read the same way as an invoice number in the other routines.
                if (response.Success)
                {
                    // Lấy số hóa đơn từ dictionary
                    string invoiceNo = "";
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    // The notes about the draft's state are fixed text in the dialog, not values
                    // returned by the service.
                    MessageBox.Show(
                        $"✅ Tạo hóa đơn nháp thành công!\n\n" +
                        $"📝 Thông tin:\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"ID hóa đơn nháp: {invoiceNo}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}\n\n" +
                        $"💰 Chi tiết:\n" +
                        $"Tổng tiền: {totalAmount:N0} VNĐ\n" +
                        $"Thuế VAT: {totalVAT:N0} VNĐ\n\n" +
                        $"⚠️ Lưu ý:\n" +
                        $"- Hóa đơn này đang ở trạng thái NHÁP\n" +
                        $"- Chưa có chữ ký số\n" +
                        $"- Có thể chỉnh sửa hoặc xóa\n" +
                        $"- Cần ký số để phát hành chính thức",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }
                    
                    MessageBox.Show(
                        $"❌ Lỗi tạo hóa đơn nháp:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 7: Ký số và phát hành hóa đơn nháp
        /// </summary>
        public static async Task Example7_SignAndPublishDraftInvoice()
        {
            try
            {
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                if (!config.IsEnabled || !config.Validate()) return;

                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Ký số và phát hành hóa đơn nháp
                string ikey = "DRAFT_20241225120000"; // Ikey của hóa đơn nháp cần ký
                
                // Signing works on an existing draft identified by ikey plus the configured
                // pattern and serial. The key is a fixed literal, so a draft made by Example6 is
                // addressed only if its timestamp matches that text exactly.
                var response = await easyInvoice.SignAndPublishDraftInvoiceAsync(
                    ikey: ikey,
                    pattern: config.Pattern,
                    serial: config.Serial
                );

                // Success reads back the issued number. Failure shows the status, the error code
                // and, when the service sent one for this key, the per-key message.
                if (response.Success)
                {
                    // Lấy số hóa đơn từ dictionary
                    string invoiceNo = "";
                    // The issued number is looked up under the same ikey that was sent; if the
                    // response has no entry for it, invoiceNo stays empty.
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    MessageBox.Show(
                        $"✅ Ký và phát hành hóa đơn thành công!\n\n" +
                        $"📄 Thông tin:\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"Số hóa đơn: {invoiceNo}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}\n\n" +
                        $"✔️ Trạng thái:\n" +
                        $"- Đã có chữ ký số\n" +
                        $"- Đã phát hành chính thức\n" +
                        $"- Có giá trị pháp lý",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }
                    
                    MessageBox.Show(
                        $"❌ Lỗi ký và phát hành hóa đơn:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 8: Xóa hóa đơn nháp
        /// </summary>
        public static async Task Example8_DeleteDraftInvoice()
        {
            try
            {
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                if (!config.IsEnabled || !config.Validate()) return;

                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );

                // Xóa hóa đơn nháp
                string ikey = "DRAFT_20241225120000"; // Ikey của hóa đơn nháp cần xóa
                
                // Deletion is addressed by ikey, pattern and serial, like signing and cancelling.
                // Only Success and the per-key message decide what is shown.
                var response = await easyInvoice.DeleteDraftInvoiceAsync(
                    ikey: ikey,
                    pattern: config.Pattern,
                    serial: config.Serial
                );

                // The warning that the deletion cannot be undone is dialog text, not a check made
                // here.
                if (response.Success)
                {
                    MessageBox.Show(
                        $"✅ Xóa hóa đơn nháp thành công!\n\n" +
                        $"Mã tích hợp: {ikey}\n\n" +
                        $"⚠️ Lưu ý:\n" +
                        $"- Hóa đơn nháp đã bị xóa vĩnh viễn\n" +
                        $"- Không thể khôi phục",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }
                    
                    MessageBox.Show(
                        $"❌ Lỗi xóa hóa đơn nháp:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ví dụ 9: Tạo hóa đơn TỔNG QUÁT với đầy đủ các tùy chọn
        /// Cho phép tùy chỉnh: chiết khấu, nháp/ký số, giảm giá
        /// </summary>
        /// <param name="isDraft">true: Tạo hóa đơn nháp | false: Tạo và ký số hóa đơn</param>
        /// <param name="enableDiscount">true: Bật chiết khấu cho sản phẩm | false: Không chiết khấu</param>
        /// <param name="enableGlobalDiscount">true: Bật giảm giá toàn bộ hóa đơn | false: Không giảm</param>
        /// <param name="globalDiscountPercent">Phần trăm giảm giá toàn hóa đơn (0-100), 0 = không giảm</param>
        /// <param name="globalDiscountAmount">Số tiền giảm cố định, 0 = không giảm</param>
        public static async Task Example9_ComprehensiveInvoiceCreation(
            List<InvoiceItem> listInvoice ,
            bool isDraft = false,
            bool enableDiscount = false,
            bool enableGlobalDiscount = false, 
            decimal globalDiscountPercent = 0,
            decimal globalDiscountAmount = 0)
        {
            try
            {
                // Load config
                var config = EasyInvoiceConfig.LoadFromAppConfig();
                
                // Unlike Examples 2 to 8, this combined check shows an error dialog before
                // returning, using one message for both the disabled and the invalid case.
                if (!config.IsEnabled || !config.Validate())
                {
                    MessageBox.Show("Cấu hình EasyInvoice không hợp lệ!", "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Khởi tạo EasyInvoice
                var easyInvoice = new EasyInvoice(
                    config.ApiUrl,
                    config.Username,
                    config.Password,
                    config.TaxCode
                );
                #region Mockup data
                // The line items are built here from three fixed products, and their amounts are
                // derived from enableDiscount rather than typed in.
                var items = new List<InvoiceItem>();

                // ===== SẢN PHẨM 1: Dịch vụ Billiards VIP =====
                decimal prod1Quantity = 3m;
                decimal prod1Price = 50000;
                // Subtotal is quantity times unit price before any discount: 3 × 50000 = 150000.
                decimal prod1Subtotal = prod1Quantity * prod1Price; // 150,000
                
                // Chiết khấu: 10% nếu bật discount
                decimal prod1Discount = enableDiscount ? 10m : 0m;
                // With enableDiscount true, the rate is 10 and the amount is 150000 × 10 / 100 =
                // 15000, leaving Total 135000; with it false, both are 0 and Total stays 150000.
                decimal prod1DiscountAmount = enableDiscount ? (prod1Subtotal * prod1Discount / 100) : 0m; // 15,000
                decimal prod1Total = prod1Subtotal - prod1DiscountAmount; // 135,000
                
                int prod1VATRate = 10;
                // VAT is computed on the post-discount Total, so the 10% rate gives 13500 with the
                // discount and 15000 without; Amount adds it back, giving 148500 or 165000.
                decimal prod1VATAmount = prod1Total * prod1VATRate / 100; // 13,500
                decimal prod1Amount = prod1Total + prod1VATAmount; // 148,500 (chưa áp dụng giảm giá hóa đơn)

                items.Add(new InvoiceItem
                {
                    Code = "DV001",
                    Feature = 1,
                    ProdName = "Dịch vụ chơi Billiards - Bàn VIP",
                    ProdUnit = "Giờ",
                    ProdQuantity = prod1Quantity,
                    ProdPrice = prod1Price,
                    Discount = prod1Discount, // Phần trăm chiết khấu
                    DiscountAmount = prod1DiscountAmount, // Số tiền giảm trực tiếp
                    Total = prod1Total, // Thành tiền sau CK
                    VATRate = prod1VATRate,
                    VATAmount = prod1VATAmount,
                    Amount = prod1Amount,
                    Extra = enableDiscount ? $"Giảm {prod1Discount}%" : ""
                });

                // ===== SẢN PHẨM 2: Combo đồ ăn =====
                decimal prod2Quantity = 2m;
                decimal prod2Price = 100000;
                decimal prod2Subtotal = prod2Quantity * prod2Price; // 200,000
                
                // Chiết khấu cố định 30,000 nếu bật discount
                decimal prod2Discount = 0m;
                // This line uses a flat amount instead of a rate. Discount stays 0 while
                // DiscountAmount is 30000 when enabled, so Total is 200000 − 30000 = 170000, or
                // 200000 when disabled.
                decimal prod2DiscountAmount = enableDiscount ? 30000m : 0m;
                decimal prod2Total = prod2Subtotal - prod2DiscountAmount; // 170,000
                
                int prod2VATRate = 10;
                // With the discount, VAT is 17000 and Amount 187000; without it, 20000 and 220000.
                decimal prod2VATAmount = prod2Total * prod2VATRate / 100; // 17,000
                decimal prod2Amount = prod2Total + prod2VATAmount; // 187,000

                items.Add(new InvoiceItem
                {
                    Code = "SP001",
                    Feature = 1,
                    ProdName = "Combo đồ ăn nhẹ",
                    ProdUnit = "Combo",
                    ProdQuantity = prod2Quantity,
                    ProdPrice = prod2Price,
                    Discount = prod2Discount,
                    DiscountAmount = prod2DiscountAmount, // Giảm 30,000
                    Total = prod2Total, // Thành tiền sau CK
                    VATRate = prod2VATRate,
                    VATAmount = prod2VATAmount,
                    Amount = prod2Amount,
                    Extra = enableDiscount ? "Giảm 30K" : ""
                });

                // ===== SẢN PHẨM 3: Nước ngọt (Không giảm) =====
                decimal prod3Quantity = 5m;
                decimal prod3Price = 15000;
                decimal prod3Subtotal = prod3Quantity * prod3Price; // 75,000
                decimal prod3Discount = 0m;
                decimal prod3DiscountAmount = 0m; // Không giảm
                // The third line never gets a discount, so its Total of 5 × 15000 = 75000 gives
                // 7500 VAT and 82500 Amount in every case.
                decimal prod3Total = prod3Subtotal; // 75,000
                
                int prod3VATRate = 10;
                decimal prod3VATAmount = prod3Total * prod3VATRate / 100; // 7,500
                decimal prod3Amount = prod3Total + prod3VATAmount; // 82,500

                items.Add(new InvoiceItem
                {
                    Code = "SP002",
                    Feature = 1,
                    ProdName = "Nước ngọt Coca Cola",
                    ProdUnit = "Lon",
                    ProdQuantity = prod3Quantity,
                    ProdPrice = prod3Price,
                    Discount = prod3Discount,
                    DiscountAmount = prod3DiscountAmount,
                    Total = prod3Total,
                    VATRate = prod3VATRate,
                    VATAmount = prod3VATAmount,
                    Amount = prod3Amount,
                    Extra = ""
                });

                // ===== TÍNH TỔNG =====
                decimal subtotalBeforeGlobalDiscount = items.Sum(i => i.Total); // tổng trước khi áp dụng global discount
                // These sums reflect the chosen flag. With item discounts, Total sums to 380000,
                // VAT to 38000 and Amount to 418000; without them, to 425000, 42500 and 467500.
                decimal vatBeforeGlobalDiscount = items.Sum(i => i.VATAmount); // tổng VAT trước khi áp dụng global discount
                decimal totalBeforeGlobalDiscount = items.Sum(i => i.Amount); // tổng trước khi áp dụng global discount

                // Áp dụng giảm giá toàn bộ hóa đơn
                decimal globalDiscountApplied = 0m; // Số tiền giảm giá toàn hóa đơn
                
                // The invoice-wide discount applies only when enableGlobalDiscount is true. The
                // percentage wins when both it and a fixed amount are positive, and with both at 0
                // nothing is deducted even though the flag is set.
                if (enableGlobalDiscount)
                {
                    // The percentage is taken of the pre-VAT subtotal, so 5% of 380000 gives
                    // 19000, with no rounding.
                    if (globalDiscountPercent > 0)
                    {
                        // Giảm theo phần trăm
                        globalDiscountApplied = (subtotalBeforeGlobalDiscount * globalDiscountPercent / 100);
                    }
                    else if (globalDiscountAmount > 0)
                    {
                        // Giảm số tiền cố định
                        globalDiscountApplied = globalDiscountAmount;
                    }
                }

                // Tổng sau khi áp dụng giảm giá toàn hóa đơn
                decimal finalSubtotal = subtotalBeforeGlobalDiscount - globalDiscountApplied;
                // VAT is recomputed at a flat 10% on the reduced subtotal rather than summed per
                // line, which agrees with the lines here because all of them use 10. For 380000 −
                // 19000 = 361000, that is 36100 VAT and 397100 in total.
                decimal finalVAT = finalSubtotal * 10m / 100m; // VAT 10% trên tổng sau giảm
                decimal finalTotal = finalSubtotal + finalVAT;

                // Tổng chiết khấu (bao gồm cả chiết khấu sản phẩm và giảm giá toàn hóa đơn)
                decimal totalItemDiscount = items.Sum(i => i.DiscountAmount); // 15,000 + 30,000 + 0 = 45,000
                // The reported discount adds the item discounts (45000 when enabled) to the
                // invoice-wide amount (19000 in the 5% case), giving 64000.
                decimal totalDiscount = totalItemDiscount + globalDiscountApplied;

                // Tạo mã tích hợp duy nhất
                string prefix = isDraft ? "DRAFT" : "INVOICE";
                // Drafts and issued invoices get different key prefixes. The rest of the key is
                // local time to the second, so the key text changes only once per second.
                string ikey = $"{prefix}_{DateTime.Now:yyyyMMddHHmmss}";
                #endregion
                // Tạo hóa đơn (nháp hoặc ký số)
                EasyInvoiceResponse response;
                // The flag picks the service call; both receive the same arguments. totalAmount
                // and taxAmount switch to the recomputed after-discount figures only when the
                // invoice-wide discount is enabled; otherwise, the after-VAT item sum and the VAT
                // sum are sent.
                if (isDraft)
                {
                    response = await easyInvoice.CreateDraftInvoiceAsync(
                        ikey: ikey,
                        customerName: "Khách hàng mẫu",
                        customerTaxCode: "",
                        customerAddress: "Địa chỉ mẫu, Quận X, TP.HCM",
                        customerPhone: "0901234567",
                        customerEmail: "customer@example.com",
                        items: items,
                        totalAmount: enableGlobalDiscount ? finalTotal : totalBeforeGlobalDiscount,
                        taxAmount: enableGlobalDiscount ? finalVAT : vatBeforeGlobalDiscount,
                        pattern: config.Pattern,
                        serial: config.Serial,
                        paymentMethod: "TM",
                        promotion: 0
                    );
                }
                else
                {
                    response = await easyInvoice.CreateInvoiceFromOrderAsync(
                        ikey: ikey,
                        customerName: "Khách hàng mẫu",
                        customerTaxCode: "",
                        customerAddress: "Địa chỉ mẫu, Quận X, TP.HCM",
                        customerPhone: "0901234567",
                        customerEmail: "customer@example.com",
                        items: items,
                        totalAmount: enableGlobalDiscount ? finalTotal : totalBeforeGlobalDiscount,
                        taxAmount: enableGlobalDiscount ? finalVAT : vatBeforeGlobalDiscount,
                        pattern: config.Pattern,
                        serial: config.Serial,
                        paymentMethod: "TM",
                        promotion: 0
                    );
                }

                // Success handling is shared by both calls: the number comes from KeyInvoiceNo
                // under this ikey and is blank if absent.
                if (response.Success)
                {
                    string invoiceNo = "";
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    // The status label depends only on which call was made, not on anything
                    // returned by the service.
                    string statusText = isDraft ? "NHÁP (chưa ký số)" : "ĐÃ KÝ VÀ PHÁT HÀNH";

                    // The invoice-wide discount line is inserted into the dialog only when that
                    // flag is set, and the totals shown are chosen with the same flag as the
                    // values that were sent.
                    MessageBox.Show(
                        $"✅ Tạo hóa đơn thành công!\n\n" +
                        $"📋 Thông tin:\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"Số hóa đơn: {invoiceNo}\n" +
                        $"Trạng thái: {statusText}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}\n\n" +
                        $"💰 Chi tiết tài chính:\n" +
                        $"Tổng tiền hàng: {subtotalBeforeGlobalDiscount:N0} VNĐ\n" +
                        $"Chiết khấu sản phẩm: {totalItemDiscount:N0} VNĐ\n" +
                        (enableGlobalDiscount ? $"Giảm giá hóa đơn: {globalDiscountApplied:N0} VNĐ\n" : "") +
                        $"Tổng chiết khấu: {totalDiscount:N0} VNĐ\n" +
                        $"Tiền sau giảm: {(enableGlobalDiscount ? finalSubtotal : subtotalBeforeGlobalDiscount - totalItemDiscount):N0} VNĐ\n" +
                        $"Thuế VAT (10%): {(enableGlobalDiscount ? finalVAT : vatBeforeGlobalDiscount):N0} VNĐ\n" +
                        $"Tổng thanh toán: {(enableGlobalDiscount ? finalTotal : totalBeforeGlobalDiscount):N0} VNĐ\n\n" +
                        $"⚙️ Tùy chọn đã áp dụng:\n" +
                        $"- Loại hóa đơn: {(isDraft ? "Hóa đơn nháp" : "Ký và phát hành ngay")}\n" +
                        $"- Chiết khấu sản phẩm: {(enableDiscount ? "CÓ" : "KHÔNG")}\n" +
                        $"- Giảm giá toàn hóa đơn: {(enableGlobalDiscount ? "CÓ" : "KHÔNG")}",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }

                    MessageBox.Show(
                        $"❌ Lỗi tạo hóa đơn:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

     
        /// <summary>
        /// VÍ DỤ: Các trường hợp sử dụng Example9 (tất cả các tham số)
        /// </summary>

        // Trường hợp 1: Hóa đơn NHÁP - KHÔNG chiết khấu, KHÔNG giảm giá
        public static async Task Example10a_DraftInvoice_NoDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Draft with no discounts: the lines total 425000 before VAT with 42500 VAT, and
            // 467500 is sent as the total.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: true, enableDiscount: false, enableGlobalDiscount: false, globalDiscountPercent: 0m, globalDiscountAmount: 0m);
        }

        // Trường hợp 2: Hóa đơn NHÁP - CÓ chiết khấu items, KHÔNG giảm toàn hóa đơn
        public static async Task Example10b_DraftInvoice_WithItemDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Draft with item discounts only: 380000 before VAT and 38000 VAT, with 418000 sent as
            // the total. The global percent and amount play no part because that flag is off.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: true, enableDiscount: true, enableGlobalDiscount: false, globalDiscountPercent: 0m, globalDiscountAmount: 0m);
        }

        // Trường hợp 3: Hóa đơn NHÁP - CÓ chiết khấu items + Giảm 5% toàn hóa đơn
        public static async Task Example10c_DraftInvoice_WithAllDiscounts()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Draft with item discounts and 5% off the invoice: 19000 is taken from 380000,
            // leaving 361000, then 36100 VAT and 397100 sent.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: true, enableDiscount: true, enableGlobalDiscount: true, globalDiscountPercent: 5m, globalDiscountAmount: 0m);
        }

        // Trường hợp 4: Hóa đơn NHÁP - CÓ chiết khấu items + Giảm 50,000đ cố định toàn hóa đơn
        public static async Task Example10d_DraftInvoice_WithFixedDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Draft with item discounts and a fixed 50000 off: the percent is 0, so the amount
            // branch runs, giving 330000, 33000 VAT and 363000 sent.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: true, enableDiscount: true, enableGlobalDiscount: true, globalDiscountPercent: 0m, globalDiscountAmount: 50000m);
        }

        // Trường hợp 5: PHÁT HÀNH CHÍNH THỨC - KHÔNG chiết khấu, KHÔNG giảm
        public static async Task Example10e_SignedInvoice_NoDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Issued directly through CreateInvoiceFromOrderAsync with no discounts: 467500 total
            // with 42500 VAT.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: false, enableDiscount: false, enableGlobalDiscount: false, globalDiscountPercent: 0m, globalDiscountAmount: 0m);
        }

        // Trường hợp 6: PHÁT HÀNH CHÍNH THỨC - CÓ chiết khấu items, KHÔNG giảm toàn hóa đơn
        public static async Task Example10f_SignedInvoice_WithItemDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Issued with item discounts only: 418000 total with 38000 VAT, the same figures as
            // the matching draft case.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: false, enableDiscount: true, enableGlobalDiscount: false, globalDiscountPercent: 0m, globalDiscountAmount: 0m);
        }

        // Trường hợp 7: PHÁT HÀNH CHÍNH THỨC - CÓ chiết khấu items + Giảm 10% toàn hóa đơn
        public static async Task Example10g_SignedInvoice_WithAllDiscounts()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Issued with item discounts and 10% off the invoice: 38000 comes off 380000, leaving
            // 342000, then 34200 VAT and 376200 total.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: false, enableDiscount: true, enableGlobalDiscount: true, globalDiscountPercent: 10m, globalDiscountAmount: 0m);
        }

        // Trường hợp 8: PHÁT HÀNH CHÍNH THỨC - CÓ chiết khấu items + Giảm 100,000đ cố định
        public static async Task Example10h_SignedInvoice_WithFixedDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Issued with item discounts and a fixed 100000 off: 280000 remains, with 28000 VAT
            // and 308000 total.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: false, enableDiscount: true, enableGlobalDiscount: true, globalDiscountPercent: 0m, globalDiscountAmount: 100000m);
        }

        // Trường hợp 9: PHÁT HÀNH CHÍNH THỨC - Giảm 20% toàn hóa đơn (KHÔNG có chiết khấu items)
        public static async Task Example10i_SignedInvoice_OnlyGlobalDiscount()
        {
            List<InvoiceItem> listInvoice = new List<InvoiceItem>();
            // Issued with no item discounts and 20% off: 20% of 425000 is 85000, leaving 340000,
            // then 34000 VAT and 374000 total.
            await Example9_ComprehensiveInvoiceCreation(listInvoice, isDraft: false, enableDiscount: false, enableGlobalDiscount: true, globalDiscountPercent: 20m, globalDiscountAmount: 0m);
        }

        /// <summary>
        /// Hàm hỗ trợ: Chuyển đổi trạng thái hóa đơn
        /// </summary>
        private static string GetInvoiceStatusText(int status)
        {
            // Maps the numeric invoice status from query results to a display label. Values from
            // -1 to 6 have fixed labels; any other value falls to the default, which keeps the raw
            // number in parentheses, so 9 is shown with "(9)".
            switch (status)
            {
                case -1: return "Chờ ký";
                case 0: return "Chưa có chữ ký số";
                case 1: return "Đã có chữ ký số";
                case 2: return "Đã kê khai thuế";
                case 3: return "Bị thay thế";
                case 4: return "Bị điều chỉnh";
                case 5: return "Bị hủy";
                case 6: return "Đã duyệt";
                default: return $"Không xác định ({status})";
            }
        }
        /// <summary>
        /// Issues or drafts an invoice from line items the caller has already priced: their Total,
        /// VATAmount, Amount and DiscountAmount are summed, not recalculated. An optional
        /// invoice-wide discount is applied on top, and the outcome is queued to
        /// MainWindow.GlobalMessageQueue rather than shown in a dialog. totalDiscountAmount is
        /// forwarded as the promotion value and takes no part in the computed totals.
        /// </summary>
        public static async Task ComprehensiveInvoiceCreation(
           List<InvoiceItem> listInvoice,
           string customerName = "Bán cho người tiêu dùng",
           string customerTaxCode = "",
           string customerAddress = "",
           string customerPhone = "",
           string customerEmail = "",
           bool isDraft = false,
           bool enableDiscount = false,
           bool enableGlobalDiscount = false,
           decimal globalDiscountPercent = 0,
           decimal globalDiscountAmount = 0,
           string paymentMethod = "TM",
           int totalDiscountAmount=0,Accumulate Acc_Item = null)
        { 
        // The try also covers the database writes, so an exception from the service call or from
        // the success path lands in the catch, which marks the row -1.
        try
        {
            // Validate input
            if (listInvoice == null || listInvoice.Count == 0)
            {
                // A null or empty item list is rejected before the configuration is loaded. Like
                // the config checks below, this path shows a dialog, leaves Acc_Item's row
                // untouched and creates no client.
                MessageBox.Show("⚠️ Không có sản phẩm/dịch vụ nào để tạo hóa đơn!", "Cảnh báo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Load config
            var config = EasyInvoiceConfig.LoadFromAppConfig();

            // The disabled and invalid cases get separate dialogs here, as in Example1. These
            // early checks are the only results of this method shown as dialogs rather than
            // queued.
            if (!config.IsEnabled)
            {
                MessageBox.Show("⚠️ Hóa đơn điện tử chưa được kích hoạt!", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!config.Validate())
            {
                MessageBox.Show("❌ Cấu hình EasyInvoice không hợp lệ!", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Khởi tạo EasyInvoice
            var easyInvoice = new EasyInvoice(
                config.ApiUrl,
                config.Username,
                config.Password,
                config.TaxCode
            );

                #region Validate và set giá trị mặc định

                // Nếu tên khách hàng rỗng → Mặc định "Bán cho người tiêu dùng"
                if (string.IsNullOrWhiteSpace(customerName))
                {
                    // A null, empty or whitespace-only name is replaced by the same default the
                    // parameter carries, so the Length check below never sees null.
                    customerName = "Bán cho người tiêu dùng";
                }

                // Giới hạn độ dài tên khách hàng (tránh lỗi từ API)
                if (customerName.Length > 200)
                {
                    // Names longer than 200 characters are cut to their first 200; this happens
                    // after the default is applied.
                    customerName = customerName.Substring(0, 200);
                }

                // Validate PaymentMethod
                if (string.IsNullOrWhiteSpace(paymentMethod))
                {
                    // A null or blank payment method becomes TM before normalisation, so ToUpper
                    // below never runs on null.
                    paymentMethod = "TM";
                }
                
                // Normalize PaymentMethod (chuyển thành chữ HOA)
                paymentMethod = paymentMethod.ToUpper().Trim();

                // Chỉ cho phép các giá trị hợp lệ
                if (paymentMethod != "TM" && paymentMethod != "CK" && paymentMethod != "TM/CK")
                {
                    // After upper-casing and trimming, only TM, CK and TM/CK pass. For example, "
                    // ck " becomes CK and is kept, while "CASH" is logged to the debug output and
                    // replaced with TM.
                    System.Diagnostics.Debug.WriteLine($"[WARNING] Invalid PaymentMethod '{paymentMethod}', defaulting to 'TM'");
                    paymentMethod = "TM";
                }

                #endregion

                // ✅ Tính tổng từ listInvoice (giá trị GỐC chưa giảm giá)
                decimal totalBeforeVAT = listInvoice.Sum(i => i.Total);      // Tổng tiền hàng TRƯỚC VAT và sau CK items
                // The items' own VAT and after-VAT amounts are summed as given, so lines with
                // different VAT rates each keep their own tax in these totals.
                decimal totalVAT = listInvoice.Sum(i => i.VATAmount);        // Tổng thuế VAT
                decimal totalAfterVAT = listInvoice.Sum(i => i.Amount);      // Tổng SAU VAT
                // DiscountAmount is summed only for reporting. The line Totals are taken as
                // already net of it, so it is not subtracted again.
                decimal totalDiscount = listInvoice.Sum(i => i.DiscountAmount); // Tổng chiết khấu items

                // The debug log records the totals before any global discount, so the before and
                // after figures can be compared in the output.
                System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine("[EasyInvoice] TÍNH TOÁN (TRƯỚC GLOBAL DISCOUNT):");
                System.Diagnostics.Debug.WriteLine($"  Tổng TRƯỚC VAT: {totalBeforeVAT:N0}đ");
                System.Diagnostics.Debug.WriteLine($"  Tiền VAT: {totalVAT:N0}đ");
                System.Diagnostics.Debug.WriteLine($"  Tổng SAU VAT: {totalAfterVAT:N0}đ");
                System.Diagnostics.Debug.WriteLine($"  Chiết khấu items: {totalDiscount:N0}đ");

                // ===============================================
                // ✅ ÁP DỤNG GLOBAL DISCOUNT (nếu có)
                // ===============================================
                
                decimal globalDiscountApplied = 0m;
                // The final values start equal to the item sums, so these are what is sent when
                // the global discount is off or works out to zero.
                decimal finalTotalBeforeVAT = totalBeforeVAT;
                decimal finalTotalVAT = totalVAT;
                decimal finalTotalAfterVAT = totalAfterVAT;

                // When enabled, a positive percentage is applied to the pre-VAT sum and rounded to
                // whole units by Math.Round's default to-even rule, so a result of 2.5 becomes 2.
                // Otherwise, a positive fixed amount is used as given; the percentage wins when
                // both are set.
                if (enableGlobalDiscount)
                {
                    // Tính global discount
                    if (globalDiscountPercent > 0)
                    {
                        // Giảm theo %
                        globalDiscountApplied = Math.Round(totalBeforeVAT * globalDiscountPercent / 100m, 0);
                    }
                    else if (globalDiscountAmount > 0)
                    {
                        // Giảm số tiền cố định
                        globalDiscountApplied = globalDiscountAmount;
                    }

                    // Totals are recomputed only when a discount actually results. VAT uses the
                    // items' average rate, totalVAT / totalBeforeVAT, so mixed rates are blended:
                    // 38000 over 380000 gives 0.10, and 5% off then gives 361000, VAT 36100 and
                    // 397100. If the pre-VAT sum is zero or below, 0.10 is assumed.
                    if (globalDiscountApplied > 0)
                    {
                        // ✅ TÍNH LẠI sau khi giảm
                        
                        // Tổng trước VAT sau khi giảm
                        finalTotalBeforeVAT = totalBeforeVAT - globalDiscountApplied;
                        
                        // ✅ Tính thuế suất VAT bình quân
                        decimal avgVATRate = totalBeforeVAT > 0 ? (totalVAT / totalBeforeVAT) : 0.10m;
                        
                        // VAT tính trên giá sau giảm
                        finalTotalVAT = Math.Round(finalTotalBeforeVAT * avgVATRate, 0);
                        
                        // Tổng sau VAT = finalTotalBeforeVAT + finalTotalVAT
                        finalTotalAfterVAT = finalTotalBeforeVAT + finalTotalVAT;

                        // This block and the other Debug.WriteLine calls write only to attached
                        // debug listeners and change no value that is sent.
                        System.Diagnostics.Debug.WriteLine("");
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] GLOBAL DISCOUNT:");
                        System.Diagnostics.Debug.WriteLine($"  Global discount: {globalDiscountApplied:N0}đ");
                        System.Diagnostics.Debug.WriteLine($"  Avg VAT rate: {avgVATRate:P2}");
                        System.Diagnostics.Debug.WriteLine("");
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] SAU GLOBAL DISCOUNT:");
                        System.Diagnostics.Debug.WriteLine($"  Tổng TRƯỚC VAT: {finalTotalBeforeVAT:N0}đ");
                        System.Diagnostics.Debug.WriteLine($"  Tiền VAT: {finalTotalVAT:N0}đ");
                        System.Diagnostics.Debug.WriteLine($"  Tổng SAU VAT: {finalTotalAfterVAT:N0}đ");
                    }
                }

                // Tổng chiết khấu (items + global)
                decimal totalDiscountAll = totalDiscount + globalDiscountApplied;

                System.Diagnostics.Debug.WriteLine("");
                System.Diagnostics.Debug.WriteLine($"  ✅ GỬI LÊN EASYINVOICE:");
                System.Diagnostics.Debug.WriteLine($"     totalAmount = {finalTotalBeforeVAT:N0}đ");
                System.Diagnostics.Debug.WriteLine($"     taxAmount = {finalTotalVAT:N0}đ");
                System.Diagnostics.Debug.WriteLine($"     paymentMethod = {paymentMethod}");
                System.Diagnostics.Debug.WriteLine($"     → Tổng hóa đơn = {finalTotalAfterVAT:N0}đ");

                // Tạo mã tích hợp duy nhất
                string prefix = isDraft ? "DRAFT" : "INVOICE";
                // The key uses the DRAFT or INVOICE prefix plus local time to the second, the same
                // scheme as Example9.
                string ikey = $"{prefix}_{DateTime.Now:yyyyMMddHHmmss}";

                System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Tạo hóa đơn:");
                System.Diagnostics.Debug.WriteLine($"  Ikey: {ikey}");
                System.Diagnostics.Debug.WriteLine($"  Loại: {(isDraft ? "Nháp" : "Ký và phát hành")}");
                System.Diagnostics.Debug.WriteLine($"  Số items: {listInvoice.Count}");
                System.Diagnostics.Debug.WriteLine($"  PaymentMethod: {paymentMethod}");

                // Tạo hóa đơn (nháp hoặc ký số)
     
                EasyInvoiceResponse response;
                // Both calls get identical arguments: the pre-VAT total after any global discount
                // as totalAmount, its VAT as taxAmount, and the caller's totalDiscountAmount as
                // promotion.
                if (isDraft)
                {
                    // Null contact fields become empty strings here; customerName needs no such
                    // guard because it was defaulted above.
                    response = await easyInvoice.CreateDraftInvoiceAsync(
                        ikey: ikey,
                        customerName: customerName,
                        customerTaxCode: customerTaxCode ?? "",
                        customerAddress: customerAddress ?? "",
                        customerPhone: customerPhone ?? "",
                        customerEmail: customerEmail ?? "",
                        items: listInvoice,
                        totalAmount: finalTotalBeforeVAT,
                        taxAmount: finalTotalVAT,
                        pattern: config.Pattern,
                        serial: config.Serial,
                        paymentMethod: paymentMethod,
                        promotion: totalDiscountAmount
                    );
                }
                else
                {
                    response = await easyInvoice.CreateInvoiceFromOrderAsync(
                        ikey: ikey,
                        customerName: customerName,
                        customerTaxCode: customerTaxCode ?? "",
                        customerAddress: customerAddress ?? "",
                        customerPhone: customerPhone ?? "",
                        customerEmail: customerEmail ?? "",
                        items: listInvoice,
                        totalAmount: finalTotalBeforeVAT,
                        taxAmount: finalTotalVAT,
                        pattern: config.Pattern,
                        serial: config.Serial,
                        paymentMethod: paymentMethod,
                        promotion: totalDiscountAmount
                    );
                }

                // Both outcomes update the optional Accumulate row and post a queue message;
                // neither shows a dialog.
                if (response.Success)
                {
                    // Lấy số hóa đơn
                    string invoiceNo = "";
                    // The number is read under the ikey built above and stays blank if the
                    // response has no entry for it.
                    if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                    {
                        invoiceNo = response.Data.KeyInvoiceNo[ikey];
                    }

                    string statusText = isDraft ? "NHÁP (chưa ký số)" : "ĐÃ KÝ VÀ PHÁT HÀNH";

                    System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] ✅ THÀNH CÔNG:");
                    System.Diagnostics.Debug.WriteLine($"  Số hóa đơn: {invoiceNo}");
                    // Adding the item discounts back onto the net pre-VAT sum rebuilds the goods
                    // value before any discount, for example 380000 + 45000 = 425000, which the
                    // queued message shows.
                    decimal totalBeforeAllDiscounts = totalBeforeVAT + totalDiscount;
                    System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine("[EASYINVOICE RESPONSE]:");
                    System.Diagnostics.Debug.WriteLine($"  Status: {response.Status}");
                    System.Diagnostics.Debug.WriteLine($"  Message: {response.Message}");
                    // The raw response, including every entry of KeyInvoiceNo and not just this
                    // ikey's, is written to the debug output.
                    if (response.Data != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"  Pattern: {response.Data.Pattern}");
                        System.Diagnostics.Debug.WriteLine($"  Serial: {response.Data.Serial}");
                        if (response.Data.KeyInvoiceNo != null)
                        {
                            foreach (var kvp in response.Data.KeyInvoiceNo)
                            {
                                System.Diagnostics.Debug.WriteLine($"  InvoiceNo[{kvp.Key}] = {kvp.Value}");
                            }
                        }
                    }
                    // The account entry is marked 0 on success and -1 on both service failure and
                    // exception, on the bill's row. When Acc_Item is null, only SaveChanges runs.
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // The chained assignment sets the status both on the tracked entity
                        // returned by Find and on the caller's Acc_Item object, so the caller sees
                        // the change without reloading; SaveChanges then writes the tracked row.
                        if (Acc_Item != null)
                            db.Accumulates.Find(Acc_Item.Id).Customer_Status = Acc_Item.Customer_Status = 0;
                        db.SaveChanges();
                    }
                    // Enqueue message (nếu có)
                    #region Message to MainWindow Queue
                    MainWindow.GlobalMessageQueue?.Enqueue(
                        $"✅ Tạo hóa đơn điện tử thành công!\n\n" +
                        $"📋 Thông tin hóa đơn:\n" +
                        $"Mã tích hợp: {ikey}\n" +
                        $"Số hóa đơn: {invoiceNo}\n" +
                        $"Trạng thái: {statusText}\n" +
                        $"Pattern: {response.Data?.Pattern}\n" +
                        $"Serial: {response.Data?.Serial}\n\n" +
                        $"👤 Khách hàng:\n" +
                        $"Tên: {customerName}\n" +
                        (string.IsNullOrEmpty(customerTaxCode) ? "" : $"MST: {customerTaxCode}\n") +
                        (string.IsNullOrEmpty(customerPhone) ? "" : $"SĐT: {customerPhone}\n") +
                        (string.IsNullOrEmpty(customerEmail) ? "" : $"Email: {customerEmail}\n") +
                        $"\n💰 Chi tiết tài chính:\n" +
                        $"Số items: {listInvoice.Count}\n" +
                        $"Tổng tiền hàng (trước CK): {totalBeforeAllDiscounts:N0} VNĐ\n" +
                        $"Chiết khấu items: {totalDiscount:N0} VNĐ\n" +
                        (globalDiscountApplied > 0 ? $"Giảm giá hóa đơn: {globalDiscountApplied:N0} VNĐ\n" : "") +
                        $"Tổng chiết khấu: {totalDiscountAll:N0} VNĐ\n" +
                        $"Tổng trước VAT: {finalTotalBeforeVAT:N0} VNĐ\n" +
                        $"Thuế VAT: {finalTotalVAT:N0} VNĐ\n" +
                        $"Tổng thanh toán: {finalTotalAfterVAT:N0} VNĐ"
                    );
                    #endregion
                }
                else
                {
                    // The failure text combines the service Message with the per-key message for
                    // this ikey when present, and it goes to the queue rather than a dialog.
                    string errorDetails = response.Message;
                    if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                    {
                        errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                    }

                    System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] ❌ LỖI:");
                    System.Diagnostics.Debug.WriteLine($"  Status: {response.Status}");
                    System.Diagnostics.Debug.WriteLine($"  ErrorCode: {response.ErrorCode}");
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        if (Acc_Item != null)
                            db.Accumulates.Find(Acc_Item.Id).Customer_Status = Acc_Item.Customer_Status = -1;
                        db.SaveChanges();
                    }
                    // If GlobalMessageQueue is null, the failure is recorded only in the database
                    // and the debug output.
                    MainWindow.GlobalMessageQueue?.Enqueue(
                        $"❌ Lỗi tạo hóa đơn điện tử:\n\n" +
                        $"Status: {response.Status}\n" +
                        $"ErrorCode: {response.ErrorCode}\n" +
                        $"Message: {errorDetails}"
                    );
                }

                // The client is disposed once the result has been recorded and queued.
                easyInvoice.Dispose();
            }
            catch (Exception ex)
            {
                // The catch opens its own context, so a failure anywhere above, even after the
                // success path has saved 0, still sets the row to -1 and saves it.
                using (var db = new BilliardsDatabaseEntities())
                {
                    if (Acc_Item != null)
                        db.Accumulates.Find(Acc_Item.Id).Customer_Status = Acc_Item.Customer_Status = -1;
                    db.SaveChanges();
                }
                // The full exception, with its stack trace, goes to the debug output; the queue
                // gets only its Message.
                System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Exception: {ex}");
                
                MainWindow.GlobalMessageQueue?.Enqueue(
                    $"💥 Exception khi tạo hóa đơn điện tử:\n\n{ex.Message}"
                );
            }
        }

    }
}
