/*
 * Applies event types 1 and 2. Type 1 takes a percentage off each game line and each eligible
 * product line. Any other type takes a fixed cash amount off games and spreads a fixed cash amount
 * over eligible products. Product lines whose name contains "combo", in any letter case, are never
 * discounted.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.EventDiscountStrategies;
using System;
using System.Data.Entity;
using System.Linq;
using System.Collections.Generic;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Event Type 1 & 2 - Giảm giá theo % hoặc số cố định
    /// </summary>
    public class EventType1And2Strategy : IEventDiscountStrategy
    {
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();
            // Holds each game line's rounded price in order and is the base for the type 1
            // per-line percentage.
            List<int> lineMoney = new List<int>();
            // === BƯỚC 1: Tính GameMoney và ProductMoney ===
            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    int step1_RawPrice = item.Game_Order_Item.Price_Game.Value;

                    // 2. BƯỚC 2: Làm tròn GIÁ GAME (Lên 1k)
                    // Logic: 80.800 -> 81.000
                    int step2_GamePriceRounded = DetailTableNewVersionViewModel
                        .RoundUpToThousand(step1_RawPrice);
                    int calcamount = step2_GamePriceRounded;

                    // C. Cộng tiền vào Bill

                    lineMoney.Add(calcamount);

                    result.GameMoney += step2_GamePriceRounded;
                }
                else
                {
                    result.ProductMoney += item.Output_Order_Item?.Product_Price ?? 0;
                }
            }
            // Lines are rounded one by one, and then the sum is rounded again.
            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            // === BƯỚC 2: Tính Discount_Game ===
            int discountGameValue = !context.EventDiscount.Discount_Game.HasValue ? 0 : context.EventDiscount.Discount_Game.Value;
            int discountProductValue = !context.EventDiscount.Discount_Product.HasValue ? 0 : context.EventDiscount.Discount_Product.Value;

            // Any Event_Type other than 1 is handled as the fixed-amount case.
            if (context.EventDiscount.Event_Type == 1)
                result.Discount = BillAllocator.PercentPerLine(lineMoney, discountGameValue, DetailTableNewVersionViewModel.RoundUpToThousand).Sum();
            else
                result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(discountGameValue);
            // A fixed amount larger than the game total is cut down to that total.
            result.Discount = Math.Min(result.Discount, result.GameMoney);
            // === BƯỚC 3: Tính Discount_Product ===
            var productItems = StrategyLineHelper.ProductItems(context);
            var gross = productItems.Select(StrategyLineHelper.Gross).ToList();
            // Each eligible base keeps the line's price, or 0 for a combo line, in the same order
            // as productItems, so perItem lines up with them.
            var eligible = productItems.Select((it, idx) =>
                it.Output_Order_Item.Product_Name?.ToLower().Contains("combo") == true
                    ? 0
                    : gross[idx]).ToList();
            int[] perItem;
            if (context.EventDiscount.Event_Type == 1)
            {
                perItem = BillAllocator.PercentPerLine(
                    eligible,
                    discountProductValue,
                    DetailTableNewVersionViewModel.RoundUpToThousand);
            }
            else
            {
                // The cash is limited to the total eligible price. Example: 50000 of cash over
                // eligible lines of 20000 and 10000 allows at most 30000.
                int cashApplicableCap = Math.Min(
                    DetailTableNewVersionViewModel.RoundUpToThousand(discountProductValue),
                    eligible.Sum());
                // The eligible prices are passed both as the per-line requests and as the per-line
                // limits.
                perItem = BillAllocator.Allocate(cashApplicableCap, eligible, eligible);
            }

            StrategyLineHelper.SetProductLineDiscounts(result, productItems, perItem);
            // === BƯỚC 4: Tính APlus ===
            if (context.SelectedUser != null)
            {
                result.APlus = ((result.GameMoney - result.Discount - context.AMinus) *
                                context.SelectedUser.Customer.Accumulate.Value) / 100;
            }

            return result;
        }
    }
}
