using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.Models
{
    /// <summary>
    /// Service for calculating game prices with transfer history support
    /// </summary>
    public partial class GamePriceCalculatorWithTransferHistory
    {
        /// <summary>
        /// Calculate final price considering transfer history
        /// </summary>
        public static int CalculateFinalPriceWithTransfers(int gameOrderId,
                                                          DateTime endTime,
                                                          int staff1,
                                                          int Id_Table_Type,
                                                          int Table_Price)
        {
            // This reads through a separate context, so changes made by the caller that are not
            // yet saved are not visible here.
            using (var context = new BilliardsDatabaseEntities())
            {
                var game = context.Game_Orders.FirstOrDefault(g => g.Id == gameOrderId);
                // A missing game prices at 0.
                if (game == null) return 0;

                // Lấy TẤT CẢ OrderGames theo Id_Game (bao gồm order khi chuyển bàn)
                var orderGames = context.Ouput_Orders
                    .Where(o => o.Id_Game == gameOrderId)
                    .OrderBy(o => o.Created_Date)
                    .ToList();

                // Lấy lịch sử chuyển bàn
                var transfers = context.Game_Transfer_History
                    .Where(t => t.Id_Orders == gameOrderId)
                    .OrderBy(t => t.Created_Date)
                    .ToList();

                // orderGames is loaded and passed along, but products do not enter the total.
                return CalculateWithTransferHistory(game, orderGames, transfers, endTime,
                    staff1, Id_Table_Type, Table_Price);
            }
        }

        /// <summary>
        /// Main calculation logic WITH transfer support
        /// </summary>
        private static int CalculateWithTransferHistory(Game_Orders game,
                                                        List<Ouput_Orders> orderGames,
                                                        List<Game_Transfer_History> transfers,
                                                        DateTime endTime,
                                                        int staff1,
                                                        int Id_Table_Type,
                                                        int Table_Price)
        {
            // LOẠI BỎ đếm giờ của nhân viên

            int finalPrice = CalculatePriceWithTransfers(
                game, orderGames, transfers, endTime);

            // Set on a row of this method's context, which is disposed without SaveChanges.
            game.Step_Game = 2;

            return finalPrice;
        }

        /// <summary>
        /// Calculate price using Cost_Hour + Cost_Time from transfer records
        /// - Mỗi transfer lưu: Id_Table (bàn bắt đầu giai đoạn ĐÓ), Created_Date (các chuyển), Cost_Hour, Cost_Time
        /// - transfers[i] = lúc kết thúc bàn trong transfers[i].Id_Table, giá = transfers[i].Cost_Hour + transfers[i].Cost_Time
        /// - Nếu CHƯA chuyển: endTime = thời điểm hiện tại (passedin)
        /// </summary>
        private static int CalculatePriceWithTransfers(Game_Orders game,
                                                       List<Ouput_Orders> orderGames,
                                                       List<Game_Transfer_History> transfers,
                                                       DateTime endTime)
        {
            // Example without transfers: 30 minutes at a Table_Last_Price of 1,000 gives 30,000.
            int totalPrice = 0;

            // With transfers, each span up to a transfer is priced from its record, and time after
            // the last one up to endTime is priced at Table_Last_Price.
            if (transfers == null || transfers.Count == 0)
            {
                // KHÔNG CHUYỂN BÀN: Tính từ khi bắt đầu game đến hiện tại
                int minutes = CalculateTotalMinutes(game.Start_Time.Value, endTime);
                totalPrice = minutes * game.Table_Last_Price.Value;
                Console.WriteLine($"[PRICE] No transfers: {minutes}min × {game.Table_Last_Price.Value} = {totalPrice:N0}đ");
            }
            else
            {
                // CÓ CHUYỂN BÀN: Tính theo từng giai đoạn qua các transfer
                DateTime startTime = game.Start_Time.Value;

                // Vòng lặp qua từng transfer (mỗi transfer = kết thúc 1 giai đoạn tại 1 bàn)
                for (int i = 0; i < transfers.Count; i++)
                {
                    // Transfers are in Created_Date order, so each segment starts where the
                    // previous one ended.
                    var currentTransfer = transfers[i];

                    // Created_Date là thời điểm transfer xảy ra = LÚC KẾT THÚC giai đoạn tại bàn đang lưu
                    var endTimeOfPreviousTable = currentTransfer.Created_Date;

                    // Tính thời gian tại bàn này (từ startTime đến endTimeOfPreviousTable)
                    int minutesAtPreviousTable = CalculateTotalMinutes(startTime, endTimeOfPreviousTable);
                    
                    // Lấy giá từ transfer record - ĐÂY LÀ GIÁ CỦA BÀN LƯU TRONG TRANSFER NÀY
                    int pricePerMinuteAtPreviousTable = currentTransfer.Cost_Hour ?? 0;
                    // Null Cost_Hour or Cost_Time counts as 0. Example: 20 min × 1,000 + 5,000 =
                    // 25,000.
                    int recordedPrice = currentTransfer.Cost_Time ?? 0;

                    // Công thức: (Số phút × Cost_Hour) + Cost_Time
                    int priceSegment = (minutesAtPreviousTable * pricePerMinuteAtPreviousTable) + recordedPrice;

                    Console.WriteLine($"[PRICE] Transfer {i + 1}:");
                    Console.WriteLine($"  - Lưu bàn: {currentTransfer.Id_Table}");
                    Console.WriteLine($"  - Giai đoạn: {startTime:HH:mm:ss} → {endTimeOfPreviousTable:HH:mm:ss}");
                    Console.WriteLine($"  - Thời gian: {minutesAtPreviousTable}min");
                    Console.WriteLine($"  - Giá/phút: {pricePerMinuteAtPreviousTable}đ (Cost_Hour)");
                    Console.WriteLine($"  - Cost_Time: {recordedPrice}đ");
                    Console.WriteLine($"  - Subtotal: {priceSegment:N0}đ");

                    totalPrice += priceSegment;

                    // Giai đoạn tiếp theo bắt đầu từ khi chuyển
                    startTime = endTimeOfPreviousTable;
                }

                // Giai đoạn cuối: từ lần chuyển cuối đến endTime tại bàn hiện tại
                int minutesAtCurrentTable = CalculateTotalMinutes(startTime, endTime);
                totalPrice += minutesAtCurrentTable * game.Table_Last_Price.Value;
            }

            return totalPrice;
        }
    }
}
