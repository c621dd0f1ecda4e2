using Lorrovan.ViewModels.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Tìm nhân viên theo Real_Name hoặc Display_Name, lấy tối đa 5 kết quả đổ vào
        /// AutoSuggestBox (một thanh trượt hiện ra bên dưới). Nếu chuỗi rỗng thì xóa
        /// danh sách và đóng thanh trượt.
        /// </summary>
        private void SearchStaff(string key)
        {
            // An empty search box both closes the list and removes any staff discount already
            // applied.
            if (string.IsNullOrWhiteSpace(key))
            {
                List_Staff_Suggestions = new ObservableCollection<User>();
                IsStaffSuggestionOpen = false;
                if (_Selected_Staff_Item != null)
                {
                    ClearStaffSelection();
                    RemoveStaffDiscount();
                }
                return;
            }

            // Typing over a chosen staff name drops that staff member and their discount, so the
            // discount never stays on a name that no longer matches.
            if (_Selected_Staff_Item != null && _Selected_Staff_Item.Real_Name != key)
            {
                _Selected_Staff_Item = null;
                OnPropertyChanged("Selected_Staff_Item");
                RemoveStaffDiscount();
            }

            try
            {
                var staffList = DataProvider.Ins.Data.Users
                    .Where(c => c.Real_Name.Contains(key) || c.Display_Name.Contains(key))
                    .OrderBy(c => c.Real_Name)
                    .Take(5)
                    .ToList();

                List_Staff_Suggestions = new ObservableCollection<User>(staffList);
                // While a staff member is still selected, the list stays closed so it does not
                // reopen over the chosen name.
                IsStaffSuggestionOpen = staffList.Count > 0 && _Selected_Staff_Item == null;
            }
            catch
            {
                List_Staff_Suggestions = new ObservableCollection<User>();
                IsStaffSuggestionOpen = false;
            }
        }

        private void ClearStaffSelection()
        {
            if (_Selected_Staff_Item == null && string.IsNullOrEmpty(_StaffSearchInput))
                return;

            _Selected_Staff_Item = null;
            OnPropertyChanged("Selected_Staff_Item");

            // The suppress flag stops the StaffSearchInput setter from starting a new search while
            // the box is being cleared.
            _suppressStaffSearch = true;
            StaffSearchInput = null;
            _suppressStaffSearch = false;

            List_Staff_Suggestions = new ObservableCollection<User>();
            IsStaffSuggestionOpen = false;
        }

        /// <summary>
        /// Tính lại chiết khấu khi bỏ chọn nhân viên: xóa nguồn chiết khấu hiện tại
        /// rồi cộng lại thuế/phí.
        /// </summary>
        private void RemoveStaffDiscount()
        {
            // Without the order list, there is nothing to recalculate.
            if (ListView_Game_Orders == null)
                return;

            ClearDiscountSource();
            _discountSource = DiscountSource.None;
            ApplyTaxAndServiceFee();

            // Total_Money is clamped at 0 so that a discount larger than the bill never leaves a
            // negative total.
            Total_Money = (Total_Money < 0) ? 0 : Total_Money;
        }

        /// <summary>
        /// Áp dụng chương trình khuyến mãi nhân viên cho bàn đang chọn.
        /// Logic: lấy chương trình có hiệu lực và mới nhất, với các dòng game/đồ được
        /// chọn gọi BillAllocator.PercentPerLine để chia chiết khấu theo từng dòng,
        /// rồi gán vào Discount và Discount_Product. Sau đó gọi ApplyTaxAndServiceFee
        /// để cộng thuế/phí.
        /// </summary>
        private void ApplyStaffDiscount(User staff)
        {
            try
            {
                config = ConfigManager.LoadConfig();
                var now = PreciseClockService.Instance.CurrentTime.DateTime;

                // 1. Tìm chương trình đang hiệu lực, mới tạo nhất
                var staffEvent = (config.eventForEmp ?? new List<EventForEmp>())
                    .Where(e => e.eventStartDate <= now
                                && now <= e.eventEndDate)
                    .OrderByDescending(e => e.eventCreatedDate)
                    .FirstOrDefault();

                if (staffEvent == null)
                {
                    System.Windows.MessageBox.Show(
                        "Hiện không có chương trình khuyến mãi nhân viên nào đang diễn ra");
                    ClearStaffSelection();
                    return;
                }

                // 2. Bắt buộc phải chọn dòng game/đồ thanh toán trước khi áp dụng
                if (ListView_Game_Orders == null || ListView_Game_Orders.SelectedItems.Count == 0)
                {
                    System.Windows.MessageBox.Show("Chọn game và đồ thanh toán trước");
                    ClearStaffSelection();
                    return;
                }

                // 3. Reset các biến khuyến mãi khác (voucher, khách hàng, sự kiện)
                Selected_Event_Discount_Item = null;
                // Staff, customer, voucher and event discounts exclude one another. Setting
                // Selected_User_Item to null runs its setter, which may recalculate the event
                // discount before the staff discount is applied.
                Selected_User_Item = null;
                Selected_Voucher = null;
                VoucherCodeInput = null;
                Discount_Old = 0;
                Discount_Product_Old = 0;
                Discount_Event_Game_Old = 0;
                Discount_Event_Product_Old = 0;
                ClearDiscountSource();
                A_Minus = 0;
                _discountSource = DiscountSource.Staff;

                // 4. Tính tiền game và đồ của các dòng đang chọn
                var selectedItems = ListView_Game_Orders.SelectedItems.Cast<Game_And_Product_Orders>().ToList();
                Game_Money = BillingHelper.CalculateGameMoney(selectedItems);
                Product_Money = BillingHelper.CalculateProductMoney(selectedItems);

                // 5. Chiết khấu theo từng dòng: tiền mỗi dòng game làm tròn lên 1000đ,
                //    PercentPerLine chia % giảm cho từng dòng (làm tròn lên 1000đ),
                //    tổng giảm không vượt quá tiền game/đồ.
                var gameLineAmounts = selectedItems
                    .Where(i => !i.Is_Product && !i.Is_Payment)
                    .Select(i => RoundUpToThousand(i.Total_Price ?? 0))
                    .ToList();
                // Example: if PercentPerLine gives 10% of lines of 45,000 and 32,000, that is
                // 5,000 and 4,000 after rounding up, so 9,000 in total. The Math.Min cap matters
                // because rounding up can push the sum past Game_Money.
                int gameDiscountTheory = BillAllocator.PercentPerLine(gameLineAmounts, staffEvent.eventGamePercent, RoundUpToThousand)
                    .Sum();
                int gameDiscountToApply = Math.Min(gameDiscountTheory, Game_Money);

                var eventCategories = staffEvent.eventCategory ?? new List<int>();
                var productItems = selectedItems.Where(i => i.Is_Product && !i.Is_Payment).ToList();
                var productLineSources = new List<int>();
                foreach (var p in productItems)
                {
                    int amount = 0;
                    if (p.Output_Order_Item?.Id_Product != null)
                    {
                        int productOrderId = p.Output_Order_Item.Id_Product.Value;
                        var productShop = DataProvider.Ins.Data.Product_Categorys.FirstOrDefault(pr => pr.Id == productOrderId);
                        if (productShop != null && productShop.Category_Id.HasValue && eventCategories.Contains(productShop.Category_Id.Value))
                        {
                            amount = p.Total_Price ?? 0;
                        }
                    }
                    // A zero is added even for products outside the event categories, so the list
                    // stays aligned by index with productItems. The per-line mapping below relies
                    // on this.
                    productLineSources.Add(amount);
                }
                var productLineDiscounts = BillAllocator.PercentPerLine(productLineSources, staffEvent.eventProductPercent, RoundUpToThousand);
                int productDiscountTheory = productLineDiscounts.Sum();
                int productDiscountToApply = Math.Min(productDiscountTheory, Product_Money);

                 // Lưu lại chiết khấu theo từng dòng đồ
                 _productLineDiscounts = new Dictionary<int, int>();
                 for (int pi = 0; pi < productItems.Count; pi++)
                     _productLineDiscounts[productItems[pi].Id] = productLineDiscounts[pi];

                // 6. Gán chiết khấu và cộng thuế/phí lên tổng tiền
                Discount = gameDiscountToApply;
                Discount_Product = productDiscountToApply;

                ApplyTaxAndServiceFee();

                Total_Money = (Total_Money < 0) ? 0 : Total_Money;
            }
            catch (Exception ex)
            {
                ClearStaffSelection();
                System.Windows.MessageBox.Show("Không áp dụng được khuyến mãi nhân viên: " + ex.Message);
            }
        }

        #region Add Command
        public ICommand Add_Give_Money_Command { get; set; }
        public Cus_Customers Selected_User_Item
        {
            get => _Selected_User_Item;
            set
            {
                _Selected_User_Item = value;
                OnPropertyChanged("Selected_User_Item");

                if (Selected_User_Item != null)
                {
                    // Choosing a customer cancels any staff selection first, so only one discount
                    // source remains.
                    ClearStaffSelection();

                    try
                    {
                        // Reset các biến khuyến mãi khác (voucher, sự kiện, nhân viên)
                        VoucherCodeInput = null;
                        Selected_Voucher = null;
                        Selected_Event_Discount_Item = null;
                        ClearDiscountSource();
                        A_Minus = 0;
                        _discountSource = DiscountSource.Customer;

                        // ✅ Tính game và product discount từ training card riêng biệt
                        var (gameDiscount, productDiscount, pointDiscount) = CalculateCustomerDiscount();

                        Discount = gameDiscount;
                        Discount_Product = productDiscount;
                        A_Plus = pointDiscount;

                        ApplyTaxAndServiceFee();

                        System.Diagnostics.Debug.WriteLine(
                            $"[CUSTOMER] Giảm game={Discount:N0}đ, đồ={Discount_Product:N0}đ, A_Plus={A_Plus:N0}đ → Total_Money={Total_Money:N0}đ");
                    }
                    catch (Exception)
                    {
                        // Setting the value back to null runs this setter again through the
                        // deselect path, which clears the customer discount.
                        Selected_User_Item = null;
                        System.Windows.MessageBox.Show("Chọn game và đồ thanh toán trước");
                    }
                }
                else
                {
                    // Bỏ chọn khách hàng: khôi phục/tính lại trạng thái khuyến mãi trước đó
                    if (Selected_Event_Discount_Item != null)
                    {
                        // Có chương trình khuyến mãi sự kiện đang áp dụng → tính lại theo sự kiện
                        var backup = Selected_Event_Discount_Item;
                        // Setting the event to null and then back forces its setter to run again,
                        // so the event discount is recalculated once the customer is removed.
                        Selected_Event_Discount_Item = null;
                        Selected_Event_Discount_Item = backup;
                    }
                    else if (_discountSource == DiscountSource.Customer && ListView_Game_Orders != null)
                    {
                        // Nguồn khuyến mãi là khách hàng → xóa chiết khấu rồi tính lại
                        try
                        {
                            ClearDiscountSource();
                            _discountSource = DiscountSource.None;
                            ApplyTaxAndServiceFee();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("[Selected_User_Item] Lỗi tính lại khi bỏ khách: " + ex.Message);
                        }
                    }
                }

                // Giới hạn giảm tối đa không vượt quá tiền game
                Discount = Discount > Game_Money ? Game_Money : Discount;
                Total_Money = (Total_Money < 0) ? 0 : Total_Money;
            }
        }

        /// <summary>
        /// Tính giảm giá game từ Training Card bằng cách lấy khoảng giá của bàn
        /// và filter theo Apply_Days
        /// </summary>
        private int CalculateTrainingCardGameDiscount(Training_Cards trainingCard, List<Game_And_Product_Orders> gameItems,
            int customerId, BilliardsDatabaseEntities db, int defaultTablePrice)
        {
            if (trainingCard == null || gameItems.Count == 0)
                return 0;

            int totalGameDiscount = 0;

            try
            {
                // Hold balance
                var balance = GetCardCustomerBuye(customerId, db);
                // Current_Money_Card is read as a count of minutes. GetCardCustomerBuye returns
                // null when the customer has no unexpired training card; the resulting exception is
                // caught below, and the method then returns 0.
                int remainingMinutes = (int)balance.Current_Money_Card;

                // Lấy tất cả Training_Card_Times (khoảng giá) cho training card này
                var timeRanges = db.Training_Card_Times
                    .Where(t => t.Card_Id == trainingCard.Id)
                    .OrderBy(t => t.Start_Time)
                    .ToList();

                // With no time ranges on the card, no game discount is possible, so stop before
                // touching the table price data.
                if (timeRanges.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine($"  ⚠️ Không có Training_Card_Times");
                    return 0;
                }

                System.Diagnostics.Debug.WriteLine($"  Card ID {trainingCard.Id}: {timeRanges.Count} time ranges");

                // 🔥 TRACK DANH BALANCE
                int remainingTrainingMinutes = remainingMinutes;

                // Duyệt từng item game
                foreach (var gameItem in gameItems)
                {
                    // Skip: Product hoặc Payment (chỉ giải game)
                    if (gameItem.Is_Product || gameItem.Is_Payment || gameItem.Game_Order_Item == null)
                        continue;

                    // 🔥 CHECK: Còn giờ được giảm không?
                    if (remainingTrainingMinutes <= 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"  ⚠️ HẾT PHÚT ĐƯỢC GIẢM GIÁ - DỪNG TÍNH");
                        break;
                    }

                    // A missing start or end time falls back to the local clock, not the
                    // PreciseClockService time used elsewhere. A missing end time means the line
                    // is treated as still running.
                    var startTime = gameItem.Start_Time ?? DateTime.Now;
                    var endTime = gameItem.End_Time ?? DateTime.Now;

                    // Lấy bàn type
                    var table = DataProvider.Ins.Data.Tables.Where(c => c.Id == gameItem.Game_Order_Item.Id_Table)
                        .FirstOrDefault();
                    // Id_Table_Type.Value throws if the table is missing or has no type. The catch
                    // below then drops the whole game discount, including the parts already added
                    // for earlier lines.
                    int tableTypeId = table.Id_Table_Type.Value;

                    System.Diagnostics.Debug.WriteLine($"  [GAME] {startTime:HH:mm}-{endTime:HH:mm} (Table Type {tableTypeId})");

                    // Lấy PRICE RANGES của bàn này
                    var tablePriceRanges = db.Table_Detail_Prices
                        .Where(p => p.Id_Table == tableTypeId)
                        .OrderBy(p => p.Start_Time)
                        .ToList();

                    // ✅ CÔNG THỨC ĐÚNG: Lặp từng time range riêng biệt
                    foreach (var timeRange in timeRanges)
                    {
                        if (remainingTrainingMinutes <= 0)
                            break;

                        var rangeStartTime = timeRange.Start_Time.TimeOfDay;
                        var rangeEndTime = timeRange.End_Time.TimeOfDay;
                        var discountPercent = timeRange.Discount_Game;
                        var rangeApplyDays = timeRange.Apply_Days ?? "";

                        System.Diagnostics.Debug.WriteLine($"    Checking Training Range: {rangeStartTime:hh\\:mm}-{rangeEndTime:hh\\:mm} " +
                            $"({discountPercent}%) Days={rangeApplyDays}");

                        // Track thời gian từ game start đến end
                        DateTime currentTime = startTime;

                        while (currentTime < endTime && remainingTrainingMinutes > 0)
                        {
                            // Lấy giá của bàn tại thời điểm này
                            var priceRange = FindPriceRangeForTrainingCard(
                                tablePriceRanges,
                                currentTime.TimeOfDay,
                                currentTime,
                                rangeApplyDays);

                            // A null price range means no table price applies on this day or at
                            // this moment, so the price falls back to defaultTablePrice. A zero
                            // price makes the check below skip the slice, but the loop still
                            // advances through it.
                            int currentPrice = priceRange?.Price ?? defaultTablePrice;
                            DateTime priceRangeEnd;

                            if (priceRange == null)
                            {
                                // Tiếp tục chờ đến mốc giá rẻ/tiếp theo trong ngày để
                                // khung giảm phía sau có thể hưởng giá bàn thấp hơn.
                                priceRangeEnd = FindNextPriceRangeBoundary(
                                    tablePriceRanges,
                                    currentTime,
                                    endTime,
                                    rangeApplyDays);

                                // If no later boundary exists on this day,
                                // FindNextPriceRangeBoundary returns endTime. It returns
                                // currentTime only if currentTime already equals endTime. Without
                                // this break, the loop would not move forward and would spin
                                // forever.
                                if (priceRangeEnd == currentTime)
                                    break;
                            }
                            else
                            {
                                // Tìm thời điểm price range này kết thúc
                                priceRangeEnd = GetPriceRangeEnd(currentTime, priceRange);
                            }

                            // Lấy phần overlap giữa [currentTime, priceRangeEnd] và [rangeStartTime, rangeEndTime]
                            var overlapStart = currentTime;
                            var overlapEnd = priceRangeEnd < endTime ? priceRangeEnd : endTime;

                            if (TimeRangeOverlapsWithApplyDays(overlapStart, overlapEnd, rangeStartTime, rangeEndTime, rangeApplyDays)
                                && currentPrice > 0)
                            {
                                var overlapDuration = CalculateOverlapDurationWithApplyDays(overlapStart, overlapEnd, rangeStartTime, rangeEndTime, rangeApplyDays);
                                // Partial minutes are rounded up. A 30-second overlap counts as
                                // one whole minute and uses one minute of balance.
                                int overlapMinutes = (int)Math.Ceiling(overlapDuration.TotalMinutes);

                                if (overlapMinutes > 0)
                                {
                                    // Giới hạn bằng số phút còn lại
                                    int minutesToDiscount = Math.Min(overlapMinutes, remainingTrainingMinutes);

                                    // Example: 3,000 per minute × 45 minutes × 20% = 27,000. The
                                    // integer product is computed before dividing by 100, so a
                                    // large price times many minutes can overflow int.
                                    int discount = (currentPrice * minutesToDiscount * discountPercent / 100);
                                    // Rounding happens per slice, not on the total. Several short
                                    // slices can therefore give a larger discount than one long
                                    // slice over the same time.
                                    discount = RoundUpToThousand(discount);
                                    totalGameDiscount += discount;
                                    // The card balance is shared across all game lines and all
                                    // time ranges. Minutes used by an earlier range or line are
                                    // not available to later ones, so the order of gameItems and
                                    // of timeRanges (by Start_Time) decides who gets the discount.
                                    remainingTrainingMinutes -= minutesToDiscount;  // ← TRỪ BALANCE

                                    System.Diagnostics.Debug.WriteLine($"      ✅ Overlap: {overlapMinutes}min (Áp dụng: {minutesToDiscount}min / {remainingTrainingMinutes} còn) " +
                                        $"@ {currentPrice}đ/min → Discount: {discount:N0}đ ({discountPercent}%)");
                                }
                            }

                            // Each pass advances to the end of the current price slice. Because
                            // every slice ends after currentTime, the loop always makes progress
                            // and stops at endTime or when the minutes run out.
                            currentTime = priceRangeEnd;
                        }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[TOTAL TRAINING DISCOUNT] Game: {totalGameDiscount:N0}đ (Dùng {remainingMinutes - remainingTrainingMinutes}/{remainingMinutes} phút)");
                System.Diagnostics.Debug.WriteLine($"════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[ERROR] CalculateTrainingCardGameDiscount: " + ex.Message);
            }

            return totalGameDiscount;
        }

        /// <summary>
        /// Tìm price range ứng với giờ hiện tại CẢ VỀ NGÀY TUẦN
        /// Bỏ qua các price range không áp dụng trong ngày hiện tại
        /// </summary>
        private Table_Detail_Prices FindPriceRangeForTrainingCard(List<Table_Detail_Prices> ranges, TimeSpan time, DateTime currentDate, string trainingApplyDays)
        {
            // Days use the custom numbering: 2 is Monday through 8 is Sunday. Apply_Days is
            // matched by substring, so it is read as a string of these digits.
            int currentDayNumber = ConvertDayOfWeekToCustomNumber(currentDate.DayOfWeek);

            // Check: training card có apply trong ngày này không?
            bool trainingCardApplies = string.IsNullOrEmpty(trainingApplyDays) ||
                trainingApplyDays.Contains(currentDayNumber.ToString());

            // When the card does not apply on this day, returning null makes the caller look for
            // the next boundary instead of pricing this moment.
            if (!trainingCardApplies)
                return null; // Training card không apply ngày này → không áp dụng

            foreach (var range in ranges)
            {
                // Kiểm tra ngày áp dụng price range
                if (string.IsNullOrEmpty(range.Apply_Days) ||
                    !range.Apply_Days.Contains(currentDayNumber.ToString()))
                    continue;

                var startTime = range.Start_Time.TimeOfDay;
                var endTime_ = range.End_Time.TimeOfDay;

                // Cross-midnight check
                if (startTime == TimeSpan.Zero && endTime_ == TimeSpan.Zero)
                {
                    return range; // 0-0 = luôn luôn
                }
                else if (startTime < endTime_)
                {
                    if (time >= startTime && time < endTime_)
                        return range;
                }
                else if (startTime > endTime_)
                {
                    // A range whose start is later than its end wraps past midnight. Example:
                    // 23:00–02:00 matches 23:30 and 01:00.
                    if (time >= startTime || time < endTime_)
                        return range;
                }
            }

            return null;
        }

        /// <summary>
        /// Tìm mốc price range CẢ VỀ NGÀY TUẦN
        /// </summary>
        private DateTime FindNextPriceRangeBoundary(List<Table_Detail_Prices> ranges, DateTime currentTime, DateTime endTime, string trainingApplyDays)
        {
            int currentDayNumber = ConvertDayOfWeekToCustomNumber(currentTime.DayOfWeek);
            DateTime? nextBoundary = null;

            foreach (var range in ranges)
            {
                // Check ngày áp dụng price range
                if (string.IsNullOrEmpty(range.Apply_Days) ||
                    !range.Apply_Days.Contains(currentDayNumber.ToString()))
                    continue;

                var startTime = range.Start_Time.TimeOfDay;
                var endTimeOfDay = range.End_Time.TimeOfDay;

                // Cross-midnight range (0-0 hoặc startTime > endTime)
                DateTime rangeStart, rangeEnd;

                // The day number comes from currentTime only. A range that wraps past midnight is
                // checked against the day it starts on.
                if (startTime == TimeSpan.Zero && endTimeOfDay == TimeSpan.Zero)
                {
                    // Range 0-0 = cả ngày, boundaries là 00:00 và 00:00 ngày mai
                    rangeStart = currentTime.Date;
                    rangeEnd = currentTime.Date.AddDays(1);
                }
                else if (startTime < endTimeOfDay)
                {
                    // Normal range (e.g., 08:00-18:00)
                    rangeStart = currentTime.Date + startTime;
                    rangeEnd = currentTime.Date + endTimeOfDay;
                }
                else
                {
                    // Cross-midnight (e.g., 23:00-02:00)
                    rangeStart = currentTime.Date + startTime;
                    rangeEnd = currentTime.Date.AddDays(1) + endTimeOfDay;
                }

                // Tìm boundary nào gần nhất từ hiện tại
                if (rangeStart > currentTime && (!nextBoundary.HasValue || rangeStart < nextBoundary.Value))
                    nextBoundary = rangeStart;

                if (rangeEnd > currentTime && (!nextBoundary.HasValue || rangeEnd < nextBoundary.Value))
                    nextBoundary = rangeEnd;
            }

            // When no later boundary is found, the rest of the game up to endTime is handled as a
            // single slice.
            return nextBoundary ?? endTime;
        }

        /// <summary>
        /// Kiểm tra training time range CÓ OVERLAP với game time range VỀ NGÀY TUẦN
        /// </summary>
        private bool TimeRangeOverlapsWithApplyDays(DateTime gameStart, DateTime gameEnd, TimeSpan trainingStart, TimeSpan trainingEnd, string trainingApplyDays)
        {
            // Check ngày áp dụng
            int gameDayNumber = ConvertDayOfWeekToCustomNumber(gameStart.DayOfWeek);
            // The day check uses the start of the slice only. A slice that crosses midnight is
            // credited entirely to the starting day.
            bool dayMatch = string.IsNullOrEmpty(trainingApplyDays) ||
                trainingApplyDays.Contains(gameDayNumber.ToString());

            if (!dayMatch)
                return false; // Training card không apply ngày này

            var gameStartTime = gameStart.TimeOfDay;
            var gameEndTime = gameEnd.TimeOfDay;

            // Cross-midnight training (0-0 hoặc start > end)
            if (trainingStart == trainingEnd)
            {
                return true; // 0-0 = cả ngày
            }
            else if (trainingStart < trainingEnd)
            {
                // Normal range
                if (gameStartTime < gameEndTime)
                {
                    // Game trong cùng ngày
                    return !(gameEndTime <= trainingStart || gameStartTime >= trainingEnd);
                }
                else
                {
                    // Game cross midnight, normal training → luôn overlap
                    return true;
                }
            }
            else if (trainingStart > trainingEnd)
            {
                // Cross-midnight training (e.g., 23:00-02:00)
                bool overlap = gameStartTime >= gameEndTime || gameEndTime > trainingStart || gameStartTime < trainingEnd;
                return overlap;
            }

            return false;
        }

        /// <summary>
        /// Tính DURATION overlap NHƯNG chỉ áp dụng nếu apply day khớp
        /// </summary>
        private TimeSpan CalculateOverlapDurationWithApplyDays(DateTime gameStart, DateTime gameEnd, TimeSpan trainingStart, TimeSpan trainingEnd, string trainingApplyDays)
        {
            // Check ngày áp dụng
            int gameDayNumber = ConvertDayOfWeekToCustomNumber(gameStart.DayOfWeek);
            bool dayMatch = string.IsNullOrEmpty(trainingApplyDays) ||
                trainingApplyDays.Contains(gameDayNumber.ToString());

            if (!dayMatch)
                return TimeSpan.Zero; // Training card không apply ngày này

            if (trainingStart == trainingEnd)
            {
                // 0-0 = cả ngày
                return gameEnd > gameStart ? gameEnd - gameStart : TimeSpan.Zero;
            }

            var gameStartTime = gameStart.TimeOfDay;
            var gameEndTime = gameEnd.TimeOfDay;

            if (trainingStart < trainingEnd)
            {
                // Normal training range (e.g., 7-24)
                if (gameStartTime < gameEndTime)
                {
                    // Game trong cùng ngày
                    var overlapStart = gameStartTime > trainingStart ? gameStartTime : trainingStart;
                    var overlapEnd = gameEndTime < trainingEnd ? gameEndTime : trainingEnd;

                    return overlapEnd > overlapStart ? overlapEnd - overlapStart : TimeSpan.Zero;
                }
                else
                {
                    // Game cross midnight, training normal
                    // Region 1: từ gameStart đến 23:59, vs trainingStart đến trainingEnd
                    var region1Start = gameStartTime > trainingStart ? gameStartTime : trainingStart;
                    var region1End = trainingEnd > region1Start ? trainingEnd - region1Start : TimeSpan.Zero;
                    var region2End = gameEndTime < trainingEnd ? gameEndTime : trainingEnd;
                    var region2Start = region2End > trainingStart ? region2End - trainingStart : TimeSpan.Zero;

                    return region1End + region2Start;
                }
            }
            else if (trainingStart > trainingEnd)
            {
                // Cross-midnight training (e.g., 23:00-02:00)
                TimeSpan combinedOverlapStart = gameStartTime > trainingStart ? gameStartTime : trainingStart;
                TimeSpan combinedOverlapEnd = gameEndTime < trainingEnd ? gameEndTime : trainingEnd;

                if (combinedOverlapStart < combinedOverlapEnd)
                {
                    return combinedOverlapEnd - combinedOverlapStart;
                }

                // Try region 2: start from 00:00 to trainingEnd
                combinedOverlapStart = gameStartTime < gameEndTime ? gameStartTime : TimeSpan.Zero;
                combinedOverlapEnd = gameEndTime < trainingEnd ? gameEndTime : trainingEnd;
                var region2 = combinedOverlapEnd > combinedOverlapStart ? combinedOverlapEnd - combinedOverlapStart : TimeSpan.Zero;

                // Region 1: trainingStart to 24:00
                var region1Start = gameStartTime > trainingStart ? gameStartTime : trainingStart;
                var region1End = gameStartTime < gameEndTime ? gameEndTime : TimeSpan.FromHours(24);

                return region2 + (region1End > region1Start ? region1End - region1Start : TimeSpan.Zero);
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Tìm thời điểm price range kết thúc
        /// </summary>
        private DateTime GetPriceRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            var startTime = range.Start_Time.TimeOfDay;
            var endTime = range.End_Time.TimeOfDay;

            // Cross-midnight
            if (startTime == TimeSpan.Zero && endTime == TimeSpan.Zero)
            {
                return current.Date.AddDays(1); // Cả ngày
            }
            else if (startTime < endTime)
            {
                return current.Date + endTime;
            }
            else
            {
                // Cross-midnight
                if (current.TimeOfDay >= startTime)
                    return current.Date.AddDays(1) + endTime; // Ngày hôm sau
                else
                    return current.Date + endTime; // Cùng ngày
            }
        }

        /// <summary>
        /// Chuyển DateTime DayOfWeek sang số ngày theo quy ước: 2=Thứ 2, ... 7=Thứ 7, 8=Chủ nhật
        /// </summary>
        private int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            // Example: Sunday (0) maps to 8, Monday (1) to 2, and Saturday (6) to 7.
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }
        private int CalculateTrainingCardProductDiscount(Training_Cards trainingCard, List<Ouput_Orders> productOrders,
            BilliardsDatabaseEntities db)
        {
            // A card with no product percentage gives no product discount, even when there are
            // product lines.
            if (trainingCard == null || !trainingCard.Discount_Product.HasValue || productOrders.Count == 0)
                return 0;

            int discountPercent = trainingCard.Discount_Product.Value;

            // Tính tổng tiền đồ
            int totalProductMoney = productOrders.Sum(p => p.Product_Price ?? 0);

            // Discount = Total × Discount_Product (%)
            int totalProductDiscount = (totalProductMoney * discountPercent) / 100;

            // Làm tròn lên 1000
            totalProductDiscount = RoundUpToThousand(totalProductDiscount);

            System.Diagnostics.Debug.WriteLine(
                $"[TRAINING CARD] Product Discount: {totalProductMoney:N0}đ * {discountPercent}% = {totalProductDiscount:N0}đ");

            return totalProductDiscount;
        }

        /// <summary>
        /// Lấy Training Card đang ACTIVE của khách hàng
        /// </summary>
        private Training_Cards GetActiveTrainingCard(int customerId, BilliardsDatabaseEntities db)
        {
            var currentDate = PreciseClockService.Instance.CurrentTime.DateTime;

            // Tìm Customer_Buy_Cards còn hạn, sắp xếp theo ngày tạo mới nhất
            var activeCard = db.Customer_Buy_Cards
                .Where(c => c.Id_Customer == customerId && c.Type_Card == 100 && c.Exp_Date >= currentDate)
                .OrderByDescending(c => c.Created_Date)
                .FirstOrDefault();

            if (activeCard != null)
            {
                // Lấy Training_Card từ ID
                return db.Training_Cards.FirstOrDefault(t => t.Id == activeCard.Id_Card);
            }

            return null;
        }
        /// <summary>
        /// This uses the same query as GetActiveTrainingCard but returns the purchase record, which
        /// holds the remaining minutes. It returns null when no training card (Type_Card 100) is
        /// unexpired; the customer's other bought cards hold money and are never read here.
        /// </summary>
        private Customer_Buy_Cards GetCardCustomerBuye(int customerId, BilliardsDatabaseEntities db)
        {
            var currentDate = PreciseClockService.Instance.CurrentTime.DateTime;

            // Tìm Customer_Buy_Cards còn hạn, sắp xếp theo ngày tạo mới nhất
            var activeCard = db.Customer_Buy_Cards
                .Where(c => c.Id_Customer == customerId && c.Type_Card == 100 && c.Exp_Date >= currentDate)
                .OrderByDescending(c => c.Created_Date)
                .FirstOrDefault();

            if (activeCard != null)
            {
                return activeCard;
            }

            return null;
        }
        #endregion
    }
}
