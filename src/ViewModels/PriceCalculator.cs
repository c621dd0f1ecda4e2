/*
 * Prices a table session by walking from the effective start to the end time in segments of
 * constant price and summing price times whole minutes for each segment. GetPriceAtTime picks the
 * rate at a moment, and FindNextPriceChange finds where that rate may next change: the nearest
 * range boundary, the next midnight or the end time. IsTimeInPriceRange and the day-number mapping
 * are shared by both, so the two agree on which ranges apply. Obsolete private helpers keep a
 * per-table lookup that rounds each segment up to the next minute.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    public static class PriceCalculator
    {
        /// <summary>
        /// Example with a 50 default rate and one 100 range from 11:00 to 13:00 that applies today:
        /// a start of 10:00, 15 paused minutes and an end of 12:00 give 45 minutes at 50 (2250) and
        /// then 60 minutes at 100 (6000), for 8250.
        /// </summary>
        public static int CalculateFinalPriceOptimized(
            DateTime startTime,
            DateTime endTime,
            int totalPausedMinutes,
            int tableType,
            int defaultPrice,
            List<Table_Detail_Prices> priceRanges)
        {
            // Paused minutes move the start later, so they are removed from the front of the
            // session rather than from the moments when the pauses happened.
            var effectiveStart = startTime.AddMinutes(totalPausedMinutes);
            var totalFee = 0;

            var currentTime = effectiveStart;
            // The loop ends because FindNextPriceChange only returns a time after currentTime, or
            // endTime itself. If the start is at or after the end, the result is 0.
            while (currentTime < endTime)
            {
                int currentPrice = GetPriceAtTime(currentTime, priceRanges, tableType, defaultPrice);
                DateTime priceChangeTime = FindNextPriceChange(currentTime, endTime, priceRanges, tableType, defaultPrice);

                // The int cast drops any fraction, so each segment is billed in whole minutes,
                // measured between the two times returned by TrimSecondsDateTime.
                int minutes = (int)(BillPrintingHelpers.TrimSecondsDateTime(priceChangeTime) - BillPrintingHelpers.TrimSecondsDateTime(currentTime)).TotalMinutes;
                totalFee += currentPrice * minutes;

                currentTime = priceChangeTime;
            }

            return totalFee;
        }

        /// <summary>
        /// Bills the span with no paused minutes.
        /// </summary>
        public static int CalculateAmountAfterStop(DateTime start, DateTime end, int typeTable, int defaultPrice, List<Table_Detail_Prices> priceRanges)
        {
            return CalculateFinalPriceOptimized(start, end, 0, typeTable, defaultPrice, priceRanges);
        }

        /// <summary>
        /// Returns the price of the first range, in list order, whose Apply_Days contains the day
        /// number and whose time window holds the time. Overlapping ranges therefore resolve by
        /// list order, and when no range matches the default price is used.
        /// </summary>
        private static int GetPriceAtTime(DateTime time, List<Table_Detail_Prices> ranges, int tableType, int defaultPrice)
        {
            var dayOfWeek = ConvertDayOfWeekToCustomNumber(time.DayOfWeek);
            var timeOfDay = time.TimeOfDay;

            foreach (var r in ranges)
            {
                // Apply_Days is checked by substring, for example "2345678" for every day. A null
                // or empty value means the range never applies.
                if (string.IsNullOrEmpty(r.Apply_Days) || !r.Apply_Days.Contains(dayOfWeek.ToString()))
                    continue;

                if (IsTimeInPriceRange(timeOfDay, r))
                    return r.Price;
            }

            return defaultPrice;
        }

        /// <summary>
        /// A start earlier than the end is a same-day window, with the end excluded. A start later
        /// than the end wraps midnight: 22:00 to 02:00 holds both 23:30 and 01:00. Equal times
        /// cover the whole day.
        /// </summary>
        private static bool IsTimeInPriceRange(TimeSpan time, Table_Detail_Prices range)
        {
            var start = range.Start_Time.TimeOfDay;
            var end = range.End_Time.TimeOfDay;

            if (start < end)
                return time >= start && time < end;
            else if (start > end)
                return time >= start || time < end;
            else
                return true;
        }

        /// <summary>
        /// Takes the earliest candidate that is strictly after currentTime and no later than
        /// endTime. The candidates are the start and end of each range on today's date, the start
        /// of each range that applies tomorrow, and the next midnight.
        /// </summary>
        internal static DateTime FindNextPriceChange(DateTime currentTime, DateTime endTime, List<Table_Detail_Prices> ranges, int tableType, int defaultPrice)
        {
            var nextChangeTime = endTime;
            var currentDayOfWeek = ConvertDayOfWeekToCustomNumber(currentTime.DayOfWeek);
            var nextDayOfWeek = ConvertDayOfWeekToCustomNumber(currentTime.AddDays(1).DayOfWeek);

            foreach (var range in ranges)
            {
                if (!string.IsNullOrEmpty(range.Apply_Days) && range.Apply_Days.Contains(currentDayOfWeek.ToString()))
                {
                    var rangeStart = currentTime.Date.Add(range.Start_Time.TimeOfDay);
                    var rangeEnd = currentTime.Date.Add(range.End_Time.TimeOfDay);

                    // For a range that wraps midnight, its end falls on the next day, unless
                    // currentTime is already past midnight and before today's end.
                    if (range.Start_Time > range.End_Time && rangeEnd <= currentTime)
                        rangeEnd = rangeEnd.AddDays(1);

                    if (rangeStart > currentTime && rangeStart < nextChangeTime)
                        nextChangeTime = rangeStart;

                    if (rangeEnd > currentTime && rangeEnd < nextChangeTime)
                        nextChangeTime = rangeEnd;
                }

                // The start of a range that applies tomorrow is a candidate even if the range does
                // not apply today.
                if (!string.IsNullOrEmpty(range.Apply_Days) && range.Apply_Days.Contains(nextDayOfWeek.ToString()))
                {
                    var nextDayRangeStart = currentTime.Date.AddDays(1).Add(range.Start_Time.TimeOfDay);

                    if (nextDayRangeStart > currentTime && nextDayRangeStart < nextChangeTime)
                        nextChangeTime = nextDayRangeStart;
                }
            }

            // Midnight is always a candidate, so a segment never spans two days and each new day
            // is priced with its own Apply_Days.
            var midnight = currentTime.Date.AddDays(1);
            if (midnight > currentTime && midnight < nextChangeTime)
                nextChangeTime = midnight;

            return nextChangeTime;
        }

        /// <summary>
        /// Monday through Saturday map to 2 through 7, and Sunday maps to 8.
        /// </summary>
        private static int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? 8 : ((int)dayOfWeek + 1);
        }

        [Obsolete("Use CalculateFinalPriceOptimized instead for better performance")]
        private static int CalculateAmountAfterStopOld(DateTime start, DateTime end, int typeTable, int defaultPrice, List<Table_Detail_Prices> priceRanges)
        {
            // The older path matches ranges by Id_Table and time of day only. It rounds each
            // segment up to a whole minute, and when no range matches it bills the rest of the
            // span at the default price.
            if (start >= end)
                return 0;

            var total = 0;
            var current = start;

            while (current < end)
            {
                var range = FindPriceRangeByType(priceRanges, typeTable, current.TimeOfDay);

                double currentPrice;
                DateTime rangeEnd;

                if (range != null)
                {
                    currentPrice = range.Price;
                    rangeEnd = GetRangeEnd(current, range);
                }
                else
                {
                    currentPrice = defaultPrice;
                    rangeEnd = end;
                }

                var segmentEnd = (rangeEnd < end) ? rangeEnd : end;

                var m = (segmentEnd - current).TotalMinutes;
                m = Math.Ceiling(m);
                total += (int)(m * currentPrice);
                current = segmentEnd;
            }

            return total;
        }

        [Obsolete]
        private static Table_Detail_Prices FindPriceRangeByType(List<Table_Detail_Prices> ranges, int typeTable, TimeSpan time)
        {
            return ranges.FirstOrDefault(r => r.Id_Table == typeTable &&
                                              ((r.Start_Time.TimeOfDay <= r.End_Time.TimeOfDay && time >= r.Start_Time.TimeOfDay && time < r.End_Time.TimeOfDay) ||
                                               (r.Start_Time.TimeOfDay > r.End_Time.TimeOfDay && (time >= r.Start_Time.TimeOfDay || time < r.End_Time.TimeOfDay))));
        }

        /// <summary>
        /// For a same-day range the end falls on the current date. For a wrapping range the end
        /// falls on the next day when the time is at or after the start, or on the current date
        /// when the time is before the end.
        /// </summary>
        [Obsolete]
        private static DateTime GetRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            var start = range.Start_Time.TimeOfDay;
            var end = range.End_Time.TimeOfDay;
            var time = current.TimeOfDay;

            if (start < end)
            {
                return current.Date + end;
            }
            else
            {
                if (time >= start)
                    return current.Date.AddDays(1) + end;
                else if (time < end)
                    return current.Date + end;
                else
                    return current.Date.AddDays(1) + end;
            }
        }
    }
}
