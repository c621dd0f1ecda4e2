/*
 * Prices a billiards game that has moved between tables by splitting its played time into one
 * segment per table. Each segment is charged against that table type's time-of-day price ranges.
 * CalculateFinalPriceWithTransfers loads the game and its Table_Transfer_History rows in time
 * order and passes each segment to CalculateSegmentPrice. CalculateSegmentPrice walks the segment
 * period by period using FindPriceRange and GetRangeEnd, and the segment prices are summed and
 * rounded up to a thousand. SaveTransferHistory writes the rows that pricing later reads, and the
 * remaining methods query, describe, delete, validate or batch-recompute those rows, each in its
 * own database context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public static class GamePriceCalculatorWithTransferHistory
    {
        /// <summary>
        /// The minutes a game's pause record holds: the closed pauses (Id_Staff, 0 when null) and
        /// a pause still open (Id_Event 1 since Created_Date) up to now.
        /// </summary>
        internal static int PausedMinutes(Event_Register pause, DateTime now)
        {
            int minutes = pause.Id_Staff ?? 0;
            // Fractional minutes of an open pause are dropped by the int cast. Worked example:
            // Id_Staff 10, Id_Event 1, Created_Date 20:00 and now 20:07:40 give 10 + 7 = 17; with
            // any other Id_Event the result stays 10.
            if (pause.Id_Event == 1) minutes += (int)(now - pause.Created_Date.Value).TotalMinutes;
            return minutes;
        }

        /// <summary>
        /// Tính tiền game phức tạp với lịch sử transfer (CHỈ DÙNG khi có transfer)
        /// </summary>
        public static int CalculateFinalPriceWithTransfers(
            int gameId,
            DateTime endTime,
            int totalPausedMinutes,
            int currentTableType,
            int currentTablePrice)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // 1. Lấy thông tin game
                var game = db.Game_Orders.Find(gameId);
                // An unknown game id or a game without a start time prices at 0 instead of
                // throwing, so callers see 0 rather than an error.
                if (game == null || !game.Start_Time.HasValue)
                {
                    System.Diagnostics.Debug.WriteLine($"[CALC ERROR] Game #{gameId} not found or no Start_Time");
                    return 0;
                }

                DateTime gameStart = BillPrintingHelpers.TrimSecondsDateTime(game.Start_Time.Value);
                endTime = BillPrintingHelpers.TrimSecondsDateTime(endTime);
                // The pause is taken off by moving the start forward, so all paused minutes come
                // out of the earliest segment. Example: start 18:00, 15 paused minutes, transfer
                // 19:00 and end 20:00 charge 18:15–19:00 at the first table and 19:00–20:00 at the
                // current one.
                DateTime pausedStart = gameStart.AddMinutes(totalPausedMinutes);

                // 2. Lấy lịch sử transfer
                var transfers = db.Table_Transfer_History
                    .Where(t => t.Id_Game == gameId)
                    .OrderBy(t => t.Transfer_Time)
                    .ToList();

                int totalPrice = 0;


                // With no transfer rows the whole game is one segment, charged at the current
                // table's type and price.
                if (transfers.Count == 0)
                {
                    // KHÔNG CÓ TRANSFER: Tính NORMAL
                    totalPrice = CalculateSegmentPrice(
                        pausedStart, endTime,
                        currentTableType, currentTablePrice,
                        GetPriceRanges(db, currentTableType)
                    );

                    System.Diagnostics.Debug.WriteLine(
                        $"[NO TRANSFER] Game #{gameId}: {pausedStart:HH:mm} → {endTime:HH:mm} = {totalPrice:N0}đ");
                }
                else
                {
                    // CÓ TRANSFER: Tính theo từng segment
                    DateTime segmentStart = pausedStart;

                    System.Diagnostics.Debug.WriteLine(
                        $"[WITH TRANSFER] Game #{gameId} has {transfers.Count} transfer(s)");
                    System.Diagnostics.Debug.WriteLine($"  Original Start: {gameStart:HH:mm}");
                    System.Diagnostics.Debug.WriteLine(
                        $"  Adjusted Start (after {totalPausedMinutes}' pause): {pausedStart:HH:mm}");

                    // Tính từng transfer segment
                    foreach (var transfer in transfers)
                    {
                        // Transfer times go through the same TrimSecondsDateTime as the start and
                        // end, so segment boundaries are compared on the same basis.
                        DateTime transferTime = BillPrintingHelpers.TrimSecondsDateTime(transfer.Transfer_Time);

                        // Segment: từ segmentStart → transferTime
                        int segmentPrice = CalculateSegmentPrice(
                            segmentStart, transferTime,
                            transfer.From_Table_Type, transfer.From_Table_Price,
                            GetPriceRanges(db, transfer.From_Table_Type)
                        );

                        totalPrice += segmentPrice;
                        int minutesInSegment = (int)(transferTime - segmentStart).TotalMinutes;
                        System.Diagnostics.Debug.WriteLine(
                            $"  → Segment: Table {transfer.From_Table} (Type {transfer.From_Table_Type}, {transfer.From_Table_Price}đ/min)");
                        System.Diagnostics.Debug.WriteLine(
                            $"    {segmentStart:HH:mm} → {transferTime:HH:mm} ({minutesInSegment}') = {segmentPrice:N0}đ");

                        // The next segment starts exactly where this one ended, so the minutes at
                        // a table change are neither counted twice nor skipped.
                        segmentStart = transferTime;
                    }

                    // Segment cuối: từ lastTransferTime → endTime (bảng hiện tại)
                    int finalSegmentPrice = CalculateSegmentPrice(
                        segmentStart, endTime,
                        currentTableType, currentTablePrice,
                        GetPriceRanges(db, currentTableType)
                    );

                    // The last segment, from the final transfer to endTime, uses the type and
                    // price the caller passed for the current table.
                    totalPrice += finalSegmentPrice;
                    int minutesInFinalSegment = (int)(endTime - segmentStart).TotalMinutes;
                    System.Diagnostics.Debug.WriteLine(
                        $"  → Final Segment: Current Table (Type {currentTableType}, {currentTablePrice}đ/min)");
                    System.Diagnostics.Debug.WriteLine(
                        $"    {segmentStart:HH:mm} → {endTime:HH:mm} ({minutesInFinalSegment}') = {finalSegmentPrice:N0}đ");
                }

                // Làm tròn
                totalPrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalPrice);
                System.Diagnostics.Debug.WriteLine($"[RESULT] Game #{gameId} Total: {totalPrice:N0}đ");

                // Rounding happens once on the summed total, not per segment.
                return totalPrice;
            }
        }

        /// <summary>
        /// Tính giá cho 1 segment (logic giống CalculateFinalPrice gốc)
        /// </summary>
        private static int CalculateSegmentPrice(
            DateTime startTime,
            DateTime endTime,
            int tableType,
            int defaultPrice,
            List<Table_Detail_Prices> priceRanges)
        {
            // An empty or reversed interval costs nothing; this is also how a segment fully
            // covered by the pause shift comes out at 0.
            if (startTime >= endTime)
                return 0;

            int totalPrice = 0;
            DateTime currentTime = startTime;

            // Each pass charges one stretch at a single per-minute rate. Example: ranges
            // 08:00–18:00 at 1000 and 18:00–23:00 at 1500, charged from 17:30 to 18:20, give
            // 30×1000 + 20×1500 = 60000.
            while (currentTime < endTime)
            {
                // Both the time of day and the date are passed because ranges are filtered by
                // weekday as well as by clock time.
                Table_Detail_Prices applicableRange = FindPriceRange(
                    priceRanges, currentTime.TimeOfDay, currentTime);

                int pricePerMinute;
                DateTime rangeEnd;

                // When no range fits the weekday and time, the table's own per-minute price runs
                // to the next price change (the next range's start, or midnight).
                if (applicableRange == null)
                {
                    pricePerMinute = defaultPrice;
                    rangeEnd = PriceCalculator.FindNextPriceChange(currentTime, endTime, priceRanges, tableType, defaultPrice);
                }
                else
                {
                    pricePerMinute = applicableRange.Price;
                    rangeEnd = GetRangeEnd(currentTime, applicableRange);
                }

                // A price period is clipped to the segment end so minutes after endTime are never
                // charged.
                DateTime periodEnd = rangeEnd < endTime ? rangeEnd : endTime;
                // Ceiling charges a partial minute as a whole one, so 1.2 minutes costs 2 minutes.
                int minutesInPeriod = (int)Math.Ceiling((periodEnd - currentTime).TotalMinutes);
                // A zero-length period is still charged one minute.
                if (minutesInPeriod <= 0) minutesInPeriod = 1;

                int periodPrice = minutesInPeriod * pricePerMinute;
                totalPrice += periodPrice;

                currentTime = periodEnd;
            }

            return totalPrice;
        }

        /// <summary>
        /// Tìm khoảng giá phù hợp cho thời gian cụ thể
        /// </summary>
        private static Table_Detail_Prices FindPriceRange(
            List<Table_Detail_Prices> ranges, TimeSpan time, DateTime currentDate)
        {
            // Gives the weekday in the numbering compared against Apply_Days below.
            int dayOfWeek = ConvertDayOfWeekToCustomNumber(currentDate.DayOfWeek);

            foreach (var range in ranges)
            {
                // A range with no Apply_Days never matches any day.
                if (string.IsNullOrEmpty(range.Apply_Days))
                    continue;

                // The check is a substring test on the day digit, so Apply_Days "2,3,4,5,6"
                // matches Monday to Friday. The first matching range in list order wins, because
                // the method returns as soon as one fits.
                bool dayApplies = range.Apply_Days.Contains(dayOfWeek.ToString());
                if (!dayApplies)
                    continue;

                TimeSpan startTime = range.Start_Time.TimeOfDay;
                TimeSpan endTime = range.End_Time.TimeOfDay;

                // Equal start and end times mark a range that covers the whole day, whatever the
                // clock time.
                if (startTime == endTime)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"  [24H RANGE] Applied for {currentDate:yyyy-MM-dd} at {time}");
                    return range;
                }

                // A same-day window has an exclusive end: 08:00–18:00 matches 17:59 but not 18:00.
                if (startTime < endTime)
                {
                    if (time >= startTime && time < endTime)
                        return range;
                }
                else
                {
                    // A window that crosses midnight matches on either side of it, so 22:00–02:00
                    // matches both 23:30 and 01:15.
                    if (time >= startTime || time < endTime)
                        return range;
                }
            }

            // Null makes CalculateSegmentPrice fall back to the table's default per-minute price.
            return null;
        }

        /// <summary>
        /// Tính thời điểm kết thúc của khoảng giá hiện tại
        /// </summary>
        private static DateTime GetRangeEnd(DateTime current, Table_Detail_Prices range)
        {
            TimeSpan startTime = range.Start_Time.TimeOfDay;
            TimeSpan endTime = range.End_Time.TimeOfDay;

            // A 00:00–00:00 range runs to the next midnight.
            if (startTime == TimeSpan.Zero && endTime == TimeSpan.Zero)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"  [24H RANGE] End at midnight of next day: {current.Date.AddDays(1):yyyy-MM-dd 00:00}");
                return current.Date.AddDays(1);
            }

            // A same-day range ends at its end time on the current date.
            if (startTime < endTime)
                return current.Date + endTime;

            // A range that wraps past midnight ends tomorrow if the current time is past its
            // start, otherwise today. For 22:00–02:00, 23:00 gives tomorrow 02:00 and 01:00 gives
            // today 02:00. A full-day 06:00–06:00 range also takes this path and ends at the next
            // 06:00.
            if (current.TimeOfDay >= startTime)
                return current.Date.AddDays(1) + endTime;
            else
                return current.Date + endTime;
        }

        private static int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            // Maps Monday through Saturday to 2–7 and Sunday to 8; these digits are the ones
            // searched for in Apply_Days.
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }

        private static List<Table_Detail_Prices> GetPriceRanges(BilliardsDatabaseEntities db, int tableType)
        {
            // Price ranges are selected where Id_Table equals the table type id and are loaded
            // into memory, because the pricing loop scans them repeatedly.
            return db.Table_Detail_Prices
                .Where(p => p.Id_Table == tableType)
                .ToList();
        }

        /// <summary>
        /// Lưu lịch sử transfer vào database
        /// </summary>
        public static void SaveTransferHistory(
    int gameId,
    int fromTableId,
    int toTableId,
    DateTime transferTime,
    int minutesAtTransfer,
    int priceAtTransfer)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Lấy thông tin bàn cũ để lưu Type và Price
                var fromTable = db.Tables.Find(fromTableId);
                // If the old table is missing, nothing is saved and no exception is raised; the
                // only trace is the console line.
                if (fromTable == null)
                {
                    Console.WriteLine($"[SAVE TRANSFER ERROR] Table #{fromTableId} not found");
                    return;
                }

                // The old table's type and price are copied into the row now, so later pricing of
                // the segment uses the rates in force at the moment of the move.
                var transferRecord = new Table_Transfer_History
                {
                    Id_Game = gameId,
                    From_Table = fromTableId,
                    To_Table = toTableId,
                    Transfer_Time = transferTime,
                    Minutes_At_Transfer = minutesAtTransfer,
                    Price_At_Transfer = priceAtTransfer,
                    From_Table_Type = fromTable.Id_Table_Type.Value,
                    From_Table_Price = fromTable.Table_Price.Value,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                };

                db.Table_Transfer_History.Add(transferRecord);
                // The row is committed immediately in its own context, independent of any other
                // unit of work the caller holds.
                db.SaveChanges();

                Console.WriteLine(
                    $"[SAVE TRANSFER] Game #{gameId}: Table {fromTableId} → {toTableId}");
                Console.WriteLine(
                    $"  Time: {transferTime:HH:mm}, Minutes: {minutesAtTransfer}, Price: {priceAtTransfer:N0}đ");
                Console.WriteLine(
                    $"  From_Table_Type: {transferRecord.From_Table_Type}, From_Table_Price: {transferRecord.From_Table_Price}đ");
            }
        }

        /// <summary>
        /// Check nếu game có transfer history
        /// </summary>
        public static bool HasTransferHistory(int gameId)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Any asks only whether a matching row exists, without loading the rows.
                return db.Table_Transfer_History.Any(t => t.Id_Game == gameId);
            }
        }

        /// <summary>
        /// Get all transfers for a game
        /// </summary>
        public static List<Table_Transfer_History> GetTransferHistory(int gameId)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // ToList runs inside the using block so the rows are loaded before the context is
                // disposed. The rows come in the same time order that pricing uses.
                return db.Table_Transfer_History
                    .Where(t => t.Id_Game == gameId)
                    .OrderBy(t => t.Transfer_Time)
                    .ToList();
            }
        }

        /// <summary>
        /// Delete transfer history for a game (nếu cần undo/delete game)
        /// </summary>
        public static void DeleteTransferHistory(int gameId)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var transfers = db.Table_Transfer_History
                    .Where(t => t.Id_Game == gameId)
                    .ToList();

                // SaveChanges and the log line run only when there is something to remove.
                if (transfers.Count > 0)
                {
                    db.Table_Transfer_History.RemoveRange(transfers);
                    db.SaveChanges();
                    Console.WriteLine($"[DELETE TRANSFER] Deleted {transfers.Count} transfer record(s) for Game #{gameId}");
                }
            }
        }

        /// <summary>
        /// Debug: In ra thông tin transfer history với description
        /// </summary>
        public static string GetTransferHistoryDescription(int gameId)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var game = db.Game_Orders.Find(gameId);
                if (game == null)
                    return $"Game #{gameId} not found";

                var transfers = db.Table_Transfer_History
                    .Where(t => t.Id_Game == gameId)
                    .OrderBy(t => t.Transfer_Time)
                    .ToList();

                if (transfers.Count == 0)
                    return $"Game #{gameId} - No transfer history";

                string description = $"Game #{gameId} Transfer History:\n";
                description += $"Start: {game.Start_Time:dd/MM/yyyy HH:mm}\n";

                foreach (var transfer in transfers)
                {
                    // Table names are looked up one transfer at a time, and a table that no longer
                    // exists prints as "Unknown".
                    var fromTable = db.Tables.Find(transfer.From_Table);
                    var toTable = db.Tables.Find(transfer.To_Table);

                    description += $"  {transfer.Transfer_Time:HH:mm} - {fromTable?.Vn_Table_Name ?? "Unknown"} → {toTable?.Vn_Table_Name ?? "Unknown"} ";
                    description += $"({transfer.Minutes_At_Transfer}min, {transfer.Price_At_Transfer:N0}đ)\n";
                }

                // The end line is written only for games that have finished.
                if (game.End_Time.HasValue)
                    description += $"End: {game.End_Time:dd/MM/yyyy HH:mm}\n";

                return description;
            }
        }

        /// <summary>
        /// Batch recalc tất cả game đang chơi có transfer (sử dụng khi cần fix dữ liệu)
        /// </summary>
        public static int RecalculateAllActiveGamesWithTransfers()
        {
            int count = 0;

            using (var db = new BilliardsDatabaseEntities())
            {
                // Collects each game id that has at least one transfer row, once.
                var gameIdsWithTransfers = db.Table_Transfer_History
                    .Select(t => t.Id_Game)
                    .Distinct()
                    .ToList();

                // Games with no End_Time are the ones still being played.
                var activeGames = db.Game_Orders
                    .Where(g => g.End_Time == null && gameIdsWithTransfers.Contains(g.Id))
                    .ToList();

                foreach (var game in activeGames)
                {
                    var table = db.Tables.Find(game.Id_Table);
                    if (table == null)
                        continue;
                    // Paused minutes come from Id_Staff of the first Event_Register whose
                    // Id_Customer equals the game id. Unlike PausedMinutes, the running time of a
                    // still-open pause is not added here.
                    var ev = db.Event_Register.FirstOrDefault(e => e.Id_Customer == game.Id);
                    int pausedMinutes = ev?.Id_Staff ?? 0;
                    // The game is priced up to the current clock time, at the table it now sits
                    // on.
                    int newPrice = CalculateFinalPriceWithTransfers(
                        game.Id,
                        PreciseClockService.Instance.CurrentTime.DateTime,
                        pausedMinutes,
                        table.Id_Table_Type.Value,
                        table.Table_Price.Value);

                    // Only games whose stored price differs are changed and counted, so the return
                    // value is the number of games updated.
                    if (game.Price_Game != newPrice)
                    {
                        Console.WriteLine($"[RECALC] Game #{game.Id}: {game.Price_Game:N0}đ → {newPrice:N0}đ");
                        game.Price_Game = newPrice;
                        count++;
                    }
                }

                if (count > 0)
                {
                    // All changed prices are committed together in one SaveChanges.
                    db.SaveChanges();
                    Console.WriteLine($"[RECALC DONE] Updated {count} game(s)");
                }
            }

            return count;
        }

        /// <summary>
        /// Validate transfer history data
        /// </summary>
        public static List<string> ValidateTransferHistory(int gameId)
        {
            var issues = new List<string>();

            using (var db = new BilliardsDatabaseEntities())
            {
                var game = db.Game_Orders.Find(gameId);
                if (game == null)
                {
                    issues.Add($"Game #{gameId} not found");
                    return issues;
                }

                var transfers = db.Table_Transfer_History
                    .Where(t => t.Id_Game == gameId)
                    .OrderBy(t => t.Transfer_Time)
                    .ToList();

                // A game with no transfers returns an empty list, the same result as a game whose
                // history is valid.
                if (transfers.Count == 0)
                    return issues;

                // Check 1: Transfers must be after Start_Time
                if (game.Start_Time.HasValue)
                {
                    foreach (var transfer in transfers)
                    {
                        // A transfer at exactly the start time is also reported.
                        if (transfer.Transfer_Time <= game.Start_Time.Value)
                        {
                            issues.Add($"Transfer at {transfer.Transfer_Time:HH:mm} is before game start {game.Start_Time:HH:mm}");
                        }
                    }
                }

                // Check 2: Transfers must be before End_Time
                if (game.End_Time.HasValue)
                {
                    foreach (var transfer in transfers)
                    {
                        if (transfer.Transfer_Time >= game.End_Time.Value)
                        {
                            issues.Add($"Transfer at {transfer.Transfer_Time:HH:mm} is after game end {game.End_Time:HH:mm}");
                        }
                    }
                }

                // Check 3: Transfer times must be ascending
                for (int i = 1; i < transfers.Count; i++)
                {
                    // The list is already sorted by time, so this check only fires for transfers
                    // that share the same time.
                    if (transfers[i].Transfer_Time <= transfers[i - 1].Transfer_Time)
                    {
                        issues.Add($"Transfer #{i + 1} time is not after previous transfer");
                    }
                }

                // Check 4: Check From/To consistency
                for (int i = 1; i < transfers.Count; i++)
                {
                    // Each transfer must leave from the table the previous transfer moved to.
                    if (transfers[i].From_Table != transfers[i - 1].To_Table)
                    {
                        issues.Add($"Transfer chain broken: Transfer #{i} From_Table ({transfers[i].From_Table}) != Transfer #{i - 1} To_Table ({transfers[i - 1].To_Table})");
                    }
                }

                // Check 5: Last transfer To_Table should match current Id_Table
                if (transfers.Count > 0)
                {
                    var lastTransfer = transfers.Last();
                    // The last transfer's destination must be the table the game is on now.
                    if (game.Id_Table != lastTransfer.To_Table)
                    {
                        issues.Add($"Current table ({game.Id_Table}) != Last transfer To_Table ({lastTransfer.To_Table})");
                    }
                }
            }

            return issues;
        }
    }
}
