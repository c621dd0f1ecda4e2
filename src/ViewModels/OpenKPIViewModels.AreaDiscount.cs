/*
 * Works out, for one area of products, how much of each accumulate record's product discount falls
 * on each product, and totals sold quantity and revenue per product over a date range. Both
 * discount methods read order ids out of the accumulate's Id_Game text, keep only the output
 * orders whose product belongs to the area, and split the record's Discount_Product among those
 * orders in proportion to their price. The shares are summed per product id. The first method
 * looks up each order one at a time; the second loads all needed orders in batches first and then
 * works in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrovan.Models;
using System.Diagnostics;
using System.Windows;

namespace Lorrovan.ViewModels
{
    partial class OpenKPIViewModels : BaseViewModels
    {
        /// <summary>
        /// Tính toán discount phân bổ cho từng sản phẩm dựa trên danh sách hóa đơn giảm giá
        /// </summary>
        private Dictionary<int, int> CalculateDiscountByArea(DateTime Start_Date, DateTime End_Date, int areaActive, BilliardsDatabaseEntities db)
        {
            // Keyed by product id, not order id. Each value is the sum of truncated shares from
            // every matching accumulate record in the range.
            Dictionary<int, int> allocated = new Dictionary<int, int>();

            // Lấy product ids thuộc areaActive
            var productIdsInArea = db.Product_Categorys.Where(p => p.Active == areaActive).Select(p => p.Id).ToList();

            // Lấy danh sách accumulate trong khoảng thời gian
            var accs = db.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date).ToList();

            foreach (var acc in accs)
            {
                // A record whose Id_Game is empty or has no ':' carries no order ids and adds
                // nothing.
                if (string.IsNullOrEmpty(acc.Id_Game) || !acc.Id_Game.Contains(":"))
                    continue;

                // Tách phần ids bên trái dấu ':'
                var parts0 = acc.Id_Game.Split(':');
                if (parts0.Length < 2) continue;
                // Order ids are taken only from the second '/'-separated piece of the text before
                // the first ':'. Anything after the ':' and any further '/' pieces are ignored.
                var left = parts0[0].Split('/');
                if (left.Length < 2 || string.IsNullOrEmpty(left[1])) continue;

                var idStrs = left[1].Split(',');

                // parse ids, sum product_price for those in productIdsInArea
                int total = 0;
                var validIds = new List<int>();
                foreach (var s in idStrs)
                {
                    // Entries that are not integers, including empty ones from ",,", are skipped
                    // without error.
                    if (int.TryParse(s, out int oid))
                    {
                        // One Find per id, and the second loop repeats the same lookups.
                        var oo = db.Ouput_Orders.Find(oid);
                        if (oo != null)
                        {
                            if (productIdsInArea.Contains(oo.Id_Product.Value))
                            {
                                total += oo.Product_Price.Value;
                                validIds.Add(oo.Id_Product.Value);
                            }
                        }
                    }
                }

                // Total stays 0 when none of the ids matches an order in the area. Skipping here
                // avoids dividing by zero, so such a record's discount goes to no product.
                if (total == 0) continue;

                int discount = acc.Discount_Product ?? 0;
                // For example, a discount of 100 over orders priced 300 and 700 gives total 1000
                // and ratio 0.1.
                double ratio = (double)discount / total;

                // phân bổ cho từng output order thuộc khu vực
                foreach (var s in idStrs)
                {
                    if (int.TryParse(s, out int oid))
                    {
                        var oo = db.Ouput_Orders.Find(oid);
                        if (oo != null && productIdsInArea.Contains(oo.Id_Product.Value))
                        {
                            // The cast truncates. With prices 333 and 667 and a discount of 100,
                            // the shares are 33 and 66, so 1 of the 100 is lost. An id listed
                            // twice in one record is counted twice here and in total.
                            int amount = (int)(oo.Product_Price.Value * ratio);
                            if (allocated.ContainsKey(oo.Id_Product.Value))
                                allocated[oo.Id_Product.Value] += amount;
                            else
                                allocated[oo.Id_Product.Value] = amount;
                        }
                    }
                }
            }

            return allocated;
        }

        /// <summary>
        /// VERSION TỐI ƯU: Sử dụng HashSet và Dictionary để tránh N+1 queries
        /// </summary>
        private Dictionary<int, long> CalculateDiscountByAreaOptimized(DateTime Start_Date, DateTime End_Date, int areaActive, BilliardsDatabaseEntities db)
        {
            Dictionary<int, long> allocated = new Dictionary<int, long>();

            try
            {
                // 1. Lấy product ids thuộc areaActive
                var productIdsInArea = db.Product_Categorys.Where(p => p.Active == areaActive).Select(p => p.Id).ToList();
                // With no products in the area no order can match, so the database is not queried
                // further.
                if (productIdsInArea.Count == 0)
                    return allocated;
                // The filter runs in the query. Unlike the first method, records whose
                // Discount_Product is null or 0 are never loaded.
                var accQuery = db.Accumulates
                    .Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date
                        && c.Discount_Product > 0 && c.Id_Game != null && c.Id_Game.Contains(":"));

                // 2. Lấy TOÀN BỘ accumulates trong khoảng thời gian
                var accs = accQuery.Select(a => new { a.Id_Game, a.Discount_Product }).ToList();

                if (accs.Count == 0)
                    return allocated;

                // 3. Thu thập TẤT CẢ order IDs cần query
                var allOrderIds = new HashSet<int>();
                // First pass: collect the distinct order ids from every record, so each order is
                // fetched once even when several records share it.
                foreach (var acc in accs)
                {
                    var parts = acc.Id_Game.Split(':');
                    if (parts.Length < 2) continue;
                    var left = parts[0].Split('/');
                    if (left.Length < 2 || string.IsNullOrEmpty(left[1])) continue;

                    var idStrs = left[1].Split(',').Where(x => !string.IsNullOrEmpty(x));
                    foreach (var s in idStrs)
                    {
                        if (int.TryParse(s, out int oid))
                            allOrderIds.Add(oid);
                    }
                }

                if (allOrderIds.Count == 0)
                    return allocated;

                Debug.WriteLine($"[CalculateDiscount] Total order IDs to query: {allOrderIds.Count}");

                // 4. Batch query để lấy TẤT CẢ orders trong 1-2 queries (thay vì hàng nghìn queries)
                // ✅ OPTIMIZATION: Batch queries to avoid "too many SQL variables" error
                var outputOrders = new Dictionary<int, (int Id_Product, long Product_Price)>();
                
                var orderIdsList = allOrderIds.ToList();
                // The ids are fetched in chunks of 500. For example, 1201 ids give Ceiling(2.402)
                // = 3 batches of 500, 500 and 201.
                int totalBatches = (int)Math.Ceiling(orderIdsList.Count / 500.0);
                
                for (int i = 0; i < totalBatches; i++)
                {
                    var batchIds = orderIdsList.Skip(i * 500).Take(500).ToList();
                    Debug.WriteLine($"[CalculateDiscount] Processing batch {i + 1}/{totalBatches} ({batchIds.Count} items)");
                    
                    // The area filter is part of the query, so orders for products outside the
                    // area are never loaded. Their ids then miss the lookup in step 5 and add
                    // nothing to total.
                    var batch = db.Ouput_Orders
                        .Where(o => batchIds.Contains(o.Id) && productIdsInArea.Contains(o.Id_Product.Value))
                        .Select(o => new { o.Id, o.Id_Product, o.Product_Price })
                        .ToList();
                    
                    foreach (var o in batch)
                    {
                        // Keeps the first row seen for an id, in case it comes back more than
                        // once.
                        if (!outputOrders.ContainsKey(o.Id))
                        {
                            outputOrders[o.Id] = (o.Id_Product.Value, (long)o.Product_Price.Value);
                        }
                    }
                }

                Debug.WriteLine($"[CalculateDiscount] Loaded {outputOrders.Count} output orders");

                // 5. Tính toán discount phân bổ (KHÔNG CÒN QUERIES, chỉ in-memory lookups)
                foreach (var acc in accs)
                {
                    // Second pass parses Id_Game exactly as the first pass did, so every id found
                    // here was already requested.
                    var parts = acc.Id_Game.Split(':');
                    if (parts.Length < 2) continue;
                    var left = parts[0].Split('/');
                    if (left.Length < 2 || string.IsNullOrEmpty(left[1])) continue;

                    var idStrs = left[1].Split(',').Where(x => !string.IsNullOrEmpty(x));

                    long total = 0;
                    var validOrders = new List<(int Id_Product, long Product_Price)>();

                    // Duplicate ids within one record are not removed, so such an order adds its
                    // price, and later its share, once per occurrence.
                    foreach (var s in idStrs)
                    {
                        if (!int.TryParse(s, out int oid))
                            continue;
                        
                        // ✅ OPTIMIZATION: In-memory lookup instead of db.Ouput_Orders.Find() (which caused N+1 queries)
                        if (outputOrders.TryGetValue(oid, out var orderData))
                        {
                            total += orderData.Product_Price;
                            validOrders.Add((orderData.Id_Product, orderData.Product_Price));
                        }
                    }

                    if (total == 0)
                        continue;

                    long discount = acc.Discount_Product ?? 0;
                    // Long sums avoid the int overflow of the first method. The ratio still goes
                    // through double, and each share is truncated toward zero on the next line.
                    double ratio = (double)discount / total;

                    // Phân bổ cho từng output order
                    foreach (var (Id_Product, Product_Price) in validOrders)
                    {
                        long amount = (long)(Product_Price * ratio);
                        
                        if (allocated.ContainsKey(Id_Product))
                            allocated[Id_Product] += amount;
                        else
                            allocated[Id_Product] = amount;
                    }
                }

                Debug.WriteLine($"[CalculateDiscount] Calculated discounts for {allocated.Count} products");
            }
            catch (Exception ex)
            {
                // Any exception is only logged. The method then returns whatever was allocated so
                // far, so callers may get a partial result with no sign of failure.
                Debug.WriteLine($"[CalculateDiscount] ERROR: {ex.Message}");
                Debug.WriteLine($"Stack: {ex.StackTrace}");
            }

            return allocated;
        }

        #region OPTIMIZED DATABASE METHODS
        
        /// <summary>
        /// Tổng hợp số lượng và doanh thu theo từng sản phẩm trong khoảng thời gian
        /// </summary>
        public List<Detail_Product> Get_Accumulates_Product(DateTime Start_Date, DateTime End_Date)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Grouping and both sums run in the database. ToList brings back one row per
                // product, and the nullable sums are unwrapped in memory.
                var Accumulates = db.Ouput_Orders
                    .Where(c => c.Paid_Date >= Start_Date && c.Paid_Date <= End_Date)
                    .GroupBy(i => i.Id_Product)
                    .Select(i => new
                    {
                        Id_Product = i.Key,
                        Total_Quantity = i.Sum(b => b.Product_Quantity),
                        Total_Money = i.Sum(b => b.Product_Price)
                    })
                    .ToList()
                    .Select(i => new Detail_Product()
                    {
                        Id_Product = i.Id_Product.Value,
                        Total_Quantity = i.Total_Quantity.Value,
                        Total_Money = i.Total_Money.Value,
                        Discount_Money = 0
                    })
                    .ToList();

                return Accumulates;
            }
        }

        #endregion
    }
}
