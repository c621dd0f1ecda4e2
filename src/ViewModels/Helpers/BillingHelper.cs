/*
 * Computes a bill's amounts: game money, product money, per-line product prices, service fees, VAT
 * and the final total. Rows flagged Is_Payment are left out of all pricing and sums, and
 * Is_Product splits game rows from product rows. ReloadProductPricesIfNeeded rewrites product rows
 * in place, so it must run before those rows are summed or taxed. CalculateTaxAndServiceFee builds
 * a BillInput with per-product VAT rates for BillCalculator.Compute. CalculateFinalTotal then
 * combines the results under a rounding mode read from the app config.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;

namespace Lorrovan.ViewModels.Helpers
{
    /// <summary>
    /// Helper class cho tính toán thuế và phí
    /// </summary>
    public static class BillingHelper
    {
        /// <summary>
        /// Rounds to a multiple of 1,000 and reloads the config on every call. Ceiling mode adds
        /// 999 before the truncating division, so 1,200 becomes 2,000 and 0 stays 0. Normal mode
        /// rounds halves away from zero, so 1,499 becomes 1,000 and 1,500 becomes 2,000.
        /// </summary>
        public static int RoundUpToThousand(int number)
        {
            AppConfig config = ConfigManager.LoadConfig();

            // Only an exact true selects ceiling mode; any other value falls through to standard
            // rounding.
            if (config.roudUpOver1Cents == true)
            {
                // Giá LÀM TRÒN LÊN: Từ 1-999 → thành 1,000
                return ((number + 999) / 1000) * 1000;
            }
            else
            {
                // Giá BÌNH THƯỜNG: Làm tròn theo chuẩn (0-499 thì giảm, 500-999 thì tăng)
                return (int)(Math.Round((double)number / 1000, MidpointRounding.AwayFromZero) * 1000);
            }
        }

        /// <summary>
        /// Tính tiền thuê bàn (Game)
        /// </summary>
        public static int CalculateGameMoney(IEnumerable<Game_And_Product_Orders> items)
        {
            // Each row is rounded separately before summing. In ceiling mode, rows of 1,200 and
            // 1,300 give 4,000 rather than 3,000. A null Total_Price counts as 0.
            int gameMoney = items
                .Where(i => !i.Is_Payment && !i.Is_Product)
                .Sum(i => RoundUpToThousand(i.Total_Price ?? 0));


            return gameMoney;
        }

        /// <summary>
        /// Tính tiền sản phẩm
        /// </summary>
        public static int CalculateProductMoney(IEnumerable<Game_And_Product_Orders> items)
        {
            // Product rows are summed unrounded, with a null total counted as 0.
            return items
                .Where(i => !i.Is_Payment && i.Is_Product)
                .Sum(i => i.Total_Price ?? 0);
        }

        /// <summary>
        /// Reload giá sản phẩm từ database theo Event 13 (Giá đặc biệt)
        /// Gọi hàm này TRƯỚC KHI in hóa đơn
        /// </summary>
        /// <param name="items">Danh sách hóa đơn</param>
        /// <param name="eventDiscount">Event discount đang active (có thể null)</param>
        /// <returns>True nếu có reload giá, False nếu không</returns>
        public static bool ReloadProductPricesIfNeeded(IEnumerable<Game_And_Product_Orders> items, Event_Discounts eventDiscount)
        {
            try
            {
                // A new context is used only to read current prices; rows change in memory and
                // nothing here saves them.
                using (var db = new BilliardsDatabaseEntities())
                {
                    int reloadedCount = 0;

                    // Lọc chỉ sản phẩm (không phải giờ chơi, không phải payment)
                    var productItems = items.Where(i => i.Is_Product && !i.Is_Payment);

                    foreach (var item in productItems)
                    {
                        // A row without an order item yields no id and is skipped, so
                        // Output_Order_Item is non-null for the rest of the loop body.
                        int? productId = item.Output_Order_Item?.Id_Product;
                        if (!productId.HasValue) continue;

                        // Lấy giá hiện tại từ DB
                        var product = db.Product_Categorys.FirstOrDefault(p => p.Id == productId.Value);
                        // Each row runs its own query; a product id not found in the table leaves
                        // that row's prices unchanged and uncounted.
                        if (product == null)
                        {
                            Debug.WriteLine($"  [Product {productId}] Không có Special_Price → Giữ nguyên");
                            continue;
                        }

                        // ✅ KIỂM TRA EVENT ĐẶC BIỆT (Type 13 - Giá đặc biệt)
                        if (eventDiscount?.Event_Type == 13 && eventDiscount?.Is_Special == 1 && product.Special_Price.HasValue)
                        {
                            // ✅ GÁN SpecialPrice
                            int specialPrice = product.Special_Price.Value;
                            // Reached only for Event_Type 13 with Is_Special 1 and a product that
                            // has a special price; a null event fails the test. A null quantity
                            // counts as 1, so a special price of 15,000 with quantity 3 gives
                            // 45,000.
                            int quantity = item.Output_Order_Item.Product_Quantity ?? 1;
                            int newTotalPrice = specialPrice * quantity;

                            // The order item and the displayed row receive the same unit and
                            // total, so later sums over Total_Price use the new price.
                            item.Output_Order_Item.Price_Unit = specialPrice;
                            item.Output_Order_Item.Product_Price = newTotalPrice;

                            // Cập nhật hiển thị
                            item.Price_Per_Unit = specialPrice;
                            item.Total_Price = newTotalPrice;

                            reloadedCount++;
                        }
                        else
                        {
                            // Không có event hoặc sự kiện khác → Dùng giá bình thường

                            // ✅ GÁN GIÁ BÌNH THƯỜNG
                            int normalPrice = product.Price_Ouput.Value;
                            // A null Price_Ouput throws here and lands in the catch, which returns
                            // false; rows updated before that point keep their new prices.
                            int quantity = item.Output_Order_Item.Product_Quantity ?? 1;
                            int newTotalPrice = normalPrice * quantity;

                            item.Output_Order_Item.Price_Unit = normalPrice;
                            item.Output_Order_Item.Product_Price = newTotalPrice;

                            // Cập nhật hiển thị
                            item.Price_Per_Unit = normalPrice;
                            item.Total_Price = newTotalPrice;

                            // Every row that reaches either branch is counted, so the method
                            // returns true whenever any product was found, even if its price did
                            // not change.
                            reloadedCount++;
                        }
                    }

                    // The denominator counts all Is_Product rows, including payment rows that the
                    // loop skips.
                    Debug.WriteLine($"  ✅ Đã reload {reloadedCount}/{items.Count(i => i.Is_Product)} sản phẩm");
                    Debug.WriteLine("════════════════════════════════════════");

                    return reloadedCount > 0;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and shown in a WPF message box, and the caller only sees
                // false.
                Debug.WriteLine("[ReloadProductPrices ERROR] " + ex.Message);

                System.Windows.MessageBox.Show(
                    "Lỗi reload giá sản phẩm: " + ex.Message,
                    "Lỗi",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// Tính tax và phí dịch vụ.
        /// </summary>
        public static TaxAndFeeResult CalculateTaxAndServiceFee(
            int gameMoney,
            int productMoney,
            int discountGame,
            int discountProduct,
            TaxAndFeeConfig config,
            IEnumerable<Game_And_Product_Orders> productItems = null,
            IDictionary<int, int> productLineDiscounts = null,
            int upPriceGame = 0,
            int upPriceProduct = 0)
        {
            // RoundUp passes the engine the same config-driven thousand rounding used in this
            // class.
            var input = new BillInput
            {
                GameMoney = gameMoney,
                GameDiscount = discountGame,
                GameUpPrice = upPriceGame,
                TaxGamePercent = config.TaxGamePercent,
                ServiceFeeGamePercent = config.ServiceFeeGamePercent,
                ServiceFeeProductPercent = config.ServiceFeeProductPercent,
                RoundUp = RoundUpToThousand,
            };

            // A null productItems is treated as empty, which leads to the single-line fallback
            // below.
            var products = (productItems ?? Enumerable.Empty<Game_And_Product_Orders>())
                .Where(p => p.Is_Product && !p.Is_Payment)
                .ToList();

            if (products.Count > 0)
            {
                var grosses = products.Select(p => p.Total_Price ?? 0).ToList();
                // Discounts are looked up by the order row's Id, not the product id. Missing rows
                // get 0, and a null dictionary is passed on as null. This list and grosses,
                // resolvedDiscounts and lineUps are index-aligned with products.
                var lineDiscounts = productLineDiscounts == null
                    ? null
                    : products.Select(p => productLineDiscounts.TryGetValue(p.Id, out var d) ? d : 0).ToList();
                var resolvedDiscounts = BillAllocator.ResolveLineDiscounts(grosses, lineDiscounts, discountProduct);

                // The product surcharge is clamped at 0 and passed with the grosses and an
                // int.MaxValue entry for every line.
                var lineUps = BillAllocator.Allocate(
                    Math.Max(0, upPriceProduct),
                    grosses,
                    grosses.Select(_ => int.MaxValue).ToList());

                var productIds = products.Where(p => p.Output_Order_Item != null && p.Output_Order_Item.Id_Product.HasValue)
                                         .Select(p => p.Output_Order_Item.Id_Product.Value)
                                         .Distinct()
                                         .ToList();

                var vatByProductId = new Dictionary<int, int?>();
                // If the query fails, the error is only logged and the dictionary stays empty, so
                // every line uses config.TaxProductPercent.
                try
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var rows = db.Product_Categorys.AsNoTracking()
                            .Where(pc => productIds.Contains(pc.Id))
                            .Select(pc => new { pc.Id, pc.VAT_Product })
                            .ToList();
                        // A null VAT_Product maps to null and falls back to the config rate. An
                        // explicit 0 overrides it and turns VAT off for that line.
                        foreach (var r in rows)
                            vatByProductId[r.Id] = r.VAT_Product.HasValue ? Convert.ToInt32(r.VAT_Product.Value) : (int?)null;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[CalculateTaxAndServiceFee] Lỗi query VAT: " + ex.Message);
                }

                for (int i = 0; i < products.Count; i++)
                {
                    var orderItem = products[i].Output_Order_Item;
                    int productId = orderItem?.Id_Product ?? 0;
                    int vat = config.TaxProductPercent;
                    if (vatByProductId.TryGetValue(productId, out var perProduct) && perProduct.HasValue)
                        vat = perProduct.Value;

                    // HasVat follows the resolved rate, so a zero rate marks the line as untaxed.
                    input.ProductLines.Add(new BillLineInput
                    {
                        Key = products[i].Id,
                        ProductId = productId,
                        Gross = grosses[i],
                        Discount = resolvedDiscounts[i],
                        UpPrice = lineUps[i],
                        VatRate = vat,
                        HasVat = vat > 0,
                    });
                }
            }
            else if (productMoney > 0)
            {
                // When there are no item rows, a positive productMoney becomes one line keyed 0,
                // with its discount capped at the gross: 50,000 with a 70,000 discount uses
                // 50,000. If productMoney is 0 or less, no product line is added.
                input.ProductLines.Add(new BillLineInput
                {
                    Key = 0,
                    Gross = productMoney,
                    Discount = Math.Min(discountProduct, productMoney),
                    UpPrice = Math.Max(0, upPriceProduct),
                    VatRate = config.TaxProductPercent,
                    HasVat = config.TaxProductPercent > 0,
                });
            }

            var result = BillCalculator.Compute(input);

            Debug.WriteLine(
                $"[CALC BILL] Game={gameMoney:N0} -{discountGame:N0} +{upPriceGame:N0} | " +
                $"PhíGame={result.ServiceFeeGame:N0} VATGame={result.TaxGame:N0} | " +
                $"Đồ={productMoney:N0} -{discountProduct:N0} +{upPriceProduct:N0} | " +
                $"PhíĐồ={result.ServiceFeeProduct:N0} VATĐồ={result.TaxProduct:N0}");

            // Total_Up_Price_Game and Total_Up_Price_Product carry the service fees. The
            // surcharges go into UpPriceGame and UpPriceProduct, clamped at 0.
            return new TaxAndFeeResult
            {
                ServiceFeeGame = result.ServiceFeeGame,
                ServiceFeeProduct = result.ServiceFeeProduct,
                TotalServiceFee = result.TotalServiceFee,
                Total_Up_Price_Game = result.ServiceFeeGame,
                Total_Up_Price_Product = result.ServiceFeeProduct,
                TaxGame = result.TaxGame,
                TaxProduct = result.TaxProduct,
                TotalTax = result.TotalTax,
                UpPriceGame = Math.Max(0, upPriceGame),
                UpPriceProduct = Math.Max(0, upPriceProduct),
                GameTaxable = result.GameTaxable,
                ProductLines = result.ProductLines,
            };
        }

        /// <summary>
        /// Tính tổng thanh toán cuối cùng (giữ nguyên logic làm tròn gốc).
        /// </summary>
        public static int CalculateFinalTotal(
            int gameMoney,
            int productMoney,
            int discount,
            int discountProduct,
            int totalServiceFee,
            int totalTax)
        {
            int amountBeforeTax = gameMoney + productMoney - discount - discountProduct + totalServiceFee;

            AppConfig appConfig = ConfigManager.LoadConfig();

            // Ceiling mode example with 123,400 before tax and 9,872 tax: when true, the result is
            // 124,000 + 9,872 = 133,872, leaving the tax unrounded. Otherwise the sum of 133,272
            // rounds to 134,000.
            if (appConfig.isTotalMoneyNotRound == true)
            {
                return RoundUpToThousand(amountBeforeTax) + totalTax;
            }
            else
            {
                // The sum is floored at 0 before rounding, so discounts larger than the bill yield
                // 0.
                return RoundUpToThousand(Math.Max(0, amountBeforeTax + totalTax));
            }
        }
    }
}
