/*
 * Recalculates game and product prices at a flat event rate. Each game is re-priced from its
 * stored start and end times at the event's hourly price, and each product line with a positive
 * Special_Price is re-priced at that price times its quantity. Both passes reload the orders
 * through a new BilliardsDatabaseEntities context rather than reading prices from the selected
 * items. The rounded new totals become GameMoney and ProductMoney, and their differences from the
 * rounded original totals become either an increase or a discount. Product reductions are split
 * across lines with BillAllocator, and points are then computed on game money.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.EventDiscountStrategies;
using System;
using System.Linq;
using System.Data.Entity;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Event Type 13 - Đồng Giá Game và Product Theo Giờ
    /// </summary>
    public class EventType13Strategy : IEventDiscountStrategy
    {
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();

            // Lấy giá mới từ Discount_Game (đơn vị: đồng/giờ)
            int newPricePerHour = context.EventDiscount.Discount_Game.GetValueOrDefault();
            // A missing or zero Discount_Game stops the calculation with an exception, since every
            // game price is derived from it.
            if (newPricePerHour <= 0)
            {
                throw new InvalidOperationException("Discount_Game phải lớn hơn 0 cho EventType13");
            }

            // Integer division drops the remainder: 50000 per hour gives 833 per minute, so 90
            // minutes cost 74970 before rounding.
            int newPricePerMinute = newPricePerHour / 60;

            Debug.WriteLine("════════════════════════════════════════");
            Debug.WriteLine($"[EventType13] BẮT ĐẦU TÍNH TOÁN:");
            Debug.WriteLine($"  Giá mới: {newPricePerHour:N0}đ/giờ = {newPricePerMinute:N0}đ/phút");

            // === BƯỚC 1: Tính lại giá Game ===
            int totalOriginalGamePrice = 0;
            int totalNewGamePrice = 0;

            // All database reads below share this context, which is disposed when the block ends.
            using (var context_db = new BilliardsDatabaseEntities())
            {
                foreach (var item in context.SelectedItems)
                {
                    if (!item.Is_Product)
                    {
                        var gameOrder = context_db.Game_Orders.FirstOrDefault(g => g.Id == item.Game_Order_Item.Id);
                        // Games missing from the database or lacking either time add nothing to
                        // either total, so they neither raise nor lower the price.
                        if (gameOrder != null && gameOrder.Start_Time.HasValue && gameOrder.End_Time.HasValue)
                        {
                            // Tính số phút
                            DateTime startTime = gameOrder.Start_Time.Value;
                            DateTime endTime = gameOrder.End_Time.Value;
                            // The span is truncated to whole minutes, so 59.9 minutes count as 59.
                            int minutes = (int)(endTime - startTime).TotalMinutes;

                            // A negative span, with the end before the start, is charged as 0
                            // minutes rather than producing a negative price.
                            if (minutes < 0) // Giả sử qua ngày mới
                            {
                                minutes = 0;
                            }

                            // Giá gốc
                            int originalGamePrice = gameOrder.Price_Game.GetValueOrDefault();
                            totalOriginalGamePrice += originalGamePrice;

                            // Giá mới = Số phút × Giá/phút
                            int newGamePrice = minutes * newPricePerMinute;

                            newGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(newGamePrice);

                            totalNewGamePrice += newGamePrice;

                            Debug.WriteLine($"  [Game {item.Id}]:");
                            Debug.WriteLine($"    Phút: {minutes}");
                            Debug.WriteLine($"    Giá gốc: {originalGamePrice:N0}đ");
                            Debug.WriteLine($"    Giá mới: {newGamePrice:N0}đ");
                            Debug.WriteLine($"    Chênh lệch: {newGamePrice - originalGamePrice:N0}đ");
                        }
                    }
                }

                // Both totals are rounded before they are compared, so the difference is taken
                // between rounded totals rather than built from per-game differences.
                totalOriginalGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalOriginalGamePrice);
                totalNewGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalNewGamePrice);
                // So sánh: Giá mới vs Giá gốc
                int gameDifference = totalNewGamePrice - totalOriginalGamePrice;

                // The customer pays the new price whether it is higher or lower; the difference is
                // reported separately as Total_Up_Price_Game or Discount.
                result.GameMoney = totalNewGamePrice;

                // Example: originals totalling 100000 against new prices totalling 75000 give
                // -25000, so Discount becomes 25000 and Total_Up_Price_Game stays 0.
                if (gameDifference > 0)
                {
                    // Giá mới CAO HƠN → Tăng giá
                    result.Total_Up_Price_Game = gameDifference;
                    Debug.WriteLine($"  → TĂNG GIÁ GAME: {gameDifference:N0}đ");
                }
                else if (gameDifference < 0)
                {
                    // Giá mới THẤP HƠN → Giảm giá
                    result.Discount = Math.Abs(gameDifference);
                    Debug.WriteLine($"  → GIẢM GIÁ GAME: {result.Discount:N0}đ");
                }
                else
                {
                    Debug.WriteLine($"  → KHÔNG THAY ĐỔI GIÁ GAME");
                }

                // === BƯỚC 2: Tính lại giá Product ===
                int totalOriginalProductPrice = 0;
                int totalNewProductPrice = 0;
                // Keyed by order item Id, this holds new minus original price, but only for lines
                // re-priced with a Special_Price.
                var lineDiffs = new Dictionary<int, int>();
                foreach (var item in context.SelectedItems)
                {
                    if (item.Is_Product)
                    {
                        var outputOrder = context_db.Ouput_Orders.FirstOrDefault(o => o.Id == item.Output_Order_Item.Id);
                        // Lines whose output order is missing or has no product id are skipped and
                        // count in neither total.
                        if (outputOrder != null && outputOrder.Id_Product.HasValue)
                        {
                            // Giá gốc
                            int originalProductPrice = outputOrder.Product_Price.GetValueOrDefault();
                            totalOriginalProductPrice += originalProductPrice;

                            // Lấy Special_Price từ Product_Categorys
                            var product = context_db.Product_Categorys.FirstOrDefault(p => p.Id == outputOrder.Id_Product.Value);

                            // A missing, zero or negative Special_Price keeps the original price
                            // for that line and records no difference for it.
                            if (product != null && product.Special_Price.HasValue && product.Special_Price.Value > 0)
                            {
                                // Giá mới = Special_Price × Số lượng đã dùng
                                int newProductSpecialPrice = product.Special_Price.Value;
                                // A missing quantity counts as 1 unit.
                                int quantityUsed = outputOrder.Product_Quantity.GetValueOrDefault(1);

                                int newProductPrice = newProductSpecialPrice * quantityUsed;
                                totalNewProductPrice += newProductPrice;
                                lineDiffs[item.Id] = newProductPrice - originalProductPrice;

                                Debug.WriteLine($"  [Product {item.Id}] {outputOrder.Product_Name}:");
                                Debug.WriteLine($"    SL: {quantityUsed}");
                                Debug.WriteLine($"    Giá gốc: {originalProductPrice:N0}đ");
                                Debug.WriteLine($"    Special Price: {newProductSpecialPrice:N0}đ/món");
                                Debug.WriteLine($"    Giá mới: {newProductPrice:N0}đ");
                                Debug.WriteLine($"    Chênh lệch: {newProductPrice - originalProductPrice:N0}đ");
                            }
                            else
                            {
                                // Không có Special_Price → Giữ nguyên giá gốc
                                totalNewProductPrice += originalProductPrice;

                                Debug.WriteLine($"  [Product {item.Id}] {outputOrder.Product_Name}:");
                                Debug.WriteLine($"    Không có Special_Price → Giữ nguyên: {originalProductPrice:N0}đ");
                            }
                        }
                    }
                }

                totalOriginalProductPrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalOriginalProductPrice);
                totalNewProductPrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalNewProductPrice);
                // So sánh: Giá mới vs Giá gốc
                int productDifference = totalNewProductPrice - totalOriginalProductPrice;

                // As with games, ProductMoney is the new total whichever way the price moved.
                result.ProductMoney = totalNewProductPrice;

                if (productDifference > 0)
                {
                    // Giá mới CAO HƠN → Tăng giá
                    result.Total_Up_Price_Product = productDifference;
                    Debug.WriteLine($"  → TĂNG GIÁ PRODUCT: {productDifference:N0}đ");
                }
                else if (productDifference < 0)
                {
                    // Giá mới THẤP HƠN → Giảm giá
                    result.DiscountProduct = Math.Abs(productDifference);
                    Debug.WriteLine($"  → GIẢM GIÁ PRODUCT: {result.DiscountProduct:N0}đ");

                    var productItems = StrategyLineHelper.ProductItems(context);
                    var gross = productItems.ConvertAll(StrategyLineHelper.Gross);
                    // Each line asks for its own reduction: a negative difference becomes a
                    // positive request, while increases and lines without a special price ask for
                    // 0. Example: a 40000 line re-priced to 30000 requests 10000.
                    var requested = productItems.ConvertAll(item =>
                    {
                        int discount;
                        return lineDiffs.TryGetValue(item.Id, out discount) && discount < 0
                            ? -discount
                            : 0;
                    });
                    // The total reduction is passed with the per-line requests and line prices.
                    // SetProductLineDiscounts then replaces DiscountProduct with the sum of the
                    // allocated values.
                    var allocation = BillAllocator.Allocate(result.DiscountProduct, requested, gross);
                    StrategyLineHelper.SetProductLineDiscounts(result, productItems, allocation);
                }
                else
                {
                    Debug.WriteLine($"  → KHÔNG THAY ĐỔI GIÁ PRODUCT");
                }
                // === BƯỚC 3: Tính tổng Total_Up_Price_Game ===
                result.UpPriceGameMoney = (productDifference > 0 ? productDifference : 0) + (gameDifference > 0 ? gameDifference : 0);
            }

            // === BƯỚC 4: Tính APlus ===
            if (context.SelectedUser != null)
            {
                // Points use game money after the game discount and AMinus; product totals are not
                // part of the base.
                result.APlus = ((result.GameMoney - result.Discount - context.AMinus) *
                                context.SelectedUser.Customer.Accumulate.Value) / 100;
            }

            // === BƯỚC 5: Không cần reload ===
            result.RequiresReload = false;
            result.ReloadTableId = 0;
            result.SelectedEventId = 0;

            // Log kết quả
            Debug.WriteLine("────────────────────────────────────────");
            Debug.WriteLine($"[EventType13] KẾT QUẢ CUỐI CÙNG:");
            Debug.WriteLine($"  Game_Money: {result.GameMoney:N0}đ");
            Debug.WriteLine($"  Product_Money: {result.ProductMoney:N0}đ");
            Debug.WriteLine($"  Total_Up_Price_Game: {result.Total_Up_Price_Game:N0}đ");
            Debug.WriteLine($"  Total_Up_Price_Product: {result.Total_Up_Price_Product:N0}đ");
            Debug.WriteLine($"  Discount (Game): {result.Discount:N0}đ");
            Debug.WriteLine($"  DiscountProduct: {result.DiscountProduct:N0}đ");
            Debug.WriteLine($"  A_Plus: {result.APlus:N0}đ");
            Debug.WriteLine("════════════════════════════════════════");

            return result;
        }
    }
}
