using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        /// <summary>
        /// Converts .NET DayOfWeek to your custom numbering system
        /// where Monday = 2 and Sunday = 8
        /// </summary>
        /// <param name="dayOfWeek">The DayOfWeek enum value to convert</param>
        /// <returns>Your custom day number (2-8)</returns>
        public int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            // Sunday is 0 in DayOfWeek, so it is mapped to 8 on its own. Every other day is
            // shifted up by one: Monday 1 becomes 2 and Saturday 6 becomes 7.
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }

        /// <summary>
        /// Picks the price from the clock's current day and time of day, not from the time
        /// argument. The first range in list order that matches wins, and defaultPrice is returned
        /// when none match.
        /// </summary>
        public int GetPriceAt(TimeSpan time, int tableType, int defaultPrice)
        {
            using (var context = new BilliardsDatabaseEntities())
            {
                int current_Day = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DayOfWeek);
                // Apply_Days is matched by substring, so a value such as "2,3,4" matches day 3.
                var ranges = DataProvider.Ins.Data.Table_Detail_Prices.Where(
                    c => c.Id_Table == tableType
                    && c.Apply_Days.Contains(current_Day.ToString())
                ).ToList();

                TimeSpan now = PreciseClockService.Instance.CurrentTime.TimeOfDay;

                foreach (var range in ranges)
                {
                    TimeSpan start = range.Start_Time.TimeOfDay;
                    TimeSpan end = range.End_Time.TimeOfDay;

                    // Any range whose start equals its end is treated as an all-day price and wins
                    // at once, whatever the current time.
                    if (start == end) // Fixed 24-hour price
                    {
                        return range.Price;
                    }
                    else if (start < end) // Normal time range
                    {
                        if (now >= start && now < end)
                        {
                            return range.Price;
                        }
                    }
                    else // Overnight range
                    {
                        // A range that wraps past midnight, such as 22:00 to 02:00, matches both
                        // 23:00 and 01:00.
                        if (now >= start || now < end)
                        {
                            return range.Price;
                        }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[GetPriceAt] No range matched at {now} - Using default: {defaultPrice}đ");
                return defaultPrice;
            }
        }

        public int CalculateTotalMinutes(DateTime start , DateTime end)
        {
            int Result = 0;
            // Rounds half a minute away from zero, so 90.5 minutes gives 91 and 2.5 minutes gives
            // 3.
            Result = (int)Math.Round((end - start).TotalMinutes, MidpointRounding.AwayFromZero);
            return Result;
        }

        /// <summary>
        /// Bills a session in segments, one per price range it crosses; only the total is rounded
        /// up to a thousand, as the stop bills it. For example, 37 minutes at 1,250 is 46,250,
        /// which bills as 47,000.
        /// </summary>
        private int CalculateFinalPriceOptimized(
            DateTime startTime,
            DateTime endTime,
            int totalPausedMinutes,
            int tableType,
            int defaultPrice)
        {
            // Seconds are dropped from both ends before any segment is measured, so sub-minute
            // remainders do not add a billed minute.
            startTime = BillPrintingHelpers.TrimSecondsDateTime(startTime);
            endTime = BillPrintingHelpers.TrimSecondsDateTime(endTime);
            // Calculate adjusted start time after pauses
            DateTime adjustedStartTime = startTime.AddMinutes(totalPausedMinutes);

            // Get price ranges from cache or database
            List<Table_Detail_Prices> priceRanges;
            // Ranges are loaded from the database once per table type and then reused from the
            // cache. Edits to prices are not seen until the cache entry is replaced.
            if (!_cachedDetailPrices.TryGetValue(tableType, out priceRanges))
            {
                using (var context = new BilliardsDatabaseEntities())
                {
                    priceRanges = context.Table_Detail_Prices
                        .Where(c => c.Id_Table == tableType)
                        .ToList();
                    _cachedDetailPrices[tableType] = priceRanges;
                }
            }

            // Calculate cost by price ranges
            int totalCost = 0;
            // Paused minutes move the billing start forward. Starting at 14:00 with 15 paused
            // minutes, billing starts at 14:15.
            DateTime currentTime = adjustedStartTime;

            // If the paused minutes push the start past endTime, the loop never runs and the cost
            // is 0.
            while (currentTime < endTime)
            {
                // Find applicable price range
                Table_Detail_Prices currentRange = FindPriceRange(priceRanges, currentTime.TimeOfDay, currentTime);

                // Determine price for this segment
                int currentPrice;
                DateTime rangeEnd;

                if (currentRange == null)
                {
                    // No matching range - use default price
                    currentPrice = (int)defaultPrice;
                    // With no matching range, the default price runs to the next price change
                    // (the next range's start, or midnight).
                    rangeEnd = PriceCalculator.FindNextPriceChange(currentTime, endTime, priceRanges, tableType, defaultPrice);
                }
                else
                {
                    currentPrice = currentRange.Price;
                    rangeEnd = GetRangeEnd(currentTime, currentRange);
                }

                // Calculate segment duration
                DateTime segmentEnd = rangeEnd < endTime ? rangeEnd : endTime;
                // Partial minutes are rounded up per segment. 10 minutes 20 seconds bills as 11
                // minutes.
                int segmentMinutes = (int)Math.Ceiling((segmentEnd - currentTime).TotalMinutes);
                // Keeps every pass billing at least one minute, so a segment is never free.
                if (segmentMinutes <= 0) segmentMinutes = 1; // Ensure at least 1 minute

                // Calculate segment cost; only the total is rounded, as the stop bills it
                int segmentCost = segmentMinutes * currentPrice;
                totalCost += segmentCost;

                // Move to next time segment
                currentTime = segmentEnd;
            }

            // Round up to the next 1000
            totalCost = DetailTableNewVersionViewModel.RoundUpToThousand(totalCost);

            return totalCost;
        }

        /// <summary>
        /// Returns the first range that applies on the given date's day and covers the time, or
        /// null.
        /// </summary>
        private Table_Detail_Prices FindPriceRange(List<Table_Detail_Prices> ranges, TimeSpan time, DateTime currentDate)
        {
            int current_Day = ConvertDayOfWeekToCustomNumber(currentDate.DayOfWeek);

            foreach (var range in ranges)
            {
                // Check day applicability first
                if (string.IsNullOrEmpty(range.Apply_Days) ||
                    !range.Apply_Days.Contains(current_Day.ToString()))
                {
                    // A range with no Apply_Days never applies here.
                    continue;
                }

                TimeSpan start = range.Start_Time.TimeOfDay;
                TimeSpan end = range.End_Time.TimeOfDay;

                // Handle 24-hour fixed price
                if (start == TimeSpan.Zero && end == TimeSpan.Zero)
                {
                    // Only a 00:00 to 00:00 range counts as all day here. Other ranges with equal
                    // start and end match neither branch below and are skipped.
                    return range;
                }

                // Normal time range
                if (start < end)
                {
                    if (time >= start && time < end)
                        return range;
                }
                // Overnight range (e.g., 22:00-02:00)
                else if (start > end)
                {
                    if (time >= start || time < end)
                        return range;
                }
            }

            // No matching range found
            return null;
        }
        /// <summary>
        /// Returns the moment the given range stops applying, measured from current.
        /// </summary>
        private DateTime GetRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            TimeSpan start = range.Start_Time.TimeOfDay;
            TimeSpan end = range.End_Time.TimeOfDay;

            // Fixed 24-hour price
            if (start == TimeSpan.Zero && end == TimeSpan.Zero)
            {
                // For an all-day range this is the next midnight, so each calendar day is priced
                // as its own segment.
                return current.Date.AddDays(1); // End of day
            }

            // Normal time range
            if (start < end)
            {
                // For a 09:00 to 17:00 range read at 10:30, this is 17:00 on the same date.
                return current.Date + end;
            }

            // Overnight range (e.g., 22:00-02:00)
            // If current time >= start time, range ends next day
            return current.TimeOfDay >= start
                ? current.Date.AddDays(1) + end
                : current.Date + end;
        }
        /// <summary>
        /// Same day test as FindPriceRange, but here any range with equal start and end counts as
        /// all day.
        /// </summary>
        private int GetPriceAtTime(DateTime time, List<Table_Detail_Prices> ranges, int defaultPrice)
        {
            int current_Day = ConvertDayOfWeekToCustomNumber(time.DayOfWeek);
            TimeSpan targetTime = time.TimeOfDay;
            foreach (var range in ranges)
            {
                // 1. Check day applicability first
                if (string.IsNullOrEmpty(range.Apply_Days) ||
                    !range.Apply_Days.Contains(current_Day.ToString()))
                {
                    continue; // Skip this range if day doesn't match
                }

                // 2. Check time range using your existing logic
                if (IsTimeInPriceRange(targetTime, range))
                    return range.Price;
            }
            return defaultPrice;
        }
        /// <summary>
        /// Only the time of day is checked here, not the day.
        /// </summary>
        private bool IsTimeInPriceRange(TimeSpan time, Table_Detail_Prices range)
        {
            TimeSpan start = range.Start_Time.TimeOfDay;
            TimeSpan end = range.End_Time.TimeOfDay;

            // Handle range that spans days (e.g., 22:00 → 02:00)
            if (start < end)
                return time >= start && time < end;
            else if (start > end)
                return time >= start || time < end;

            // Start == End means 24-hour (fixed) range
            return true;
        }

        /// <summary>
        /// Finds the next time point where the price might change
        /// Takes into account both the table's price ranges and day-of-week restrictions
        /// </summary>
        /// <param name="currentTime">Current time in the calculation</param>
        /// <param name="endTime">End time of the billing period</param>
        /// <param name="ranges">Price ranges from the database</param>
        /// <param name="tableType">The type ID of the table</param>
        /// <param name="defaultPrice">Default price for the table</param>
        /// <returns>The next time point where price might change</returns>
        private DateTime FindNextPriceChange(
            DateTime currentTime,
            DateTime endTime,
            List<Table_Detail_Prices> ranges,
            int tableType,
            int defaultPrice)
        {
            // endTime is the latest answer possible. Each candidate below replaces it only if it
            // is later than currentTime and earlier than the best so far.
            DateTime nextChange = endTime;
            int today = ConvertDayOfWeekToCustomNumber(currentTime.DayOfWeek);
            int tomorrow;

            // Get tomorrow's day number for day transition detection
            DateTime tomorrowDate = currentTime.AddDays(1);
            tomorrow = ConvertDayOfWeekToCustomNumber(tomorrowDate.DayOfWeek);

            foreach (var range in ranges)
            {
                // Check if this range applies today
                if (!string.IsNullOrEmpty(range.Apply_Days) &&
                    range.Apply_Days.Contains(today.ToString()))
                {
                    // Create start time for today
                    DateTime startTime = currentTime.Date.Add(range.Start_Time.TimeOfDay);

                    // Create end time for today
                    DateTime endTimeForRange = currentTime.Date.Add(range.End_Time.TimeOfDay);

                    // If the range spans midnight (start time is later than end time)
                    if (range.Start_Time > range.End_Time)
                    {
                        // A range that wraps past midnight ends on the following date, so 22:00 to
                        // 02:00 read on Monday ends at 02:00 Tuesday.
                        endTimeForRange = endTimeForRange.AddDays(1);
                    }

                    // Check if either the start or end time is later than current time
                    // but earlier than our current next change candidate
                    if (startTime > currentTime && startTime < nextChange)
                    {
                        nextChange = startTime;
                    }

                    if (endTimeForRange > currentTime && endTimeForRange < nextChange)
                    {
                        nextChange = endTimeForRange;
                    }
                }

                // Day-aware price change marker for tomorrow's ranges
                if (!string.IsNullOrEmpty(range.Apply_Days) &&
                    range.Apply_Days.Contains(tomorrow.ToString()))
                {
                    // Create tomorrow's start time for this range
                    DateTime tomorrowStart = currentTime.Date.AddDays(1).Add(range.Start_Time.TimeOfDay);

                    // Check if this tomorrow's start time is before our current nextChange candidate
                    if (tomorrowStart > currentTime && tomorrowStart < nextChange)
                    {
                        // Ranges that apply only tomorrow still mark their start, so a price
                        // change right after midnight is not missed.
                        nextChange = tomorrowStart;
                    }
                }
            }

            // Always check for midnight as an important transition point
            DateTime midnight = currentTime.Date.AddDays(1); // Tomorrow at midnight
            // Midnight is always a candidate because the day number, and with it the set of
            // applicable ranges, changes there.
            if (midnight > currentTime && midnight < nextChange)
            {
                nextChange = midnight;
            }

            return nextChange;
        }

        /// <summary>
        /// Calculates the total amount based on the elapsed time and current pricing configuration
        /// </summary>
        /// <param name="elapsed">Total elapsed time to calculate cost for</param>
        /// <param name="Current_Table">Current table being billed</param>
        /// <returns>Total calculated amount in currency</returns>
        private int CalculateAmount(TimeSpan elapsed, Table Current_Table)
        {
            // Sums one price per whole minute of elapsed time. A trailing part-minute is not
            // charged, so 90.7 minutes adds 90 prices.
            int totalAmount = 0;

            // Start from current time and work backwards by elapsed time
            DateTime startTime = PreciseClockService.Instance.CurrentTime.DateTime - elapsed;

            // Get the price configuration for this table type
            if (!_cachedDetailPrices.TryGetValue(Current_Table.Id_Table_Type.Value, out List<Table_Detail_Prices> cached_ApplyPrices))
                cached_ApplyPrices = new List<Table_Detail_Prices>();

            // Default price to use when no special pricing applies
            int currentPrice = (int)Current_Table.Table_Price;

            // Process time minute by minute through the elapsed period
            for (int minute = 0; minute < (int)elapsed.TotalMinutes; minute++)
            {
                // Calculate the time for this particular minute
                DateTime currentMinute = startTime.AddMinutes(minute);
                TimeSpan timeOfDay = currentMinute.TimeOfDay;

                // Each minute is matched against the ranges of its own day, overnight ranges included.
                var todayRange = FindPriceRange(cached_ApplyPrices, timeOfDay, currentMinute);

                // If the table type is not cached, the list is empty and every minute uses
                // Table_Price.
                totalAmount += todayRange != null ? todayRange.Price : currentPrice;
            }

            return (int)totalAmount;
        }

        /// <summary>
        /// State for a running table. The pause control's flags depend on whether the table is
        /// Active.
        /// </summary>
        public void TableIsStart(Cus_Table_Home Current_Table)
        {
            Current_Table.Start_Disabled = false;
            Current_Table.Start_Opacity = 0.3f;
            if (Current_Table.Current_Table.Active != 0)
            { Current_Table.Pause_Disabled = true; Current_Table.Pause_Opacity = 1; }
            else { Current_Table.Pause_Disabled = false; Current_Table.Pause_Opacity = 0.3f; }
            Current_Table.Stop_Disabled = true;
            Current_Table.Stop_Opacity = 1;
            Current_Table.Text_Foreground = Started_Foreground;
        }
        /// <summary>
        /// State for a table with no game order: the controls CreateTableItem gives a free table
        /// (those of TableIsStop, with the default text colour), money and times reset by
        /// TableDefault.
        /// </summary>
        private async Task TableDefaultAsync(Cus_Table_Home Current_Table)
        {
            TableIsStop(Current_Table);
            Current_Table.Text_Foreground = Default_Foreground;
            TableDefault(Current_Table);
        }
        /// <summary>
        /// State for a game that has ended but is not yet paid.
        /// </summary>
        private void TableIsStop(Cus_Table_Home Current_Table)
        {
            Current_Table.Start_Disabled = true;
            Current_Table.Start_Opacity = 1;
            Current_Table.Pause_Disabled = false;
            Current_Table.Pause_Opacity = 0.3f;
            Current_Table.Stop_Disabled = false;
            Current_Table.Stop_Opacity = 0.3f;
            Current_Table.Text_Foreground = Stop_Foreground;
        }
        /// <summary>
        /// State for the Id_Event 1 case in UpdateTableItemInfo. It differs from TableIsStop only
        /// in the stop control and the text colour.
        /// </summary>
        private void TableIsPaused(Cus_Table_Home Current_Table)
        {
            Current_Table.Start_Disabled = true;
            Current_Table.Start_Opacity = 1;
            Current_Table.Pause_Disabled = false;
            Current_Table.Pause_Opacity = 0.3f;
            Current_Table.Stop_Disabled = true;
            Current_Table.Stop_Opacity = 1;
            Current_Table.Text_Foreground = Default_Foreground;
        }
        public void RefreshTableDatabase(int tableId)
        {
            using (var context = new BilliardsDatabaseEntities())
            {
                // Nothing is done unless the table is both on the home screen and in the database.
                var table_items = List_Table_Item.FirstOrDefault(t => t.Id == tableId);
                if (table_items == null) return;
                var dbTable = context.Tables.FirstOrDefault(t => t.Id == tableId);
                if (dbTable == null) return;

                // Orders that are still open sort first, then ended but unpaid orders from newest
                // to oldest. UpdateTableItemInfo reads First(), so an open session always drives
                // the display.
                var Check_Game_Order = context.Game_Orders
                    .Where(g => g.Id_Table == tableId
                        && (g.End_Time == null || g.Paid_Date == null))
                    .OrderBy(c => c.End_Time == null ? 0 : 1)
                    .ThenByDescending(c => c.End_Time).ToList();

                // Only unpaid lines with a non-zero quantity add to the product total.
                var Check_Output_Order = context.Ouput_Orders
                    .Where(o => o.Id_Table == tableId && o.Paid_Date == null && o.Product_Quantity != 0).OrderByDescending(c => c.Created_Date)
                    .ToList();

                UpdateTableItemInfo(
                    table_items,
                    dbTable,
                    Default_Background,
                    Check_Game_Order,
                    Check_Output_Order
                );
            }
        }

        public async Task RefreshTableTimer(int tableId)
        {
            var targetTable = List_Table_Item.FirstOrDefault(t => t.Id == tableId);
            if (targetTable == null) return;

            using (var context = new BilliardsDatabaseEntities())
            {
                var dbTable = context.Tables.FirstOrDefault(t => t.Id == tableId);
                if (dbTable == null) return;
                // A card with an open game runs its clock from the game's start; one without stops it.
                var game = context.Game_Orders.FirstOrDefault(g => g.Id_Table == tableId && g.End_Time == null);
                if (game?.Start_Time != null) targetTable.Timer.Restore(game.Start_Time.Value);
                else targetTable.Timer.Stop();
            }
        }

        /// <summary>
        /// Only a full transfer is handled. Both tables are reread from the database so that each
        /// one shows its state after the move.
        /// </summary>
        public async Task TransferTimerAsync(int Id_Source, int Id_Target, bool isTransformAll)
        {
            if (isTransformAll)
            {
                var Table_Source = List_Table_Item.Where(c => c.Id == Id_Source).FirstOrDefault();
                var Table_Target = List_Table_Item.Where(c => c.Id == Id_Target).FirstOrDefault();
                if (Table_Source != null && Table_Target != null)
                {
                    await RefreshTableTimer(Id_Source);
                    await RefreshTableTimer(Id_Target);

                    RefreshTableDatabase(Id_Source);
                    RefreshTableDatabase(Id_Target);
                }
                else
                {
                    // The message box is raised on the UI dispatcher because this method may
                    // continue off the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Window win = System.Windows.Application.Current?.MainWindow;
                        System.Windows.MessageBox.Show(win, $"Bàn đã không tồn tại, Không thể chuyển bàn !");
                    });
                }
            }
        }
        /// <summary>
        /// Updates the timer for all table items
        /// </summary>
        public async Task UpdateAllTableItemsAsync()
        {
            // Like RefreshTableDatabase, this passes only the table's current (unpaid) orders, with
            // an open game first.
            using (var db = new BilliardsDatabaseEntities())
            {
                foreach (var tableItem in List_Table_Item)
                {
                    var item = db.Tables.FirstOrDefault(t => t.Id == tableItem.Id);
                    if (item == null) continue;

                    // Get related orders
                    var checkGameOrders = db.Game_Orders
                        .Where(g => g.Id_Table == tableItem.Id && (g.End_Time == null || g.Paid_Date == null))
                        .OrderBy(g => g.End_Time == null ? 0 : 1)
                        .ThenByDescending(g => g.End_Time)
                        .ToList();

                    var checkOutputOrders = db.Ouput_Orders
                        .Where(o => o.Id_Table == tableItem.Id && o.Paid_Date == null && o.Product_Quantity != 0)
                        .ToList();

                    // Update UI properties
                    var defaultBackground = Default_Background;
                    // Each table's orders are read again here, one database query per table.
                    UpdateTableItemInfo(tableItem, item, defaultBackground, checkGameOrders, checkOutputOrders);

                    // Add a small delay between table updates to prevent UI freezing
                    // Adjust delay as needed
                    await Task.Delay(10);
                }
            }
        }

        /// <summary>
        /// Resets every display field first, then applies product, colour and game state, so
        /// nothing is left over from the table's previous state.
        /// </summary>
        private void UpdateTableItemInfo(
        Cus_Table_Home Table_Item,
        Table Item,
        System.Windows.Media.Brush Default_Background,
        List<Game_Orders> Check_Game_Order,
        List<Ouput_Orders> Check_Output_Order)
        {
            // Update basic properties
            Table_Item.Id = Item.Id;
            Table_Item.Current_Table = Item;
            // Only the exact culture name "vi-VN" shows the Vietnamese name. Every other culture
            // shows Kr_Table_Name.
            Table_Item.Table_Name = CultureInfo.CurrentCulture.ToString() == "vi-VN" ? Item.Vn_Table_Name : Item.Kr_Table_Name;
            Table_Item.Table_Product_Money = 0;
            Table_Item.Text_Foreground_Money = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#FFFFFF");

            Table_Item.Start_Disabled = true;
            Table_Item.Start_Opacity = 1;
            Table_Item.Pause_Disabled = false;
            Table_Item.Pause_Opacity = 0.3f;
            Table_Item.Stop_Disabled = false;
            Table_Item.Stop_Opacity = 0.3f;
            Table_Item.Text_Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#FFFFFF");
            Table_Item.IsFree_Foreground = 0.3f;
            Table_Item.IsFree_Background = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#FFFFFF");
            Table_Item.Cus_Background = Item.Background_Color;
            Table_Item.Active = Item.Active;

            // Handle product orders
            if (Check_Output_Order.Count != 0)
            {
                Table_Item.Cart_Foreground = 1;
                // Sums Product_Price across the order lines passed in.
                Table_Item.Table_Product_Money = Check_Output_Order.Sum(c => (int)c.Product_Price);
                Table_Item.Text_Foreground_Money = Started_Foreground;
            }
            else
            {
                Table_Item.Cart_Foreground = 0.3f;
                Table_Item.Text_Foreground_Money = Default_Foreground;
            }

            // A missing colour or "#2F8F9D" uses the shared default brush. Any other value must be
            // a string BrushConverter can parse.
            if (Item.Background_Color == null || Item.Background_Color == "#2F8F9D")
            {
                Table_Item.Backgorund_Color = Default_Background;
            }
            else
            {
                Table_Item.Backgorund_Color = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(Item.Background_Color);
            }

            // Handle game orders
            if (Check_Game_Order.Count != 0)
            {
                // Only the first order in the list is used, so the caller's ordering decides which
                // session is shown.
                Game_Orders Last_Game_Order = Check_Game_Order.First();

                if (Last_Game_Order.Id_Event != null)
                {
                    using (var context = new BilliardsDatabaseEntities())
                    {
                        var EventRegisterCheck = context.Event_Discounts.Where(c => c.Id == Last_Game_Order.Id_Event).FirstOrDefault();
                        // Event types 11 and 12 turn on the combo marker.
                        if (EventRegisterCheck.Event_Type == 11 || EventRegisterCheck.Event_Type == 12) { Table_Item.Show_Combo = true; }
                        else { Table_Item.Show_Combo = false; }
                    }
                }
                else { Table_Item.Show_Combo = false; }
                using (var context = new BilliardsDatabaseEntities())
                {
                    // SingleOrDefault throws if more than one Event_Register row matches the
                    // order's Id.
                    var Check_Event_Regiter = context.Event_Register.Where(c => c.Id_Customer == Last_Game_Order.Id).SingleOrDefault();
                    DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;

                    if (Last_Game_Order.End_Time == null)
                    {
                        // If event is fixed price, no timer needed
                        if (Check_Event_Regiter == null)
                        { TableIsStart(Table_Item); Table_Item.Table_Game_Money = (int)Last_Game_Order.Price_Game; }
                        else
                        {
                            // Registration event 1 shows the table in its paused state, while the
                            // stored Price_Game is still shown.
                            if (Check_Event_Regiter.Id_Event == 1)
                            {
                                TableIsPaused(Table_Item);
                                Table_Item.Table_Game_Money = (int)Last_Game_Order.Price_Game;
                            }
                            else { TableIsStart(Table_Item); Table_Item.Table_Game_Money = (int)Last_Game_Order.Price_Game; }
                        }
                    }
                    else
                    {
                        // Completed order - set timer to completed state
                        Table_Item.Timer.ElapsedTime =
                        TimeSpan.FromMinutes((double)Last_Game_Order.Count_Minutes);
                        // Both branches set the same state and money, so an ended order looks the
                        // same whether or not a registration exists.
                        if (Check_Event_Regiter != null)
                        {
                            TableIsStop(Table_Item);
                            Table_Item.Table_Game_Money = (int)Last_Game_Order.Price_Game;
                        }
                        else
                        {
                            TableIsStop(Table_Item);
                            Table_Item.Table_Game_Money = (int)Last_Game_Order.Price_Game;
                        }
                    }
                }
            }
            else
            {
                Table_Item.Show_Combo = false;
                // The returned task is not awaited. Its body runs entirely before it returns, so
                // the state is already set.
                TableDefaultAsync(Table_Item);
            }

            // Handle game combo print status
            using (var context = new BilliardsDatabaseEntities())
            {
                // Checked only when no event has set the combo marker. It also turns on when any
                // unpaid product line whose product has Price_Input 1 is on this table.
                if (Table_Item.Show_Combo == false)
                {
                    Table_Item.Show_Combo = context.Ouput_Orders
                       .Where(o => o.Id_Table == Item.Id &&
                             o.Product_Quantity > 0 &&
                             o.Paid_Date == null).Join(context.Product_Categorys,
                           ouput => ouput.Id_Product,
                           product => product.Id,
                           (ouput, product) => product.Price_Input
                       )
                       .Any(priceInput => priceInput == 1);
                }
            }
        }
    }
}
