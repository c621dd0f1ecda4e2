/*
 * Computes sales and return figures for a date range from the billiards database and builds
 * numbered display rows for them. The query methods each open their own database context, narrow a
 * query by date and optional filters (0 meaning no staff, table, product or category filter, and
 * area 2 meaning no area filter), run it once, then resolve names through dictionaries loaded with
 * one query per related table. Get_Total_Product_Money_By_Date and
 * Get_Output_Orders_By_Date_Optimized both write the shared Total_Product_Money field, so
 * whichever runs last decides its value; the latter also resets and refills Total_Sum_Product.
 * Get_Return_Products_By_Date turns the current selections into filter ids and hands them to the
 * optimized return query, which replaces List_Cus_Return_Product.
 * CalculateProductDiscountsOptimized spreads each accumulated discount over the orders it lists,
 * in proportion to their prices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Lorrovan.ViewModels
{ // Declaring the namespace Lorrovan.ViewModels for organizing the lists

    // Lists view model based on BaseViewModels
    internal partial class OpenKPIViewModels : BaseViewModels
    {
        /// <summary>
        /// Calculates the total money of all output orders placed within the specified date range.
        /// OPTIMIZED: Direct SQL aggregation without loading all records
        /// </summary>
        /// <param name="Start_Date">The start date</param>
        /// <param name="End_Date">The end date</param>
        /// <param name="Id_Table">The selected id table</param>
        public int Get_Total_Product_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff)
        {
            // The context is disposed when the using block ends, so each branch runs its query
            // inside it; Sum executes immediately and needs no later materialisation.
            using (Models.BilliardsDatabaseEntities database = new Models.BilliardsDatabaseEntities())
            {
                // Four branches cover every combination of the two filters, 0 meaning "any"; they
                // differ only in which equality tests are added to the date range.
                if (Id_Table == 0)
                {
                    if (Id_Paid_Staff == 0)
                    {
                        // OPTIMIZED: Use Sum() directly instead of loading all records
                        var totalMoney = database.Ouput_Orders
                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date)
                            .Sum(c => (int?)c.Product_Price);
                        // Casting Product_Price to int? makes Sum yield null instead of throwing
                        // when no rows match, and Convert.ToInt32 turns that null into 0; the
                        // catch also falls back to 0 if the conversion fails.
                        try
                        {
                            Total_Product_Money = Convert.ToInt32(totalMoney);
                        }
                        catch (Exception)
                        {
                            Total_Product_Money = 0;
                        }
                    }
                    else
                    {
                        // OPTIMIZED: Use Sum() directly with staff filter
                        var totalMoney = database.Ouput_Orders
                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date 
                                    && c.Id_Staff == Id_Paid_Staff)
                            .Sum(c => (int?)c.Product_Price);
                        try
                        {
                            Total_Product_Money = Convert.ToInt32(totalMoney);
                        }
                        catch (Exception)
                        {
                            Total_Product_Money = 0;
                        }
                    }
                }
                else
                {
                    // Table filter only; the staff branches below match Id_Staff, the paying staff
                    // column, not Status.
                    if (Id_Paid_Staff == 0)
                    {
                        // OPTIMIZED: Use Sum() directly with table filter
                        var totalMoney = database.Ouput_Orders
                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date 
                                    && c.Id_Table == Id_Table)
                            .Sum(c => (int?)c.Product_Price);
                        try
                        {
                            Total_Product_Money = Convert.ToInt32(totalMoney);
                        }
                        catch (Exception)
                        {
                            Total_Product_Money = 0;
                        }
                    }
                    else
                    {
                        // OPTIMIZED: Use Sum() directly with both filters
                        var totalMoney = database.Ouput_Orders
                            .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date 
                                    && c.Id_Table == Id_Table && c.Id_Staff == Id_Paid_Staff)
                            .Sum(c => (int?)c.Product_Price);
                        try
                        {
                            Total_Product_Money = Convert.ToInt32(totalMoney);
                        }
                        catch (Exception)
                        {
                            Total_Product_Money = 0;
                        }
                    }
                }
                // The result is also left in Total_Product_Money, where bound views can read it
                // after the call.
                return Total_Product_Money;
            }
        }

        /// <summary>
        /// OPTIMIZED: Get returned products by date with all filters applied at database level
        /// </summary>
        public void Get_Return_Products_By_Date_Optimized(DateTime Start_Date, DateTime End_Date, int Id_Order_Staff, int Id_Category, int Id_Area)
        {
            // A fresh collection replaces the old one, so rows from an earlier range are never
            // mixed with the new ones.
            List_Cus_Return_Product = new ObservableCollection<Models.Cus_ReturnProducts>();
            
            // Everything, including building the display rows, happens inside this using block
            // because the table lookup below queries the same context.
            using (Models.BilliardsDatabaseEntities db = new Models.BilliardsDatabaseEntities())
            {
                // OPTIMIZED: Build query with all filters at database level
                var query = db.Return_Products
                    .Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date);

                // Apply filters at database level
                if (Id_Order_Staff != 0)
                    query = query.Where(c => c.Id_Staff == Id_Order_Staff);

                // OPTIMIZED: Filter by category if selected (database level)
                if (Id_Category != 0)
                {
                    // The category's ids are loaded into a list first; Contains on that list
                    // becomes an IN list in the generated SQL, matched against each return's
                    // Id_Product.
                    var productIdsInCategory = db.Product_Categorys
                        .Where(p => p.Category_Id == Id_Category)
                        .Select(p => p.Id)
                        .ToList();
                    // The cast makes the nullable Id_Product comparable with the int ids in the
                    // list.
                    query = query.Where(c => productIdsInCategory.Contains((int)c.Id_Product));
                }

                // OPTIMIZED: Filter by area if not default (database level)
                if (Id_Area != 2)
                {
                    // The area filter compares Product_Categorys.Active with the area id; the
                    // value 2, which the wrapper passes when no area is selected, skips it.
                    var productIdsInArea = db.Product_Categorys
                        .Where(p => p.Active == Id_Area)
                        .Select(p => p.Id)
                        .ToList();
                    // When both category and area are set, both Where clauses apply, so a return
                    // must appear in both id lists.
                    query = query.Where(c => productIdsInArea.Contains((int)c.Id_Product));
                }

                // Execute query once
                var filteredReturns = query.ToList();

                // OPTIMIZED: Batch load all related data at once
                var tableIds = filteredReturns
                    .Where(r => r.Id_Table.HasValue)
                    .Select(r => r.Id_Table.Value)
                    .Distinct()
                    .ToList();

                // The lookup query is skipped when no return has a table, and the empty dictionary
                // sends every row to the "Unknown" branch.
                var tableDict = tableIds.Any() 
                    ? db.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id)
                    : new Dictionary<int, Models.Table>();

                // Stt numbers rows from 1 in the order the query returned them; no OrderBy is
                // applied to returns.
                int stt = 0;
                foreach (var returnProduct in filteredReturns)
                {
                    stt++;
                    var cus_Return_Prod = new Models.Cus_ReturnProducts
                    {
                        Stt = stt,
                        ReturnProduct = returnProduct
                    };

                    // Rows with no table id, or an id not found in Tables, get the "Unknown" label
                    // rather than a null name.
                    if (returnProduct.Id_Table.HasValue && 
                        tableDict.TryGetValue(returnProduct.Id_Table.Value, out var table))
                    {
                        cus_Return_Prod.Table_Name = table.Vn_Table_Name;
                    }
                    else
                    {
                        cus_Return_Prod.Table_Name = "Unknown";
                    }

                    // Rows are added one at a time to the collection assigned at the top of the
                    // method.
                    List_Cus_Return_Product.Add(cus_Return_Prod);
                }
            }
        }
        /// <summary>
        /// Gets a collection of returned Products within the specified date range.
        /// </summary>
        public void Get_Return_Products_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            // Null selections map to the no-filter values: 0 for staff and category, 2 for area,
            // matching the checks in the optimized method.
            int filterStaffId = Selected_Order_Staff?.Id ?? 0;
            int filterCategoryId = Selected_Category_Item?.Id ?? 0;
            int filterAreaId = Selected_Area_Item?.Id_Area ?? 2;
            
            // The results arrive through List_Cus_Return_Product, not a return value.
            Get_Return_Products_By_Date_Optimized(Start_Date, End_Date, 
                filterStaffId, filterCategoryId, filterAreaId);
        }

        /// <summary>
        /// Gets a collection of output orders within the specified date range.
        /// Uses optimized batch loading to eliminate timeouts.
        /// </summary>
        public ObservableCollection<Models.Cus_Ouput_Orders> Get_Output_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Order_Staff, int Id_Product)
        {
            // Use the optimized version with default parameters for category and area
            return Get_Output_Orders_By_Date_Optimized(Start_Date, End_Date, Id_Order_Staff, Id_Product, 0, 2);
        }

        /// <summary>
        /// Calculate discount per product by parsing accumulates and orders
        /// </summary>
        private Dictionary<int, long> CalculateProductDiscountsOptimized(DateTime startDate, DateTime endDate, Models.BilliardsDatabaseEntities db)
        {
            // Keyed by product id with the summed discount; an empty dictionary comes back when
            // nothing matches or an error occurs early.
            var productDiscounts = new Dictionary<int, long>();
            
            // Any exception is only written to debug output, and the method returns whatever
            // discounts were accumulated before it.
            try
            {
                // Get accumulates with discounts
                var tempAccumulates = db.Accumulates
                    .Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate 
                             && c.Discount_Product > 0 && c.Id_Game != null && c.Id_Game.Contains(":"))
                    .Select(a => new { Id_Game = a.Id_Game, Discount_Product = a.Discount_Product })
                    .ToList();

                // No discounted accumulates in range means there is nothing to distribute.
                if (tempAccumulates.Count == 0)
                    return productDiscounts;

                // Extract all order IDs
                var allOrderIds = new HashSet<int>();
                // First pass gathers every order id so orders can be loaded in batches before
                // distribution. The text before the first ':' is split on '/', and the second
                // segment lists order ids separated by commas, e.g. "a/12,15,:b" gives "12,15,"
                // and ids 12 and 15.
                foreach (var acc in tempAccumulates)
                {
                    var parts = acc.Id_Game.Split(':')[0].Split('/');
                    // Without a '/' segment there is no order list, so the accumulate is skipped.
                    if (parts.Length <= 1) continue;
                    var ids = parts[1].Split(',');
                    // Empty entries from trailing or doubled commas are dropped before parsing.
                    foreach (var id in ids.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        // Text that is not an integer is ignored; the HashSet removes ids repeated
                        // across accumulates.
                        if (int.TryParse(id, out int oid))
                            allOrderIds.Add(oid);
                    }
                }

                // If no id parsed, no orders can be loaded.
                if (allOrderIds.Count == 0)
                    return productDiscounts;

                System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscount] Total IDs: {allOrderIds.Count}");

                // Load in batches to avoid SQL Server 2100 params limit
                var allOrders = new Dictionary<int, (int productId, long price)>();
                var idList = allOrderIds.ToList();
                // Batch count rounds up, e.g. 1,234 ids gives Ceiling(2.468) = 3 batches of 500,
                // 500 and 234.
                int batchCount = (int)Math.Ceiling(idList.Count / 500.0);
                
                for (int i = 0; i < batchCount; i++)
                {
                    // Skip/Take runs on the in-memory list, so only each batch's ids reach the SQL
                    // IN list.
                    var batchIds = idList.Skip(i * 500).Take(500).ToList();
                    System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscount] Batch {i + 1}/{batchCount} ({batchIds.Count} items)");
                    
                    var batch = db.Ouput_Orders
                        .Where(o => batchIds.Contains(o.Id))
                        .Select(o => new { o.Id, o.Id_Product, o.Product_Price })
                        .ToList();
                    
                    foreach (var o in batch)
                    {
                        // The first row loaded for an id is kept; later duplicates are ignored.
                        if (!allOrders.ContainsKey(o.Id))
                        {
                            // Only product id and price are kept, which is all the distribution
                            // step needs.
                            allOrders[o.Id] = ((int)o.Id_Product, (long)o.Product_Price);
                        }
                    }
                }
                System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscount] Loaded {allOrders.Count} orders");

                // Calculate discounts
                foreach (var acc in tempAccumulates)
                {
                    // Second pass parses the same string again, this time also skipping an empty
                    // order segment.
                    var parts = acc.Id_Game.Split(':')[0].Split('/');
                    if (parts.Length <= 1 || string.IsNullOrEmpty(parts[1]))
                        continue;

                    var orderIdStrings = parts[1].Split(',');
                    // Orders not found in the database are left out of both the group total and
                    // the items, so the discount is spread only over orders that exist.
                    long groupTotal = 0;
                    var groupItems = new List<(int productId, long price)>();

                    foreach (var oidStr in orderIdStrings.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        if (!int.TryParse(oidStr, out int oid))
                            continue;
                        
                        if (allOrders.TryGetValue(oid, out var orderInfo))
                        {
                            groupTotal += orderInfo.price;
                            groupItems.Add(orderInfo);
                        }
                    }

                    // A zero total would make the ratio divide by zero, so such groups add
                    // nothing.
                    if (groupTotal == 0)
                        continue;

                    // Example: a discount of 30,000 over orders priced 60,000 and 40,000 gives
                    // ratio 0.3, so the shares are 18,000 and 12,000.
                    double ratio = (double)acc.Discount_Product / groupTotal;

                    // Distribute to products
                    foreach (var item in groupItems)
                    {
                        int productId = item.productId;
                        long itemPrice = item.price;
                        // The cast truncates, so shares can sum slightly below the discount: 10
                        // over three items priced 1 gives ratio 3.33 and shares of 3 each, 9 in
                        // total.
                        long itemDiscount = (long)(itemPrice * ratio);

                        // Shares for the same product from several orders or accumulates add up
                        // under one key.
                        if (productDiscounts.ContainsKey(productId))
                            productDiscounts[productId] += itemDiscount;
                        else
                            productDiscounts[productId] = itemDiscount;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscount] Calculated {productDiscounts.Count} discounts");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller cannot tell a failure from an empty
                // result.
                System.Diagnostics.Debug.WriteLine($"[CalculateProductDiscount] ERROR: {ex.Message}");
            }

            // The dictionary is returned on both the success and the error path.
            return productDiscounts;
        }

        /// <summary>
        /// OPTIMIZED: Gets output orders with all filters applied at database level and batch loading
        /// This eliminates N+1 queries and timeout issues
        /// </summary>
        public ObservableCollection<Models.Cus_Ouput_Orders> Get_Output_Orders_By_Date_Optimized(
            DateTime Start_Date, 
            DateTime End_Date, 
            int Id_Order_Staff, 
            int Id_Product, 
            int Id_Category, 
            int Id_Area)
        {
            // The context stays open until the result list is built, because the lookup queries
            // run against it.
            using (Models.BilliardsDatabaseEntities database = new Models.BilliardsDatabaseEntities())
            {
                // Both totals are reset so they reflect only the rows of this call, then
                // accumulated in the loop below.
                Total_Product_Money = 0;
                Total_Sum_Product = 0;
                
                // OPTIMIZED: Build query with all filters at database level
                var query = database.Ouput_Orders
                    .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date);

                // Apply filters at database level
                if (Id_Order_Staff != 0)
                    query = query.Where(c => c.Status == Id_Order_Staff);

                // The staff filter just above matches Status, the same column later shown as
                // Staff_Call_Name; the product filter matches Id_Product directly.
                if (Id_Product != 0)
                    query = query.Where(c => c.Id_Product == Id_Product);

                // OPTIMIZED: Filter by category if selected (database level)
                if (Id_Category != 0)
                {
                    // Get product IDs belonging to the selected category using Product_Categorys
                    var productIdsInCategory = database.Product_Categorys
                        .Where(p => p.Category_Id == Id_Category)
                        .Select(p => p.Id)
                        .ToList();
                    // Category ids are materialised first, as in the return query, and become an
                    // IN list against Id_Product.
                    query = query.Where(c => productIdsInCategory.Contains((int)c.Id_Product));
                }

                // OPTIMIZED: Filter by area if not default (database level)
                if (Id_Area != 2)
                {
                    // Get product IDs belonging to the selected area using Product_Categorys
                    var productIdsInArea = database.Product_Categorys
                        .Where(p => p.Active == Id_Area)
                        .Select(p => p.Id)
                        .ToList();
                    // Area 2 is the default that skips this filter; Get_Output_Orders_By_Date
                    // always passes 2 and category 0.
                    query = query.Where(c => productIdsInArea.Contains((int)c.Id_Product));
                }

                // Execute query once and store results
                var filteredOrders = query
                    .OrderBy(c => c.Paid_Date)
                    .ToList();

                // OPTIMIZED: Batch load all related data at once instead of N queries
                var tableIds = filteredOrders
                    .Where(o => o.Id_Table.HasValue)
                    .Select(o => o.Id_Table.Value)
                    .Distinct()
                    .ToList();

                // Id_Staff holds the paying staff, and Status, collected next, the calling staff;
                // both are resolved against Users.
                var staffIdsPaid = filteredOrders
                    .Where(o => o.Id_Staff.HasValue)
                    .Select(o => o.Id_Staff.Value)
                    .Distinct()
                    .ToList();

                var staffIdsCall = filteredOrders
                    .Where(o => o.Status.HasValue)
                    .Select(o => o.Status.Value)
                    .Distinct()
                    .ToList();

                // Id_Customer is read through its string form and parsed to int so it can be
                // matched against Customers.Id; empty values are left out.
                var customerIds = filteredOrders
                    .Where(o => !string.IsNullOrEmpty(o.Id_Customer.ToString()))
                    .Select(o => int.Parse(o.Id_Customer.ToString()))
                    .Distinct()
                    .ToList();

                // OPTIMIZED: Load all related data in 3 queries instead of thousands
                var tableDict = tableIds.Any() 
                    ? database.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id)
                    : new Dictionary<int, Models.Table>();

                // A single Users query serves both paying and calling staff names.
                var allStaffIds = staffIdsPaid.Union(staffIdsCall).Distinct().ToList();
                var staffDict = allStaffIds.Any()
                    ? database.Users.Where(u => allStaffIds.Contains(u.Id)).ToDictionary(u => u.Id)
                    : new Dictionary<int, Models.User>();

                // Like the other lookups, the query is skipped when there are no ids and an empty
                // dictionary is used instead.
                var customerDict = customerIds.Any()
                    ? database.Customers.Where(c => customerIds.Contains(c.Id)).ToDictionary(c => c.Id)
                    : new Dictionary<int, Models.Customer>();

                // Build result list with pre-loaded data
                ObservableCollection<Models.Cus_Ouput_Orders> result = new ObservableCollection<Models.Cus_Ouput_Orders>();
                // Stt numbers rows from 1 in Paid_Date order, the order set before the query ran.
                int stt = 0;

                foreach (var item in filteredOrders)
                {
                    stt++;
                    // The totals sum price and quantity over exactly the filtered rows shown in
                    // the result.
                    Total_Product_Money += (int)item.Product_Price;
                    Total_Sum_Product += (int)item.Product_Quantity;

                    // Each row wraps the order entity; the names resolved below are stored beside
                    // it.
                    var cus_Output_Order = new Models.Cus_Ouput_Orders
                    {
                        Stt = stt,
                        Output_Order = item
                    };

                    // Look up from dictionaries instead of querying
                    if (item.Id_Table.HasValue && tableDict.TryGetValue(item.Id_Table.Value, out var table))
                    {
                        cus_Output_Order.Table_Name = table.Vn_Table_Name;
                    }
                    else
                    {
                        cus_Output_Order.Table_Name = "Unknown";
                    }

                    // Status is resolved through the staff dictionary as the calling staff's name.
                    if (item.Status.HasValue && staffDict.TryGetValue(item.Status.Value, out var staffCall))
                    {
                        cus_Output_Order.Staff_Call_Name = staffCall.Real_Name;
                    }
                    else
                    {
                        cus_Output_Order.Staff_Call_Name = "Unknown";
                    }

                    // TryParse guards the customer lookup, so a value that does not parse or an
                    // unknown id gives "Unknown".
                    if (!string.IsNullOrEmpty(item.Id_Customer.ToString()) && 
                        int.TryParse(item.Id_Customer.ToString(), out int customerId) &&
                        customerDict.TryGetValue(customerId, out var customer))
                    {
                        cus_Output_Order.Customer_Name = customer.Real_Name;
                    }
                    else
                    {
                        cus_Output_Order.Customer_Name = "Unknown";
                    }

                    // The paying staff name comes from Id_Staff through the same dictionary.
                    if (item.Id_Staff.HasValue && staffDict.TryGetValue(item.Id_Staff.Value, out var staffPaid))
                    {
                        cus_Output_Order.Staff_Name_Paid = staffPaid.Real_Name;
                    }
                    else
                    {
                        cus_Output_Order.Staff_Name_Paid = "Unknown";
                    }

                    result.Add(cus_Output_Order);
                }

                // The collection is returned to the caller rather than stored on the view model,
                // while the totals stay in the shared fields.
                return result;
            }
        }
    }
}
