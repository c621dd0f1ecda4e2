/*
 * Lets the user pick a discount event for one game order, save it to the database, and adjust the
 * table's automatic light-off timer to match. WindowLoaded fills the list from the currently valid
 * events, with a "no discount" entry placed first, and preselects the game's current event.
 * Confirm_Command saves the choice first. It then stops any timer left by a previous type 11
 * event. For a new type 11 event it either starts a countdown for the remaining minutes or, if
 * time has already run out, switches the light off and stops the table at once. The caller reads
 * IsConfirmed and Result_Event_Discount after the window closes.
 */
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Data.Entity;

namespace Lorrovan.ViewModels
{
    public class SelectEventForGameViewModels : BaseViewModels
    {
        private ObservableCollection<Event_Discounts> _List_Event_Discounts;
        private Event_Discounts _Selected_Event_Discount_Item;

        public ObservableCollection<Event_Discounts> List_Event_Discounts
        {
            get => _List_Event_Discounts;
            set
            {
                _List_Event_Discounts = value;
                OnPropertyChanged(nameof(List_Event_Discounts));
            }
        }

        public Event_Discounts Selected_Event_Discount_Item
        {
            get => _Selected_Event_Discount_Item;
            set
            {
                _Selected_Event_Discount_Item = value;
                OnPropertyChanged(nameof(Selected_Event_Discount_Item));
            }
        }

        /// <summary>
        /// Must be set before WindowLoaded runs and before confirming: preselection needs it, and
        /// Confirm_Command stays disabled while it is null or not positive.
        /// </summary>
        public int? Game_Order_Id { get; set; }
        /// <summary>
        /// Holds the chosen event after a successful confirm and null after cancel, for the code
        /// that opened the window.
        /// </summary>
        public Event_Discounts Result_Event_Discount { get; private set; }
        public bool IsConfirmed { get; private set; }
        /// <summary>
        /// May be null or closed; the immediate light-off write is then skipped, but the port is
        /// still passed to the timer and the auto-stop call.
        /// </summary>
        public SerialPort Serial_Port { get; set; }

        // Commands
        public ICommand WindowLoaded { get; set; }
        public ICommand Confirm_Command { get; set; }
        public ICommand Cancel_Command { get; set; }

