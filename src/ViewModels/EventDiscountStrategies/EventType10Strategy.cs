/*
 * Computes discounts for combo events, where chosen product categories grant a number of free
 * units, and also provides a default computation that gives no discount. The combo strategy sums
 * game and product money, then for each combo row it filters product lines by category and gives
 * away the most expensive units up to the free count, recording the amount per line Id. These
 * amounts go, with each line's gross, to the shared line helper that sets the product discounts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lorrovan.Models;


namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    public class DefaultEventStrategy : IEventDiscountStrategy
    {
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();
            // Sums the raw game and product prices. Only game money is rounded, and no discount or
            // accumulation is computed.
            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                else
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
            }
           
            result.GameMoney = ViewModels.DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            return result;
        }
    }
    public class EventType10Strategy : IEventDiscountStrategy
    {              
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();

            // ===== 1. Lấy event config =====
            var ListCombo = DataProvider.Ins.Data.Detail_Event_Combos
                .Where(c => c.Id_Event == context.EventDiscount.Id)
                .ToList();

            // ===== 2. Lấy order lines =====
            ObservableCollection<Game_And_Product_Orders> productItems = new ObservableCollection<Game_And_Product_Orders>();
            // Holds the free value given per product line Id, added up across every combo row that
            // matches the line.
            var lineMap = new Dictionary<int, int>();


            foreach (var item in context.SelectedItems)
            {
                if (item.Is_Product)
                {
                    productItems.Add(item);
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
                else
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                }
            }

            foreach (var item in ListCombo)
            {
                if (!string.IsNullOrEmpty(item.Id_Categorys)) //check category
                {
                    string[] categoryIds = item.Id_Categorys.Split(',');
                    // Ids are compared as strings against Category_Id.ToString(), so the list must
                    // hold plain numbers separated by commas with no spaces.
                    int maxDiscount = Convert.ToInt32(item.Quantity_Free);
                    
                    List<Game_And_Product_Orders> listFilterProduct = productItems.Where(p =>
                    {
                        // A product with no category row is left out of every combo.
                        var product = DataProvider.Ins.Data.Product_Categorys.FirstOrDefault(c => c.Id == p.Output_Order_Item.Id_Product);
                        return product != null && categoryIds.Contains(product.Category_Id.ToString());                  
                    }).ToList();
                    
                    CalculateDiscount(listFilterProduct, maxDiscount, lineMap);
                }
            }
            
            result.GameMoney = ViewModels.DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            // The game discount is capped at the rounded game money before it is rounded itself.
            result.Discount = Math.Min(context.EventDiscount.Discount_Game.Value, result.GameMoney);
            result.Discount = ViewModels.DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);

            var productLines = StrategyLineHelper.ProductItems(context);
            var grosses = productLines.Select(StrategyLineHelper.Gross).ToList();
            // Lines not in lineMap get a share of 0, and the shares line up with the grosses index
            // by index.
            var shares  = productLines.Select(it => lineMap.TryGetValue(it.Id, out var d) ? d : 0).ToList();
            StrategyLineHelper.SetProductLineDiscounts(result, productLines, StrategyLineHelper.RoundEachCapped(shares, grosses));
            if (context.SelectedUser != null)
            {
                // Uses integer arithmetic: game money 200000, discount 50000, AMinus 0 and
                // Accumulate 5 give 150000 * 5 / 100 = 7500.
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }
            return result;
        }

        /// <summary>
        /// Example: line A with Quantity 2 at 30000 and line B with Quantity 1 at 50000, with a
        /// free count of 2, expand to the units 30000, 30000, 50000. The two dearest are B's 50000
        /// and one of A's 30000, so lineMap gets B=50000 and A=30000, and 80000 is returned.
        /// </summary>
        private int CalculateDiscount(List<Game_And_Product_Orders> products, int maxDiscount, Dictionary<int, int> lineMap)
        {
            var productPrices = new List<KeyValuePair<int, int>>();
            foreach (var p in products)
            {
                var unitPrice = p.Price_Per_Unit.Value;
                var unitCountQty = p.Quantity.Value;

                for (int i = 0; i < unitCountQty; i++)
                    productPrices.Add(new KeyValuePair<int, int>(p.Id, unitPrice));
            }

            int totalDiscount = 0;
            // A free count of zero or less takes no units. Equal prices keep list order, because
            // OrderByDescending is stable.
            foreach (var item in productPrices.OrderByDescending(u => u.Value).Take(maxDiscount))
            {
                totalDiscount += item.Value;
                lineMap[item.Key] = (lineMap.TryGetValue(item.Key, out var d) ? d : 0) + item.Value;
            }
            
            return totalDiscount;
        }
    }
}
