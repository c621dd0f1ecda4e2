/*
 * Requests a VietQR payment image over HTTP and turns it into a frozen WPF bitmap. The method
 * posts bank BIN, account, amount and description as JSON to the public VietQR generate endpoint,
 * reads data.qrDataURL from the reply, strips the PNG data-URL prefix, decodes the Base64 and
 * loads the bytes into a BitmapImage. Every failure surfaces as a plain Exception carrying a
 * message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using Microsoft.Win32;
using System.Windows;
using Lorrovan;
using Lorrovan.Models;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    public static class VietQrHelper
    {
        /// <summary>
        /// One HttpClient is shared by all calls for the life of the process, so requests reuse
        /// connections.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        // Hàm asynchronous tạo BitmapImage từ VietQR API Base64 trả về
        public static async Task<BitmapImage> CreateVietQrBitmapAsync(
            string bankBin,
            string accountNumber,
            long amount,
            string addInfo,
            string accountName,
            string template = "compact")
        {


            try
            {
                // Tạo request body
                var requestObj = new
                {
                    accountNo = accountNumber,
                    accountName = accountName,
                    acqId = bankBin,        // Số BIN của ngân hàng
                    addInfo = addInfo,      // Mô tả giao dịch
                    amount = amount,        // Số tiền giao dịch
                    template = template     // Template VietQR
                };

                // Gọi API endpoint
                string url = "https://api.vietqr.io/v2/generate";

                // Serialize object thành JSON
                string json = JsonSerializer.Serialize(requestObj);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Thực hiện POST request
                var response = await client.PostAsync(url, content);
                // The body is read before the status check so an error response's text can go into
                // the exception message.
                string responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"VietQR API error ({response.StatusCode}): {responseBody}");
                }

                // Parse response JSON
                var doc = JsonDocument.Parse(responseBody);

                // Trường "data" chứa qrDataURL, ví dụ: "data:image/png;base64,iVBORw0KGgo..."
                if (doc.RootElement.TryGetProperty("data", out var dataElem) &&
                    dataElem.TryGetProperty("qrDataURL", out var qrElem))
                {
                    // A JSON null here gives a null string, so StartsWith throws and the catch
                    // below rewraps it.
                    string base64Url = qrElem.GetString();

                    // Loại bỏ prefix "data:image/png;base64,"
                    if (base64Url.StartsWith("data:image/png;base64,"))
                        base64Url = base64Url.Substring("data:image/png;base64,".Length);

                    // Chuyển base64 -> byte[]
                    byte[] imageBytes = Convert.FromBase64String(base64Url);

                    // Tạo BitmapImage
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, which lets the
                        // MemoryStream be disposed when the using block ends.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable and usable from threads other than
                        // the one that created it.
                        bmp.Freeze();

                        return bmp;
                    }
                }

                throw new Exception("Không tìm thấy 'data.qrDataURL' trong JSON response: " + responseBody);
            }
            catch (Exception ex)
            {
                // Every error above, including the API and missing-field ones, is rewrapped
                // keeping only the message text; callers get no inner exception.
                throw new Exception("Lỗi khi tạo VietQR Bitmap: " + ex.Message);
            }
        }
    }


}