        public SelectEventForGameViewModels()
        {
            // Each load rebuilds the list from the database, so reopening the window picks up
            // newly valid events.
            WindowLoaded = new RelayCommand<object>((p) => true, (p) =>
            {
                LoadEventDiscounts();
            });

            // Enabled only when an item is selected and the game order id is positive; the "no
            // discount" item (Id 0) counts as a valid selection.
            Confirm_Command = new RelayCommand<Window>((p) =>
            {
                if (Selected_Event_Discount_Item == null)
                    return false;

                if (Game_Order_Id == null || Game_Order_Id <= 0)
                    return false;

                return true;
            }, async (p) =>
            {
                try
                {
                    // Each confirm uses a new context; the same context is reused further down for
                    // the table lookup.
                    using (var carom = new BilliardsDatabaseEntities())
                    {
                        var gameOrder = carom.Game_Orders.FirstOrDefault(g => g.Id == Game_Order_Id);

                        if (gameOrder == null)
                        {
                            MessageBox.Show("Không tìm thấy game!", "Lỗi",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        //LƯU THÔNG TIN CŨ ĐỂ XỬ LÝ
                        int tableId = gameOrder.Id_Table ?? 0;
                        // The old event id is captured before it is overwritten so its type can
                        // still decide whether an old timer must be stopped.
                        int? oldEventId = gameOrder.Id_Event;

                        // Kiểm tra xem khuyến mãi cũ có phải Type 11 không
                        var oldEvent = oldEventId != null && oldEventId > 0
                            ? carom.Event_Discounts.FirstOrDefault(e => e.Id == oldEventId.Value)
                            : null;

                        // CẬP NHẬT DATABASE
                        gameOrder.Id_Event = Selected_Event_Discount_Item.Id == 0 ? (int?)null : Selected_Event_Discount_Item.Id;
                        // The save comes before any timer or serial work. If a later step throws,
                        // the catch below shows an error and the window stays open, but the new
                        // event is already stored. Choosing Id 0 stores null.
                        carom.SaveChanges();

                        // Message
                        string message = Selected_Event_Discount_Item.Id == 0
                            ? "✅ Đã hủy khuyến mãi cho game này"
                            : $"✅ Đã áp dụng khuyến mãi:\n{Selected_Event_Discount_Item.Event_Name}";

                        // DỪNG TIMER CŨ TRƯỚC ---
                        if (oldEvent != null && oldEvent.Event_Type == 11 && tableId > 0)
                        {
                            // Luôn luôn dừng timer cũ trước khi xử lý khuyến mãi mới
                            if (AutoLightOffManager.Instance.IsTimerRunning(tableId))
                            {
                                // Delay ngắn để đảm bảo timer dừng hoàn toàn
                                await Task.Delay(100);
                            }

                            // Break timer cũ
                            AutoLightOffManager.Instance.StopTimer(tableId);
                            // Reached only when the previous event was type 11 on a known table.
                            // Its timer is stopped, after a 100 ms wait if it is running, before
                            // any new timer starts, so switching between two type 11 events never
                            // leaves two timers on one table.
                            Debug.WriteLine($"[Event Type 11] ⏹️ Đã dừng timer cũ cho bàn {tableId}");
                        }

                        // ĐẢM BẢO KHÔNG CÓ TIMER MỚI nếu khuyến mãi bị HỦY
                        if (Selected_Event_Discount_Item.Id == 0)
                        {
                            // The cancel branch starts no new timer; the note about the stopped
                            // light-off timer is added only if the old event was type 11.
                            Debug.WriteLine($"[Event Cancel] ✅ Đã hủy khuyến mãi cho bàn {tableId}");
                            if (oldEvent != null && oldEvent.Event_Type == 11)
                            {
                                message += "\n\n⏹️ Đã dừng bộ đếm thời gian tắt đèn tự động";
                            }
                        }

                        // XỬ LÝ EVENT TYPE 11 MỚI ---
                        else if (Selected_Event_Discount_Item.Event_Type == 11 &&
                                 Selected_Event_Discount_Item.Discount_Product.HasValue)
                        {
                            // For type 11 events, Discount_Product is read as the total allowed
                            // playing time in minutes.
                            int totalMinutes = Selected_Event_Discount_Item.Discount_Product.Value;

                            // A game without a table (Id_Table null, so tableId 0) or a
                            // non-positive minute count gets no timer, only the log line at the
                            // end of this branch.
                            if (tableId > 0 && totalMinutes > 0)
                            {
                                // Lấy thời gian bắt đầu game
                                DateTime gameStartTime = gameOrder.Start_Time ?? PreciseClockService.Instance.CurrentTime.DateTime;
                                DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                                TimeSpan elapsed = now - gameStartTime;
                                // The cast truncates, so 45.9 elapsed minutes count as 45, which
                                // gives up to one extra minute of play.
                                int minutesElapsed = (int)elapsed.TotalMinutes;
                                // Example: totalMinutes 60, start 19:00, now 19:45 gives elapsed
                                // 45 and remaining 15; now 20:10 gives elapsed 70 and remaining
                                // -10, which takes the immediate branch.
                                int remainingMinutes = totalMinutes - minutesElapsed;

                                // Debug chi tiết
                                Debug.WriteLine("════════════════════════════════════════");
                                Debug.WriteLine($"[Event Type 11] Tính toán countdown:");
                                Debug.WriteLine($"  Table ID: {tableId}");
                                Debug.WriteLine($"  Event Name: {Selected_Event_Discount_Item.Event_Name}");
                                Debug.WriteLine($"  Tổng thời gian: {totalMinutes} phút");
                                Debug.WriteLine($"  Game Start: {gameStartTime:dd/MM/yyyy HH:mm:ss}");
                                Debug.WriteLine($"  Hiện tại: {now:dd/MM/yyyy HH:mm:ss}");
                                Debug.WriteLine($"  Đã chạy: {minutesElapsed} phút");
                                Debug.WriteLine($"  Còn lại: {remainingMinutes} phút");

                                // Zero counts as overdue, so a timer is never started with zero or
                                // negative minutes.
                                if (remainingMinutes <= 0)
                                {
                                    // TẮT ĐÈN NGAY NẾU ĐÃ QUÁ GIỜ
                                    Debug.WriteLine($"  ⚠️ ĐÃ QUÁ GIỜ {Math.Abs(remainingMinutes)} phút → Tắt đèn ngay!");
                                    Debug.WriteLine("════════════════════════════════════════");

                                    message += $"\n\n⚠️ Game đã chạy {minutesElapsed} phút (quá {totalMinutes} phút)\n";
                                    message += $"→ Đèn sẽ TỰ ĐỘNG TẮT NGAY!";

                                    // TẮT ĐÈN NGAY
                                    try
                                    {
                                        var table = carom.Tables.FirstOrDefault(t => t.Id == tableId);
                                        if (table != null && Serial_Port != null && Serial_Port.IsOpen)
                                        {
                                            // Writes the table's Table_Mac as one line to the
                                            // port; nothing is sent if the table row is missing or
                                            // the port is null or closed.
                                            Serial_Port.WriteLine(table.Table_Mac);
                                            Debug.WriteLine($"[Event Type 11] ✅ Đã gửi lệnh tắt đèn cho bàn {tableId}");
                                        }

                                        // Auto-stop timer nếu đã quá hạn
                                        if (HomePageMVVM2025.Instance != null)
                                        {
                                            // Errors from the write or the auto-stop are caught
                                            // and only logged, so the success message and the
                                            // refresh still follow.
                                            await HomePageMVVM2025.Instance.AutoStopTableAsync(tableId, Serial_Port);
                                            Debug.WriteLine($"[Event Type 11] ✅ Đã auto-stop bàn {tableId}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine($"[Event Type 11] ❌ Lỗi tắt đèn: {ex.Message}");
                                    }
                                }
                                else
                                {
                                    // ĐẾM NGƯỢC BÌNH THƯỜNG
                                    Debug.WriteLine($"  ✅ Bắt đầu timer với {remainingMinutes} phút còn lại");
                                    Debug.WriteLine("════════════════════════════════════════");

                                    // START TIMER
                                    AutoLightOffManager.Instance.StartTimer(tableId, remainingMinutes, Serial_Port);

                                    // MESSAGE VỚI THÔNG TIN CHI TIẾT
                                    message += $"\n\n⏰ Thông tin tự động tắt đèn:\n";
                                    // The timer was started with the remaining minutes, and the
                                    // shown off time is now plus remaining. Example: 19:45 + 15
                                    // gives 20:00:00.
                                    message += $"Tổng thời gian: {totalMinutes} phút\n";
                                    message += $"Đã chạy: {minutesElapsed} phút\n";
                                    message += $"Còn lại: {remainingMinutes} phút\n";
                                    message += $"→ Đèn sẽ tắt lúc: {now.AddMinutes(remainingMinutes):HH:mm:ss}";
                                }
                            }
                            else
                            {
                                Debug.WriteLine($"[Event Type 11] ⚠️ Không thể khởi tạo timer: TableId={tableId}, TotalMinutes={totalMinutes}");
                            }
                        }

                        // Runs for every confirm on a known table, whatever the event type, so the
                        // main page shows the new event.
                        if (tableId > 0 && HomePageMVVM2025.Instance != null)
                        {
                            HomePageMVVM2025.Instance.RefreshTableDatabase(tableId);
                        }

                        MessageBox.Show(message, "Thành công",
                            MessageBoxButton.OK, MessageBoxImage.Information);

                        // Results are set only after the message box is dismissed, just before
                        // closing the window passed as the command parameter.
                        IsConfirmed = true;
                        Result_Event_Discount = Selected_Event_Discount_Item;
                        p?.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one before the save, leaves IsConfirmed false and the
                    // window open so the user can retry or cancel.
                    MessageBox.Show($"Lỗi khi cập nhật: {ex.Message}", "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Debug.WriteLine($"[Confirm_Command] ❌ Exception: {ex.Message}\n{ex.StackTrace}");
                }
            });

            // Always enabled; clears the result so the caller sees no change.
            Cancel_Command = new RelayCommand<Window>((p) => true, (p) =>
            {
                IsConfirmed = false;
                Result_Event_Discount = null;
                p?.Close();
            });
        }


        /// <summary>
        /// Lists events whose date range contains the clock service's current time and whose
        /// Event_Active is null, newest created first.
        /// </summary>
        private void LoadEventDiscounts()
        {

            try
            {
                using (var carom = new BilliardsDatabaseEntities())
                {
                    var currentDate = PreciseClockService.Instance.CurrentTime.DateTime;
                    var query = carom.Event_Discounts
                        .Where(e => e.Start_Date <= currentDate &&
                                   e.End_Date >= currentDate &&
                                   e.Event_Active == null)
                        .OrderByDescending(e => e.Create_Date);

                    List_Event_Discounts = new ObservableCollection<Event_Discounts>(query.ToList());

                    // A placeholder that is never saved; its Id 0 is what Confirm_Command reads as
                    // "remove the event".
                    var noDiscountOption = new Event_Discounts
                    {
                        Id = 0,
                        Event_Name = "❌ Không áp dụng khuyến mãi",
                        Event_Type = 0,
                        Discount_Game = 0,
                        Discount_Product = 0,
                        Start_Date = DateTime.Today,
                        End_Date = DateTime.Today.AddYears(1)
                    };
                    List_Event_Discounts.Insert(0, noDiscountOption);
                    // Without a valid game order id, no item is preselected and Confirm_Command
                    // stays disabled.
                    if (Game_Order_Id != null && Game_Order_Id > 0)
                    {
                        var gameOrder = carom.Game_Orders.FirstOrDefault(g => g.Id == Game_Order_Id);
                        if (gameOrder != null && gameOrder.Id_Event != null)
                        {
                            // If the game's stored event is no longer in the filtered list, for
                            // example because its end date has passed, this yields null and the
                            // user must pick again.
                            Selected_Event_Discount_Item = List_Event_Discounts.FirstOrDefault(e => e.Id == gameOrder.Id_Event.Value);
                        }
                        else
                        {
                            Selected_Event_Discount_Item = noDiscountOption;
                        }
                    }

                }
            }


            catch (Exception ex)
            {
                // On failure, whatever list and selection existed before are left as they were.
                System.Windows.MessageBox.Show($"Lỗi khi load danh sách khuyến mãi: {ex.Message}", "Lỗi",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                
            }
        }
    }



}
