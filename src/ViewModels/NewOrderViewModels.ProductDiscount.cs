/*
 * Splits one event's product discount across an order's lines and reloads a table's report totals
 * when a table is selected. CalculateProductDiscountByEventType picks an allocation rule from the
 * event type: proportional to unit price, an equal split, all of it to the most expensive line, or
 * per-unit rules read from Detail_Event_Combos and the Product_Categorys table. Each branch fills
 * one dictionary keyed by the IDs in productIds, and a shared final step adds any gap between its
 * sum and totalDiscountProduct to one entry. The Selected_Table_Item setter clears every total,
 * rebuilds the date range from the time filters, then queries each total for that table and range.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using Lorrovan.Models;
using Lorrovan.Helper;
using Lorrovan.UserControlBilliards;
using static Lorrovan.Helper.ReportHelper;
using MessageBox = System.Windows.MessageBox;


namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Calculate product-level discount based on event type
        /// Returns Dictionary: Order line ID → Discount Amount
        /// </summary>
        public static Dictionary<int, int> CalculateProductDiscountByEventType(int eventType, int eventId,
            List<int> productIds, Dictionary<int, Ouput_Orders> productLookup, Dictionary<int?, List<Detail_Event_Combos>> detailEventLookup,
            int totalDiscountProduct, BilliardsDatabaseEntities db)
        {
            // Keys are the IDs from productIds, which are also the keys of productLookup, not
            // Id_Product values. The branches only fill this dictionary, and the step after the
            // switch forces the sum to match.
            Dictionary<int, int> resultDiscount = new Dictionary<int, int>();
            int finalCalculatedTotal;

            try
            {
                // Event types 1, 6 and 7 share the proportional arithmetic. Type 9 and any
                // unlisted type split equally, type 8 goes to one line, and types 10 and 11 apply
                // per-unit rules.
                switch (eventType)
                {
                    case 1: // Giảm giá đồng loạt
                        // Discount proportional to product prices
                        int totalPrice = 0;

                        foreach (int pid in productIds)
                        {
                            if (productLookup.ContainsKey(pid))
                            {
                                // A missing Price_Unit counts as 0, so that line adds nothing to
                                // the total and later gets no share.
                                totalPrice += productLookup[pid].Price_Unit ?? 0;
                            }
                        }

                        // The guard keeps the division below from hitting zero. With all prices 0
                        // every line gets 0, and the final adjustment then gives the whole amount
                        // to the first ID in productIds.
                        if (totalPrice > 0)
                        {
                            foreach (int pid in productIds)
                            {
                                if (productLookup.ContainsKey(pid))
                                {
                                    int productPrice = productLookup[pid].Price_Unit ?? 0;
                                    // The long cast keeps the product from overflowing int before
                                    // the division, for example 50,000,000 × 100,000. Truncation
                                    // can lose a remainder: 100 over prices 100 and 200 gives 33
                                    // and 66, and the missing 1 is added after the switch.
                                    int discountForThisProduct = (int)((long)totalDiscountProduct * productPrice / totalPrice);
                                    resultDiscount[pid] = discountForThisProduct;
                                }
                                else
                                {
                                    // IDs missing from productLookup still get an entry, with a
                                    // value of 0.
                                    resultDiscount[pid] = 0;
                                }
                            }
                        }
                        else
                        {
                            foreach (int pid in productIds)
                            {
                                resultDiscount[pid] = 0;
                            }
                        }
                        break;

                    case 6: // Giảm giá theo tỉ lệ
                    // The arithmetic is the same as case 1. For example, a discount of 1,000 over
                    // prices 300 and 700 gives 300 and 700 exactly.
                    case 7: // Giảm giá theo tỷ lệ (thể loại/sản phẩm)
                        // ✅ PROPORTIONAL: Discount proportional to product prices
                        int totalOriginalPrice = 0;
                        
                        foreach (int pid in productIds)
                        {
                            if (productLookup.ContainsKey(pid))
                            {
                                totalOriginalPrice += productLookup[pid].Price_Unit ?? 0;
                            }
                        }

                        if (totalOriginalPrice > 0)
                        {
                            foreach (int pid in productIds)
                            {
                                if (productLookup.ContainsKey(pid))
                                {
                                    int productPrice = productLookup[pid].Price_Unit ?? 0;
                                    // The result truncates toward zero. Any shortfall from
                                    // rounding is added to one entry after the switch.
                                    int discountForThisProduct = (int)((long)totalDiscountProduct * productPrice / totalOriginalPrice);
                                    resultDiscount[pid] = discountForThisProduct;
                                }
                                else
                                {
                                    resultDiscount[pid] = 0;
                                }
                            }
                        }
                        else
                        {
                            foreach (int pid in productIds)
                            {
                                resultDiscount[pid] = 0;
                            }
                        }
                        break;

                    case 9: // Giảm giá đơn hàng (chia đều)
                        // An empty list leaves the dictionary empty, and the adjustment is skipped
                        // because it also needs at least one ID.
                        if (productIds.Count > 0)
                        {
                            // Integer division drops the remainder. 100 over 3 lines gives 33
                            // each, and the final step adds 1 to the first positive entry.
                            int discountPerProduct = totalDiscountProduct / productIds.Count;
                            foreach (int pid in productIds)
                            {
                                resultDiscount[pid] = discountPerProduct;
                            }
                        }
                        break;

                    case 8: // Giảm giá mua hàng được tặng hàng miễn phí (buy more get free)
                        // Find product with highest unit price, give it entire discount
                        int maxPrice = 0;
                        // If no line has a positive price, this stays 0, so no ID other than 0
                        // matches and every line gets 0.
                        int mainProductIdForDiscount = 0;

                        foreach (int pid in productIds)
                        {
                            if (productLookup.ContainsKey(pid))
                            {
                                int p = productLookup[pid].Price_Unit ?? 0;
                                // The strict comparison keeps the earliest line on a tie. With
                                // prices 50, 80 and 80, the first 80 line gets the discount.
                                if (p > maxPrice)
                                {
                                    maxPrice = p;
                                    mainProductIdForDiscount = pid;
                                }
                            }
                        }

                        // Give entire discount to highest-price product, 0 to others
                        foreach (int pid in productIds)
                        {
                            // Every ID gets an entry, so the dictionary has one key per ID in
                            // productIds.
                            resultDiscount[pid] = (pid == mainProductIdForDiscount) ? totalDiscountProduct : 0;
                        }
                        break;

                    case 10: // Mua hàng miễn phí (nhiều món)
                    // These types charge per unit from the rule lists, so the amount found here
                    // can differ from totalDiscountProduct. The final step then adds or subtracts
                    // the gap on one entry.
                    case 11: // Mua hàng giảm giá (nhiều món)
                        // Group by Category ID and apply limits
                        // Logic: Mua X sản phẩm của Category A, tặng Y sản phẩm cùng Category A (giảm giá)
                        if (!detailEventLookup.TryGetValue(eventId, out List<Detail_Event_Combos> eventDetails))
                        {
                            System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscountByEventType] No Detail_Event_Combos found for Event #{eventId}");
                            // Breaking out leaves the dictionary empty. The final step then finds
                            // no positive entry and puts the whole totalDiscountProduct on the
                            // first ID in productIds.
                            break;
                        }

                        // Dictionary to track how many items of Each Category have been assigned discount
                        Dictionary<string, int> categoryDiscountCounter = new Dictionary<string, int>();

                        // Iterate through rules in Detail_Event_Combos
                        // Rule format: Id_Categorys (CSV of CategoryIds), Quantity_Free (Max to give)
                        // Special sub-rule: Id_Staff (ProductId), Quantity_Free (Max to give)
                        foreach (var rule in eventDetails)
                        {
                            // A rule with a category list takes this branch. Id_Staff is read only
                            // when Id_Categorys is null or empty.
                            if (!string.IsNullOrEmpty(rule.Id_Categorys))
                            {
                                // The raw string is the pool key, so "3,5" and "5,3" count their
                                // units separately.
                                string catKey = rule.Id_Categorys;

                                // A negative limit is not skipped here, but the limit check below
                                // stops the rule before any line is discounted.
                                int ruleLimit = Convert.ToInt32(rule.Quantity_Free ?? 0);
                                if (ruleLimit == 0)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Category '{catKey}': Quantity_Free = 0, skipping");
                                    continue; // Skip rules without max limit
                                }

                                // Rules with the same category list share the same pool of "already discounted" items
                                if (!categoryDiscountCounter.ContainsKey(catKey))
                                    categoryDiscountCounter[catKey] = 0;
                                
                                // Get allowed category IDs from this rule
                                string[] allowedCatIds = rule.Id_Categorys.Split(',');

                                // The IDs come from a plain split on commas, so an entry such as "
                                // 5" with a space will not equal a Category_Id's text.
                                System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Processing Category '{catKey}', Max Free: {ruleLimit}");

                                // Collect ALL matching products FIRST, THEN sort by price
                                var allCategoryProducts = new List<(int OrderId, Ouput_Orders Product, int CategoryId)>();

                                // This loop issues one database query per order line for each
                                // category rule.
                                foreach (int orderId in productIds)
                                {
                                    if (!productLookup.ContainsKey(orderId)) continue;
                                    var product = productLookup[orderId];

                                    // FirstOrDefault takes a single category row for each product,
                                    // so only that row's Category_Id is matched against the list.
                                    // AsNoTracking keeps the read out of the context's change
                                    // tracking.
                                    var prodCtx = db.Product_Categorys.AsNoTracking().FirstOrDefault(p => p.Id == product.Id_Product);

                                    if (prodCtx == null)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"  Product #{orderId}: No Product_Categorys found");
                                        continue;
                                    }

                                    // ONLY ADD if CategoryId matches
                                    if (allowedCatIds.Contains(prodCtx.Category_Id.ToString()))
                                    {
                                        allCategoryProducts.Add((orderId, product, prodCtx.Category_Id ?? 0));
                                        
                                        System.Diagnostics.Debug.WriteLine($"  Product #{orderId} ('{product.Product_Name}'): Matched Category {prodCtx.Category_Id}, Price: {product.Price_Unit}");
                                    }
                                }

                                // A rule whose categories match no line adds nothing and leaves
                                // its pool counter unchanged.
                                if (allCategoryProducts.Count == 0)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Category '{catKey}': No matching products found");
                                    continue;
                                }

                                // SORT by price: HIGHEST TO LOWEST
                                var categoryProductsSorted = allCategoryProducts
                                    .OrderByDescending(x => x.Product.Price_Unit)
                                    .ToList();

                                System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Category '{catKey}': Found {categoryProductsSorted.Count} products, sorted by price descending");

                                // Check against the shared category counter
                                int categoryGlobalCounter = categoryDiscountCounter[catKey];
                                
                                // Apply discount to products until we hit MAX limit (now from SORTED list)
                                foreach (var (orderId, product, productCategoryId) in categoryProductsSorted)
                                {
                                    // The limit counts units, not lines. A line with quantity 3
                                    // can use up three units of the pool.
                                    if (categoryGlobalCounter >= ruleLimit)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"  Product #{orderId}: SKIP (already reached max {ruleLimit})");
                                        break;
                                    }

                                    // Calculate discount for this product
                                    int productQty = product.Product_Quantity ?? 1;
                                    // Example with a limit of 2: a line priced 90 with quantity 1
                                    // takes 1 unit (discount 90). A line priced 60 with quantity 3
                                    // then takes the 1 unit left (discount 60), and the counter
                                    // reaches 2.
                                    int itemsToDiscount = Math.Min(productQty, ruleLimit - categoryGlobalCounter);
                                    int productDiscount = itemsToDiscount * (product.Price_Unit ?? 0);

                                    // Add to product result
                                    if (resultDiscount.ContainsKey(orderId))
                                        resultDiscount[orderId] += productDiscount;
                                    else
                                        resultDiscount[orderId] = productDiscount;

                                    // Writing the counter back means a later rule with the same
                                    // Id_Categorys string starts from this count, not from 0.
                                    categoryGlobalCounter += itemsToDiscount;
                                    categoryDiscountCounter[catKey] = categoryGlobalCounter;

                                    System.Diagnostics.Debug.WriteLine($"  ✅ Product #{orderId} ('{product.Product_Name}'): Discount = {productDiscount} (Qty: {itemsToDiscount}), Total Discounted: {categoryGlobalCounter}/{ruleLimit}");
                                }
                            }
                            else if (rule.Id_Staff.HasValue) // ✅ SPECIFIC PRODUCT RULE
                            {
                                // Handle specific product rule (Id_Staff contains ProductId)
                                int specificProductId = rule.Id_Staff.Value;
                                // Id_Staff is compared to each line's Id_Product, and a limit of 0
                                // skips the rule.
                                int maxFreeForSpecific = Convert.ToInt32(rule.Quantity_Free ?? 0);
                                
                                if (maxFreeForSpecific == 0)
                                {
                                    continue;
                                }
                                System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Processing Specific Product #{specificProductId}, Max Free: {maxFreeForSpecific}");
                                
                                // This count is local to the rule, so two rules naming the same
                                // Id_Product each give their own limit.
                                int offeredCount = 0;
                                
                                // Find ALL orders that match this ProductId, most expensive first
                                var matchingOrders = productIds
                                    .Where(pid => productLookup.ContainsKey(pid) && productLookup[pid].Id_Product == specificProductId)
                                    .OrderByDescending(pid => productLookup[pid].Price_Unit)
                                    .ToList();
                                
                                foreach (int orderId in matchingOrders)
                                {
                                    // Lines are taken from the highest price down, so the limit is
                                    // used on the most expensive units first.
                                    if (offeredCount >= maxFreeForSpecific) break;
                                    
                                    var product = productLookup[orderId];
                                    int productQty = product.Product_Quantity ?? 1;
                                    
                                    // Calculate how many to apply based on quantity and limit
                                    int itemsToDiscount = Math.Min(productQty, maxFreeForSpecific - offeredCount);
                                    // The discount is units times unit price. Two units at 45 give
                                    // 90, added to anything an earlier rule already gave this
                                    // line.
                                    int productDiscount = itemsToDiscount * (product.Price_Unit ?? 0);
                                    
                                    // Add to result
                                    if (resultDiscount.ContainsKey(orderId))
                                        resultDiscount[orderId] += productDiscount;
                                    else
                                        resultDiscount[orderId] = productDiscount;
                                    
                                    // The count grows by units, not lines, matching the category
                                    // branch.
                                    offeredCount += itemsToDiscount;
                                    
                                    System.Diagnostics.Debug.WriteLine($"  ✅ Product #{orderId} ('{product.Product_Name}'): Discount = {productDiscount}");
                                }
                            }
                        }
                        break;

                    default:
                        // Default: Chia đều
                        int numOtherProducts = productIds.Count;
                        // A zero count gives 0 instead of dividing by zero. Any remainder is added
                        // by the final step.
                        int otherDiscountPerProduct = numOtherProducts > 0 ? totalDiscountProduct / numOtherProducts : 0;
                        foreach (int pid in productIds)
                        {
                            resultDiscount[pid] = otherDiscountPerProduct;
                        }
                        break;
                }

                // Validation: Total discount should match
                finalCalculatedTotal = resultDiscount.Values.Sum();
                // This check runs after every branch, so it also corrects the per-unit totals of
                // types 10 and 11.
                System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] Total Discount: Expected = {totalDiscountProduct}, Actual = {finalCalculatedTotal}");

                // Handle rounding differences - add remainder to first product with discount > 0
                if (finalCalculatedTotal != totalDiscountProduct && productIds.Count > 0)
                {
                    // The gap can be negative. If rules found 150 but totalDiscountProduct is 100,
                    // the chosen entry is lowered by 50.
                    int difference = totalDiscountProduct - finalCalculatedTotal;
                    System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] ⚠️ Adjusting difference: {difference}");

                    // Dictionary enumeration decides which entry counts as first. With no positive
                    // entry, FirstOrDefault returns a default pair whose Key is 0.
                    var firstProductWithDiscount = resultDiscount.FirstOrDefault(kvp => kvp.Value > 0);
                    // A Key of 0 is read as "nothing found", so a real ID of 0 holding the
                    // discount also falls through to the else branch.
                    if (firstProductWithDiscount.Key != 0)
                    {
                        resultDiscount[firstProductWithDiscount.Key] += difference;
                    }
                    else
                    {
                        // If no discount allocated anywhere, add to first product
                        int firstProductId = productIds.First();
                        // The first ID in productIds may have no entry yet, as after the
                        // missing-rules break.
                        if (resultDiscount.ContainsKey(firstProductId))
                            resultDiscount[firstProductId] += difference;
                        else
                            resultDiscount[firstProductId] = difference;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[Event #{eventId}] ✅ Final Result:");
                // Only positive entries are logged. IDs missing from productLookup are logged as
                // "Unknown".
                foreach (var kvp in resultDiscount.Where(x => x.Value > 0))
                {
                    var product = productLookup.ContainsKey(kvp.Key) ? productLookup[kvp.Key] : null;
                    System.Diagnostics.Debug.WriteLine($"  Product #{kvp.Key} ('{product?.Product_Name ?? "Unknown"}'): Discount = {kvp.Value:N0}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscountByEventType] ❌ Error: {ex.Message}\n{ex.StackTrace}");

                // Fallback: Distribute equally on error
                int numProds = productIds.Count;
                // The fallback does no remainder step. 100 over 3 lines returns 33 each, 99 in
                // total, and replaces any partial results for those IDs.
                int discPerProd = numProds > 0 ? totalDiscountProduct / numProds : 0;
                foreach (int pid in productIds)
                {
                    resultDiscount[pid] = discPerProd;
                }
            }

            // The caller gets an entry for each order line that a branch reached. Types 10 and 11
            // may leave out lines that no rule matched.
            return resultDiscount;
        }

        

        /// <summary>
        /// Setting a table reloads every report total for that table over the current date and time
        /// filters.
        /// </summary>
        public Models.Table Selected_Table_Item
        {
            get { return _Selected_Table_Item; }
            set
            {
                _Selected_Table_Item = value;
                // The change is raised before the reload, so bound views see the new table while
                // the totals still hold their previous values.
                OnPropertyChanged("Selected_Table_Item");
                if ( Selected_Table_Item != null)
                {
                    try
                    {

                        // Paging in the order control goes back to page 1 so the new table's data
                        // starts from the top.
                        if (This_OrderUC != null) This_OrderUC.Page = 1;
                        
                        // Every total is cleared first, so a failed query leaves zeros instead of
                        // the previous table's numbers.
                        Reset_Header_Value();
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Lost_Money = 0;
                        Total_Card_Money = 0;
                        Total_Cash_Money = 0;
                        Total_Excess_Money = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;

                        int _Table_Id = 0;
                        if (Selected_Table_Item != null) _Table_Id = Selected_Table_Item.Id;
                        // Each date keeps its calendar day but takes its time from the matching
                        // filter. A start date with a filter of 08:30 becomes that day at 08:30.
                        Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                        End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                        List_Checkout_OrderNumbers = new ObservableCollection<Models.CheckoutOrderNumbers>();
                        // The zeros passed after the table ID are the same in each query here, so
                        // only the table and the date range change between reloads.
                        long Total_Money_Accumulates = Get_Total_Money_From_Accumulates_By_Date( Start_Date,End_Date,_Table_Id,0,0, 0);
                        List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date,End_Date);
                        List_Input_Orders = Get_Input_Orders_By_Date(Start_Date,End_Date,0);
                        Total_Count_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date,End_Date,_Table_Id,0,0);
                        Total_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, _Table_Id, 0, 0);
                        Total_Discount_Games = Get_Total_Discount_Game_By_Date( Start_Date,End_Date,_Table_Id,0,0);
                        Total_Discount_Products = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, _Table_Id, 0, 0);
                        Total_Minus_Accumulates = Get_Total_Minus_Accumulates_By_Date( Start_Date,  End_Date, _Table_Id,0,0);
                        Total_Plus_Accumulates = Get_Total_Plus_Accumulates_By_Date( Start_Date,  End_Date, _Table_Id,0,0);
                        // Lost and excess money are summed from the checkout histories, and null
                        // values are skipped.
                        foreach(Cus_Checkout_Historys item in List_CheckOut_Historys)
                        {
                            if (item.CheckOut.Lost_Money != null)
                                Total_Lost_Money = Total_Lost_Money + (long)item.CheckOut.Lost_Money;
                            if (item.CheckOut.Excess_Money != null)
                                Total_Excess_Money = Total_Excess_Money + (long)item.CheckOut.Excess_Money;
                        }
                        Total_Input_Product_Money = Get_Total_Input_Orders_By_Date(Start_Date,End_Date,0);

                        //Load value
                        Total_Money = Total_Money_Accumulates;
                        // Cash is taken from Total_Money before the config.isMinusInputMoney step
                        // below, so it does not reflect the input-money subtraction.
                        Total_Cash_Money = Total_Money - Total_Card_Money;
                        // When the flag is set, the shown total is the accumulated money minus the
                        // money spent on input orders in the same range.
                        if (config.isMinusInputMoney) Total_Money = Total_Money_Accumulates - Total_Input_Product_Money;
                        int fixed_Cost = Get_Total_Fixed_Cost_In_Month();
                        int total_Salary = Get_Total_Salary(Start_Date,End_Date);
                    }
                    catch (Exception ex)
                    {
                        // An exception stops the reload partway. Totals set before the failing
                        // call keep their new values and the rest stay at the reset values.
                        MessageBox.Show(ex.Message);
                    }

                }
            }
        }

    }
}
