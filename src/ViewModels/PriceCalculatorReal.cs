using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Class tính toán giá tiền - KHÔNG PHỤ THUỘC UI
    /// Có thể dùng chung cho in bill, export, report, etc.
    /// </summary>
    public static class PriceCalculatorReal
    {
        // ========== MAIN CALCULATION METHOD ==========

        /// <summary>
        /// Tính giá tiền giờ chơi theo bảng giá
        /// </summary>
        public static int CalculateFinalPriceOptimized(
            DateTime startTime,
            DateTime endTime,
            int totalPausedMinutes,
            int tableType,
            int defaultPrice,
            List<Table_Detail_Prices> priceRanges = null)
        {
            // Làm tròn giây
            startTime = BillPrintingHelpers.TrimSecondsDateTime(startTime);
            // Seconds are trimmed on both ends so minute counts are whole.
            endTime = BillPrintingHelpers.TrimSecondsDateTime(endTime);

            // Tính thời gian cần tính tiền
            DateTime gameStart = startTime.AddMinutes(totalPausedMinutes);

            // Paused minutes push the start forward. If the pauses cover the whole span, nothing
            // is charged.
            if (gameStart >= endTime)
                return 0;

            // Lấy bảng giá
            if (priceRanges == null)
            {
                // The database is read only when null is passed. An empty list is used as given,
                // so defaultPrice applies throughout.
                using (var _context = new BilliardsDatabaseEntities())
                {
                    priceRanges = _context.Table_Detail_Prices
                        .Where(c => c.Id_Table == tableType)
                        .ToList();
                }
            }

            // Tính tiền theo từng khoảng giá
            int finalPrice = 0;
            DateTime currentTime = gameStart;

            while (currentTime < endTime)
            {
                var currentRange = FindPriceRange(priceRanges, currentTime.TimeOfDay, currentTime);
                // Price is per minute. For example, 90 minutes at 500 gives 45,000.
                int price = currentRange?.Price ?? defaultPrice;

                // Tìm khoảng kết thúc
                DateTime rangeEnd = currentRange != null
                    ? GetRangeEnd(currentTime, currentRange)
                    : currentTime.AddMinutes(1);

                // Thời gian thực tế trong khoảng này
                DateTime effectiveEnd = rangeEnd < endTime ? rangeEnd : endTime;
                // Without a matching range, one minute is charged at defaultPrice and the ranges are
                // checked again, so a priced range starting later still applies.
                int minutes = (int)Math.Ceiling((effectiveEnd - currentTime).TotalMinutes);

                // Guarantees at least one minute per step so the loop always advances.
                if (minutes <= 0) minutes = 1;

                // Tính tiền cho toàn bộ khoảng này
                int rangePrice = minutes * price;
                finalPrice += rangePrice;

                currentTime = effectiveEnd;
            }

            // Làm tròn
            return DetailTableNewVersionViewModel.RoundUpToThousand(finalPrice);
        }

        // ========== HELPER METHODS ==========

        /// <summary>
        /// Tìm khoảng giá áp dụng
        /// </summary>
        private static Table_Detail_Prices FindPriceRange(
            List<Table_Detail_Prices> ranges,
            TimeSpan time,
            DateTime currentDate)
        {
            // Days are numbered 2 to 8 and matched against Apply_Days by substring. An empty
            // Apply_Days means every day.
            int currentDay = ConvertDayOfWeekToCustomNumber(currentDate.DayOfWeek);
            int yesterdayDay = ConvertDayOfWeekToCustomNumber(currentDate.AddDays(-1).DayOfWeek);

            // The first matching range in list order wins.
            foreach (var range in ranges)
            {
                var start = range.Start_Time.TimeOfDay;
                var end = range.End_Time.TimeOfDay;

                // GIỜ VÀNG: cùng giờ cả 2
                if (start == end)
                {
                    // A range with equal start and end covers the whole day on its listed days.
                    if (string.IsNullOrEmpty(range.Apply_Days) || range.Apply_Days.Contains(currentDay.ToString()))
                        return range;
                    continue;
                }

                // GIỜ THƯỜNG: start < end
                if (start < end)
                {
                    if ((string.IsNullOrEmpty(range.Apply_Days) || range.Apply_Days.Contains(currentDay.ToString()))
                        && time >= start && time < end)
                    {
                        return range;
                    }
                    continue;
                }

                // QUA NGÀY: start > end
                // Bước 1: Kiểm tra nửa ngày hiện tại
                if (time >= start)
                {
                    // Từ start đến 23:59:59 của ngày hiện tại
                    if (string.IsNullOrEmpty(range.Apply_Days) || range.Apply_Days.Contains(currentDay.ToString()))
                    {
                        return range;
                    }
                }
                // Bước 2: Kiểm tra phần sáng sớm thuộc khoảng của hôm qua
                else if (time < end)
                {
                    // Từ 00:00:00 đến end của ngày hiện tại
                    if (string.IsNullOrEmpty(range.Apply_Days) || range.Apply_Days.Contains(yesterdayDay.ToString()))
                    {
                        // The after-midnight part belongs to the day the range started. For
                        // example, a 22:00–02:00 range on "6" still applies at 01:00 on day 7.
                        return range;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lấy thời điểm kết thúc khoảng giá
        /// </summary>
        private static DateTime GetRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            // A range with equal non-zero start and end falls into the cross-day branch and ends
            // at the same clock time on the next day, or later today if that time has not been
            // reached yet.
            var start = range.Start_Time.TimeOfDay;
            var end = range.End_Time.TimeOfDay;

            // Cùng giờ 24h (00:00 - 00:00)
            if (start == TimeSpan.Zero && end == TimeSpan.Zero)
                return current.Date.AddDays(1);

            // Giờ thường
            if (start < end)
                return current.Date + end;

            // Qua ngày
            if (current.TimeOfDay >= start)
                return current.Date.AddDays(1) + end;
            else
                return current.Date + end;
        }
        /// <summary>
        /// Sunday maps to 8 and every other day to (int)dayOfWeek + 1, so Monday is 2 and Saturday
        /// is 7.
        /// </summary>
        private static int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            // Chuyển từ C# (Sunday=0, Monday=1, ..., Saturday=6)
            // Sang hệ thống của bạn (Monday=2, ..., Saturday=7, Sunday=8)

            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }
    }
}
