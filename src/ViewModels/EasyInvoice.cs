using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Lorrovan.ViewModels
{
    public class EasyInvoice
    {
        private readonly string _apiUrl;
        private readonly string _username;
        private readonly string _password;
        private readonly string _taxCode;
        private readonly HttpClient _httpClient;
        
        /// <summary>
        /// Gets the API URL for the EasyInvoice service
        /// </summary>
        public string ApiUrl => _apiUrl;
        
        /// <summary>
        /// Gets the tax code of the company
        /// </summary>
        public string TaxCode => _taxCode;

        /// <summary>
        /// Khởi tạo EasyInvoice API Client
        /// </summary>
        /// <param name="apiUrl">URL API (https://demo1.easyinvoice.vn hoặc https://tt78.easyinvoice.vn)</param>
        /// <param name="username">Tên đăng nhập</param>
        /// <param name="password">Mật khẩu</param>
        /// <param name="taxCode">Mã số thuế công ty</param>
        public EasyInvoice(string apiUrl, string username, string password, string taxCode)
        {
            // Any trailing slash is stripped before the URL becomes the HttpClient BaseAddress.
            // Endpoints are passed as relative paths that resolve against it.
            _apiUrl = apiUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(apiUrl));
            _username = username ?? throw new ArgumentNullException(nameof(username));
            _password = password ?? throw new ArgumentNullException(nameof(password));
            _taxCode = taxCode ?? throw new ArgumentNullException(nameof(taxCode));
            
            // This instance owns the HttpClient and its 60-second timeout. When the timeout is
            // hit, the cancellation surfaces through the catch blocks as a failed response.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_apiUrl),
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// Tạo chuỗi duy nhất từ GUID
        /// CHI TIẾT: Chuỗi duy nhất phải là 11 chữ số
        /// </summary>
        public static string GenerateUniqueIdentifier()
        {
            string takeInGuid = Guid.NewGuid().ToString("N");
            // Keeps only the digits of a 32-character hex GUID. The count varies from GUID to
            // GUID, so the result is truncated or right-padded with '0' to exactly 11.
            string calculateGUID = new string(takeInGuid.Where(char.IsDigit).ToArray());
            return calculateGUID.Length >= 11
                ? calculateGUID.Substring(0, 11)
                : calculateGUID.PadRight(11, '0');
        }

        /// <summary>
        /// Tạo mã hóa đơn cấp bởi CQT
        /// Quy tắc: M{Loại hóa đơn cấp mã}-{Năm phát hành hóa đơn là 2 ký tự}-{Mã cơ quan thuế cấp mã hóa đơn là 5 ký tự}-{chuỗi duy nhất là 11 ký tự và không được sinh ra trùng trong một hóa đơn bằng cách dùng các số được sinh ra ngẫu nhiên}
        /// Tham khảo Xml tại: https://demo1.easyinvoice.vn/api_sample#generateTaxAuthorityCode
        /// </summary>
        /// <param name="invoiceType">Loại hóa đơn (1: HĐ GTGT, 2: HĐ bán hàng, 5: Máy tính tiền)</param>
        /// <param name="year">2 Chữ số cuối của năm</param>
        /// <param name="taxAuthorityCode">5 chữ số (Xem bảng mã xác thực của từng công ty)</param>
        /// <param name="uniqueIdentifier">11 chữ số</param>
        /// <returns></returns>
        public static string GenerateTaxAuthorityCode(int invoiceType, string year, string taxAuthorityCode, string uniqueIdentifier)
        {
            if (invoiceType != 1 && invoiceType != 2 && invoiceType != 5)
                throw new ArgumentException("Loại hóa đơn không hợp lệ. Chỉ chấp nhận 1, 2, hoặc 5.", nameof(invoiceType));
            // The year must be exactly two characters and parse as an int. A string like "-1"
            // passes the parse, so it is caught only by the length check together with the parse.
            if (year.Length != 2 || !int.TryParse(year, out _))
                throw new ArgumentException("Năm phát hành phải là 2 chữ số (ví dụ: 22).", nameof(year));
            // Only the length of the authority code is checked, not its characters.
            if (taxAuthorityCode.Length != 5)
                throw new ArgumentException("Mã CQT phải gồm 5 ký tự.", nameof(taxAuthorityCode));
            if (uniqueIdentifier.Length != 11 || !long.TryParse(uniqueIdentifier, out _))
                throw new ArgumentException("Chuỗi định danh phải gồm 11 chữ số.", nameof(uniqueIdentifier));

            // For example, (1, "24", "12345", "01234567890") gives "M1-24-12345-01234567890".
            return $"M{invoiceType}-{year}-{taxAuthorityCode}-{uniqueIdentifier}";
        }

        /// <summary>
        /// Tạo Authentication token theo yêu cầu của EasyInvoice API
        /// </summary>
        private string GenerateAuthenticationToken(string httpMethod)
        {
            try
            {
                //number of seconds since the Unix epoch
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The nonce is whole seconds since the Unix epoch in UTC, so it depends on the
                // local clock being correct.
                string nonce = Convert.ToUInt64((DateTime.UtcNow - dt).TotalSeconds).ToString();
                string uuid = Guid.NewGuid().ToString("N").ToLower();
                // The hashed string is the upper-cased HTTP method, then the nonce, then the
                // lower-case hex uuid, in that order. The same uuid and nonce are sent in clear in
                // the token so the hash can be recomputed.
                string calculateString = httpMethod.ToUpper() + nonce + uuid;

                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(calculateString));
                    string dataField = Convert.ToBase64String(hash);
                    // The token is colon-separated in this order: base64 MD5 hash, uuid, nonce,
                    // username, password, tax code.
                    string authenticationToken = dataField + ":" + uuid + ":" + nonce + ":" + _username + ":" + _password + ":" + _taxCode;
                    return authenticationToken;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] GenerateAuthenticationToken error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gọi API EasyInvoice
        /// </summary>
        private async Task<T> CallApiAsync<T>(string endpoint, object requestData, string httpMethod = "POST")
        {
            try
            {
                string authToken = GenerateAuthenticationToken(httpMethod);
                // Null properties are left out of the body entirely rather than sent as null.
                // Empty-string defaults such as Pattern = "" are still sent.
                string json = JsonConvert.SerializeObject(requestData, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                Debug.WriteLine($"=== [EasyInvoice] {endpoint} REQUEST ===");
                Debug.WriteLine($"URL: {_apiUrl}/{endpoint}");
                // Only the first 50 characters of the token are logged, because the full token
                // carries the credentials.
                Debug.WriteLine($"Authentication: {authToken.Substring(0, Math.Min(50, authToken.Length))}...");
                Debug.WriteLine($"Request Body:\n{json}");
                Debug.WriteLine($"==========================================");

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Add("Authentication", authToken);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                string responseContent = await response.Content.ReadAsStringAsync();

                Debug.WriteLine($"=== [EasyInvoice] {endpoint} RESPONSE ===");
                Debug.WriteLine($"Status Code: {response.StatusCode}");
                Debug.WriteLine($"Response Body:\n{responseContent}");
                Debug.WriteLine($"==========================================");

                // Newtonsoft returns null for an empty body, so callers have to handle a null
                // result.
                return JsonConvert.DeserializeObject<T>(responseContent);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] CallApiAsync error: {ex.Message}");
                Debug.WriteLine($"Stack Trace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// 1. Thêm mới và phát hành hóa đơn (API: importAndIssueInvoice)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#importAndIssueInvoice
        /// </summary>
        public async Task<EasyInvoiceResponse> CreateAndIssueInvoiceAsync(string xmlData, string pattern = "", string serial = "")
        {
            try
            {
                var requestData = new { Data = xmlData, Pattern = pattern, Serial = serial };
                var response = await CallApiAsync<EasyInvoiceResponse>("api/publish/importAndIssueInvoice", requestData, "POST");
                // A null response is turned into the same Status "5" / ErrorCode "500" shape used
                // for exceptions, so callers only need to check Success.
                return response ?? new EasyInvoiceResponse { Status = "5", Message = "Không nhận được response từ server", ErrorCode = "500" };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] CreateAndIssueInvoice error: {ex.Message}");
                // The public API methods catch every exception and return a failed response, so
                // they never throw. ErrorCode "500" here is set locally and does not come from the
                // server.
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 1.5. Tạo hóa đơn từ đơn hàng (Convenience method)
        /// </summary>
        public async Task<EasyInvoiceResponse> CreateInvoiceFromOrderAsync(
            string ikey, //Chuỗi định danh bằng GUID.ToString().Replace("-", "")
            string customerName,
            string customerTaxCode,
            string customerAddress,
            string customerPhone,
            string customerEmail,
            List<InvoiceItem> items,
            decimal totalAmount,
            decimal taxAmount,
            string pattern = "", // Có thể bỏ trống, Nếu có sử dụng nhiều mẫu số hóa đơn
            string serial = "", // Có thể bỏ trống, Ký hiệu hóa đơn
            string paymentMethod = "TM",
            int totalDiscountAmount = 0, int promotion = 0)
        {
            try
            {
                string xmlData = BuildInvoiceXml(
                    ikey, customerName, customerTaxCode, customerAddress, 
                    customerPhone, customerEmail, items, totalAmount, taxAmount, paymentMethod, totalDiscountAmount);

                return await CreateAndIssueInvoiceAsync(xmlData, pattern, serial);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] CreateInvoiceFromOrder error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 2. Thêm mới hóa đơn (API: importInvoice)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#importInvoice
        /// </summary>
        public async Task<EasyInvoiceResponse> ImportInvoiceAsync(string xmlData, string pattern = "", string serial = "")
        {
            try
            {
                var requestData = new { Data = xmlData, Pattern = pattern, Serial = serial };
                return await CallApiAsync<EasyInvoiceResponse>("api/publish/importInvoice", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] ImportInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 3. Tra cứu hóa đơn theo danh sách ikeys (API: getInvoicesByIkeys)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#getInvoicesByIkeys
        /// </summary>
        public async Task<EasyInvoiceResponse> GetInvoicesByIkeysAsync(List<string> ikeys)
        {
            try
            {
                var requestData = new { Ikeys = ikeys };
                return await CallApiAsync<EasyInvoiceResponse>("api/publish/getInvoicesByIkeys", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] GetInvoicesByIkeys error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 4. Tra cứu hóa đơn theo khoảng thời gian phát sinh (API: getInvoiceByArisingDateRange)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#getInvoiceByArisingDateRange
        /// </summary>
        /// <param name="option">0: Tra Cứu Hóa Đơn, 1: Tra cứu hóa đơn bao gồm chi tiết hóa đơn</param>
        public async Task<EasyInvoiceResponse> GetInvoiceByDateRangeAsync(string fromDate, string toDate, 
            string pattern = "", int page = 1, int pageSize = 100, int option = 0)
        {
            try
            {
                var requestData = new
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    Pattern = pattern,
                    Page = page,
                    PageSize = pageSize,
                    Option = option
                };
                return await CallApiAsync<EasyInvoiceResponse>("api/business/getInvoiceByArisingDateRange", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] GetInvoiceByDateRange error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 5. Hủy hóa đơn (API: cancelInvoice)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#cancelInvoice
        /// </summary>
        public async Task<EasyInvoiceResponse> CancelInvoiceAsync(string ikey, string pattern = "", string serial = "")
        {
            try
            {
                var requestData = new { Ikey = ikey, Pattern = pattern, Serial = serial };
                return await CallApiAsync<EasyInvoiceResponse>("api/business/cancelInvoice", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] CancelInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 6. Xóa hóa đơn chưa ký (giấy nháp) (API: removeUnsignedInvoice)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#removeUnsignedInvoice
        /// </summary>
        public async Task<EasyInvoiceResponse> RemoveUnsignedInvoiceAsync(string ikey, string pattern = "", string serial = "")
        {
            try
            {
                var requestData = new { Ikey = ikey, Pattern = pattern, Serial = serial };
                return await CallApiAsync<EasyInvoiceResponse>("api/business/removeUnsignedInvoice", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] RemoveUnsignedInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// 7. Ký và phát hành hóa đơn (API: issueInvoices)
        /// Tham khảo tại: https://demo1.easyinvoice.vn/api_sample#issueInvoices
        /// </summary>
        public async Task<EasyInvoiceResponse> IssueInvoicesAsync(List<string> ikeys, string pattern = "", string serial = "")
        {
            try
            {
                var requestData = new { Ikeys = ikeys, Pattern = pattern, Serial = serial };
                return await CallApiAsync<EasyInvoiceResponse>("api/publish/issueInvoices", requestData, "POST");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] IssueInvoices error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// Convenience method: Tạo hóa đơn giấy nháp
        /// </summary>
        public async Task<EasyInvoiceResponse> CreateDraftInvoiceAsync(
            string ikey,
            string customerName,
            string customerTaxCode,
            string customerAddress,
            string customerPhone,
            string customerEmail,
            List<InvoiceItem> items,
            decimal totalAmount,
            decimal taxAmount,
            string pattern = "",
            string serial = "",
            string paymentMethod = "TM",
            int totalDiscountAmount = 0, int promotion = 0)
        {
            try
            {
                string xmlData = BuildInvoiceXml(
                    ikey, customerName, customerTaxCode, customerAddress,
                    customerPhone, customerEmail, items, totalAmount, taxAmount, paymentMethod, totalDiscountAmount);

                return await ImportInvoiceAsync(xmlData, pattern, serial);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] CreateDraftInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// Convenience method: Ký và phát hành hóa đơn giấy nháp
        /// </summary>
        public async Task<EasyInvoiceResponse> SignAndPublishDraftInvoiceAsync(string ikey, string pattern = "", string serial = "")
        {
            try
            {
                // Wraps the single ikey in a one-element list, because issueInvoices takes a list.
                return await IssueInvoicesAsync(new List<string> { ikey }, pattern, serial);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] SignAndPublishDraftInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        /// <summary>
        /// Convenience method: Xóa hóa đơn giấy nháp
        /// </summary>
        public async Task<EasyInvoiceResponse> DeleteDraftInvoiceAsync(string ikey, string pattern = "", string serial = "")
        {
            try
            {
                return await RemoveUnsignedInvoiceAsync(ikey, pattern, serial);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] DeleteDraftInvoice error: {ex.Message}");
                return new EasyInvoiceResponse { Status = "5", Message = $"Exception: {ex.Message}", ErrorCode = "500" };
            }
        }

        // ==== XML BUILDERS ====

        /// <summary>
        /// Xây dựng XML hóa đơn
        /// </summary>
        private string BuildInvoiceXml(
            string ikey,
            string customerName,
            string customerTaxCode,
            string customerAddress,
            string customerPhone,
            string customerEmail,
            List<InvoiceItem> items,
            decimal totalAmount,
            decimal taxAmount,
            string paymentMethod,
            int totalDiscountAmount = 0)
        {
            try
            {
                // The element names and their nesting under Invoices/Inv/Invoice follow the
                // service's import format.
                var xmlDoc = new XElement("Invoices",
                    new XElement("Inv",
                        new XElement("Invoice",
                            new XElement("Ikey", ikey),
                            new XElement("CusCode", ""), // Mã khách hàng, có thể để trống
                            new XElement("Buyer", customerName), // Tên người mua - business buyer name
                            new XElement("CusName", customerName), // Tên khách hàng
                            new XElement("Email", customerEmail),
                            new XElement("EmailCC", ""), // Email CC, có thể để trống
                            new XElement("CusAddress", customerAddress),
                            new XElement("CusBankName", ""), // Tên ngân hàng, có thể để trống
                            new XElement("CusBankNo", ""), // Số tài khoản, có thể để trống
                            new XElement("CusPhone", customerPhone),
                            new XElement("CusTaxCode", customerTaxCode),
                            new XElement("PaymentMethod", paymentMethod), // TM, CK, TM/CK
                            new XElement("ArisingDate", System.DateTime.Now.ToString("dd/MM/yyyy")), // dd/MM/yyyy
                            new XElement("ExchangeRate", "1"),
                            new XElement("CurrencyUnit", "VND"),
                            BuildProductsXml(items),
                            new XElement("Total", totalAmount),
                            new XElement("DiscountAmount", totalDiscountAmount), // Tổng tiền chiết khấu
                            new XElement("VATRate", GetMajorityVatRate(items)),
                            new XElement("VATAmount", taxAmount),
                            new XElement("Amount", totalAmount + taxAmount),
                            BuildVatSummaryXml(items, totalAmount, taxAmount),
                            new XElement("AmountInWords", ConvertNumberToWords(totalAmount + taxAmount))
                        )
                    )
                );

                return xmlDoc.ToString();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoice] BuildInvoiceXml error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Xây dựng XML sản phẩm
        /// </summary>
        private XElement BuildProductsXml(List<InvoiceItem> items)
        {
            var productsElement = new XElement("Products");
            int no = 1; // Start item number from 1
            foreach (var item in items)
            {
                // Skip items with 0 price - they are free/gift items (assets)
                if (item.ProdPrice == 0m)
                {continue;}
                
                productsElement.Add(
                    new XElement("Product",
                        new XElement("Code", item.Code ?? ""),
                        new XElement("No", no++), // Sequential numbering
                        new XElement("Feature", item.Feature),
                        new XElement("ProdName", item.ProdName),
                        new XElement("ProdUnit", item.ProdUnit),
                        new XElement("ProdQuantity", item.ProdQuantity),
                        new XElement("ProdPrice", item.ProdPrice),
                        new XElement("Discount", item.Discount),
                        new XElement("DiscountAmount", item.DiscountAmount),
                        new XElement("Total", item.Total),
                        new XElement("VATRate", item.VATRate),
                        new XElement("VATAmount", item.VATAmount),
                        new XElement("Amount", item.Amount),
                        new XElement("Extra", item.Extra ?? "")
                    )
                );
            }
            return productsElement;
        }

        /// <summary>
        /// Xây dựng XML thuế VAT
        /// </summary>
        private XElement[] BuildVatSummaryXml(List<InvoiceItem> items, decimal totalAmount, decimal taxAmount)
        {
            var vatSummary = new
            {
                GrossValue0 = items.Where(i => i.VATRate == 0).Sum(i => i.Total),
                GrossValue5 = items.Where(i => i.VATRate == 5).Sum(i => i.Total),
                GrossValue8 = items.Where(i => i.VATRate == 8).Sum(i => i.Total),
                GrossValue10 = items.Where(i => i.VATRate == 10).Sum(i => i.Total),
                GrossValueKCT = items.Where(i => i.VATRate == -1).Sum(i => i.Total),
                VatAmount0 = items.Where(i => i.VATRate == 0).Sum(i => i.VATAmount),
                VatAmount5 = items.Where(i => i.VATRate == 5).Sum(i => i.VATAmount),
                VatAmount8 = items.Where(i => i.VATRate == 8).Sum(i => i.VATAmount),
                VatAmount10 = items.Where(i => i.VATRate == 10).Sum(i => i.VATAmount)
            };

            return new[]
            {
                new XElement("GrossValue", vatSummary.GrossValueKCT), // Tổng không chịu thuế (KCT)
                new XElement("GrossValue0", vatSummary.GrossValue0),
                new XElement("GrossValue5", vatSummary.GrossValue5),
                new XElement("GrossValue8", vatSummary.GrossValue8),
                new XElement("GrossValue10", vatSummary.GrossValue10),
                new XElement("VatAmount0", vatSummary.VatAmount0),
                new XElement("VatAmount5", vatSummary.VatAmount5),
                new XElement("VatAmount8", vatSummary.VatAmount8),
                new XElement("VatAmount10", vatSummary.VatAmount10),
                new XElement("Amount0", vatSummary.GrossValue0 + vatSummary.VatAmount0),
                new XElement("Amount5", vatSummary.GrossValue5 + vatSummary.VatAmount5),
                new XElement("Amount8", vatSummary.GrossValue8 + vatSummary.VatAmount8),
                new XElement("Amount10", vatSummary.GrossValue10 + vatSummary.VatAmount10)
            };
        }

        /// <summary>
        /// Get the most common VAT rate from items
        /// </summary>
        private int GetMajorityVatRate(List<InvoiceItem> items)
        {
            // An empty or null item list falls back to 10.
            if (items == null || !items.Any()) return 10; // Default to 10%
            
            // OrderByDescending is stable, so a tie goes to the rate whose group appears first in
            // the list.
            var vatGroups = items.GroupBy(i => i.VATRate).OrderByDescending(g => g.Count());
            return (int)vatGroups.First().Key;
        }

        /// <summary>
        /// Chuyển số thành chữ (Tiếng Việt)
        /// Dựa trên công thức Tiền Thành Chữ từ excel
        /// </summary>
        private string ConvertNumberToWords(decimal number)
        {
            if (number == 0) return "Không đồng";

            // Decimal Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
            // becomes 4. Only the rounded whole amount is read out.
            long intPart = (long)Math.Round(number, 0);
            
            if (intPart < 0)
            {
                // Reads the magnitude, then prefixes "Âm" for negative amounts.
                return "Âm " + ConvertNumberToWords(-number);
            }

            string result = "";
            string[] positions = { "", "nghìn", "triệu", "tỷ" };
            List<int> groups = new List<int>();

            // Tách số thành các nhóm 3 chữ số
            while (intPart > 0)
            {
                // Splits the amount into groups of three digits, lowest first. For example,
                // 1,005,000 gives groups [0, 5, 1]; the highest group is read first, with "triệu"
                // and "nghìn" after it.
                groups.Add((int)(intPart % 1000));
                intPart /= 1000;
            }

            // Đọc từng nhóm từ trái sang phải
            for (int j = groups.Count - 1; j >= 0; j--)
            {
                int group = groups[j];
                
                if (group > 0)
                {
                    // Kiểm tra xem có cần thêm "linh" không
                    // Cần "linh" khi: không phải nhóm cao nhất VÀ nhóm này < 10 VÀ có nhóm thấp hơn khác 0
                    bool hasHigherGroup = j < groups.Count - 1;
                    // "linh" is forced only for a group below 10 that has a higher group above it
                    // and a non-zero lower group below it. A group of 0 is skipped entirely, so
                    // 1,005,000 reads "Một triệu năm nghìn".
                    bool needLinh = group < 10 && j < groups.Count - 1 && groups.Take(j).Any(g => g > 0);
                    
                    string groupText = ReadThreeDigits(group, hasHigherGroup, needLinh);
                    
                    if (!string.IsNullOrWhiteSpace(groupText))  // Only add if not empty
                    {
                        result += groupText;
                        
                        if (j > 0 && !string.IsNullOrWhiteSpace(positions[j]))  // Only add position if not empty
                        {
                            result += " " + positions[j];
                        }
                        
                        result += " ";
                    }
                }
            }

            result = result.Trim();
            if (!string.IsNullOrEmpty(result))
            {
                // Only the first letter is capitalised, so the text is "Một triệu..." and not "một
                // triệu...".
                result = char.ToUpper(result[0]) + result.Substring(1);
            }

            // Kiểm tra nếu số tiền là số chẵn nghìn (chia hết cho 1.000), thêm "chẵn"
            bool isRoundThousand = (Math.Round(number, 0) % 1000) == 0;
            
            if (isRoundThousand)
            {
                return result + " đồng chẵn";
            }
            else
            {
                return result + " đồng";
            }
        }

        /// <summary>
        /// Đọc 3 chữ số thành chữ
        /// </summary>
        private string ReadThreeDigits(int num, bool hasHigherGroup, bool needLinh = false)
        {
            string[] ones = { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };
            var result = "";

            // Splits the group into digits: d is hundreds, c is tens and u is units. For example,
            // 105 gives d=1, c=0, u=5.
            int d = num / 100;
            int c = (num % 100) / 10;
            int u = num % 10;

            // Hàng trăm
            if (d > 0)
            {
                result += ones[d] + " trăm";
            }

            // Thêm "linh" nếu cần
            if (needLinh && c == 0 && u > 0)
            {
                result += " linh";
            }
            else if (d > 0 && c == 0 && u > 0)
            {
                result += " linh";
            }

            // Hàng chục
            if (c > 1)
            {
                result += " " + ones[c] + " mươi";
            }
            else if (c == 1)
            {
                result += " mười";
            }

            // Hàng đơn vị
            if (u > 0)
            {
                if (c > 1)
                {
                    if (u == 5)
                    {
                        // After a tens digit of 2 or more, 5 reads "lăm" and 1 reads "mốt". For
                        // example, 25 reads "hai mươi lăm" and 21 reads "hai mươi mốt".
                        result += " lăm";
                    }
                    else if (u == 1)
                    {
                        result += " mốt";
                    }
                    else
                    {
                        result += " " + ones[u];
                    }
                }
                else if (c == 1)
                {
                    // After "mười", 5 also reads "lăm", so 15 reads "mười lăm". A 1 stays "một"
                    // here, so 11 reads "mười một".
                    if (u == 5)
                    {
                        result += " lăm";
                    }
                    else
                    {
                        result += " " + ones[u];
                    }
                }
                else
                {
                    // Không có chục
                    if (!needLinh && d == 0 && !hasHigherGroup)
                    {
                        result += ones[u];
                    }
                    else
                    {
                        result += " " + ones[u];
                    }
                }
            }

            return result.Trim();
        }

        public void Dispose()
        {
            // Releases the HttpClient that this instance created, after which the instance cannot
            // send further requests.
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Response từ EasyInvoice API
    /// </summary>
    public class EasyInvoiceResponse
    {
        /// <summary>
        /// 0: Chưa phát hành, -1: Chưa phát hành nhưng quá thời gian cho phép, 1: Đang chờ xử lý, 2: Thành công, 3: Đã hủy, 5: Lỗi
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }

        [JsonProperty("ErrorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("Data")]
        public EasyInvoiceData Data { get; set; }

        /// <summary>
        /// Only Status "2" counts as success. Pending ("1") and cancelled ("3") are reported as not
        /// successful.
        /// </summary>
        public bool Success => Status == "2";
        public string ErrorMessage => Success ? "" : Message;
    }

    /// <summary>
    /// Data trong response từ EasyInvoice API
    /// </summary>
    public class EasyInvoiceData
    {
        [JsonProperty("Pattern")]
        public string Pattern { get; set; }

        [JsonProperty("Serial")]
        public string Serial { get; set; }

        [JsonProperty("Ikeys")]
        public List<string> Ikeys { get; set; }

        [JsonProperty("KeyInvoiceNo")]
        public Dictionary<string, string> KeyInvoiceNo { get; set; }

        [JsonProperty("KeyInvoiceMsg")]
        public Dictionary<string, string> KeyInvoiceMsg { get; set; }

        [JsonProperty("Invoices")]
        public List<EasyInvoiceInfo> Invoices { get; set; }
    }
}
