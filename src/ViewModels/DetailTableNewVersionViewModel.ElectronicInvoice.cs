/*
 * Builds the line items of an electronic invoice, either from the order rows currently selected or
 * again from a stored Accumulate record. CreateInvoiceItemsFromCurrentOrder takes the selected
 * rows in ListView_Game_Orders and routes discounts, service fees and VAT through BillingHelper.
 * It then passes one game input and one input per product line to InvoiceItemBuilder.Build,
 * checked against Total_Money. RecreateEasyInvoiceFromAccumulate reloads the rows named in
 * Accumulate.Id_Game from the database, re-derives fees so VAT lines up with the stored tax
 * figures, builds the items against Total_Price and calls
 * EasyInvoiceExample.ComprehensiveInvoiceCreation. It then writes Customer_Status 0 on success or
 * -1 on failure. RoundUpToThousand is shared by both paths and reads its rounding mode from
 * ConfigManager on every call.
 */
using Lorrovan.ViewModels.Helpers;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Returns true when the current clock time is inside the open–close window, or when the
        /// end time is at or after closing whatever the current time is. &amp;&amp; binds tighter
        /// than ||, so the second test alone can make it true. Example: window 08:00–22:00, current
        /// 23:00, end 22:30: the first pair fails, but 22:30 ≥ 22:00, so the result is true.
        /// </summary>
        internal bool validTimeFindout(string StartTime, string Endtime, DateTime current_time, DateTime end_c_time)
        {
            // ParseTimeString gives every value today's date, and the "HH:mm" round trip drops
            // seconds and the original date, so only hour and minute are compared. A window whose
            // close is earlier than its open, such as 22:00–02:00, can never satisfy the first
            // test.
            DateTime open_time = ParseTimeString(StartTime);
            DateTime close_time = ParseTimeString(Endtime);
            current_time = ParseTimeString(current_time.ToString("HH:mm"));
            end_c_time = ParseTimeString(end_c_time.ToString("HH:mm"));

            int openComparison = current_time.CompareTo(open_time);
            int closeComparison = current_time.CompareTo(close_time);
            if (current_time.CompareTo(open_time) >= 0 &&
                current_time.CompareTo(close_time) <= 0 ||
                end_c_time.CompareTo(close_time) >= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        internal DateTime ParseTimeString(string timeString)
        {
            // Only text matching the hour:minute pattern parses. Seconds, extra text or null make
            // TryParseExact return false, and the Exception below then reaches callers such as
            // validTimeFindout.
            string[] formats = { "HH:mm" }; // Định dạng thời gian Giờ:Phút
            DateTime parsedTime;

            if (DateTime.TryParseExact(timeString, formats, CultureInfo.GetCultureInfo("vi-VN"), DateTimeStyles.None, out parsedTime))
            {
                return parsedTime;
            }
            else
            {
                throw new Exception("Cannot parse time!");
            }
        }

        /// <summary>
        /// 🔥 VIETTEL EASY INVOICE V17 - Tạo InvoiceItems từ dữ liệu định tuyến cấp dòng.
        /// </summary>
        public List<InvoiceItem> CreateInvoiceItemsFromCurrentOrder()
        {
            // Payment rows are left out of both lists and never reach the invoice. Game_Money,
            // Product_Money, Discount, Discount_Product and Total_Money are the view model's
            // current fields and are not recomputed from the selection. Any exception is shown in
            // a message box and then rethrown, so callers still need their own handling.
            try
            {
                // ═══════════════════════════════════════════════════════════════════
                // B1: LẤY & PHÂN TÁCH ĐÚNG CÁC DÒNG ĐÃ CHỌN (game / sản phẩm)
                // ═══════════════════════════════════════════════════════════════════
                var selectedOrders = ListView_Game_Orders.SelectedItems.Cast<Models.Game_And_Product_Orders>().ToList();

                // Game rows are the non-product, non-payment rows; their Quantity values are
                // summed into TotalMinutes for the game input.
                var selected_game_orders = selectedOrders
                    .Where(i => !i.Is_Product && !i.Is_Payment)
                    .ToList();

                var selected_product_orders = selectedOrders
                    .Where(i => i.Is_Product && !i.Is_Payment)
                    .ToList();

                // ═══════════════════════════════════════════════════════════════════
                // B2: THUẾ & PHÍ
                // ═══════════════════════════════════════════════════════════════════
                Helpers.TaxAndFeeConfig taxConfig = GetTaxAndFeeConfig();

                // ═══════════════════════════════════════════════════════════════════
                // B3: ĐỊNH TUYẾN GIẢM GIÁ CẤP DÒNG
                // ═══════════════════════════════════════════════════════════════════
                var routed = BillingHelper.CalculateTaxAndServiceFee(
                    Game_Money,
                    Product_Money,
                    Discount,
                    Discount_Product,
                    taxConfig,
                    selected_product_orders,
                    _productLineDiscounts,
                    _eventUpPriceGame,
                    _eventUpPriceProduct);
                // Prints the routed VAT beside the on-screen Total_Tax. The two come from
                // different calculations and are only compared in this debug output; nothing
                // reconciles them.
                Debug.WriteLine($"[CREATE INVOICE V17] Total_Money={Total_Money:N0} | VAT game={routed.TaxGame:N0} đồ={routed.TaxProduct:N0} (màn hình: {Total_Tax:N0}) | Phí game={routed.ServiceFeeGame:N0} đồ={routed.ServiceFeeProduct:N0}");

                // ═══════════════════════════════════════════════════════════════════
                // B4: NGUỒN HÀNG GAME
                // ═══════════════════════════════════════════════════════════════════
                var gameInput = new InvoiceGameInput
                {
                    Ids = selected_game_orders.Select(i => i.Id).ToList(),
                    TotalMinutes = selected_game_orders.Sum(i => (decimal?)i.Quantity ?? 0m),
                    Gross = Game_Money,
                    Discount = Discount,
                    UpPrice = _eventUpPriceGame,
                    ServiceFee = routed.ServiceFeeGame,
                    Vat = routed.TaxGame,
                    VatRate = taxConfig.TaxGamePercent,
                };

                // ═══════════════════════════════════════════════════════════════════
                // B5: NGUỒN HÀNG SẢN PHẨM — từng dòng
                // ═══════════════════════════════════════════════════════════════════
                var row_by_order = selected_product_orders.ToDictionary(i => i.Id, i => i);
                // Only rows with an Id_Product contribute an id, and a product repeated on several
                // rows is queried once. These ids are matched against Product_Categorys.Id, so
                // category data is keyed by product id.
                var productIds = selected_product_orders
                    .Where(i => i.Output_Order_Item.Id_Product.HasValue)
                    .Select(i => i.Output_Order_Item.Id_Product.Value)
                    .Distinct()
                    .ToList();

                var product_categories = new Dictionary<int, Models.Product_Categorys>();
                // Categories are read without change tracking in a context that is disposed
                // straight away. A product id with no category row is simply missing from the
                // dictionary.
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    foreach (var cat in db.Product_Categorys.AsNoTracking()
                                              .Where(pc => productIds.Contains(pc.Id)).ToList())
                        product_categories[cat.Id] = cat;
                }

                var products = new List<InvoiceProductInput>();
                // One product input is emitted per routed line, in the router's order. Selected
                // rows are keyed by Id, so two selected rows with the same Id would already have
                // made ToDictionary throw.
                foreach (var line in routed.ProductLines)
                {
                    // A routed line whose Key is not the Id of a selected product row is skipped.
                    if (!row_by_order.TryGetValue(line.Key, out var row)) continue;
                    // Without a category, Name falls back to the row's Item_Name and Unit stays
                    // null.
                    product_categories.TryGetValue(line.ProductId, out var cat);
                    products.Add(new InvoiceProductInput
                    {
                        Id = row.Id,
                        ProductId = line.ProductId,
                        Name = cat?.Vn_Product_Name ?? row.Item_Name,
                        Unit = cat?.Unit_Product,
                        Quantity = row.Output_Order_Item?.Product_Quantity ?? 0,
                        Line = line,
                    });
                }

                // ═══════════════════════════════════════════════════════════════════
                // B6: BÁO HÓA ĐƠN
                // ═══════════════════════════════════════════════════════════════════
                var invoiceItems = InvoiceItemBuilder.Build(gameInput, products, Total_Money);
                return invoiceItems;
            }
            catch (Exception err)
            {
                Debug.WriteLine($"[ERROR] {err.Message}\n{err.StackTrace}");
                MessageBox.Show($"❌ Lỗi tạo InvoiceItems:\n{err.Message}", "Lỗi",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // The error has already been shown to the user; rethrowing keeps the original
                // stack for the caller.
                throw;
            }
        }

        #region Logic Tính Thuế & Giảm Giá V17

        /// <summary>
        /// Chia tổng theo trọng số bằng cách TÍCH LŨY; dòng cuối gánh phần còn lại.
        /// </summary>
        private decimal[] AllocateByWeight(IList<decimal> weights, decimal total, bool roundUpThousand)
        {
            // The running weight total is turned into a cumulative target, and each line gets its
            // target minus what is already allocated. Example: weights [1,1,1], total 10000, no
            // thousand rounding: targets 3333, 6667, 10000 give parts 3333, 3334, 3333.
            decimal[] result = new decimal[weights.Count];
            decimal weightSum = weights.Sum();
            // An empty list, a non-positive total or a non-positive weight sum yields all zeros
            // (an empty array when there are no weights).
            if (weights.Count == 0 || total <= 0m || weightSum <= 0m) return result;

            decimal weightSoFar = 0m;
            decimal allocatedSoFar = 0m;
            for (int i = 0; i < weights.Count; i++)
            {
                weightSoFar += weights[i];
                decimal target;
                if (i == weights.Count - 1)
                {
                    target = total;
                }
                else
                {
                    // Math.Round with no mode rounds midpoints to even, so 2500.5 becomes 2500.
                    // The thousand branch uses whichever mode RoundUpToThousand reads from config.
                    decimal raw = total * weightSoFar / weightSum;
                    target = roundUpThousand
                        ? RoundUpToThousand((int)Math.Round(raw)) // làm tròn VNĐ thành nghìn
                        : Math.Round(raw, 0);
                    if (target > total) target = total;                     // không vượt tổng
                }

                // Targets are capped at total and parts clamped at 0, so allocatedSoFar is the
                // running maximum of the targets. The last target is total, so the parts always
                // add up to exactly total.
                decimal part = target - allocatedSoFar;
                if (part < 0m) part = 0m;                                 // tổng lũy kế giảm ⇒ part 0
                result[i] = part;
                allocatedSoFar += part;
            }
            return result;
        }

        /// <summary>
        /// Chia Total_Discount cho từng dòng bằng cách TÍCH LŨY theo thứ tự.
        /// Dòng cuối gánh chính xác phần còn lại ⇒ cộng lại = Total_Discount.
        /// </summary>
        private decimal[] AllocateDiscountCumulative(IList<decimal> rawDiscounts, decimal total)
        {
            // Same cumulative scheme as AllocateByWeight, but the running sum of per-line raw
            // discounts is rounded to a thousand. Example: raw [1500,1500,2000], total 5000:
            // cumulative 1500→2000 and 3000→3000, then the last line takes 5000, giving 2000,
            // 1000, 2000. Raw values need not add up to total: [4000,4000] with total 5000 gives
            // 4000, 1000.
            decimal[] result = new decimal[rawDiscounts.Count];
            if (rawDiscounts.Count == 0 || total <= 0m) return result;

            decimal cumRaw = 0m;
            decimal cumEmitted = 0m;
            for (int i = 0; i < rawDiscounts.Count; i++)
            {
                cumRaw += rawDiscounts[i];
                // Dòng cuối gánh phần còn lại − không sai lệch; các dòng trước được làm tròn VNĐ thành nghìn
                // Trần target tích lũy tại total — không vượt
                decimal target = i == rawDiscounts.Count - 1
                    ? total
                    : Math.Min(RoundUpToThousand((int)Math.Round(cumRaw)), total);

                decimal part = target - cumEmitted;
                if (part < 0m) part = 0m;                      // tổng lũy kế nếu đã ≥ tổng ⇒ dòng này 0
                result[i] = part;
                cumEmitted += part;
            }
            return result;
        }

        // ------------------------------------------------------------
        // 🔥 RE-CREATE INVOICE FROM ACCUMULATE
        // Dùng khi hóa đơn điện tử tạo thất bại/lỗi định dạng lúc tính tiền.
        // ------------------------------------------------------------
        public async Task<bool> RecreateEasyInvoiceFromAccumulate(Models.Accumulate accumulate)
        {
            // A null record only shows an error; nothing is written to the database.
            if (accumulate == null)
            {
                MessageBox.Show("Accumulate không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            try
            {
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    Debug.WriteLine($"════════════════════════════════════════");
                    Debug.WriteLine($"[RECREATE INVOICE V17] Accumulate ID: {accumulate.Id}, Customer_Status: {accumulate.Customer_Status}, Total_Price: {accumulate.Total_Price:N0}đ");


                    // ========== BƯỚC 1: LẤY THÔNG TIN KHÁCH HÀNG ==========
                    string customerName = "Bán cho người tiêu dùng";
                    // The buyer is always the fixed retail-buyer name with an empty tax code,
                    // address, phone and email; no customer data is read from the record.
                    string customerTaxCode = "";
                    string customerAddress = "";
                    string customerPhone = "";
                    string customerEmail = "";


                    // Parse Id_Game (atomic): GameOrderIds/ProductOrderIds
                    var gameIds = new System.Collections.Generic.List<int>();
                    var productRowIds = new System.Collections.Generic.List<int>();
                    // Only the text before the first ':' is used, read as "gameIds/productRowIds"
                    // with comma-separated ids. Example: "12,13/40,41,41" gives game ids [12,13]
                    // and product rows [40,41]. Non-numeric pieces are dropped silently, and with
                    // no '/' there are no product rows.
                    if (!string.IsNullOrEmpty(accumulate.Id_Game))
                    {
                        var parts = accumulate.Id_Game.Split(':');
                        var idParts = parts[0].Split('/');
                        if (idParts.Length > 0 && !string.IsNullOrEmpty(idParts[0]))
                            gameIds = idParts[0].Split(',').Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
                        if (idParts.Length > 1 && !string.IsNullOrEmpty(idParts[1]))
                            productRowIds = idParts[1].Split(',').Where(s => int.TryParse(s, out _)).Select(int.Parse).Distinct().ToList();
                    }

                    // ========== BƯỚC 2: ĐỊNH TUYẾN LẠI TỪ SỔ THẬT ==========
                    Helpers.TaxAndFeeConfig taxConfig = GetTaxAndFeeConfig();

                    // Null stored amounts count as 0. taxtGame and taxtProduct are the figures
                    // saved at payment and anchor the reconstruction below.
                    int discountGame = accumulate.Discount ?? 0;
                    int discountProduct = accumulate.Discount_Product ?? 0;
                    int upGame = accumulate.Up_Price_Game ?? 0;
                    int upProduct = accumulate.Up_Price_Product ?? 0;
                    // Số thuế/phí đã LƯU lúc thanh toán là SỰ THẬT — reconstruct neo theo chúng.
                    int taxtGame = accumulate.Taxt_Game ?? 0;
                    int taxtProduct = accumulate.Taxt_Product ?? 0;

                    // -------- Nguồn hàng game --------
                    InvoiceGameInput gameInput = null;
                    // With no game ids the query is skipped and no game input is built, so
                    // gameInput stays null.
                    var gameRows = gameIds.Count > 0
                        ? db.Game_Orders.Where(g => gameIds.Contains(g.Id)).ToList()
                        : new System.Collections.Generic.List<Models.Game_Orders>();
                    if (gameRows.Count > 0)
                    {
                        // Each row's price is rounded to a thousand before summing. Under nearest
                        // rounding, two rows of 1400 give 1000+1000=2000, whereas rounding their
                        // sum of 2800 would give 3000.
                        int gameGross = gameRows.Sum(g => RoundUpToThousand(g.Price_Game ?? 0));
                        // Capping the discount at gross keeps the base from going below upGame.
                        int discG = Math.Min(discountGame, gameGross);
                        int baseG = gameGross - discG + upGame;
                        // VAT phải KHỚP gốc (Taxt_Game): nếu lệch → suy ngược phí
                        // để VAT tái tạo CHÍNH XÁC gốc.
                        int vatLegacy = taxConfig.TaxGamePercent > 0
                            ? (baseG * taxConfig.TaxGamePercent) / 100
                            : 0;
                        // Legacy VAT truncates: base 123456 at 8% gives 987648/100 = 9876. When
                        // the stored tax is within 1 of that, the stored value is used with no
                        // fee. Otherwise the fee from BillAllocator.SolveServiceFee is added and
                        // VAT is recomputed on base plus fee. A negative return leaves fee 0 and
                        // the legacy VAT.
                        int feeG = 0;
                        int vatG = vatLegacy;
                        if (Math.Abs(taxtGame - vatLegacy) > 1)
                        {
                            int solved = BillAllocator.SolveServiceFee(baseG, taxConfig.TaxGamePercent, taxtGame);
                            if (solved >= 0)
                            {
                                feeG = solved;
                                // This recomputed VAT is not forced to equal taxtGame; it is
                                // whatever the truncating formula yields on base plus fee.
                                vatG = taxConfig.TaxGamePercent > 0
                                    ? ((baseG + feeG) * taxConfig.TaxGamePercent) / 100
                                    : 0;
                            }
                        }
                        else
                        {
                            vatG = taxtGame;
                        }
                        gameInput = new InvoiceGameInput
                        {
                            Ids = gameRows.Select(g => g.Id).ToList(),
                            TotalMinutes = gameRows.Sum(g => (decimal)g.Count_Minutes.GetValueOrDefault()),
                            Gross = gameGross,
                            Discount = discG,
                            UpPrice = upGame,
                            ServiceFee = feeG,
                            Vat = vatG,
                            VatRate = taxConfig.TaxGamePercent,
                        };
                    }

                    // -------- Nguồn hàng sản phẩm --------
                    List<InvoiceProductInput> products = new List<InvoiceProductInput>();
                    // Tra thẳng theo Id dòng để lấy giá/giảm của ĐÚNG dòng.
                    var orderRows = productRowIds.Count > 0
                        ? db.Ouput_Orders.Where(p => productRowIds.Contains(p.Id)).ToList()
                            .Where(p => (p.Product_Price ?? 0) > 0).ToList()
                        : new System.Collections.Generic.List<Models.Ouput_Orders>();
                    // Rows are fetched by Id, and those with a null or zero price are dropped
                    // after loading, so they produce no line. gross, lineDiscounts and lineUp are
                    // index-aligned with orderRows in the order the query returned them.
                    if (orderRows.Count > 0)
                    {
                        var gross = orderRows.Select(r => r.Product_Price ?? 0).ToList();
                        // Mỗi dòng giữ giảm giá + giá tăng thêm + VAT của CHÍNH dòng đó.
                        var lineDiscounts = BillAllocator.ResolveLineDiscounts(
                            gross,
                            null,
                            discountProduct);
                        // A negative stored up price is treated as 0. The gross list is passed as
                        // the second argument and one int.MaxValue per line as the third.
                        var lineUp = BillAllocator.Allocate(
                            Math.Max(0, upProduct),
                            gross,
                            gross.Select(g => int.MaxValue).ToList());

                        // Rows without Id_Product use 0 in compute, which matches a category only
                        // if one has Id 0.
                        var catIds = orderRows.Where(r => r.Id_Product.HasValue).Select(r => r.Id_Product.Value).Distinct().ToList();
                        var cats = db.Product_Categorys.AsNoTracking().Where(c => catIds.Contains(c.Id))
                                     .ToList().ToDictionary(c => c.Id, c => c);

                        // Tính cả hai phương án (có phí / không phí), chọn phương án chênh VAT nhỏ hơn.
                        Func<int, BillResult> compute = feePct =>
                        {
                            // Each call builds a fresh BillInput, so the two runs below share no
                            // state. RoundUp passes RoundUpToThousand as the rounding delegate.
                            var input = new BillInput { ServiceFeeProductPercent = feePct, RoundUp = RoundUpToThousand };
                            for (int i = 0; i < orderRows.Count; i++)
                            {
                                int rowPid = orderRows[i].Id_Product ?? 0;
                                // A line's VAT rate is its category's VAT_Product when set, else
                                // the configured product rate; a rate of 0 marks the line as
                                // having no VAT.
                                int rowVat = taxConfig.TaxProductPercent;
                                if (cats.TryGetValue(rowPid, out var rowCat) && rowCat.VAT_Product.HasValue)
                                    rowVat = Convert.ToInt32(rowCat.VAT_Product.Value);
                                input.ProductLines.Add(new BillLineInput
                                {
                                    Key = orderRows[i].Id,
                                    ProductId = rowPid,
                                    Gross = gross[i],
                                    Discount = lineDiscounts[i],
                                    UpPrice = lineUp[i],
                                    VatRate = rowVat,
                                    HasVat = rowVat > 0,
                                });
                            }
                            return BillCalculator.Compute(input);
                        };

                        var withFee = compute(taxConfig.ServiceFeeProductPercent);
                        var noFee = compute(0);
                        // The with-fee run is scored on fee plus VAT against the stored tax, and
                        // the no-fee run on VAT alone. Example: stored 11000, fee 5000 plus tax
                        // 10500 gives error 4500, no-fee tax 10000 gives error 1000, so the no-fee
                        // run wins. Ties keep the fee.
                        int errWithFee = Math.Abs(withFee.ServiceFeeProduct + withFee.TaxProduct - taxtProduct);
                        int errNoFee = Math.Abs(noFee.TaxProduct - taxtProduct);
                        var chosen = errWithFee <= errNoFee ? withFee : noFee;

                        foreach (var line in chosen.ProductLines)
                        {
                            // First throws if no row has the key; that goes to the outer catch and
                            // marks the record -1.
                            var row = orderRows.First(r => r.Id == line.Key);
                            cats.TryGetValue(line.ProductId, out var cat);
                            products.Add(new InvoiceProductInput
                            {
                                Id = row.Id,
                                ProductId = line.ProductId,
                                Name = cat?.Vn_Product_Name ?? row.Product_Name,
                                Unit = cat?.Unit_Product,
                                Quantity = row.Product_Quantity ?? 0,
                                Line = line,
                            });
                        }
                    }

                    // ========== BƯỚC 3: BÁO HÓA ĐƠN ==========
                    // Tổng = Total_Price gốc.
                    int expectedTotal = accumulate.Total_Price ?? 0;
                    List<InvoiceItem> invoiceItems;
                    // Only InvalidOperationException from Build is reported as a warning, and it
                    // returns false without touching Customer_Status. Any other exception falls to
                    // the outer catch.
                    try
                    {
                        invoiceItems = InvoiceItemBuilder.Build(gameInput, products, expectedTotal);
                    }
                    catch (InvalidOperationException ex)
                    {
                        MessageBox.Show("⚠\uFE0F " + ex.Message, "Cảnh báo",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    // An empty item list returns false and leaves Customer_Status unchanged.
                    if (invoiceItems.Count == 0)
                    {
                        MessageBox.Show("Không có items để tạo hóa đơn!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    // ========== BƯỚC 5: XÁC ĐỊNH PHƯƠNG THỨC THANH TOÁN ==========
                    string paymentMethod = accumulate.Play_Date != null ? "CK" : "TM";
                    // The payment method depends only on whether Play_Date is set. The total
                    // discount uses the stored game and product discounts as saved, not the capped
                    // discG.
                    int totalDiscountAmount = discountGame + discountProduct; // Tổng giảm giá
                    // ========== BƯỚC 4: GỌI EasyInvoiceExample.ComprehensiveInvoiceCreation() ==========
                    config = ConfigManager.LoadConfig();
                    // This overwrites the view model's config field. A null config or an unset
                    // flag means isDraft is false.
                    bool isDraft = config?.isDrafAndNoSign ?? false;

                    // The database context stays open across this await. The status update below
                    // runs only if submission completes without throwing.
                    await EasyInvoiceExample.ComprehensiveInvoiceCreation(
                        invoiceItems,
                        customerName,
                        customerTaxCode,
                        customerAddress,
                        customerPhone,
                        customerEmail,
                        isDraft: isDraft,                     // false = ký bill (không phải draft)
                        paymentMethod: paymentMethod,  // truyền phương thức thanh toán
                        totalDiscountAmount: totalDiscountAmount,  // Tổng giảm giá = discount + discount_product
                        Acc_Item: accumulate
                    );

                    // ========== BƯỚC 6: ĐẶT LẠI CUSTOMER_STATUS = 0 ==========
                    var accumulateInDb = db.Accumulates.FirstOrDefault(a => a.Id == accumulate.Id);
                    // The passed accumulate is not attached to this context, so the row is re-read
                    // by Id before saving. If the row is gone the update is skipped, but success
                    // is still reported.
                    if (accumulateInDb != null)
                    {
                        accumulateInDb.Customer_Status = 0;
                        db.SaveChanges();
                    }



                    MessageBox.Show(
                        $"✅ Tái tạo hóa đơn thành công!\n\n" +
                        $"Accumulate ID: {accumulate.Id}\n" +
                        $"Tổng tiền: {expectedTotal:N0}đ",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    return true;
                }
            }
            catch (Exception ex)
            {

                // Any exception after the null check lands here, whether from a query, the
                // allocation, a First lookup or the submission. The -1 status is written in a new
                // context because the first one was disposed by its using.
                Debug.WriteLine($"[RECREATE INVOICE ERROR] {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                // Set Customer_Status = -1 để cho phép retry lại
                try
                {
                    using (var db = new Models.BilliardsDatabaseEntities())
                    {
                        var accumulateInDb = db.Accumulates.FirstOrDefault(a => a.Id == accumulate.Id);
                        if (accumulateInDb != null)
                        {
                            accumulateInDb.Customer_Status = -1; // Đánh dấu thất bại để retry
                            db.SaveChanges();
                        }
                    }
                }
                catch
                {
                    // Nếu không update được, cứ tiếp tục
                }
                MessageBox.Show(
                    $"❌ Lỗi tái tạo hóa đơn:\n{ex.Message}",
                    "Lỗi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Convert millions/thousands to 'k' format (e.g. 350000 -> 350K)
        /// </summary>
        private string FormatToK(int amount)
        {
            // Integer division truncates: 350000 gives "350K", 1500 gives "1K" and 999 gives "0K".
            // n0 adds the current culture's group separator, so 1500000 gives "1,500K" under
            // en-US.
            if (amount == 0) return "0";
            int kAmount = amount / 1000;
            return $"{kAmount:n0}K";
        }

        private Run CreateBreakLine(int totalWidth)
        {
            // Courier New is monospaced, so the dashes span exactly totalWidth character columns
            // of other Courier New text. A negative width throws ArgumentOutOfRangeException.
            return new Run(new string('-', totalWidth))
            {
                FontSize = 10,
                FontFamily = new FontFamily("Courier New")
            };
        }

        /// <summary>
        /// Round number to a thousand based on configuration.
        /// If roudUpOver1Cents is true: round up to the next 1000 (1200 -> 2000).
        /// Otherwise: round to the nearest 1000, halves away from zero (1200 -> 1000, 1700 -> 2000).
        /// </summary>
        public static int RoundUpToThousand(int number)
        {
            // LoadConfig runs on every call, including once per line when the allocators or
            // BillCalculator round. The round-up branch relies on integer division truncating
            // toward zero: 1000 stays 1000, 1001 becomes 2000, and -1200 gives -201/1000, which is
            // 0. The nearest branch turns 2500 into 3000 and -2500 into -3000.
            var reanUpTest = ConfigManager.LoadConfig();

            if (reanUpTest.roudUpOver1Cents)
            {
                // Còn lẻ trăm thì làm tròn lên nghìn
                return ((number + 999) / 1000) * 1000;
            }

            return (int)(Math.Round((double)number / 1000, MidpointRounding.AwayFromZero) * 1000);
        }

        public Stream FromBase64(string base64String)
        {
            // Invalid base64 throws FormatException. The stream is rewound to position 0 so
            // readers start at the first byte, and the caller is left to dispose it.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            var stream = new MemoryStream();
            stream.Write(imageBytes, 0, imageBytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
        #endregion

        /// <summary>
        /// A single static client is shared by every instance of this view model for the life of
        /// the process.
        /// </summary>
        private static readonly HttpClient client_http = new HttpClient();
    }
}
