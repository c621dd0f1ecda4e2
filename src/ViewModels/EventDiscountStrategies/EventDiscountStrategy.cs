/*
 * Strategy classes for event types 3 to 9 each turn a DiscountContext into a DiscountResult. Each
 * one walks the selected order lines, adds game prices into GameMoney and product prices into
 * ProductMoney, and then applies its own rule. The rules are a capped product discount split
 * across lines, per-minute surcharges or discounts inside the event's daily time window, a
 * billing-calculator discount over a promotion range, percentage surcharges, a free top-priced
 * product, and category-based product pricing. Some strategies read tables, categories or club
 * info through DataProvider.Ins.Data. Every strategy finishes by computing APlus when a user is
 * selected.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    public class EventType3Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Product lines get a share of one total discount. The total is the event's
        /// Discount_Product value, or 0 when null, capped at the summed gross of the product lines.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();
            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                else
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
            }
        
            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            var discountProductPercent = context.EventDiscount.Discount_Product ?? 0;
            var discountGamePercent = context.EventDiscount.Discount_Game ?? 0;
            var productItems = StrategyLineHelper.ProductItems(context);

            var grossLines = productItems.Select(StrategyLineHelper.Gross).ToList();
            // The cap keeps the discount from exceeding what the products cost. For example, a
            // value of 50000 on lines grossing 30000 and 10000 is cut to 40000.
            var totalDiscount = Math.Min(discountProductPercent, grossLines.Sum());

            // The capped total is split across the product lines by BillAllocator.Allocate, using
            // the gross values. The per-line amounts are then stored on the result in the same
            // order as productItems.
            var lineDiscounts = BillAllocator.Allocate(totalDiscount, grossLines, grossLines);
            StrategyLineHelper.SetProductLineDiscounts(result, productItems, lineDiscounts);

            result.GameMoney = discountGamePercent;

            if (context.SelectedUser != null)
            {
                // APlus is a percentage, given by the customer's Accumulate value, of game money
                // minus discount and AMinus. Integer division truncates the result: 180000 * 5 /
                // 100 gives 9000. This line requires Customer and Accumulate to be non-null once a
                // user is set.
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
    }
    public class EventType4Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Adds a surcharge for the minutes each game overlaps the event's daily time window. The
        /// rate is Discount_Game per hour, prorated per minute.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();

            // SingleOrDefault throws if more than one Club_Info row exists. When there is no row
            // or no end time, clubEnd is zero. The "after midnight" test below can then never
            // pass, so overnight windows are always extended forward.
            var clubInfo = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
            TimeSpan clubEnd;
            if (clubInfo == null || !clubInfo.End_Time.HasValue)
                clubEnd = TimeSpan.Zero;
            else
                clubEnd = clubInfo.End_Time.Value.TimeOfDay;

            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;

                    // Only the time-of-day of the event's start and end dates is used, so the
                    // window repeats daily.
                    TimeSpan eventStartTime = context.EventDiscount.Start_Date.Value.TimeOfDay;
                    TimeSpan eventEndTime = context.EventDiscount.End_Date.Value.TimeOfDay;

                    DateTime gameStartTime = item.Game_Order_Item.Start_Time.Value;
                    DateTime gameEndTime = item.Game_Order_Item.End_Time.Value;

                    // The window is anchored to the calendar date on which the game ends.
                    DateTime gameDate = gameEndTime.Date;

                    DateTime finalStartTime = gameDate.Add(eventStartTime);
                    DateTime finalEndTime = gameDate.Add(eventEndTime);


                    // A negative span means the window crosses midnight, for example 22:00 to
                    // 02:00. Either its start moves back a day or its end moves forward a day.
                    if ((eventEndTime - eventStartTime).TotalHours < 0)
                    {
                        // A game that started between midnight and club closing belongs to the
                        // previous evening's window. For example, with event 22:00–02:00, clubEnd
                        // 03:00 and a game from 00:30 to 01:30, the window becomes the prior day
                        // 22:00 to 02:00. That gives 60 overlapping minutes.
                        if (gameStartTime.TimeOfDay >= TimeSpan.Zero && gameStartTime.TimeOfDay < clubEnd)
                        {
                            finalStartTime = finalStartTime.AddDays(-1);
                        }
                        else
                        {
                            finalEndTime = finalEndTime.AddDays(1);
                        }
                    }

                    int overlapMinutes = CalculateOverlapMinutes(gameStartTime, gameEndTime, finalStartTime, finalEndTime);

                    if (overlapMinutes > 0)
                    {
                        // Discount_Game is a nullable float, so a null value makes priceUpGame
                        // null and the .Value below throws. For example, 30000 per hour over 90
                        // minutes gives 45000.
                        float? priceUpGame = ((context.EventDiscount.Discount_Game / 60f) * overlapMinutes);
                        // Each game's surcharge is rounded on its own before being added, so
                        // rounding happens per game and again for the total.
                        result.Total_Up_Price_Game += DetailTableNewVersionViewModel.RoundUpToThousand((int)priceUpGame.Value);
                    }
                }
                else
                {
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
            }


            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            // UpPriceGameMoney holds the rounded total surcharge. The APlus base below adds it on
            // top of game money.
            result.UpPriceGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.Total_Up_Price_Game);
            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);
            result.DiscountProduct = DetailTableNewVersionViewModel.RoundUpToThousand(result.DiscountProduct);

            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus + result.UpPriceGameMoney) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
        private int CalculateOverlapMinutes(DateTime start1, DateTime end1, DateTime start2, DateTime end2)
        {
            // Overlap is the later of the two starts up to the earlier of the two ends. Ranges
            // that only touch, or do not meet, give 0. Partial minutes are dropped by the int
            // cast.
            DateTime start = start1 > start2 ? start1 : start2;
            DateTime end = end1 < end2 ? end1 : end2;

            if (start >= end) return 0;
            return (int)(end - start).TotalMinutes;
        }
    }
    public class EventType5Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Uses the same overnight time-window handling as event type 4. Here the prorated minutes
        /// become a game discount instead of a surcharge. Products get a fixed Discount_Product
        /// amount per line.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();


            var clubInfo = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
            TimeSpan clubEnd;
            if (clubInfo == null || !clubInfo.End_Time.HasValue)
                clubEnd = TimeSpan.Zero;
            else
                clubEnd = clubInfo.End_Time.Value.TimeOfDay;


            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;

                    TimeSpan eventStartTime = context.EventDiscount.Start_Date.Value.TimeOfDay;
                    TimeSpan eventEndTime = context.EventDiscount.End_Date.Value.TimeOfDay;

                    DateTime gameStartTime = item.Game_Order_Item.Start_Time.Value;
                    DateTime gameEndTime = item.Game_Order_Item.End_Time.Value;

                    DateTime gameDate = gameEndTime.Date;

                    DateTime finalStartTime = gameDate.Add(eventStartTime);
                    DateTime finalEndTime = gameDate.Add(eventEndTime);


                    if ((eventEndTime - eventStartTime).TotalHours < 0)
                    {
                        if (gameStartTime.TimeOfDay >= TimeSpan.Zero && gameStartTime.TimeOfDay < clubEnd)
                        {
                            finalStartTime = finalStartTime.AddDays(-1);
                        }
                        else
                        {
                            finalEndTime = finalEndTime.AddDays(1);
                        }
                    }

                    // This overlap method can return a negative count when the game starts after
                    // the window ends. The > 0 check below is what discards that case.
                    int overlapMinutes = CalculateOverlapMinutes(gameStartTime, gameEndTime, finalStartTime, finalEndTime);

                    if (overlapMinutes > 0)
                    {
                        float? discountGame = ((context.EventDiscount.Discount_Game / 60f) * overlapMinutes);
                        // Each game's prorated discount is rounded separately and accumulated in
                        // Discount.
                        result.Discount += DetailTableNewVersionViewModel.RoundUpToThousand((int)discountGame.Value);
                    }
                }
                else
                {
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
            }

            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            // Discount is capped at the rounded game money before its own rounding.
            result.Discount = Math.Min(result.Discount, result.GameMoney);
            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);

            var productItems = StrategyLineHelper.ProductItems(context);
            var grossLines = productItems.Select(StrategyLineHelper.Gross).ToList();
            var perLine = context.EventDiscount.Discount_Product ?? 0;
            // Every product line is offered the same Discount_Product amount, or 0 when null.
            // RoundEachCapped receives those amounts together with each line's gross.
            var lineDiscounts = StrategyLineHelper.RoundEachCapped(grossLines.Select(_ => perLine).ToList(), grossLines);
            StrategyLineHelper.SetProductLineDiscounts(result, productItems, lineDiscounts);
            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }

        private int CalculateOverlapMinutes(DateTime gameStart, DateTime gameEnd, DateTime eventStart, DateTime eventEnd)
        {
            // When the game starts inside or after the window start, the overlap runs from the
            // game start to whichever end comes first.
            if (gameStart >= eventStart)
            {
                if (gameEnd <= eventEnd)
                    return (int)(gameEnd - gameStart).TotalMinutes;
                else
                    return (int)(eventEnd - gameStart).TotalMinutes;
            }
            else
            {
                // When the game starts before the window, either its end falls inside the window
                // or the whole window is covered. A game that ends before the window starts gives
                // 0.
                if (gameEnd <= eventEnd && gameEnd >= eventStart)
                    return (int)(gameEnd - eventStart).TotalMinutes;
                else if (gameEnd > eventEnd && gameStart < eventEnd)
                    return (int)(eventEnd - eventStart).TotalMinutes;
                else
                    return 0;
            }
        }
    }
    public class EventType6Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Game discounts come from BillingCalculator.CalculatePrice, run for each game over a
        /// single promotion range built from the event's times and Discount_Game. Products get a
        /// per-line discount from PercentPerLine.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();

            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;

                    // The table and its detail prices are queried once per game line. A game whose
                    // table is not found still counts toward GameMoney but gets no discount.
                    var table = DataProvider.Ins.Data.Tables.FirstOrDefault(c => c.Id == item.Game_Order_Item.Id_Table);

                    if (table != null)
                    {
                        // Detail price rows are matched by comparing their Id_Table against the
                        // table's Id_Table_Type.
                        var tablePrice = DataProvider.Ins.Data.Table_Detail_Prices
                            .Where(c => c.Id_Table == table.Id_Table_Type)
                            .ToList();

                        var customRanges = new List<PromotionRange>();
                        // The promotion range uses only the time-of-day parts of the event dates.
                        // Discount_Game must be set here, or .Value throws.
                        customRanges.Add(new PromotionRange(
                            context.EventDiscount.Start_Date.Value.TimeOfDay,
                            context.EventDiscount.End_Date.Value.TimeOfDay,
                            context.EventDiscount.Discount_Game.Value));

                        result.Discount += DetailTableNewVersionViewModel.RoundUpToThousand(BillingCalculator.CalculatePrice(
                            item.Game_Order_Item.Start_Time.Value,
                            item.Game_Order_Item.End_Time.Value,
                            tablePrice,
                            customRanges,
                            table.Table_Price.Value));
                    }
                }
                else
                {
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
            }

            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            // As in type 5, the summed game discount is capped at rounded game money, then
            // rounded.
            result.Discount = Math.Min(result.Discount, result.GameMoney);
            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);

            var productItems = StrategyLineHelper.ProductItems(context);
            var grossLines = productItems.Select(StrategyLineHelper.Gross).ToList();
            // PercentPerLine is given each line's gross, the Discount_Product value and
            // RoundUpToThousand as its rounding function.
            var lineDiscounts = BillAllocator.PercentPerLine(grossLines, context.EventDiscount.Discount_Product ?? 0, DetailTableNewVersionViewModel.RoundUpToThousand);
            StrategyLineHelper.SetProductLineDiscounts(result, productItems, lineDiscounts);
              
            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
    }
    public class EventType7Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Adds percentage surcharges on games and products. The percentages come from
        /// Discount_Game and Discount_Product, and no discount is applied.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();
            var gameItems = new List<int>();
            var productItems = new List<int>();

            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    // Each game price is rounded before being stored and summed, so the later
                    // percentages work on rounded values.
                    var gameValue = DetailTableNewVersionViewModel.RoundUpToThousand(item.Game_Order_Item.Price_Game.Value);
                    gameItems.Add(gameValue);
                    result.GameMoney += gameValue;
                }
                else
                {
                    productItems.Add(item.Output_Order_Item.Product_Price.Value);
                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
            }

            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            var discountGamePercent = context.EventDiscount.Discount_Game ?? 0;
            var discountProductPercent = context.EventDiscount.Discount_Product ?? 0;

            // The multiplication is done in long so a large price times the percent does not
            // overflow int. The result is truncated back to int and rounded per item. For example,
            // 45000 at 10 gives 4500 before rounding.
            var totalUpPriceGame = gameItems.Sum(g => DetailTableNewVersionViewModel.RoundUpToThousand((int)((long)g * discountGamePercent / 100L)));
            var totalUpPriceProduct = productItems.Sum(p => DetailTableNewVersionViewModel.RoundUpToThousand((int)((long)p * discountProductPercent / 100L)));

            result.Total_Up_Price_Game = totalUpPriceGame;
            result.Total_Up_Price_Product = totalUpPriceProduct;
            // UpPriceGameMoney combines both surcharges, while APlus below adds only the game
            // surcharge.
            result.UpPriceGameMoney = totalUpPriceGame + totalUpPriceProduct;

            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus + totalUpPriceGame) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
    }
    public class EventType8Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Gives one product line free, namely the highest unit-priced product whose category
        /// matches the event. Games are only totalled.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();
            int highestProductPrice = 0;
            Game_And_Product_Orders highestItem = null;

            foreach (var item in context.SelectedItems)
            {
                if (item.Is_Product)
                {
                    var productCategory = DataProvider.Ins.Data.Product_Categorys
                        .FirstOrDefault(c => c.Id == item.Output_Order_Item.Id_Product);

                    // The category row is looked up with its Id equal to the product's Id_Product.
                    // Its Category_Id is then compared with the event's Id_Staff field.
                    if (productCategory != null && productCategory.Category_Id == context.EventDiscount.Id_Staff)
                    {
                        // A missing unit price counts as 0 and can never win, because the
                        // comparison below is strictly greater. Ties keep the first line found.
                        int price = item.Output_Order_Item.Price_Unit ?? 0;

                        if (price > highestProductPrice)
                        {
                            highestProductPrice = price;
                            highestItem = item;
                        }
                    }

                    result.ProductMoney += item.Output_Order_Item.Product_Price.Value;
                }
                else
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                }
            }

            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);

            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);

            var productItems = StrategyLineHelper.ProductItems(context);
            var grossLines = productItems.Select(StrategyLineHelper.Gross).ToList();
            // Matching is by reference, so highestItem must be the same object that ProductItems
            // yields. The chosen line's discount is its rounded unit price, capped at the line's
            // gross. All other lines get 0.
            var lineDiscounts = productItems
                .Select((it, idx) => ReferenceEquals(it, highestItem)
                    ? Math.Min(DetailTableNewVersionViewModel.RoundUpToThousand(highestProductPrice), grossLines[idx])
                    : 0)
                .ToList();
            StrategyLineHelper.SetProductLineDiscounts(result, productItems, lineDiscounts);

            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
    }
    public class EventType9Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Product lines in the event's category list get a discount of their price minus
        /// Discount_Product times quantity, rounded and capped at the price. Other lines get 0.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            var result = new DiscountResult();
            var selectedProducts = new List<Game_And_Product_Orders>();
            var lineDiscs = new List<int>();

            foreach (var item in context.SelectedItems)
            {
                if (item.Is_Product)
                {
                    var productCategory = DataProvider.Ins.Data.Product_Categorys
                        .FirstOrDefault(c => c.Id == item.Output_Order_Item.Id_Product);

                    int discountForProduct = 0;
                    int productPrice = item.Output_Order_Item.Product_Price.Value;

                    // A product with no category row, or an event with an empty category list,
                    // gets no discount.
                    if (productCategory != null && !string.IsNullOrEmpty(context.EventDiscount.Id_Categorys))
                    {
                        // Id_Categorys is a comma-separated list compared as exact strings, so an
                        // entry like " 5" with a space would not match category 5.
                        var categoryIds = context.EventDiscount.Id_Categorys.Split(',');
                        bool isProductInCategoryList = categoryIds.Contains(productCategory.Category_Id.ToString());

                        if (isProductInCategoryList)
                        {
                            int discountValue = context.EventDiscount.Discount_Product.Value * item.Output_Order_Item.Product_Quantity.Value;
                            // For example, a price of 60000 with quantity 2 and Discount_Product
                            // 20000 gives 60000 − 40000 = 20000 before rounding. The inner Max
                            // stops the result going below zero.
                            discountForProduct = Math.Min(DetailTableNewVersionViewModel.RoundUpToThousand(Math.Max(0, productPrice - discountValue)), productPrice);
                        }
                    }

                    // Every product line is added, including those with a 0 discount. This keeps
                    // selectedProducts and lineDiscs aligned by index.
                    selectedProducts.Add(item);
                    lineDiscs.Add(discountForProduct);
                    result.ProductMoney += productPrice;
                }
                else
                {
                    result.GameMoney += item.Game_Order_Item.Price_Game.Value;
                }
            }

            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);

            StrategyLineHelper.SetProductLineDiscounts(result, selectedProducts, lineDiscs);

            if (context.SelectedUser != null)
            {
                result.APlus = (result.GameMoney - result.Discount - context.AMinus) * context.SelectedUser.Customer.Accumulate.Value / 100;
            }

            return result;
        }
    }
    /// <summary>
    /// Holds the amounts a strategy returns. Which fields are filled depends on the strategy;
    /// Discount is the game discount, and the Up-price fields hold surcharges.
    /// </summary>
    public class DiscountResult
    {
        public int GameMoney { get; set; }
        public int ProductMoney { get; set; }
        public int Discount { get; set; }
        public int DiscountProduct { get; set; }
        public int UpPriceGameMoney { get; set; }
        public int Total_Up_Price_Game { get; set; }
        public int Total_Up_Price_Product { get; set; }
        public int TotalMoney { get; set; }
        public int APlus { get; set; }
        /// <summary>
        /// Holds per-product-line discounts, filled through
        /// StrategyLineHelper.SetProductLineDiscounts.
        /// </summary>
        public Dictionary<int, int> ProductLineDiscounts { get; set; }
        public bool RequiresReload { get; set; }
        public int ReloadTableId { get; set; }
        public int SelectedEventId { get; set; }
    }

    /// <summary>
    /// Holds the inputs a strategy reads: the event, the selected order lines, the optional
    /// customer, and AMinus.
    /// </summary>
    public class DiscountContext
    {
        public Event_Discounts EventDiscount { get; set; }
        public List<Game_And_Product_Orders> SelectedItems { get; set; }
        public int TableId { get; set; }
        public Cus_Customers SelectedUser { get; set; }
        /// <summary>
        /// Subtracted from the APlus base in every strategy.
        /// </summary>
        public int AMinus { get; set; }
        public int CurrentGameMoney { get; set; }
        public int CurrentProductMoney { get; set; }
    }

}
