/*
 * Issues electronic invoices through an EasyInvoice client that is shared as static state, and
 * offers a monthly invoice listing, a connection test and a configuration hint. Initialize loads
 * the app configuration and builds the client only when it is enabled and validates; every later
 * call checks both IsEnabled and the client, so a failed or skipped Initialize makes them act as
 * if invoicing were off. CreateInvoiceFromAccumulateAsync reads game and product ids from an
 * Accumulate, loads their rows, spreads the recorded discounts over the lines, adds 10% VAT per
 * line and sends one invoice. Dispose drops the client; Initialize must run again before invoicing
 * works.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Helper class để integrate EasyInvoice vào ứng dụng
    /// Phân bổ discount theo Event Type
    /// </summary>
    public static class EasyInvoiceHelper
    {
        /// <summary>
        /// Null until Initialize succeeds and again after Dispose; every public call treats null as
        /// the disabled state.
        /// </summary>
        private static EasyInvoice _client;
        /// <summary>
        /// Set whenever loading succeeds, even when validation fails, so IsEnabled can report true
        /// while _client stays null.
        /// </summary>
        private static EasyInvoiceConfig _config;


        /// <summary>
        /// Khởi tạo EasyInvoice client
        /// </summary>
        public static void Initialize()
        {
            // Any exception here is only logged, which leaves _client null and the helper in its
            // disabled state instead of stopping the caller.
            try
            {
                _config = EasyInvoiceConfig.LoadFromAppConfig();

                // The client is built only when both checks pass; IsEnabled is tested first, so a
                // disabled config never has Validate called.
                if (_config.IsEnabled && _config.Validate())
                {
                    // A client from an earlier call is replaced without being disposed, so callers
                    // that re-initialize should call Dispose first.
                    _client = new EasyInvoice(
                        _config.ApiUrl,
                        _config.Username,
                        _config.Password,
                        _config.TaxCode
                    );

                    System.Diagnostics.Debug.WriteLine("[EasyInvoiceHelper] Initialized successfully");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("[EasyInvoiceHelper] Not enabled or invalid config");
                }
            }
            catch (Exception ex)
            {
                // _config may already hold the loaded values when the exception came from Validate
                // or the client constructor.
                System.Diagnostics.Debug.WriteLine("[EasyInvoiceHelper] Initialize error: " + ex.Message);
            }
        }

        /// <summary>
        /// Kiểm tra có được kích hoạt không
        /// </summary>
        public static bool IsEnabled()
        {
            // Returns false before Initialize has run or when loading threw before _config was
            // set; it reads only the config flag, not whether a client exists.
            return _config?.IsEnabled ?? false;
        }

        /// <summary>
        /// Phát hành hóa đơn điện tử từ Accumulate
        /// </summary>
        public static async Task<bool> CreateInvoiceFromAccumulateAsync(Accumulate accumulate)
        {
            try
            {
                // Returning true on the disabled path lets the caller carry on as if the invoice
                // had been issued.
                if (!IsEnabled() || _client == null)
                {
                    return true; // Không bắt lỗi nếu chưa bật
                }

                // The context lives for the whole method, including the awaited API call, because
                // the discount helper and the per-line table lookups still use it.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Lấy thông tin khách hàng
                    string customerName = "Bán cho người tiêu dùng";
                    // Phone, address, email and tax code fall back to empty strings;
                    // customerAddress is never filled from the customer row.
                    string customerPhone = "";
                    string customerAddress = "";

                    // Without a customer id, or when no row matches, the invoice goes to the
                    // default retail buyer name shown above.
                    if (accumulate.Id_Customer != null)
                    {
                        var customer = db.Customers.FirstOrDefault(c => c.Id == accumulate.Id_Customer.Value);
                        if (customer != null)
                        {
                            customerName = customer.Real_Name ?? "Bán cho người tiêu dùng";
                            customerPhone = customer.Number_Phone ?? "";
                        }
                    }

                    // Parse Game IDs và Product IDs
                    var gameIds = new List<int>();
                    var productIds = new List<int>();

                    // Only the text before the first ':' is read; inside it '/' separates game ids
                    // from product ids and ',' separates ids. For "12,15/8,9" this yields games
                    // [12, 15] and products [8, 9]; with no '/' every id counts as a game.
                    if (!string.IsNullOrEmpty(accumulate.Id_Game))
                    {
                        // Parse G_ID/P_ID format (vd: "12,15/8,9")
                        var parts = accumulate.Id_Game.Split(':');
                        
                        if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                        {
                            // Phần đầu: Game IDs
                            var gameAndProduct = parts[0].Split('/');
                            if (gameAndProduct.Length > 0 && !string.IsNullOrEmpty(gameAndProduct[0]))
                            {
                                // Blank and non-numeric entries are dropped silently, and repeated
                                // ids are kept, so "3,x,3" yields games [3, 3].
                                foreach (var id in gameAndProduct[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                {
                                    if (int.TryParse(id, out int gameId))
                                        gameIds.Add(gameId);
                                }
                            }
                            
                            // Phần sau: Product IDs
                            if (gameAndProduct.Length > 1 && !string.IsNullOrEmpty(gameAndProduct[1]))
                            {
                                // Ids before the '/' never reach this list, so a value such as
                                // "/8" gives products only and no games.
                                foreach (var id in gameAndProduct[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                {
                                    if (int.TryParse(id, out int prodId))
                                        productIds.Add(prodId);
                                }
                            }
                        }
                    }

                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Acc #{accumulate.Id}: {gameIds.Count} games, {productIds.Count} products");

                    // Lấy chi tiết games và products
                    var gameLookup = gameIds.Any() 
                        ? db.Game_Orders.Where(g => gameIds.Contains(g.Id)).ToDictionary(g => g.Id)
                        : new Dictionary<int, Game_Orders>();
                    
                    // Both lookups are keyed by row id, so ids with no matching row are simply
                    // missing here and are skipped later when the lines are built.
                    var productLookup = productIds.Any()
                        ? db.Ouput_Orders.Where(o => productIds.Contains(o.Id)).ToDictionary(o => o.Id)
                        : new Dictionary<int, Ouput_Orders>();

                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Loaded: {gameLookup.Count} games, {productLookup.Count} products");

                    // Tính tổng tiền TRƯỚC discount
                    decimal totalGameMoney = 0;
                    // These pre-discount totals are only logged; nothing below reads them.
                    decimal totalProductMoney = 0;
                    
                    // Each row is counted once, even when its id appears twice in the parsed list.
                    foreach (var game in gameLookup.Values)
                    {
                        totalGameMoney += game.Price_Game ?? 0;
                    }
                    
                    foreach (var product in productLookup.Values)
                    {
                        totalProductMoney += product.Product_Price ?? 0;
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Before discount - Game: {totalGameMoney:N0}đ, Product: {totalProductMoney:N0}đ");

                    // Phân bổ discount THEO LOGIC EVENT TYPE
                    var gameDiscountMap = new Dictionary<int, decimal>();
                    // The maps hold the discount amount per id; an id that is absent gets no
                    // discount when the lines are built.
                    var productDiscountMap = new Dictionary<int, decimal>();

                    // With an event id, games are always split evenly and products follow the
                    // event's type; without one, both are split evenly by the else branch.
                    if (accumulate.Id_Event != null)
                    {
                        var eventDiscount = db.Event_Discounts.FirstOrDefault(e => e.Id == accumulate.Id_Event.Value);
                        
                        // If the event row is missing, both maps stay empty and no line gets a
                        // discount, even when Discount or Discount_Product is set.
                        if (eventDiscount != null)
                        {
                            // A null Event_Type becomes 0, which falls to the even split in the
                            // default case of CalculateProductDiscountByEventType.
                            int eventType = eventDiscount.Event_Type ?? 0;
                            int totalDiscountGame = accumulate.Discount ?? 0;
                            int totalDiscountProduct = accumulate.Discount_Product ?? 0;
                            
                            System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event Type: {eventType}, Discount Game: {totalDiscountGame}, Discount Product: {totalDiscountProduct}");

                            // Phân bổ discount cho GAMES - chia đều, phần dư cho game đầu tiên
                            if (gameIds.Count > 0 && totalDiscountGame > 0)
                            {
                                // The divisor counts parsed ids, including any with no matching
                                // row, whose shares then appear on no line.
                                int discountPerGame = totalDiscountGame / gameIds.Count;
                                // The remainder goes to the first id so that the shares add up to
                                // the total: 1000 over 3 games gives 334, 333 and 333.
                                int remainder = totalDiscountGame % gameIds.Count;
                                
                                int idx = 0;
                                foreach (var gameId in gameIds)
                                {
                                    // If the first id repeats later in the list, the later entry
                                    // overwrites its share and the remainder is lost.
                                    int gameDiscount = discountPerGame + (idx == 0 ? remainder : 0);
                                    gameDiscountMap[gameId] = gameDiscount;
                                    idx++;
                                    
                                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Game #{gameId}: Discount = {gameDiscount}đ");
                                }
                            }

                            // ✅ Phân bổ discount cho PRODUCTS dựa vào EVENT TYPE
                            if (productIds.Count > 0 && totalDiscountProduct > 0)
                            {
                                // The helper writes into productDiscountMap and may leave some ids
                                // out of it, which then count as zero discount.
                                CalculateProductDiscountByEventType(
                                    eventType, 
                                    accumulate.Id_Event.Value, 
                                    productIds, 
                                    productLookup, 
                                    totalDiscountProduct,
                                    db,
                                    productDiscountMap);
                            }
                        }
                    }
                    else
                    {
                        // ✅ Không có event - chia đều discount
                        if (gameIds.Count > 0 && accumulate.Discount > 0)
                        {
                            // accumulate.Discount > 0 is false for null, so .Value here is only
                            // read when a value exists; the same holds for Discount_Product below.
                            int discountPerGame = accumulate.Discount.Value / gameIds.Count;
                            int remainder = accumulate.Discount.Value % gameIds.Count;
                            
                            int idx = 0;
                            foreach (var gameId in gameIds)
                            {
                                gameDiscountMap[gameId] = discountPerGame + (idx == 0 ? remainder : 0);
                                idx++;
                            }
                        }
                        
                        // Unlike the event branch, products here also get the remainder on the
                        // first id: 10 over 4 products gives 4, 2, 2 and 2.
                        if (productIds.Count > 0 && accumulate.Discount_Product > 0)
                        {
                            int discountPerProduct = accumulate.Discount_Product.Value / productIds.Count;
                            int remainder = accumulate.Discount_Product.Value % productIds.Count;
                            
                            int idx = 0;
                            foreach (var prodId in productIds)
                            {
                                productDiscountMap[prodId] = discountPerProduct + (idx == 0 ? remainder : 0);
                                idx++;
                            }
                        }
                    }

                    // Tạo invoice items với discount
                    var items = new List<InvoiceItem>();

                    // Hàng hóa/Dịch vụ chơi game
                    foreach (var gameId in gameIds)
                    {
                        // Ids without a loaded row are skipped, so the invoice can have fewer
                        // lines than the parsed list has ids.
                        if (!gameLookup.TryGetValue(gameId, out var game))
                            continue;
                        
                        // One table query runs for each game line; a missing table row or a null
                        // name falls back to the generic table label.
                        var table = db.Tables.FirstOrDefault(t => t.Id == game.Id_Table);
                        string tableName = table?.Vn_Table_Name ?? "Bàn";
                        
                        decimal gamePrice = game.Price_Game ?? 0;
                        decimal gameDiscount = gameDiscountMap.ContainsKey(gameId) ? gameDiscountMap[gameId] : 0;
                        // Discounts are used as given, so a share larger than the price would give
                        // a negative result without the clamp below.
                        decimal gamePriceAfterDiscount = gamePrice - gameDiscount;
                        
                        // Clamping keeps Total and VAT at zero or above; DiscountAmount still
                        // carries the full share, so it can exceed the price on such a line.
                        if (gamePriceAfterDiscount < 0) gamePriceAfterDiscount = 0;

                        // Tính VAT sau discount
                        decimal vatAmount = Math.Round(gamePriceAfterDiscount * 0.1m, 0);
                        // vatAmount is 10% of the discounted price, rounded to whole units with
                        // Math.Round's default midpoint rule; price 50,000 with discount 5,000
                        // gives 45,000, VAT 4,500 and amount 49,500.
                        decimal totalAmount = gamePriceAfterDiscount + vatAmount;

                        // The (decimal)(int) casts drop any fraction toward zero, and a value
                        // outside int range throws an OverflowException that the outer catch
                        // handles. Discount is a percentage that is not rounded: 5,000 off 50,000
                        // gives 10.
                        items.Add(new InvoiceItem
                        {
                            Code = "GAME-" + gameId,
                            Feature = 1,
                            ProdName = $"Dịch vụ chơi Billiards - {tableName}",
                            ProdUnit = "Giờ",
                            ProdQuantity = 1,
                            ProdPrice = (decimal)(int)gamePrice, // Giá gốc
                            Discount = gamePrice > 0 ? (gameDiscount * 100m / gamePrice) : 0, // % discount
                            DiscountAmount = (decimal)(int)gameDiscount, // Số tiền discount
                            Total = (decimal)(int)gamePriceAfterDiscount, // Sau discount
                            VATRate = 10m,
                            VATAmount = (decimal)(int)vatAmount,
                            Amount = (decimal)(int)totalAmount,
                            Extra = $"Discount: {gameDiscount:N0}đ"
                        });

                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Game #{gameId}: {gamePrice:N0}đ - {gameDiscount:N0}đ = {gamePriceAfterDiscount:N0}đ");
                    }

                    // Hàng hóa (Products)
                    foreach (var prodId in productIds)
                    {
                        // Product lines follow the same skip, clamp and VAT steps as game lines.
                        if (!productLookup.TryGetValue(prodId, out var product))
                            continue;
                        
                        // Product_Price is treated as the line's full pre-discount value, while
                        // Price_Unit is read separately as the unit price.
                        decimal productPrice = product.Product_Price ?? 0;
                        decimal productDiscount = productDiscountMap.ContainsKey(prodId) ? productDiscountMap[prodId] : 0;
                        decimal productPriceAfterDiscount = productPrice - productDiscount;
                        
                        if (productPriceAfterDiscount < 0) productPriceAfterDiscount = 0;

                        // Same 10% rounding as the game lines: 19,995 after discount gives
                        // 1,999.5, which rounds to 2,000 under the default to-even rule, so the
                        // amount is 21,995.
                        decimal vatAmount = Math.Round(productPriceAfterDiscount * 0.1m, 0);
                        decimal totalAmount = productPriceAfterDiscount + vatAmount;

                        // ProdPrice prefers Price_Unit and only falls back to the truncated line
                        // price when it is null; the quantity falls back to 1.
                        items.Add(new InvoiceItem
                        {
                            Code = "PROD-" + prodId,
                            Feature = 1,
                            ProdName = product.Product_Name ?? "Sản phẩm",
                            ProdUnit = "Cái",
                            ProdQuantity = product.Product_Quantity ?? 1,
                            ProdPrice = (decimal)(product.Price_Unit ?? (int)productPrice), // Giá gốc
                            Discount = productPrice > 0 ? (productDiscount * 100m / productPrice) : 0, // % discount
                            DiscountAmount = (decimal)(int)productDiscount, // Số tiền discount
                            Total = (decimal)(int)productPriceAfterDiscount, // Sau discount
                            VATRate = 10m,
                            VATAmount = (decimal)(int)vatAmount,
                            Amount = (decimal)(int)totalAmount,
                            Extra = $"Discount: {productDiscount:N0}đ"
                        });

                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Product #{prodId}: {productPrice:N0}đ - {productDiscount:N0}đ = {productPriceAfterDiscount:N0}đ");
                    }

                    // Returning true here skips the API call but still lets the caller continue,
                    // as on the disabled path.
                    if (items.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] No items found for Accumulate {accumulate.Id}");
                        return true;
                    }

                    // ✅ Tính tổng
                    decimal invoiceTotalBeforeTax = items.Sum(i => i.Total);
                    // Totals are summed from the already truncated line values, so they match the
                    // lines exactly; only the pre-tax total and the tax are sent, not the
                    // after-tax sum.
                    decimal invoiceTotalTax = items.Sum(i => i.VATAmount);
                    decimal invoiceTotalAfterTax = items.Sum(i => i.Amount);

                    // The integration key built next is "ACC" plus the accumulate id padded to 8
                    // digits, an underscore and the local time to the second, such as ACC00000042_
                    // followed by 14 digits; two calls for the same accumulate in the same second
                    // get the same key.
                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Invoice Total: {invoiceTotalBeforeTax:N0}đ + {invoiceTotalTax:N0}đ (VAT) = {invoiceTotalAfterTax:N0}đ");

                    // Tạo ikey unique (Accumulate ID + timestamp)
                    string ikey = $"ACC{accumulate.Id:D8}_{DateTime.Now:yyyyMMddHHmmss}";

                    // Gọi API tạo hóa đơn
                    var response = await _client.CreateInvoiceFromOrderAsync(
                        ikey: ikey,
                        customerName: customerName,
                        customerEmail: "",
                        customerAddress: customerAddress,
                        customerPhone: customerPhone,
                        customerTaxCode: "",
                        items: items,
                        totalAmount: invoiceTotalBeforeTax,
                        taxAmount: invoiceTotalTax,
                        pattern: _config.Pattern ?? "", // Lấy từ config
                        serial: _config.Serial ?? "", // Lấy từ config
                        paymentMethod: "TM" // Tiền mặt
                    );

                    // On success the method returns true whether or not a number came back; on
                    // failure the cashier decides.
                    if (response.Success)
                    {
                        string invoiceNo = "";
                        // The response maps integration keys to invoice numbers, so the number is
                        // looked up by the key just sent; when absent it is shown as empty.
                        if (response.Data?.KeyInvoiceNo != null && response.Data.KeyInvoiceNo.ContainsKey(ikey))
                        {
                            invoiceNo = response.Data.KeyInvoiceNo[ikey];
                        }

                        System.Diagnostics.Debug.WriteLine("[EasyInvoice] ✅ Invoice created successfully:");
                        System.Diagnostics.Debug.WriteLine("  - Ikey: " + ikey);
                        System.Diagnostics.Debug.WriteLine("  - InvoiceNo: " + invoiceNo);
                        System.Diagnostics.Debug.WriteLine($"  - Total: {invoiceTotalAfterTax:N0}đ");

                        // The confirmation dialog is shown only when this config flag is set; no
                        // email is sent from this code.
                        if (_config.SendEmailToCustomer)
                        {
                            System.Windows.MessageBox.Show(
                                $"✅ Hóa đơn điện tử đã được tạo thành công!\n\nSố hóa đơn: {invoiceNo}\nMã tích hợp: {ikey}\n" +
                                $"Tổng tiền: {invoiceTotalAfterTax:N0}đ",
                                "Thông báo",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Information);
                        }

                        return true;
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("[EasyInvoice] ❌ Create invoice failed:");
                        System.Diagnostics.Debug.WriteLine("  - Status: " + response.Status);
                        System.Diagnostics.Debug.WriteLine("  - Message: " + response.Message);
                        System.Diagnostics.Debug.WriteLine("  - ErrorCode: " + response.ErrorCode);

                        // The per-key message from the response, when there is one, is appended to
                        // the general message.
                        string errorDetails = response.Message;
                        if (response.Data?.KeyInvoiceMsg != null && response.Data.KeyInvoiceMsg.ContainsKey(ikey))
                        {
                            errorDetails += "\n\nChi tiết: " + response.Data.KeyInvoiceMsg[ikey];
                        }

                        // The dialog asks whether to continue; answering No returns false so the
                        // caller can stop the sale.
                        var result = System.Windows.MessageBox.Show(
                            "❌ Lỗi phát hành hóa đơn điện tử:\n" + errorDetails + "\n\nBạn có muốn tiếp tục không?",
                            "Cảnh báo",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);

                        // Closing the dialog any other way than Yes also yields false.
                        return result == System.Windows.MessageBoxResult.Yes;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the database, the API call or the casts ends here, and the
                // user again chooses whether to continue.
                System.Diagnostics.Debug.WriteLine("[EasyInvoice] ❌ CreateInvoiceFromAccumulate error: " + ex.Message);
                System.Diagnostics.Debug.WriteLine("Stack trace: " + ex.StackTrace);

                // This dialog shows only the exception message; the stack trace is written to the
                // debug output alone.
                var result = System.Windows.MessageBox.Show(
                    "Lỗi hệ thống hóa đơn điện tử:\n" + ex.Message + "\n\nBạn có muốn tiếp tục không?",
                    "Lỗi",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Error);

                return result == System.Windows.MessageBoxResult.Yes;
            }
        }

        /// <summary>
        /// Tính discount cho product dựa vào Event Type
        /// </summary>
        private static void CalculateProductDiscountByEventType(
            int eventType,
            int eventId,
            List<int> productIds,
            Dictionary<int, Ouput_Orders> productLookup,
            int totalDiscountProduct,
            BilliardsDatabaseEntities db,
            Dictionary<int, decimal> resultMap)
        {
            try
            {
                // Each branch fills resultMap for the given products; types 10 and 11 set only
                // products that match a rule, and every other branch sets each id.
                switch (eventType)
                {
                    // These three types share an even split without a remainder, so 1000 over 3
                    // products gives 333 each and 999 in total.
                    case 6: // Mua X Sản Phẩm Tặng Y Sản Phẩm
                    case 7: // Mua X Sản Phẩm Tặng Y Phút Chơi
                    case 9: // Mua 1 Tắt Cả (Giảm Giá 1 Sản Phẩm Cố Định)
                    {
                        // ✅ Chia đều discount cho TẤT CẢ products
                        int productCount = productIds.Count;
                        // productCount is always above zero here because the caller checks it, but
                        // the guard keeps the division safe if that changes.
                        int discountPerProduct = productCount > 0 ? totalDiscountProduct / productCount : 0;
                        
                        foreach (var productId in productIds)
                        {
                            resultMap[productId] = discountPerProduct;
                        }
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event {eventType}: Chia đều {discountPerProduct}đ mỗi sản phẩm");
                        break;
                    }

                    // The whole product discount goes to one line, chosen by Price_Unit rather
                    // than by the line's Product_Price.
                    case 8: // Sản Phẩm Cố Định Đặc Biệt Được Giảm Giá
                    {
                        // ✅ Tìm product đắt nhất để gán discount
                        int expensiveProductId = 0;
                        // Starting at 0 means a product is chosen only if its Price_Unit is above
                        // zero; strict > keeps the first of several equal prices.
                        int maxPrice = 0;
                        
                        foreach (var productId in productIds)
                        {
                            if (productLookup.ContainsKey(productId))
                            {
                                var product = productLookup[productId];
                                int price = product.Price_Unit ?? 0;
                                // If no product has a positive Price_Unit, expensiveProductId
                                // stays 0 and every listed id gets 0 unless one of them is 0.
                                if (price > maxPrice)
                                {
                                    maxPrice = price;
                                    expensiveProductId = productId;
                                }
                            }
                        }
                        
                        // Gán toàn bộ discount cho product đắt nhất
                        foreach (var productId in productIds)
                        {
                            // The chosen product gets the full amount even if it exceeds that
                            // line's price; the later clamp then sets its total to zero.
                            resultMap[productId] = (productId == expensiveProductId) ? totalDiscountProduct : 0;
                        }
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event 8: Giảm {totalDiscountProduct}đ cho product đắt nhất #{expensiveProductId}");
                        break;
                    }

                    // These two types ignore totalDiscountProduct and compute each discount as
                    // free quantity times Price_Unit from the event's combo rules.
                    case 10: // Học Sinh - Sinh Viên Giảm Giá (Mua X Tặng Y)
                    case 11: // Học Sinh - Sinh Viên Giảm Giá (Mua X Tặng %)
                    {
                        // ✅ Parse Detail_Event_Combos để tìm products được giảm
                        var dbEventCombos = db.Detail_Event_Combos
                            .Where(d => d.Id_Event == eventId)
                            .ToList();
                        
                        // With no rules the map stays empty and every product line is sent without
                        // a discount.
                        if (!dbEventCombos.Any())
                        {
                            System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event {eventType}: No Detail_Event_Combos found");
                            break;
                        }

                        // Số lượng đã giảm theo từng rule
                        var discountLeft = new Dictionary<string, int>();
                        
                        // A rule with categories is handled first; only a rule whose Id_Categorys
                        // is empty reaches the Id_Staff branch.
                        foreach (var dbEventCombo in dbEventCombos)
                        {
                            // discountLeft is keyed by the raw Id_Categorys text, so rules with
                            // identical category lists share one counter while each keeps its own
                            // Quantity_Free limit.
                            if (!string.IsNullOrEmpty(dbEventCombo.Id_Categorys))
                            {
                                // Key để track số lượng đã phân bổ cho rule này
                                string categoryKey = dbEventCombo.Id_Categorys;
                                
                                // Rules that give nothing free are skipped before their counter is
                                // created.
                                if (dbEventCombo.Quantity_Free == null || dbEventCombo.Quantity_Free == 0)
                                {
                                    continue;
                                }
                                
                                // Convert.ToInt32 throws on a value outside int range, which sends
                                // the whole method to the even split in the catch.
                                int freeQty = Convert.ToInt32(dbEventCombo.Quantity_Free);
                                
                                // ✅ Khởi tạo counter CHỈ 1 LẦN cho mỗi category
                                if (!discountLeft.ContainsKey(categoryKey))
                                {
                                    // The counter starts at zero only the first time the key is
                                    // seen; later rules with the same key resume from the quantity
                                    // already given.
                                    discountLeft[categoryKey] = 0;
                                }
                                
                                // Tìm products thuộc category này (sắp xếp theo giá cao → thấp)
                                var categoryIds = dbEventCombo.Id_Categorys.Split(',');
                                // Category ids come from a plain comma split with no trimming, so
                                // an entry such as " 2" does not match category 2.
                                var productsInCategory = new List<(int Id, Ouput_Orders Product, int CategoryId)>();
                                
                                foreach (var productId in productIds)
                                {
                                    if (!productLookup.ContainsKey(productId))
                                        continue;
                                    
                                    var product = productLookup[productId];
                                    // One category lookup runs for each product and rule; products
                                    // whose category row is missing are left out.
                                    var dbProduct = db.Product_Categorys
                                        .AsNoTracking()
                                        .FirstOrDefault(p => p.Id == product.Id_Product);
                                    
                                    if (dbProduct == null)
                                        continue;
                                    
                                    // Kiểm tra xem product có thuộc category này không
                                    if (categoryIds.Contains(dbProduct.Category_Id.ToString()))
                                    {
                                        // The match compares Category_Id as text, and a null
                                        // Category_Id becomes an empty string that matches only an
                                        // empty entry in the list.
                                        productsInCategory.Add((productId, product, dbProduct.Category_Id ?? 0));
                                    }
                                }
                                
                                // A rule whose categories match no product leaves resultMap
                                // unchanged for every id.
                                if (productsInCategory.Count == 0)
                                    continue;
                                
                                // ✅ Sắp xếp products theo giá giảm dần (đắt nhất trước)
                                var sortedProducts = productsInCategory
                                    .OrderByDescending(x => x.Product.Price_Unit)
                                    .ToList();
                                
                                // Phân bổ discount từng product cho đến khi đủ Quantity_Free VÀ KHÔNG VƯỢT
                                int currentFreeQty = discountLeft[categoryKey];
                                
                                // Products are taken from the highest Price_Unit down, so the free
                                // quantity goes to the dearest items first.
                                foreach (var item in sortedProducts)
                                {
                                    // ✅ CHỈ giảm giá nếu chưa đủ Quantity_Free
                                    if (currentFreeQty >= freeQty)
                                    {
                                        break; // Dừng hoàn toàn, không giảm giá thêm
                                    }
                                    
                                    // Each product line gives up to its own quantity; with
                                    // Quantity_Free 2, line A (qty 1, 30,000) gets 30,000 and line
                                    // B (qty 3, 20,000) gets 1 × 20,000, after which the loop
                                    // stops.
                                    int productQty = item.Product.Product_Quantity ?? 1;
                                    
                                    // ✅ Tính số lượng sẽ được giảm (KHÔNG VƯỢT quá Quantity_Free)
                                    int qtyToDiscount = Math.Min(productQty, freeQty - currentFreeQty);
                                    
                                    // ✅ Giảm giá TOÀN BỘ giá tiền của lượng product đó
                                    int productDiscountAmount = qtyToDiscount * (item.Product.Price_Unit ?? 0);
                                    
                                    // Lưu discount
                                    if (resultMap.ContainsKey(item.Id))
                                        resultMap[item.Id] += productDiscountAmount;
                                    else
                                        resultMap[item.Id] = productDiscountAmount;
                                    
                                    // Cập nhật số lượng đã giảm cho rule này
                                    currentFreeQty += qtyToDiscount;
                                    // Storing the running count lets a later rule with the same
                                    // category text stop sooner or give nothing.
                                    discountLeft[categoryKey] = currentFreeQty;
                                    
                                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event {eventType}: Product #{item.Id} discount = {productDiscountAmount}đ");
                                }
                            }
                            // Product cụ thể (Id_Staff chứa productId)
                            else if (dbEventCombo.Id_Staff != null)
                            {
                                // The rule's Id_Staff value is compared with each line's
                                // Id_Product to find matching lines.
                                var specificProductId = dbEventCombo.Id_Staff.Value;
                                
                                // As in the category branch, a rule with no free quantity changes
                                // nothing.
                                if (dbEventCombo.Quantity_Free == null || dbEventCombo.Quantity_Free == 0)
                                {
                                    continue;
                                }
                                
                                int freeQty = Convert.ToInt32(dbEventCombo.Quantity_Free);
                                // This counter is local to the rule, so two rules naming the same
                                // product each give their full Quantity_Free.
                                int currentFreeQty = 0;
                                
                                // ✅ Tìm products match với specificProductId (sắp xếp theo giá cao → thấp)
                                var matchingProducts = productIds
                                    .Where(pid => productLookup.ContainsKey(pid) && productLookup[pid].Id_Product == specificProductId)
                                    .OrderByDescending(pid => productLookup[pid].Price_Unit)
                                    .ToList();
                                
                                // Matches are ordered by Price_Unit, highest first, so the free
                                // quantity goes to the dearest lines.
                                foreach (var productId in matchingProducts)
                                {
                                    if (currentFreeQty >= freeQty)
                                    {
                                        break; // Dừng hoàn toàn, không giảm giá thêm
                                    }
                                    
                                    var product = productLookup[productId];
                                    int productQty = product.Product_Quantity ?? 1;
                                    
                                    // ✅ Tính số lượng sẽ được giảm (KHÔNG VƯỢT quá Quantity_Free)
                                    int qtyToDiscount = Math.Min(productQty, freeQty - currentFreeQty);
                                    
                                    // ✅ Giảm giá TOÀN BỘ giá tiền của lượng product đó
                                    int productDiscountAmount = qtyToDiscount * (product.Price_Unit ?? 0);
                                    
                                    // Amounts add to any discount an earlier rule already gave the
                                    // same line, so one line can collect discounts from several
                                    // rules.
                                    if (resultMap.ContainsKey(productId))
                                        resultMap[productId] += productDiscountAmount;
                                    else
                                        resultMap[productId] = productDiscountAmount;
                                    
                                    // Once the running count reaches Quantity_Free the next pass
                                    // breaks out of the loop.
                                    currentFreeQty += qtyToDiscount;
                                    System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event {eventType}: Specific Product #{productId} discount = {productDiscountAmount}đ");
                                }
                            }
                        }
                        break;
                    }

                    // Types without a branch of their own, including 0 for a null Event_Type, use
                    // the same even split without a remainder as types 6, 7 and 9.
                    default:
                    {
                        // Mặc định: chia đều
                        int productCount = productIds.Count;
                        // Example: 500 over 2 products gives 250 each.
                        int discountPerProduct = productCount > 0 ? totalDiscountProduct / productCount : 0;
                        
                        foreach (var productId in productIds)
                        {
                            resultMap[productId] = discountPerProduct;
                        }
                        System.Diagnostics.Debug.WriteLine($"[EasyInvoice] Event {eventType}: Default - chia đều {discountPerProduct}đ");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Amounts written before the exception are overwritten here, since every id is set
                // again.
                System.Diagnostics.Debug.WriteLine($"[EasyInvoice] CalculateProductDiscountByEventType error: {ex.Message}");
                
                // Khi lỗi: chia đều
                int productCount = productIds.Count;
                // The fallback even split also drops the remainder, like the default case.
                int discountPerProduct = productCount > 0 ? totalDiscountProduct / productCount : 0;
                
                foreach (var productId in productIds)
                {
                    resultMap[productId] = discountPerProduct;
                }
            }
        }

        /// <summary>
        /// Lấy danh sách hóa đơn trong tháng hiện tại
        /// </summary>
        public static async Task<List<EasyInvoiceInfo>> GetCurrentMonthInvoicesAsync()
        {
            try
            {
                // Disabled or uninitialized helpers return an empty list instead of throwing, so
                // callers cannot tell this apart from a month with no invoices.
                if (!IsEnabled() || _client == null)
                    return new List<EasyInvoiceInfo>();

                // The range runs from the first of the current month to today, both written as
                // day/month/year strings.
                var fromDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("dd/MM/yyyy");
                var toDate = DateTime.Now.ToString("dd/MM/yyyy");

                // Only the first page of up to 100 invoices is requested, so invoices beyond that
                // are not returned.
                var response = await _client.GetInvoiceByDateRangeAsync(
                    fromDate: fromDate,
                    toDate: toDate,
                    pattern: _config.Pattern ?? "",
                    page: 1,
                    pageSize: 100,
                    option: 0
                );

                // A failed response or a missing invoice list gives an empty list, just like an
                // exception.
                if (response.Success && response.Data?.Invoices != null)
                {
                    return response.Data.Invoices;
                }

                return new List<EasyInvoiceInfo>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[EasyInvoiceHelper] GetCurrentMonthInvoices error: " + ex.Message);
                return new List<EasyInvoiceInfo>();
            }
        }

        /// <summary>
        /// Test kết nối API
        /// </summary>
        public static async Task<bool> TestConnectionAsync()
        {
            try
            {
                // Unlike the other calls, the disabled path here tells the user, because the test
                // is started on purpose.
                if (!IsEnabled() || _client == null)
                {
                    System.Windows.MessageBox.Show(
                        "Hóa đơn điện tử chưa được kích hoạt hoặc cấu hình không hợp lệ!",
                        "Thông báo",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // Lấy hóa đơn 7 ngày gần nhất (test API)
                var fromDate = DateTime.Now.AddDays(-7).ToString("dd/MM/yyyy");
                // The test queries the last seven days; a successful reply counts as a working
                // connection even when it lists no invoices.
                var toDate = DateTime.Now.ToString("dd/MM/yyyy");

                // A page size of 10 caps the count shown in the success dialog at 10.
                var response = await _client.GetInvoiceByDateRangeAsync(
                    fromDate: fromDate,
                    toDate: toDate,
                    pattern: _config.Pattern ?? "",
                    page: 1,
                    pageSize: 10,
                    option: 0
                );

                // Success here means only that the API accepted the request; the count falls back
                // to 0 when the data or its list is null.
                if (response.Success)
                {
                    int invoiceCount = response.Data?.Invoices?.Count ?? 0;
                    System.Windows.MessageBox.Show(
                        "✅ Kết nối thành công!\n\n" +
                        $"API URL: {_config.ApiUrl}\n" +
                        $"Mã số thuế: {_config.TaxCode}\n" +
                        $"Số hóa đơn 7 ngày qua: {invoiceCount}",
                        "Test kết nối",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return true;
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "❌ Kết nối thất bại!\n\n" +
                        $"Lỗi: {response.Message}\n" +
                        $"Mã lỗi: {response.ErrorCode}\n\n" +
                        "Vui lòng kiểm tra:\n" +
                        "- URL API\n" +
                        "- Username/Password\n" +
                        "- Mã số thuế\n" +
                        "- Kết nối Internet",
                        "Test kết nối",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Lỗi test kết nối:\n" + ex.Message,
                    "Lỗi",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Hiển thị hướng dẫn cấu hình
        /// </summary>
        public static void ShowConfigWindow()
        {
            try
            {
                // The dialog only lists the configuration keys; nothing is read or changed, and
                // new values take effect only after Initialize runs again.
                System.Windows.MessageBox.Show(
                    "Vui lòng cấu hình trong file App.config\n\n" +
                    "Các key cần cấu hình:\n" +
                    "- EasyInvoice_ApiUrl (ví dụ: https://api.easyinvoice.vn)\n" +
                    "- EasyInvoice_Username\n" +
                    "- EasyInvoice_Password\n" +
                    "- EasyInvoice_TaxCode\n" +
                    "- EasyInvoice_Pattern (Ký hiệu hóa đơn, VD: 1C25TTT)\n" +
                    "- EasyInvoice_Serial (để trống nếu dùng TT78)\n" +
                    "- EasyInvoice_IsEnabled (true/false)\n\n" +
                    "Sau khi chỉnh sửa, khởi động lại ứng dụng.",
                    "Cấu hình EasyInvoice",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[EasyInvoiceHelper] ShowConfigWindow error: " + ex.Message);
            }
        }

        public static void Dispose()
        {
            // _config is kept, so IsEnabled may still return true afterwards; the _client null
            // checks in every call keep them on the disabled path.
            _client?.Dispose();
            // Clearing the field lets a later Initialize build a fresh client.
            _client = null;
        }
    }
}
