/*
 * Shared helpers that pick out a context's product lines, read their prices and write per-line
 * product discounts into a result. Discount lists are matched to items by position.
 */
using Lorrovan.Models;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Hỗ trợ phân bổ giảm giá theo từng dòng Product
    /// </summary>
    internal static class StrategyLineHelper
    {
        public static List<Game_And_Product_Orders> ProductItems(DiscountContext context)
        {
            // Lines marked as products but lacking an output order item are dropped, so Gross can
            // read every returned line.
            return context.SelectedItems
                .Where(item => item.Is_Product && item.Output_Order_Item != null)
                .ToList();
        }

        public static int Gross(Game_And_Product_Orders item)
        {
            // A missing price counts as 0.
            return item.Output_Order_Item.Product_Price.GetValueOrDefault();
        }

        public static Dictionary<int, int> ToMap(IList<Game_And_Product_Orders> items, IList<int> discounts)
        {
            var map = new Dictionary<int, int>();
            for (int index = 0; index < items.Count; index++)
            {
                // discounts must have at least as many entries as items, and a repeated Id keeps
                // the last value.
                map[items[index].Id] = discounts[index];
            }
            return map;
        }

        public static void SetProductLineDiscounts(DiscountResult result, IList<Game_And_Product_Orders> items, IList<int> discounts)
        {
            result.ProductLineDiscounts = ToMap(items, discounts);
            // Replaces any earlier DiscountProduct with the sum of the per-line values.
            result.DiscountProduct = discounts.Sum();
        }

        public static int[] RoundEachCapped(IList<int> values, IList<int> gross)
        {
            var rounded = new int[values.Count];
            for (int index = 0; index < values.Count; index++)
            {
                // Negative values become 0 before rounding, and no line exceeds its own gross; a
                // 25000 value on a 20000 line gives 20000.
                rounded[index] = Math.Min(
                    DetailTableNewVersionViewModel.RoundUpToThousand(Math.Max(0, values[index])),
                    gross[index]);
            }
            return rounded;
        }
    }
}
