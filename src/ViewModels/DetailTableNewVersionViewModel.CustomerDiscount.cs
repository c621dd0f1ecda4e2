/*
 * Works out the discounts for the rows selected in the table's order list and recomputes the bill
 * totals. CalculateCustomerDiscount first looks for an active training card. When one exists, it
 * combines that card's game discount, its product discount and a once-per-day free-product amount,
 * then returns. Without a training card, it takes the best of the customer's own percentages, a
 * valid bought card and a spending rank, spreads them over each line, and records per-product-line
 * amounts in _productLineDiscounts. The free-product limit lives in Accumulate.Note:
 * MarkFreeProductAsUsed appends a marker that CalculateFreeProductDiscount later searches for
 * among the customer's rows for the same day.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Tính Free_Product discount (API content version)
        /// Logic: Lấy giá product đắt nhất trong các sản phẩm mua
        /// </summary>
        private int CalculateFreeProductDiscount(Training_Cards trainingCard, List<Ouput_Orders> productOrders, int customerId, BilliardsDatabaseEntities db)
        {
            // Returns zero when there is no card, nothing was bought, or the card grants no free
            // items. Free_Product is the per-day item count, and null is treated as zero.
            if (trainingCard == null || productOrders.Count == 0) return 0;
            if (trainingCard.Free_Product.GetValueOrDefault() <= 0) return 0;
            
            int freeProductCount = 0;
            int maxFreeProducts = trainingCard.Free_Product.GetValueOrDefault();
            
            // Kiểm tra Free_Product đã dùng trong ngày chưa
            var todayStart = DateTime.Today;
            // The window runs from midnight to one second before the next midnight. Only this
            // customer's Accumulate rows inside it are loaded into memory for the marker search.
            var todayEnd = todayStart.AddDays(1).AddSeconds(-1);
            
            var todayAccumulates = db.Accumulates
                .Where(a => a.Id_Customer == customerId 
                         && a.Created_Date >= todayStart 
                         && a.Created_Date <= todayEnd)
                .ToList();
            
            bool freeProductUsedToday = false;
            // The marker searched for here must match the text MarkFreeProductAsUsed writes:
            // FreeProduct_ plus the single product ID, or FreeCategory_ plus the whole
            // Free_List_Category_Id string as stored. A specific product ID takes precedence over
            // the list, in the same order as in the marking method.
            if (trainingCard.Free_Product_Id.HasValue)
            {
                int freeProductId = trainingCard.Free_Product_Id.Value;
                freeProductUsedToday = todayAccumulates.Any(a => 
                    !string.IsNullOrEmpty(a.Note) && a.Note.Contains($"FreeProduct_{freeProductId}"));
            }
            else if (!string.IsNullOrEmpty(trainingCard.Free_List_Category_Id))
            {
                string categoryId = trainingCard.Free_List_Category_Id;
                freeProductUsedToday = todayAccumulates.Any(a => 
                    !string.IsNullOrEmpty(a.Note) && a.Note.Contains($"FreeCategory_{categoryId}"));
            }
            
            // Once today's marker is found, the whole free allowance is skipped rather than just
            // the items already taken, so after marking the benefit is not granted again that day.
            if (freeProductUsedToday)
            {
                System.Diagnostics.Debug.WriteLine($"[TRAINING CARD] Free_Product đã được dùng hôm nay cho customer #{customerId} → BỎ QUA");
                return 0;
            }
            
            System.Diagnostics.Debug.WriteLine($"[TRAINING CARD] Free Products: Max {maxFreeProducts} products/day (LẦN ĐẦU HÔM NAY)");
            
            // Tìm products phù hợp
            int totalFreeDiscount = 0;
            
            if (trainingCard.Free_Product_Id.HasValue)
            {
                // Case 1: Free_Product (specific product ID)
                int freeProduct = trainingCard.Free_Product_Id.Value;
                
                // Tìm products mua có ID = Free_Product_Id, lấy từ đắt đến rẻ
                var matchingProducts = productOrders
                    .Where(p => p.Id_Product == freeProduct)
                    .OrderByDescending(p => p.Product_Price) // Lấy đắt nhất
                    .ToList();
                
                // Taking lines from the most expensive down gives the largest free amount, and
                // each matching order line counts as one free item. Example: Free_Product 2 with
                // matching lines priced 50000, 40000 and 30000 gives 90000. A null price adds 0
                // but still uses up a slot.
                foreach (var product in matchingProducts)
                {
                    if (freeProductCount >= maxFreeProducts) break;
                    
                    int productPrice = product.Product_Price.GetValueOrDefault(0);
                    totalFreeDiscount += productPrice;
                    freeProductCount++;
                    
                    System.Diagnostics.Debug.WriteLine($"  Free Product: {product.Product_Name} = {productPrice:N0}đ");
                }
            }
            else if (!string.IsNullOrEmpty(trainingCard.Free_List_Category_Id))
            {
                // Case 2: Free_List_Category_Id (CSV list product IDs)
                var categoryIds = trainingCard.Free_List_Category_Id
                    .Split(',')
                    .Select(s => 
                    {
                        int id;
                        // Entries that are blank or not numbers become -1 and are dropped along
                        // with zero, so "5, x,7" yields 5 and 7. These IDs are compared with each
                        // line's Id_Product.
                        return int.TryParse(s.Trim(), out id) ? id : -1;
                    })
                    .Where(id => id > 0)
                    .ToList();
                
                // If nothing in the list parses, no line can match and the result stays zero.
                if (categoryIds.Count > 0)
                {
                    // Tìm products thuộc danh sách category
                    var matchingProducts = productOrders
                        .Where(p => p.Id_Product.HasValue && categoryIds.Contains(p.Id_Product.Value))
                        .OrderByDescending(p => p.Product_Price) // Lấy đắt nhất
                        .ToList();
                    
                    foreach (var product in matchingProducts)
                    {
                        if (freeProductCount >= maxFreeProducts) break;
                        
                        int productPrice = product.Product_Price.GetValueOrDefault(0);
                        totalFreeDiscount += productPrice;
                        freeProductCount++;
                        
                        System.Diagnostics.Debug.WriteLine($"  Free Category Product: {product.Product_Name} = {productPrice:N0}đ");
                    }
                }
            }
            
            // The result is a money amount, not a percentage. The caller compares it with the
            // card's product discount and keeps the larger.
            return totalFreeDiscount;
        }
        
        /// <summary>
        /// Đánh dấu Free_Product discount đã dùng hôm nay (ghi vào Accumulate.Note)
        /// </summary>
        private void MarkFreeProductAsUsed(Training_Cards trainingCard, Accumulate accumulateItem)
        {
            // Only appends to Note on the given object. The daily check sees the marker once this
            // Accumulate is stored for the customer with today's Created_Date. With both card
            // fields empty, nothing is appended. A null Note concatenates as empty, leaving a
            // leading space.
            if (trainingCard == null || accumulateItem == null) return;
            
            // Ghi nhận loại Free_Product đã dùng
            if (trainingCard.Free_Product_Id.HasValue)
            {
                accumulateItem.Note = accumulateItem.Note + $" [FreeProduct_{trainingCard.Free_Product_Id}]";
            }
            else if (!string.IsNullOrEmpty(trainingCard.Free_List_Category_Id))
            {
                accumulateItem.Note = accumulateItem.Note + $" [FreeCategory_{trainingCard.Free_List_Category_Id}]";
            }
            
            System.Diagnostics.Debug.WriteLine($"[MARK] Ghi nhận Free_Product: {accumulateItem.Note}");
        }
        /// <summary>
        /// Returns three money amounts: the game discount, the product discount and aPlusDiscount.
        /// Config is reloaded on every call so the allow flags reflect current settings. Requires
        /// Selected_User_Item with a customer.
        /// </summary>
        private (int gameDiscount, int productDiscount, int aPlusDiscount) CalculateCustomerDiscount()
        {
            // Lấy hệ số điều chỉnh Allow từ ConfigManager (cập nhật liên tục)
            config = ConfigManager.LoadConfig();
            using (var context = new BilliardsDatabaseEntities())
            {
                var customerId = Selected_User_Item.Customer.Id;
                var idx = context.Tables.Where(c => c.Id == Id_Table).FirstOrDefault();
                // Requires a Tables row for Id_Table with a non-null Table_Price. This value is
                // passed only to the training-card game discount.
                int money_Table_Default = idx.Table_Price.Value;

                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                System.Diagnostics.Debug.WriteLine($"[CALCULATE CUSTOMER DISCOUNT] Customer ID: {customerId}");

                // ƯU TIÊN 1: Kiểm tra Training Card (LUÔN ưu tiên trước)
                var trainingCard = GetActiveTrainingCard(customerId, context);
                // A training card wins outright: the customer-card, rank and config allow flags
                // below are not consulted on this path.
                if (trainingCard != null)
                {
                    System.Diagnostics.Debug.WriteLine($"[TRAINING CARD] Found: {trainingCard.Name_Card}");

                    // Tính discount từ Training Card
                    var gameOrders = ListView_Game_Orders.SelectedItems
                        .Cast<Game_And_Product_Orders>()
                        .Where(i => !i.Is_Product && !i.Is_Payment && i.Game_Order_Item != null)
                        .ToList();
                    
                    // Product rows are reduced to their Ouput_Orders items, the shape the product
                    // and free-product calculations take. Payment rows are excluded from both
                    // lists.
                    var productOrders = ListView_Game_Orders.SelectedItems
                        .Cast<Game_And_Product_Orders>()
                        .Where(i => i.Is_Product && !i.Is_Payment && i.Output_Order_Item != null)
                        .Select(i => i.Output_Order_Item)
                        .ToList();

                    int gameDiscount = CalculateTrainingCardGameDiscount(trainingCard, gameOrders, customerId, context, money_Table_Default);
                    int productDiscount = CalculateTrainingCardProductDiscount(trainingCard, productOrders, context);
                    
                    // Tính Free_Product discount (NẾU CHƯA DÙNG HÔM NAY)
                    int freeProductDiscount = CalculateFreeProductDiscount(trainingCard, productOrders, customerId, context);
                    
                    // Lấy giá trị lớn hơn giữa Product_Discount và Free_Product
                    productDiscount = Math.Max(productDiscount, freeProductDiscount);
                    
                    // A_Plus vẫn tính từ Customer Card (không áp dụng training card)
                    int remainingAfterDiscount = Game_Money - gameDiscount;
                    // A percentage of the game money left after the game discount, counted only
                    // above A_Minus. Example: Game_Money 200000, gameDiscount 50000, A_Minus 30000
                    // and Accumulate 5 give (150000 - 30000) * 5 / 100 = 6000. At or below A_Minus
                    // it is 0. Multiplying before dividing keeps precision, and the integer
                    // division truncates.
                    int aPlusDiscount = remainingAfterDiscount <= 0 || remainingAfterDiscount <= A_Minus 
                        ? 0 
                        : (remainingAfterDiscount - A_Minus) * (int)Selected_User_Item.Customer.Accumulate.Value / 100;

                    System.Diagnostics.Debug.WriteLine($"[RESULT] Game: {gameDiscount:N0}đ, Product: {productDiscount:N0}đ, A_Plus: {aPlusDiscount:N0}đ");
                    System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
                    // This path returns without rebuilding _productLineDiscounts, so that
                    // dictionary is only written by the customer-card path.
                    return (gameDiscount, productDiscount, aPlusDiscount);
                }

                // ƯU TIÊN 2: Customer Card (nếu KHÔNG có Training Card)
                System.Diagnostics.Debug.WriteLine($"[TRAINING CARD] Not found, using Customer Card logic");
                
                // Bắt đầu với subscription/free rank discounts
                int maxGameDiscount = Selected_User_Item.Customer.Discount.Value;
                // The starting points are the customer's own game and product percentages, and
                // Value requires both to be set.
                int maxProductDiscount = Selected_User_Item.Customer.Discount_Product.Value;

                // Áp dụng Allow override TRƯỚC khi tính toán
                if (config != null && !config.allowDiscountGame)
                    maxGameDiscount = 0;
                // The allow flags clear only these base percentages; a bought card or rank found
                // below can still raise them. A null config leaves them unchanged.
                if (config != null && !config.allowDiscountProduct)
                    maxProductDiscount = 0;

                // Kiểm tra customer card
                var currentDate = PreciseClockService.Instance.CurrentTime.DateTime;
                // Only unexpired bought cards count, judged against PreciseClockService time.
                // Among several, the most recently created one is used, not the one with the best
                // discount.
                var customerCard = DataProvider.Ins.Data.Customer_Buy_Cards
                    .Where(c => c.Id_Customer == customerId && c.Exp_Date >= currentDate)
                    .OrderByDescending(c => c.Created_Date)
                    .FirstOrDefault();

                if (customerCard != null)
                {
                    var cardDetails = DataProvider.Ins.Data.Customer_Cards
                        .Where(c => c.Id == customerCard.Id_Card)
                        .FirstOrDefault();
                    if (cardDetails != null)
                    {
                        // Each percentage is replaced only when the card's rate is higher, so the
                        // card never lowers the customer's own rate.
                        if (cardDetails.Discount_Game.Value > maxGameDiscount)    maxGameDiscount = cardDetails.Discount_Game.Value;
                        if (cardDetails.Discount_Product.Value > maxProductDiscount) maxProductDiscount = cardDetails.Discount_Product.Value;
                    }
                }

                // Kiểm tra tổng thanh toán để xem có đạt hạng không
                int totalPayment = DataProvider.Ins.Data.Accumulates
                    .Where(c => c.Id_Customer == customerId)
                    .Sum(c => c.Total_Price).GetValueOrDefault();

                // Lấy hạng từ tổng thanh toán
                var rankByPayment = DataProvider.Ins.Data.Customer_Cards
                    .Where(c => c.Type_Card == 1 && c.Class_Money_Card <= totalPayment)
                    .OrderByDescending(c => c.Discount_Game)
                    .FirstOrDefault();

                // Áp dụng discount cao hơn
                if (rankByPayment != null)
                {
                    // The rank is the type-1 card whose money threshold is at or below the sum of
                    // all the customer's Accumulate Total_Price values, choosing the highest game
                    // discount among those reached. Example: a total of 5000000 with thresholds
                    // 1000000 (5%) and 3000000 (10%) picks the 10% card, and its product rate
                    // comes with it.
                    maxGameDiscount = Math.Max(maxGameDiscount, rankByPayment.Discount_Game.Value);
                    maxProductDiscount = Math.Max(maxProductDiscount, rankByPayment.Discount_Product.Value);
                }

                var gameOrdersNew = ListView_Game_Orders.SelectedItems.Cast<Game_And_Product_Orders>().Where(i => !i.Is_Payment).ToList();
                var gameRows = gameOrdersNew.Where(i => !i.Is_Product).ToList();
                // Game line prices pass through RoundUpToThousand before the percentage is
                // applied, while product prices are used as they are. A missing Total_Price counts
                // as 0.
                List<int> gamePrices = gameRows.Select(i => RoundUpToThousand(i.Total_Price ?? 0)).ToList();
                var productRows = gameOrdersNew.Where(i => i.Is_Product).ToList();
                List<int> productPrices = productRows.Select(i => i.Total_Price ?? 0).ToList();

                // PercentPerLine yields one amount per line in input order. The game amounts are
                // only summed, while the product amounts are kept per line.
                int gameDisc = BillAllocator.PercentPerLine(gamePrices, maxGameDiscount, RoundUpToThousand).Sum();
                int[] productDisc = BillAllocator.PercentPerLine(productPrices, maxProductDiscount, RoundUpToThousand);
                int productTotal = productDisc.Sum();

                _productLineDiscounts = new Dictionary<int, int>();
                // Rebuilt on every call and keyed by each product row's Id, pairing amounts with
                // rows by position. Duplicate Ids keep the last amount.
                for (int i = 0; i < productRows.Count; i++) _productLineDiscounts[productRows[i].Id] = productDisc[i];

                // As in the training-card path, the result is floored at zero, so when the
                // discounted game money is below A_Minus the points value is zero.
                int aPlus = Math.Max(0, (Game_Money - gameDisc - A_Minus) * (int)Selected_User_Item.Customer.Accumulate.Value / 100);

                System.Diagnostics.Debug.WriteLine($"[CUSTOMER CARD] Game: {gameDisc:N0}đ ({maxGameDiscount}%), " +
                                                   $"Product: {productTotal:N0}đ ({maxProductDiscount}%), A_Plus: {aPlus:N0}đ");

                // productTotal is the sum of the same per-line amounts stored above, so the
                // returned total and the dictionary agree.
                return (gameDisc, productTotal, aPlus);
            }
        }
        public int Game_Money
        {
            get { return _Game_Money; }
            // Raises change notification so bindings showing the game total refresh; no validation
            // is done.
            set { _Game_Money = value; OnPropertyChanged("Game_Money"); }
        }
        public int Product_Money
        {
            get { return _Product_Money; }
            set { _Product_Money = value; OnPropertyChanged("Product_Money"); }
        }
        public ICommand Ouput_Orders_Selection_Changed { get; set; }
        public ICommand Return_Product_Command { get; set; }

        /// <summary> Hàm tính tiền chính </summary>
        public void Calculater_Money()
        {
            // Reset old values
            Discount_Old = 0;
            // All the *_Old discount fields are zeroed before the totals are rebuilt, so the
            // calculation starts with no carried-over discounts.
            Discount_Product_Old = 0;
            Discount_Event_Game_Old = 0;
            Discount_Event_Product_Old = 0;
            ClearDiscountSource();
            _discountSource = DiscountSource.None;

            // Every selected row is passed, including payment rows; BillingHelper decides which
            // rows count toward each total.
            var gameAndProduct = ListView_Game_Orders.SelectedItems.Cast<Game_And_Product_Orders>().ToList();
            Game_Money = BillingHelper.CalculateGameMoney(gameAndProduct);
            Product_Money = BillingHelper.CalculateProductMoney(gameAndProduct);

            ApplyTaxAndServiceFee();
            // Tax and service fee are applied only after both totals are set, and Total_Money is
            // then clamped so it is never negative.
            Total_Money = Total_Money < 0 ? 0 : Total_Money;
        }   
    }
}
