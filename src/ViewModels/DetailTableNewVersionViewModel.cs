/*
 * Prices a table session by walking its time span in segments. Each segment uses the per-minute
 * rate of the first price band that matches its weekday and time of day, or a default rate when
 * none does. CalculatePriceAmout cuts segments at band edges. CalculatePrice also cuts them at
 * promotion edges and scales each by that promotion's percent. CalculatePriceDiscount instead sums
 * a capped number of minutes that fall inside promotion windows at one fixed percent. All three
 * share the static helpers that pick a band and find where it stops; they round minutes up per
 * segment and pass amounts through RoundUpToThousand.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace Lorrovan.ViewModels
{
    class Cus_QR
    {
        public string code { get; set; }
        public string desc { get; set; }
        public object data { get; set; }
    }

    class Special_Time
    {
        public DateTime Start_Time { get; set; }
        public DateTime End_Time { get; set; }
        public int Price { get; set; }
    }
    class Cus_QR_Detail
    {
        public string qrCode { get; set; }
        public string qrDataURL { get; set; }
    }

    /// <summary>
    /// A daily window given as times of day, not dates, with the percent that applies inside it.
    /// </summary>
    public class PromotionRange
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public int DiscountPercent { get; set; }

        public PromotionRange(TimeSpan start, TimeSpan end, int discountPercent)
        {
            Start = start;
            End = end;
            DiscountPercent = discountPercent;
        }

        /// <summary>
        /// The window is half-open, and Start &gt;= End wraps past midnight. For example,
        /// 22:00–02:00 contains 23:00 and 01:30 but not 02:00. When Start equals End, every time
        /// matches.
        /// </summary>
        public bool Contains(TimeSpan t)
        {
            if (Start < End)
                return t >= Start && t < End;
            return t >= Start || t < End;
        }
    }

    public static class BillingCalculator
    {
        /// <summary>
        /// Sums the charge segment by segment. Example: 10:00–12:30, a band 09:00–12:00 at 500 per
        /// minute and a default of 400. The first segment is 120 minutes × 500 = 60000. The second,
        /// 12:00–12:30, finds no band, and the next band start lies past end, so it bills 30 × 400
        /// = 12000. The total is 72000 before the final rounding.
        /// </summary>
        public static int CalculatePriceAmout(
    DateTime start,
    DateTime end,
    List<Table_Detail_Prices> priceRanges,
    int defaultPricePerMinute)
        {
            // An empty or reversed span costs 0 and skips the loop.
            if (start >= end)
                return 0;

            int totalAmount = 0;

            DateTime current = start;

            while (current < end)
            {
                var priceRange = FindPriceRange(priceRanges, current.TimeOfDay, current);
                double pricePerMinute;
                DateTime rangeEnd;

                if (priceRange == null)
                {
                    pricePerMinute = defaultPricePerMinute;
                    // With no matching band, the default rate applies until the next band starts
                    // or until end.
                    rangeEnd = GetNextPriceRangeStart(current, end, priceRanges);
                }
                else
                {
                    pricePerMinute = priceRange.Price;
                    rangeEnd = GetRangeEnd(current, priceRange);
                }

                // The segment never runs past end, so the last one is cut short.
                DateTime segmentEnd = rangeEnd < end ? rangeEnd : end;
                double durationMinutes = (segmentEnd - current).TotalMinutes;

                // Partial minutes round up within each segment, so 10 min 20 s bills as 11. A span
                // split across two bands can therefore bill one minute more than its real length.
                durationMinutes = Math.Ceiling(durationMinutes);

                // Each segment passes through RoundUpToThousand, and the total is passed through
                // it again below.
                int segmentAmount = DetailTableNewVersionViewModel.RoundUpToThousand(
                    (int)(durationMinutes * pricePerMinute)
                );

                totalAmount += segmentAmount;

                current = segmentEnd;
            }

            totalAmount = DetailTableNewVersionViewModel.RoundUpToThousand(totalAmount);

            return totalAmount;
        }

        /// <summary>
        /// Walks the span like CalculatePriceAmout, but each segment is billed as minutes × rate ×
        /// the active promotion's DiscountPercent / 100. For example, 30 minutes at 2000 with a 20
        /// percent promotion gives 12000 before rounding.
        /// </summary>
        public static int CalculatePrice(
            DateTime start,
            DateTime end,
            List<Table_Detail_Prices> priceRanges,
            List<PromotionRange> promoRanges,
            int defaultPricePerMinute)
        {
            if (start >= end)
                return 0;

            int totalAmount = 0;

            DateTime current = start;

            while (current < end)
            {
                var priceRange = FindPriceRange(priceRanges, current.TimeOfDay, current);
                double pricePerMinute;
                DateTime rangeEnd;

                if (priceRange == null)
                {
                    pricePerMinute = defaultPricePerMinute;
                    rangeEnd = GetNextPriceRangeStart(current, end, priceRanges);
                }
                else
                {
                    pricePerMinute = priceRange.Price;
                    rangeEnd = GetRangeEnd(current, priceRange);
                }

                // Cutting at the next promotion edge keeps one promotion, or none, over the whole
                // segment.
                var nextPromoBoundary = GetNextPromotionBoundary(current, promoRanges);

                DateTime segmentEnd = Min(rangeEnd, nextPromoBoundary, end);

                double durationMinutes = (segmentEnd - current).TotalMinutes;

                durationMinutes = Math.Ceiling(durationMinutes);

                // The lookup uses only the segment's start, which holds for the whole segment
                // because it ends at the next promotion edge.
                var promo = FindPromotionRange(promoRanges, current.TimeOfDay);
                int discountPercent = promo != null ? promo.DiscountPercent : 0;
                double discountMultiplier = discountPercent / 100.0;

                int segmentAmount = DetailTableNewVersionViewModel.RoundUpToThousand(
                    (int)(durationMinutes * pricePerMinute * discountMultiplier)
                );

                totalAmount += segmentAmount;

                current = segmentEnd;
            }

            totalAmount = DetailTableNewVersionViewModel.RoundUpToThousand(totalAmount);

            return totalAmount;
        }

        /// <summary>
        /// Returns the money value of up to totalMinutesDiscount minutes that fall inside promotion
        /// windows, priced at the band or default rate and scaled by discountGamePercent. Minutes
        /// are consumed day by day, in the list order of promoRanges.
        /// </summary>
        public static int CalculatePriceDiscount(
    DateTime start,
    DateTime end,
    List<Table_Detail_Prices> priceRanges,
    List<PromotionRange> promoRanges,
    int defaultPricePerMinute,
    int totalMinutesDiscount,
    int discountGamePercent)
        {
            if (start >= end) return 0;
            // A percent of 0 or below returns 0, and a percent above 100 is clamped to 100.
            if (discountGamePercent <= 0) return 0;
            if (discountGamePercent > 100) discountGamePercent = 100;
            if (promoRanges == null || promoRanges.Count == 0) return 0;

            int totalDiscountAmount = 0;
            // A negative minute allowance becomes 0, which ends the day loop at once.
            int remainingMinutes = Math.Max(0, totalMinutesDiscount);

            // The scan starts the day before start so it catches an overnight window that opened
            // the evening before. For example, 22:00–02:00 from the prior day still covers a start
            // of 01:00.
            DateTime dayStart = start.Date.AddDays(-1);
            DateTime dayEnd = end.Date;

            for (DateTime day = dayStart; day <= dayEnd && remainingMinutes > 0; day = day.AddDays(1))
            {
                foreach (var promo in promoRanges)
                {
                    DateTime promoStart, promoEnd;

                    // A window of 00:00–23:59, or one whose Start equals End, counts as the whole
                    // calendar day from midnight to midnight.
                    if ((promo.Start == TimeSpan.Zero && promo.End == new TimeSpan(23, 59, 0)) || promo.Start == promo.End)
                    {
                        promoStart = day.Date;
                        promoEnd = day.Date.AddDays(1);
                    }
                    else if (promo.Start < promo.End)
                    {
                        promoStart = day + promo.Start;
                        promoEnd = day + promo.End;
                    }
                    else
                    {
                        // An overnight window ends on the following day.
                        promoStart = day + promo.Start;
                        promoEnd = day.AddDays(1) + promo.End;
                    }

                    // Only the overlap of the session and this day's window is scanned.
                    DateTime effectiveStart = start > promoStart ? start : promoStart;
                    DateTime effectiveEnd = end < promoEnd ? end : promoEnd;

                    if (effectiveStart >= effectiveEnd)
                        continue;

                    DateTime cur = effectiveStart;
                    while (cur < effectiveEnd && remainingMinutes > 0)
                    {
                        // The weekday comes from promoStart, so minutes after midnight in an
                        // overnight window are priced by the day the window opened.
                        var priceRange = FindPriceRange(priceRanges, cur.TimeOfDay, promoStart);
                        double pricePerMinute = priceRange != null ? priceRange.Price : defaultPricePerMinute;

                        DateTime priceRangeEnd = priceRange != null ? GetRangeEnd(cur, priceRange) : GetNextPriceRangeStart(cur, effectiveEnd, priceRanges);
                        DateTime segEnd = priceRangeEnd < effectiveEnd ? priceRangeEnd : effectiveEnd;

                        double durationMinutes = (segEnd - cur).TotalMinutes;
                        durationMinutes = Math.Ceiling(durationMinutes);

                        if (durationMinutes <= 0)
                        {
                            cur = segEnd;
                            continue;
                        }

                        // Example: with 60 minutes left, a 90-minute segment at 1000 per minute
                        // and 50 percent gives 60 × 1000 × 0.5 = 30000, and the allowance drops to
                        // 0.
                        double minutesToDiscount = Math.Min(durationMinutes, remainingMinutes);

                        int segmentDiscount = DetailTableNewVersionViewModel.RoundUpToThousand(
                            (int)(minutesToDiscount * pricePerMinute * (discountGamePercent / 100.0))
                        );

                        totalDiscountAmount += segmentDiscount;
                        remainingMinutes -= (int)minutesToDiscount;

                        cur = segEnd;
                    }

                    // Once the allowance is used up, the remaining promotions for this day are
                    // skipped.
                    if (remainingMinutes <= 0)
                        break;
                }
            }

            return totalDiscountAmount;
        }

        /// <summary>
        /// Maps Monday through Saturday to 2–7 and Sunday to 8, the digits expected in Apply_Days.
        /// </summary>
        private static int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }

        /// <summary>
        /// Returns the first band in list order whose Apply_Days holds the weekday digit of
        /// currentDate and whose hours contain time. Bands with no days never match.
        /// </summary>
        private static Table_Detail_Prices FindPriceRange(List<Table_Detail_Prices> ranges, TimeSpan time, DateTime currentDate)
        {
            int dayOfWeekNumber = ConvertDayOfWeekToCustomNumber(currentDate.DayOfWeek);
            foreach (var r in ranges)
            {
                // Apply_Days is matched by digit containment, so "78" selects Saturday and Sunday.
                if (string.IsNullOrEmpty(r.Apply_Days) || !r.Apply_Days.Contains(dayOfWeekNumber.ToString()))
                    continue;

                var start = r.Start_Time.TimeOfDay;
                var end = r.End_Time.TimeOfDay;

                // A 00:00–00:00 band covers the whole day and matches at any time.
                if (start == TimeSpan.Zero && end == TimeSpan.Zero)
                {
                    System.Diagnostics.Debug.WriteLine($"  [24H RANGE] Applied for {currentDate:yyyy-MM-dd} at {time}");
                    return r;
                }

                // A band whose start equals its end at a non-zero time falls through both branches
                // and never matches.
                if (start < end)
                {
                    if (time >= start && time < end)
                        return r;
                }
                else if (start > end)
                {
                    if (time >= start || time < end)
                        return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first promotion, in list order, that contains time under the same half-open
        /// and wrap rules as PromotionRange.Contains.
        /// </summary>
        private static PromotionRange FindPromotionRange(List<PromotionRange> promos, TimeSpan time)
        {
            foreach (var p in promos)
            {
                if (p.Start < p.End)
                {
                    if (time >= p.Start && time < p.End)
                        return p;
                }
                else
                {
                    if (time >= p.Start || time < p.End)
                        return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds where the band active at current stops. Example: a 22:00–06:00 band reached at
        /// 23:30 ends at 06:00 the next day, and reached at 01:00 ends at 06:00 the same day.
        /// </summary>
        private static DateTime GetRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            TimeSpan start = range.Start_Time.TimeOfDay;
            TimeSpan end = range.End_Time.TimeOfDay;

            if (start == TimeSpan.Zero && end == TimeSpan.Zero)
            {
                System.Diagnostics.Debug.WriteLine($"  [24H RANGE] End at midnight of next day: {current.Date.AddDays(1):yyyy-MM-dd 00:00}");
                return current.Date.AddDays(1);
            }

            if (start < end)
            {
                return current.Date + end;
            }
            else
            {
                if (current.TimeOfDay >= start)
                    return current.Date.AddDays(1) + end;
                else
                    return current.Date + end;
            }
        }

        /// <summary>
        /// Returns the earliest instant after current at which any promotion starts or ends, or
        /// DateTime.MaxValue when there are none. Example: with 13:00–17:00, current 10:00 gives
        /// 13:00 today and current 14:00 gives 17:00 today.
        /// </summary>
        private static DateTime GetNextPromotionBoundary(DateTime current, List<PromotionRange> promos)
        {
            if (promos == null || promos.Count == 0) return DateTime.MaxValue;

            DateTime? next = null;
            var currentTime = current.TimeOfDay;
            foreach (var p in promos)
            {
                bool inCurrent;
                if (p.Start < p.End)
                    inCurrent = (currentTime >= p.Start && currentTime < p.End);
                else
                    inCurrent = (currentTime >= p.Start || currentTime < p.End);

                DateTime candidate;

                if (p.Start < p.End)
                {
                    if (inCurrent)
                    {
                        candidate = current.Date + p.End;
                    }
                    else
                    {
                        if (currentTime < p.Start)
                            candidate = current.Date + p.Start;
                        else
                            candidate = current.Date.AddDays(1) + p.Start;
                    }
                }
                else
                {
                    if (inCurrent)
                    {
                        if (currentTime >= p.Start)
                            candidate = current.Date.AddDays(1) + p.End;
                        else
                            candidate = current.Date + p.End;
                    }
                    else
                    {
                        candidate = current.Date + p.Start;
                    }
                }

                // A candidate that is not strictly later moves forward one day, which keeps each
                // returned boundary after current and lets the billing loop advance.
                if (candidate <= current)
                    candidate = candidate.AddDays(1);

                if (next == null || candidate < next.Value)
                    next = candidate;
            }

            return next ?? DateTime.MaxValue;
        }
        /// <summary>
        /// Finds the earliest moment after current, capped at end, when some band with matching
        /// days begins. The billing loop uses it to end a default-rate segment. Example: at Monday
        /// 10:00 with a Monday 18:00–22:00 band and end on Tuesday, it returns Monday 18:00.
        /// </summary>
        private static DateTime GetNextPriceRangeStart(DateTime current, DateTime end, List<Table_Detail_Prices> ranges)
        {
            DateTime next = end;
            foreach (var r in ranges)
            {
                TimeSpan s = r.Start_Time.TimeOfDay;
                TimeSpan e = r.End_Time.TimeOfDay;
                // Bands with no days, and bands whose start equals a non-zero end, are skipped to
                // match FindPriceRange, which never selects them.
                if (string.IsNullOrEmpty(r.Apply_Days) || (s == e && s != TimeSpan.Zero))
                    continue;
                // The day loop stops at the best boundary found so far, so later bands scan fewer
                // days.
                for (DateTime day = current.Date; day < next; day = day.AddDays(1))
                {
                    if (!r.Apply_Days.Contains(ConvertDayOfWeekToCustomNumber(day.DayOfWeek).ToString()))
                        continue;
                    // An overnight band already covers a later applicable day from its midnight,
                    // so that midnight counts as a start.
                    if (s > e && day > current && day < next)
                        next = day;
                    else if (day + s > current && day + s < next)
                        next = day + s;
                }
            }
            return next;
        }

        /// <summary>
        /// Returns the earliest of the three instants, used to end a segment at the first band
        /// edge, promotion edge or session end.
        /// </summary>
        private static DateTime Min(DateTime a, DateTime b, DateTime c)
        {
            var min = a < b ? a : b;
            return min < c ? min : c;
        }
    }
}
