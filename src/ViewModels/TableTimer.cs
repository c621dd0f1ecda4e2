/*
 * Tracks how long a billiard table has been in play and writes billing progress to the database
 * while the table is open. Start or Restore begins a one-minute DispatcherTimer, and each tick
 * adds the real time since the last tick to ElapsedTime, raises ElapsedTimeUpdated, adds the price
 * for the current time of day to the table's open game order and updates its minute count. Pause,
 * Continue and Stop share _lastTickTime and _pauseStartTime so that time spent paused is not
 * counted. Restore resumes an open game, charging the minutes since its last recorded update in a
 * single step.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public class TableTimer : BaseViewModels
    {
        /// <summary>
        /// Backing field for ElapsedTime; the setter on the property raises the change
        /// notification.
        /// </summary>
        public TimeSpan _ElapsedTime;
        DispatcherTimer _timer;
        /// <summary>
        /// Clock reading at the last tick or resume, used to measure each tick's real interval
        /// rather than assuming exactly one minute.
        /// </summary>
        private DateTime _lastTickTime;
        private TimeSpan _totalPausedDuration = TimeSpan.Zero;
        public int Id_Table { get; set; }
        public int MinuteThreshold { get; set; }
        public bool IsRunning { get; set; } = false;
        public bool IsPaused { get; set; } = false;
        /// <summary>
        /// Set by Pause and cleared by Continue or Stop once its span has been added to
        /// TotalPausedDuration.
        /// </summary>
        public DateTime? _pauseStartTime { get; set; }
        public TimeSpan TotalPausedDuration
        {
            get => _totalPausedDuration;
            private set
            {
                _totalPausedDuration = value;
                OnPropertyChanged(nameof(TotalPausedDuration));
            }
        }
        // Thời gian bắt đầu
        public DateTime? StartTime { get; private set; }
        // Thời gian đã chơi
        public TimeSpan ElapsedTime
        {
            get => _ElapsedTime;
            set
            {
                _ElapsedTime = value;
                OnPropertyChanged(nameof(ElapsedTime));
            }
        }
        public event Action<TimeSpan> ElapsedTimeUpdated;
        public TableTimer(int nId_Table)
        {
            Id_Table = nId_Table;
            ElapsedTime = TimeSpan.Zero;

            // The timer is created once per instance, ticks every minute, and carries the table id
            // in its Tag.
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Tag = nId_Table;
                _timer.Interval = TimeSpan.FromMinutes(1);
                _timer.Tick += Timer_Tick; // đăng ký sự kiện Tick
            }
        }
        public int CalculateTotalMinutes(DateTime start, DateTime end)
        {
            int totalMinutes = 0;
            // The cast to int drops any fractional minute left after both ends pass through
            // TrimSecondsDateTime.
            totalMinutes = (int)(BillPrintingHelpers.TrimSecondsDateTime(end) - BillPrintingHelpers.TrimSecondsDateTime(start)).TotalMinutes;
            return totalMinutes;
        }
        public int CalculateAmountAfterStop(DateTime start, DateTime end, int typeTable, int defaultPrice)
        {
            // Loads every price row for this table type with no day filter and leaves the interval
            // pricing to PriceCalculator.
            var List_Prices = new List<Table_Detail_Prices>(Models.DataProvider.Ins.Data.Table_Detail_Prices.Where(c => c.Id_Table == typeTable));
            int totalPrice = PriceCalculator.CalculateAmountAfterStop(start, end, typeTable, defaultPrice, List_Prices);
            return totalPrice;
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            // The timer keeps ticking while paused, and those ticks do nothing here.
            if (IsRunning && !IsPaused)
            {
                var nowTime = PreciseClockService.Instance.CurrentTime.DateTime;
                var dt = nowTime - _lastTickTime;
                // Updating before adding means the next tick measures only from this one, so
                // intervals are never counted twice.
                _lastTickTime = nowTime; // cập nhật
                ElapsedTime += dt;
                ElapsedTimeUpdated?.Invoke(ElapsedTime);
                try
                {
                    using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                    {
                        var Current_Data = db.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();

                        if (Current_Data != null)
                        {
                            var nowtime = nowTime.TimeOfDay;
                            // The price for the current time of day is added once per tick, so a
                            // game accumulates one price per minute of play.
                            var price = GetPriceAt(nowtime, Current_Data.Id_Table_Type.Value, Current_Data.Table_Price.Value);
                            var CurrentGame = db.Game_Orders.Where(c => c.Id_Table == Id_Table && c.End_Time == null).SingleOrDefault();
                            if (CurrentGame != null)
                            {
                                CurrentGame.Price_Game += price;
                                CurrentGame.Count_Minutes = CalculateTotalMinutes((DateTime)CurrentGame.Start_Time, nowTime);
                                // Created_Date is used as the time of the last charge, which
                                // Restore later reads to bill any minutes missed since then.
                                CurrentGame.Created_Date = nowTime;
                            }
                            db.SaveChanges();
                        }
                    }
                }
                catch
                {

                }
            }
        }
        public int GetPriceAt(TimeSpan time, int tableType, int defaultPrice)
        {
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {
                // Monday becomes 2 and Sunday becomes 8, matching the day numbers stored in
                // Apply_Days.
                int current_Day = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DayOfWeek);

                // Apply_Days is matched as a substring, so the day 8 matches a value such as
                // "2,3,8".
                var List_Prices = new List<Table_Detail_Prices>(Models.DataProvider.Ins.Data.Table_Detail_Prices.Where(c => c.Id_Table == tableType && c.Apply_Days.Contains(current_Day.ToString())));
                var nowtime = PreciseClockService.Instance.CurrentTime.TimeOfDay;
                // The first matching row wins, so when rows overlap, their order decides the
                // price.
                foreach (var r in List_Prices)
                {
                    // Bỏ qua đoạn [x,x]
                    if (r.Start_Time == r.End_Time) continue;

                    // A row such as 08:00–17:00 matches a half-open range; otherwise, such as
                    // 22:00–02:00, it matches 23:30 or 01:00 because the range wraps past
                    // midnight.
                    if (r.Start_Time < r.End_Time)
                    {
                        // Đoạn bình thường
                        if (nowtime >= r.Start_Time.TimeOfDay && nowtime < r.End_Time.TimeOfDay)
                            return r.Price;
                    }
                    else
                    {
                        // Đoạn qua ngày
                        if (nowtime >= r.Start_Time.TimeOfDay || nowtime < r.End_Time.TimeOfDay)
                            return r.Price;
                    }

                }
                return defaultPrice; // không khớp đoạn nào thì trả giá mặc định
            }
        }
        public int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }
        public void Start()
        {
            if (!IsRunning)
            {
                StartTime = PreciseClockService.Instance.CurrentTime.DateTime;
                // Starting at one minute means the first minute is counted immediately; the first
                // tick then makes it about two.
                ElapsedTime = TimeSpan.FromMinutes(1);
                IsRunning = true;
                IsPaused = false;
                _lastTickTime = PreciseClockService.Instance.CurrentTime.DateTime;
                // Calling Start again after Stop reuses the same timer instance.
                if (!_timer.IsEnabled) _timer.Start();
                ElapsedTimeUpdated?.Invoke(ElapsedTime);
            }
        }
        public void Continue()
        {
            if (IsRunning && IsPaused)
            {
                if (_pauseStartTime != null)
                {
                    // The paused span is added before clearing the start mark, so each pause is
                    // counted once.
                    TotalPausedDuration += PreciseClockService.Instance.CurrentTime.DateTime - (DateTime)_pauseStartTime;
                    _pauseStartTime = null;
                }
                IsPaused = false;
                // Resetting the tick reference stops the paused span from being added to
                // ElapsedTime on the next tick.
                _lastTickTime = PreciseClockService.Instance.CurrentTime.DateTime;
            }
        }
        public void Pause()
        {
            if (IsRunning && !IsPaused)
            {
                IsPaused = true;
                _pauseStartTime = PreciseClockService.Instance.CurrentTime.DateTime;
            }
        }
        public void Restore(DateTime startTime)
        {
            StartTime = startTime;
            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            // Despite the name, this is one minute after now, so the elapsed time counts the
            // current minute as in Start.
            var nowMinus1 = now.AddMinutes(1);
            TimeSpan temp; // những trường hợp restore cùng phút (không làm tròn kì quái)
            if (StartTime != null)
                temp = nowMinus1 - (DateTime)StartTime;
            else
                temp = TimeSpan.Zero;

            // A restore within the same minute as the start still shows at least one minute, for
            // example a start at 10:00 with now 10:20 gives 21 minutes.
            if (temp.TotalMinutes < 1) ElapsedTime = TimeSpan.FromMinutes(1);
            else ElapsedTime = temp;
            IsRunning = true;
            IsPaused = false;
            _lastTickTime = now;
            if (!_timer.IsEnabled) _timer.Start();
            ElapsedTimeUpdated?.Invoke(ElapsedTime);
            try
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    var CurrentTable = db.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();

                    if (CurrentTable != null)
                    {
                        var Current_Game = db.Game_Orders.Where(c => c.Id_Table == Id_Table && c.End_Time == null).SingleOrDefault();
                        if (Current_Game != null)
                        {
                            // Tìm sự kiện
                            var eventt = db.Event_Register.Where(c => c.Id_Customer == Current_Game.Id).SingleOrDefault();
                            // Minutes since the last charge, which this restore must bill in a
                            // single step.
                            int timeEslapsed = CalculateTotalMinutes((DateTime)Current_Game.Created_Date, now);
                            if (eventt != null)
                            {
                                // Tính giá khi có sự kiện
                                if (eventt.Id_Event == 0)
                                {
                                    Current_Game.Count_Minutes += timeEslapsed;
                                    if (timeEslapsed != 0)
                                    {
                                        var newPrice = CalculateAmountAfterStop((DateTime)Current_Game.Created_Date, now, CurrentTable.Id_Table_Type.Value, CurrentTable.Table_Price.Value);
                                        Current_Game.Price_Game += newPrice;
                                    }
                                    // In this branch the last-charge time moves to now even when
                                    // no minutes were billed.
                                    Current_Game.Created_Date = now;
                                }
                            }
                            else
                            {
                                Current_Game.Count_Minutes += timeEslapsed;
                                if (timeEslapsed != 0)
                                {
                                    var newPrice = CalculateAmountAfterStop((DateTime)Current_Game.Created_Date, now, CurrentTable.Id_Table_Type.Value, CurrentTable.Table_Price.Value);
                                    Current_Game.Price_Game += newPrice;
                                    // Without an event, Created_Date moves only when minutes were
                                    // actually charged.
                                    Current_Game.Created_Date = now;
                                }
                            }
                            db.SaveChanges();
                        }
                    }
                }
            }
            catch
            {

            }
        }
        public void Stop()
        {
            // An open pause is closed into TotalPausedDuration before stopping; ElapsedTime keeps
            // its last value.
            if (IsPaused && _pauseStartTime != null)
            {
                TotalPausedDuration += PreciseClockService.Instance.CurrentTime.DateTime - (DateTime)_pauseStartTime;
                _pauseStartTime = null;
            }
            IsRunning = false;
            IsPaused = false;
            _timer.Stop();
        }
    }
}
