/*
 * Computes one event's bill from the selected items: it sums game and product prices, takes a
 * percentage off game time (optionally limited to a number of minutes), frees a number of product
 * units per combo configuration, and derives customer points. The game discount comes from
 * CalculateGameDiscountWithLimit, which prices each game against the table's day price details.
 * Product freebies come from CalculateDiscountByQuantity, which records each line's share in a
 * shared lineMap. That map is read only after every combo configuration has run, and then becomes
 * the per-line product discounts and the DiscountProduct total. The same Discount_Product value
 * serves both as the minute limit and as the light-off countdown, which is only logged.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels.EventDiscountStrategies;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Event Type 11 - Tắt Đèn (Auto Light Off)
    /// </summary>
    public class EventType11Strategy : IEventDiscountStrategy
    {
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();

            // Phân loại Game và Product
            var gameList = new ObservableCollection<Game_And_Product_Orders>();
            var productList = new ObservableCollection<Game_And_Product_Orders>();
            // Keyed by order item Id, this holds the product discount accumulated for that line
            // across all combo configurations; CalculateDiscountByQuantity fills it, and it is
            // read when the line discounts are set.
            var lineMap = new Dictionary<int, int>();

            foreach (var item in context.SelectedItems)
            {
                if (item.Is_Product)
                {
                    productList.Add(item);
                    // .Value requires every product line to have a price and every game line to
                    // have a game price; a null one throws InvalidOperationException instead of
                    // counting as zero.
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
                else
                {
                    gameList.Add(item);
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                }
            }

            // Only the game total is rounded here; ProductMoney stays as summed.
            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            // === BƯỚC 1: Tính Discount (Game) ===
            int discountGameAmount = context.EventDiscount.Discount_Game.GetValueOrDefault();
            int discountGameMinutes = context.EventDiscount.Discount_Product.GetValueOrDefault();

            // When both values are positive, the minute-limited path is used. A positive percent
            // with no minute limit falls to the next branch, and a zero percent or no game lines
            // gives no game discount. Example: 10% with no limit on a GameMoney of 120000 gives
            // 120000 * 10 / 100 = 12000.
            if (discountGameAmount > 0 && discountGameMinutes > 0 && gameList.Count > 0)
            {
                // Giảm X% cho Y phút đầu tiên
                // Discount_Product chứa số phút, Discount_Game chứa % giảm
                result.Discount = CalculateGameDiscountWithLimit(
                    gameList,
                    context.EventDiscount,
                    context.TableId,
                    discountGameMinutes);
                Debug.WriteLine($"[EventType11] Giảm {discountGameAmount}% cho {discountGameMinutes} phút → Discount = {result.Discount:N0}đ");
            }
            else if (discountGameAmount > 0 && discountGameMinutes <= 0 && gameList.Count > 0)
            {
                // Giảm X% TẤT CẢ game (không giới hạn phút)
                result.Discount = result.GameMoney * discountGameAmount / 100;
                Debug.WriteLine($"[EventType11] Giảm {discountGameAmount}% KHÔNG GIỚI HẠN → Discount = {result.Discount:N0}đ");
            }
            else
            {
                Debug.WriteLine($"[EventType11] Không giảm giá Game (Discount_Game={discountGameAmount}, Discount_Product={discountGameMinutes})");
            }

            // Keeps the game discount from exceeding the game total, whichever branch produced it.
            result.Discount = Math.Min(result.Discount, result.GameMoney);

            // === BƯỚC 2: Tính Discount_Product (Product) ===
            var comboConfigs = DataProvider.Ins.Data.Detail_Event_Combos
                .Where(c => c.Id_Event == context.EventDiscount.Id)
                .ToList();

            // Each configuration for this event is applied in turn. A configuration with category
            // ids is handled as a category rule even if Id_Staff is also set, and one with neither
            // contributes nothing.
            if (comboConfigs.Any() && productList.Count > 0)
            {
                foreach (var detail in comboConfigs)
                {
                    // TRƯỜNG HỢP 1: Discount theo Category
                    if (!string.IsNullOrEmpty(detail.Id_Categorys))
                    {
                        // Each split piece is compared exactly with Category_Id.ToString(), so a
                        // list written "1, 2" matches category 1 but not 2 because of the leading
                        // space.
                        var categoryIds = detail.Id_Categorys.Split(',');
                        int freeQuantity = Convert.ToInt32(detail.Quantity_Free);

                        var productsInCategory = productList
                            .Where(p =>
                            {
                                // One Product_Categorys lookup runs per product line; a line whose
                                // product is not found is left out of the category.
                                var product = DataProvider.Ins.Data.Product_Categorys
                                    .FirstOrDefault(c => c.Id == p.Output_Order_Item.Id_Product);
                                return product != null && categoryIds.Contains(product.Category_Id.ToString());
                            })
                            .ToList();

                        // Tính Discount cho từng món trong Category
                        int discountAmount = CalculateDiscountByQuantity(productsInCategory, freeQuantity, lineMap);

                        // This running total is replaced later when SetProductLineDiscounts sums
                        // the capped per-line values, so the final DiscountProduct comes from
                        // lineMap, not from this sum.
                        result.DiscountProduct += discountAmount;
                        Debug.WriteLine($"[EventType11] Category {detail.Id_Categorys}: {freeQuantity} món miễn phí → {discountAmount:N0}đ");
                    }

                    // TRƯỜNG HỢP 2: Discount cho Product cụ thể
                    else if (detail.Id_Staff.HasValue)
                    {
                        int freeQuantity = Convert.ToInt32(detail.Quantity_Free);

                        // Id_Staff is compared with each line's product id, so such a
                        // configuration frees units of that one product only.
                        var matchingProducts = productList
                            .Where(p => p.Output_Order_Item.Id_Product == detail.Id_Staff)
                            .ToList();

                        // Tính Discount cho từng món
                        int discountAmount = CalculateDiscountByQuantity(matchingProducts, freeQuantity, lineMap);

                        result.DiscountProduct += discountAmount;
                        Debug.WriteLine($"[EventType11] Product {detail.Id_Staff}: {freeQuantity} món miễn phí → {discountAmount:N0}đ");
                    }
                }
                result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);
            }
            else
            {
                Debug.WriteLine($"[EventType11] Không giảm giá Product (Không có Detail_Event_Combos hoặc không có product)");
            }
            // Product lines without an output order item are excluded here, and lines that no
            // configuration touched get 0. RoundEachCapped then rounds each line's amount and caps
            // it at that line's price, so 25000 requested on a 20000 line yields at most 20000.
            var productItems = StrategyLineHelper.ProductItems(context);
            var gross = productItems.ConvertAll(StrategyLineHelper.Gross);
            var remainingDiscount = productItems.ConvertAll(item =>
            {
                int alreadyAllocated;
                return lineMap.TryGetValue(item.Id, out alreadyAllocated)
                    ? alreadyAllocated
                    : 0;
            });

            StrategyLineHelper.SetProductLineDiscounts(
                result,
                productItems,
                StrategyLineHelper.RoundEachCapped(remainingDiscount, gross));

            // === BƯỚC 3: Tính APlus ===
            if (context.SelectedUser != null)
            {
                // Points are earned on game money after the game discount and AMinus, and product
                // money is not counted. Example: GameMoney 100000, Discount 20000, AMinus 0 and
                // Accumulate 5 give 80000 * 5 / 100 = 4000. Accumulate.Value requires the customer
                // to have a rate set.
                result.APlus = ((result.GameMoney - result.Discount - context.AMinus) *
                                context.SelectedUser.Customer.Accumulate.Value) / 100;
            }

            // === BƯỚC 4: Xử lý Check_Box_Auto_Tat_Den ===
            int autoLightOffMinutes = context.EventDiscount.Discount_Product.GetValueOrDefault();

            // This is the same field used as the minute limit in step 1; here it is only logged
            // and sets nothing on the result.
            if (autoLightOffMinutes > 0)
            {
                Debug.WriteLine($"[EventType11] ⏰ Countdown tắt đèn: {autoLightOffMinutes} phút");
            }

            // Log kết quả cuối cùng
            Debug.WriteLine("════════════════════════════════════════");
            Debug.WriteLine($"[EventType11] KẾT QUẢ CUỐI CÙNG:");
            Debug.WriteLine($"  Game_Money: {result.GameMoney:N0}đ");
            Debug.WriteLine($"  Product_Money: {result.ProductMoney:N0}đ");
            Debug.WriteLine($"  Discount (Game): {result.Discount:N0}đ");
            Debug.WriteLine($"  Discount_Product: {result.DiscountProduct:N0}đ");
            Debug.WriteLine($"  A_Plus: {result.APlus:N0}đ");
            Debug.WriteLine($"  Auto Light Off: {autoLightOffMinutes} phút");
            Debug.WriteLine("════════════════════════════════════════");

            return result;
        }

        /// <summary>
        /// Tính Discount_Game (Discount game)
        /// </summary>
        private int CalculateGameDiscountWithLimit(
     ObservableCollection<Game_And_Product_Orders> gameList,
     Event_Discounts eventDiscount,
     int tableId,
     int maxTotalMinutes)
        {


            // With no matching table or no minute budget the limited discount is 0, and the
            // caller's result stays 0.
            var table = DataProvider.Ins.Data.Tables.FirstOrDefault(c => c.Id == tableId);
            if (table == null || maxTotalMinutes <= 0)
                return 0;

            // This day number picks the price details whose Apply_Days include today, and the
            // clock service's current time decides which day that is.
            int current_Day = HomePageMVVM2025.Instance.ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DayOfWeek);

            var priceDetails = DataProvider.Ins.Data.Table_Detail_Prices
                .Where(c => c.Id_Table == table.Id_Table_Type &&
                           c.Apply_Days.Contains(current_Day.ToString()))
                .ToList();

            int totalDiscount = 0;
            int remainingMinutes = maxTotalMinutes;

            // Games are taken in start order, so the minute budget goes to the earliest-played
            // time first.
            var orderedGames = gameList.OrderBy(g => g.Game_Order_Item.Start_Time).ToList();

            // Only the time of day of the event's start and end is used; Start_Date and End_Date
            // must both be set or .Value throws.
            var s1 = eventDiscount.Start_Date.Value.TimeOfDay;
            var s2 = eventDiscount.End_Date.Value.TimeOfDay;

            foreach (var item in orderedGames)
            {
                if (remainingMinutes <= 0) break;

                // A new single-range list covering the event's daily window is built for each
                // game.
                var promotions = new List<PromotionRange>
                {
                    new PromotionRange(s1, s2, 100)
                };
                int basePrice = table.Table_Price.Value;
                int percent = eventDiscount.Discount_Game.GetValueOrDefault();
                // The remaining minute budget and the percent are passed in so the calculator can
                // limit how much of this game is discounted.
                int gameDiscount = BillingCalculator.CalculatePriceDiscount(
                    item.Game_Order_Item.Start_Time.Value,
                    item.Game_Order_Item.End_Time.Value,
                    priceDetails,
                    promotions,
                    basePrice,
                    remainingMinutes,
                    percent
                );

                totalDiscount += gameDiscount;

                // Quantity is treated as the game's minutes. Example: with a 60-minute limit and
                // games of 40 and 50 minutes, the first uses 40 and leaves 20. The second is
                // priced with 20 remaining, uses 20 and leaves 0, and any later game is skipped.
                int minutesUsed = Math.Min(item.Quantity.Value, remainingMinutes);
                remainingMinutes -= minutesUsed;

                Debug.WriteLine($"  Game {item.Id}: Dùng {minutesUsed}/{item.Quantity} phút → Giảm {gameDiscount:N0}đ (Còn {remainingMinutes} phút)");
            }

            return totalDiscount;
        }

        /// <summary>
        /// Tính Discount dựa trên số lượng miễn phí
        /// </summary>
        private int CalculateDiscountByQuantity(List<Game_And_Product_Orders> products, int maxQuantity, Dictionary<int, int> lineMap)
        {
            // Sắp xếp theo giá giảm dần (mua nhiều lợi nhất)
            var sortedProducts = products.OrderByDescending(p => p.Price_Per_Unit).ToList();

            int totalDiscount = 0;
            // A maxQuantity of 0 or less frees nothing and leaves lineMap unchanged.
            int remainingQuantity = maxQuantity;

            // Units are freed from the highest unit price down. Example: 3 free units over line A
            // (2 at 30000) and line B (5 at 20000) free A's 2 units for 60000 and 1 unit of B for
            // 20000, a total of 80000.
            foreach (var item in sortedProducts)
            {
                if (remainingQuantity <= 0) break;

                int quantityToUse = Math.Min(item.Quantity.Value, remainingQuantity);
                int itemDiscount = quantityToUse * item.Price_Per_Unit.Value;

                totalDiscount += itemDiscount;
                // Adds to any amount an earlier configuration already put on this line, so a line
                // matched by two configurations gets both.
                lineMap[item.Id] = (lineMap.TryGetValue(item.Id, out var current) ? current : 0) + itemDiscount;
                remainingQuantity -= quantityToUse;
            }

            return totalDiscount;
        }
    }
}
