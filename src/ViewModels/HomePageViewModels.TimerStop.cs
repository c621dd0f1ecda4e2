/*
 * Starts or ends the per-minute play clock and price display for one billiards table, working
 * against the database through BilliardsDatabaseEntities and against the table's tile in
 * List_Table_Item. Both paths first reset the tile's blink, background and button states, then
 * load the table's open game order, its table record and the club info. When a matching event
 * registration with Id_Event 1 exists, that value is cleared, a starting price is picked from
 * today's time-window prices, and a one-minute DispatcherTimer tagged with the table id is added
 * to List_Timer to refresh elapsed time and price. Otherwise the tagged timer is stopped and
 * removed, the order gets its end time, and a game of three counted minutes or less with no unpaid
 * output orders is deleted, after which the tile falls back to the table's newest unsettled order.
 * Exceptions are caught and ignored, so a failure ends the method with no message.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
	public partial class HomePageViewModels : BaseViewModels
    {
        #region Method
        /// <summary>
        /// Id_Table must match an item in List_Table_Item; if none matches, the first property
        /// access outside the inner try throws and the outer catch exits before anything is saved.
        /// </summary>
        private void Start_Stop_Table_Timer_Stop(int Id_Table, bool Type)
        {
            // Catches everything from the lookups, queries and SaveChanges calls; for instance
            // SingleOrDefault throwing on two open orders for the table ends the method silently.
            try
            {
                // One context serves this call; the timer created below opens its own context on
                // each tick because this one is disposed when the method returns.
                using (var _DBContext = new BilliardsDatabaseEntities())
                {
                    int Price_Game = 0;
                    Cus_Table_Home Table_Item = List_Table_Item.Where(c => c.Id == Id_Table).SingleOrDefault();


                    // Stopping the blink and restoring the color sit in their own try, so a
                    // missing Blink or a Cus_Background string that BrushConverter cannot parse
                    // does not stop the rest of the method.
                    try
                    {
                        Table_Item.Blink.Stop();
                        // A tile-specific background wins; a null or empty value falls back to the
                        // fixed default color.
                        if (!string.IsNullOrEmpty(Table_Item.Cus_Background))
                        {
                            Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(Table_Item.Cus_Background);
                        }
                        else
                        {
                            Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // These button states are set for both branches, before the database is read;
                    // pause is only made available for tables whose Active is 1.
                    Table_Item.Start_Disabled = true;
                    Table_Item.Stop_Disabled = false;
                    if (Table_Item.Active == 1)
                    {
                        Table_Item.Pause_Disabled = false;
                        Table_Item.Pause_Opacity = 0.3f;
                    }
                    Table_Item.Start_Opacity = 1f;
                    Table_Item.Stop_Opacity = 0.3f;

                    // The open order is the one with no End_Time; SingleOrDefault throws if the
                    // table has two, and a null result makes the Check_Table_Start.Id access below
                    // throw, both ending in the outer catch.
                    var Check_Table_Start = _DBContext.Game_Orders.SingleOrDefault(c => c.End_Time == null && c.Id_Table == Id_Table);
                    var Check_Price_Table = _DBContext.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    var Check_Club_Infor = _DBContext.Club_Info.SingleOrDefault();
                    // Price_Unit is the fallback whenever no time-window price applies; the cast
                    // throws if Table_Price is null.
                    int Price_Unit = (int)Check_Price_Table.Table_Price;
                  
                    int Counter = 1;
                    // The registration is looked up by Id_Customer equal to the game order's Id,
                    // and only Id_Event 1 takes the start path; the value is reset to 0 and saved
                    // at once, so a repeat call for the same order finds the row but takes the
                    // stop path.
                    var Check_Payment_Vip = _DBContext.Event_Register.Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault();
                    if (Check_Payment_Vip != null && Check_Payment_Vip.Id_Event == 1)
                    {
                        Check_Payment_Vip.Id_Event = 0;
                        _DBContext.SaveChanges();
                        // Shows the minutes already counted on the order, e.g. 75 becomes "01:15";
                        // hh is only the hours component, so the text wraps after 23 hours.
                        Table_Item.Table_Timer = TimeSpan.FromMinutes((int)Check_Table_Start.Count_Minutes).ToString(@"hh\:mm");
                        int currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);


                        // Candidate prices are matched by table type, with Apply_Days tested by
                        // substring containment of the day number text from
                        // ConvertDayOfWeekToCustomNumber; unlike the per-minute query, this one
                        // does not filter on the club.
                        var Check_Table_Detail = new ObservableCollection<Table_Detail_Prices>(
                                                    _DBContext.Table_Detail_Prices.Where(c =>
                                                                        c.Id_Table == Check_Price_Table.Id_Table_Type &&
                                                                        c.Apply_Days.Contains(currentDay.ToString())
                                                    ));

                        // Xu ly truong hop khong chon ap dung
                        if (Check_Table_Detail.Count == 0)
                        {
                            Table_Item.Table_Game_Money = Price_Unit;
                            Price_Game = Price_Unit;
                        }
                        else
                        {
                            // Truong hop chon ap dung
                            bool Event_Continue = false;
                            // The first row whose window contains the current time wins, so
                            // overlapping windows resolve in the order the query returns them.
                            foreach (var c in Check_Table_Detail)
                            {
                                // Lấy Ngày và giờ hiện tại
                                var currentTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                // Start_Time and End_Time only contribute their time of day; their
                                // dates are replaced by today's.
                                var start = c.Start_Time.TimeOfDay;
                                var end = c.End_Time.TimeOfDay;

                                var startTime = currentTime.Date.Add(start);
                                var endTime = currentTime.Date.Add(end);

                                // A negative interval means the window crosses midnight. For
                                // 23:20–01:00 at 00:30, start is today 23:20 and end today 01:00;
                                // since 00:30 is before start, start moves to yesterday 23:20 and
                                // the window then holds 00:30. At 23:40 the end moves to tomorrow
                                // 01:00 instead.
                                var intervalTime = endTime - startTime;
                                //20:20 - 23:00 => giờ kết thúc lớn hơn nhưng cùng 1 ngày
                                //23:20 - 01:00 giớ bắt đầu lớn hơn nhưng khác ngày
                                if (intervalTime.TotalHours<0)
                                {
                                    if (currentTime >= startTime)
                                    {
                                        // end phải qua ngày hôm sau
                                        endTime = endTime.AddDays(1);
                                    }
                                    else
                                    {
                                        // start phải thuộc về hôm trước
                                        startTime = startTime.AddDays(-1);
                                    }
                                }
                          
                                // Both ends are inclusive, so a time exactly at the end of one
                                // window and the start of the next matches whichever row comes
                                // first.
                                if (currentTime >= startTime && currentTime <= endTime)
                                {
                                    Table_Item.Table_Game_Money = c.Price;
                                    Price_Game = c.Price;
                                    Event_Continue= true;
                                    break;
                                }
                            }
                            // No window contained the current time, so the table's own price is
                            // shown.
                            if (!Event_Continue)
                            {
                                Table_Item.Table_Game_Money = Price_Unit;
                                Price_Game = Price_Unit;
                                Event_Continue = false;
                            }
                        }


                        // The started color is shown right away, before the first tick arrives a
                        // minute later.
                        Table_Item.Text_Foreground = Started_Foreground;
                        Counter = (int)Check_Table_Start.Count_Minutes;
                       // Captured once here and reused by every tick: the newest order of the
                       // table, by Created_Date, that is either still open or ended but unpaid.
                       var _Check_Game_Order = _DBContext.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table== Id_Table)
                                                     .OrderByDescending(c=>c.Created_Date).FirstOrDefault();
                        // Ticks every minute on the application's dispatcher, so the closure can
                        // touch Table_Item directly; the first tick comes one minute after Start.
                        // The closure keeps Table_Item, Check_Table_Start, Check_Price_Table,
                        // Check_Club_Infor and Price_Unit from this call.
                        DispatcherTimer DispatcherTimer_Main = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, delegate
                        {
                            // A fresh context on each tick, since the outer one is disposed by the
                            // time the timer fires.
                            using (var _Timer_DBContext = new BilliardsDatabaseEntities())
                            {
                            // Event Multi SQL
                            var _Check_Game_Balls_SQL = _Timer_DBContext.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).OrderByDescending(c => c.Id).ToList();
                            var _Check_Game_Balls = _Check_Game_Order;
                            // The tick does nothing unless the captured order is still among the
                            // table's open orders; the timer itself keeps running until the stop
                            // path removes it.
                            if (!_Check_Game_Balls_SQL.Any(c => _Check_Game_Balls != null && c.Id == _Check_Game_Balls.Id))
                            {
                              return;
                            }

                            // Hàm tính giờ chơi theo datetime
                            if (_Check_Game_Balls !=null)
                            {
                                // Counts unpaid output orders on the game; zero selects the
                                // live-clock path, anything else the path that takes its end from
                                // the newest output order's payment date.
                                var mmp = _Timer_DBContext.Ouput_Orders.Where(c => c.Paid_Date == null && c.Id_Game == Check_Table_Start.Id).OrderByDescending(c => c.Created_Date).Count();
                                // Nếu ko mua nước => cho chạy chức năng này
                                if(mmp == 0)
                                {
                                    // Elapsed time runs to End_Time when set, else to now;
                                    // Convert.ToInt32 rounds to the nearest minute, so 59.6
                                    // minutes becomes 60.
                                    TimeSpan span = (TimeSpan)((_Check_Game_Balls.End_Time ?? PreciseClockService.Instance.CurrentTime.DateTime) - _Check_Game_Balls.Start_Time.Value);
                                    int valorzado = Convert.ToInt32(span.TotalMinutes);

                                    int Current_DayOfWeek_Int = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                                    string Current_DayOfWeek_Text = Current_DayOfWeek_Int.ToString();

                                    // Get List Table_Detail_Prices Table Start
                                    List<Table_Detail_Prices> _All_Table_Detail_Prices = _Timer_DBContext.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                                                                                                          && c.Apply_Days.Contains(Current_DayOfWeek_Text)
                                                                                                                          && c.Club_Id == Check_Club_Infor.Club_Id).ToList();
                                    if(_All_Table_Detail_Prices.Count == 0)
                                    {
                                        Price_Game = Price_Unit;
                                    }
                                    else
                                    {
                                        // Có áp dụng
                                        bool Ok_Price = false;
                                        foreach (var item in _All_Table_Detail_Prices)
                                        {
                                            // Lấy Ngày và giờ hiện tại
                                            var current = PreciseClockService.Instance.CurrentTime.DateTime;

                                            var start = item.Start_Time.TimeOfDay;
                                            var end = item.End_Time.TimeOfDay;

                                            // Same midnight roll-over as in the starting price
                                            // lookup, applied to this club's rows for today.
                                            var startTime = current.Date.Add(start);
                                            var endTime = current.Date.Add(end);

                                            // Nếu start > end (tức là vượt qua nửa đêm)
                                            if (endTime < startTime)
                                            {
                                                // Kiểm tra current đang thuộc lúc 23:00 (trước nửa đêm)
                                                // hay sau nửa đêm (tức current < start)
                                                if (current >= startTime)
                                                {
                                                    // end phải qua ngày hôm sau
                                                    endTime = endTime.AddDays(1);
                                                }
                                                else
                                                {
                                                    // start phải thuộc về hôm trước
                                                    startTime = startTime.AddDays(-1);
                                                }
                                            }
                                            // Windows are only matched once at least one minute
                                            // has been counted; at zero minutes no row matches and
                                            // the unit price is shown.
                                            if (valorzado >= 1)
                                            {
                                                if (current >= startTime && current <= endTime)
                                                {
                                                    Table_Item.Table_Game_Money = item.Price;
                                                    Price_Game = item.Price;
                                                    Ok_Price = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (!Ok_Price)
                                        {
                                            Table_Item.Table_Game_Money = Price_Unit;
                                            Price_Game = Price_Unit;
                                            Ok_Price = false;
                                        }
                                    }

                                    // Timer text comes from the rounded minutes, e.g. 125 becomes
                                    // "02:05".
                                    Table_Item.Table_Timer = TimeSpan.FromMinutes(valorzado).ToString(@"hh\:mm");

                                    if (Table_Item.Text_Foreground != Started_Foreground)
                                    {
                                        Table_Item.Text_Foreground = Started_Foreground;
                                    }
                                }
                                else
                                {
                                    // Takes the newest output order of the game regardless of
                                    // payment; First cannot fail here because the count above
                                    // found at least one unpaid row.
                                    var mms = _Timer_DBContext.Ouput_Orders.Where(c =>c.Id_Game == Check_Table_Start.Id).OrderByDescending(c => c.Created_Date).First();
                                    var opl = mms;
                                    // Its Paid_Date becomes the end of play, so a null Paid_Date
                                    // leaves the clock running to now; no SaveChanges follows, so
                                    // this value only feeds the span below.
                                    _Check_Game_Balls.End_Time = mms.Paid_Date;

                                    TimeSpan span = (TimeSpan)((_Check_Game_Balls.End_Time ?? PreciseClockService.Instance.CurrentTime.DateTime) - _Check_Game_Balls.Start_Time.Value);
                                    int valorzado = Convert.ToInt32(span.TotalMinutes);

                                    int Current_DayOfWeek_Int = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                                    string Current_DayOfWeek_Text = Current_DayOfWeek_Int.ToString();

                                    // Get List Table_Detail_Prices Table Start
                                    List<Table_Detail_Prices> _All_Table_Detail_Prices = _Timer_DBContext.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                                                                                                          && c.Apply_Days.Contains(Current_DayOfWeek_Text)
                                                                                                                          && c.Club_Id == Check_Club_Infor.Club_Id).ToList();
                                    if (_All_Table_Detail_Prices.Count == 0)
                                    {
                                        Price_Game = opl.Price_Game.Value;
                                    }
                                    else
                                    {
                                        // Có áp dụng
                                        bool Ok_Price = false;
                                        foreach (var item in _All_Table_Detail_Prices)
                                        {
                                            // Lấy Ngày và giờ hiện tại
                                            var current = PreciseClockService.Instance.CurrentTime.DateTime;

                                            var start = item.Start_Time.TimeOfDay;
                                            var end = item.End_Time.TimeOfDay;
                                            var startTime = current.Date.Add(start);
                                            var endTime = current.Date.Add(end);

                                            // Nếu start > end (tức là vượt qua nửa đêm)
                                            if (endTime < startTime)
                                            {
                                                // Kiểm tra current đang thuộc lúc 23:00 (trước nửa đêm)
                                                // hay sau nửa đêm (tức current < start)
                                                if (current >= startTime)
                                                {
                                                    // end phải qua ngày hôm sau
                                                    endTime = endTime.AddDays(1);
                                                }
                                                else
                                                {
                                                    // start phải thuộc về hôm trước
                                                    startTime = startTime.AddDays(-1);
                                                }
                                            }
                                            // As in the other branch, a window only matches once
                                            // at least one minute has been counted.
                                            if (valorzado >= 1)
                                            {
                                                if (current >= startTime && current <= endTime)
                                                {
                                                    Table_Item.Table_Game_Money = item.Price;
                                                    Price_Game = item.Price;
                                                    Ok_Price = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (!Ok_Price)
                                        {
                                            Table_Item.Table_Game_Money = Price_Unit;
                                            Price_Game = Price_Unit;
                                            Ok_Price = false;
                                        }
                                    }

                                    // Same hh:mm text as the live-clock branch, measured to the
                                    // payment date when there is one.
                                    Table_Item.Table_Timer = TimeSpan.FromMinutes(valorzado).ToString(@"hh\:mm");
                                }
                            }
                            else
                            {
                                // Budder Load Time here
                                Table_Item.Table_Timer = "00:00";
                                Table_Item.Table_Game_Money = 0;
                                Table_Item.Text_Foreground = Default_Foreground;
                            }
                            }
                        }, Application.Current.Dispatcher);
                        DispatcherTimer_Main.Start();
                        DispatcherTimer_Main.Tag = Id_Table;

                        // List_Timer keeps the timer so the stop path can find it later by its
                        // Tag, compared as text with the table id.
                        List_Timer.Add(DispatcherTimer_Main);
                    }
                    else
                    {
                        try
                        {
                            // SingleOrDefault throws on duplicate tags for one table and a timer
                            // with no Tag throws on ToString; the catch then skips stopping, and
                            // the rest of the stop path still runs.
                            var Stop_Timer = List_Timer.Where(p => p.Tag.ToString() == Id_Table.ToString()).SingleOrDefault();
                            if (Stop_Timer != null)
                            {
                                Stop_Timer.Stop();
                                List_Timer.Remove(Stop_Timer);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        Table_Item.Text_Foreground = Ended_Foreground;
                        // The order is tracked by this context, so the end time set here is
                        // written by the SaveChanges calls below.
                        Check_Table_Start.End_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                        // The decision uses the stored Count_Minutes, not the time just elapsed;
                        // Convert.ToInt32 turns a null value into 0.
                        int Get_Min = Convert.ToInt32(Check_Table_Start.Count_Minutes);
                        // Games of three counted minutes or fewer are dropped when no unpaid
                        // output order is attached; e.g. Count_Minutes 2 with no such order
                        // deletes the row, while 5 keeps it.
                        if (Get_Min <= 3)
                        {
                            
                                // Check Nếu đã có mua nước rồi => lưu như bình thường
                                var mkm = _DBContext.Ouput_Orders.Where(c => c.Paid_Date == null && c.Id_Game==Check_Table_Start.Id).OrderByDescending(c => c.Created_Date).ToList();
                                // Nếu ko có thì sẽ xóa đi đoạn game này
                                if (mkm.Count() <= 0)
                                {
                                    // Xoa
                                    _DBContext.Game_Orders.Remove(Check_Table_Start);
                                    _DBContext.Entry(Check_Table_Start).State = System.Data.Entity.EntityState.Deleted;
                                    _DBContext.SaveChanges();

                                    // After the deletion, the tile shows the table's newest
                                    // remaining order that is open or unpaid, or resets to zero if
                                    // there is none.
                                    var lnn = _DBContext.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == Id_Table)
                                                     .OrderByDescending(c => c.Created_Date).ToList();
                                    if (lnn.Count() > 0)
                                    {
                                            var Check_Game_Order = lnn.First();
                                            // Only an ended but unpaid order changes the tile
                                            // here; an open one leaves the tile as set earlier in
                                            // this call.
                                            if (Check_Game_Order.End_Time != null && Check_Game_Order.Paid_Date == null)
                                            {
                                                DateTime current_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                                                current_Time = current_Time.Date;
                                                current_Time = current_Time.Add(Check_Game_Order.End_Time.Value.TimeOfDay);
                                                TimeSpan tr = TimeSpan.FromDays(23);

                                                // Xử lý giờ
                                                TimeSpan span = (TimeSpan)(Check_Game_Order.End_Time.Value - Check_Game_Order.Start_Time.Value);
                                                // Whole minutes between start and end, truncated by
                                                // the cast.
                                                int valorzado = (int)span.TotalMinutes;

                                                // Negative when End_Time is earlier than Start_Time;
                                                // the text is then built from yesterday's date at
                                                // the end time of day, plus tr, minus the start,
                                                // formatted as hh:mm.
                                                if (valorzado < 0)
                                                {
                                                    valorzado += 24 * 60;
                                                    Table_Item.Table_Timer = (current_Time).Add(tr)
                                                           .Subtract((Check_Game_Order.Start_Time.Value))
                                                                        .ToString(@"hh\:mm");
                                                }
                                                else
                                                {

                                                    TimeSpan all = TimeSpan.FromMinutes(valorzado);
                                                    // Formats total hours, so unlike hh it keeps
                                                    // counting past a day: 1500 minutes shows "25:00".
                                                    Table_Item.Table_Timer = string.Format("{0:00}:{1:00}", (int)all.TotalHours, all.Minutes);
                                                }
                                                // The cast throws if Price_Game is null, which the
                                                // outer catch absorbs.
                                                Table_Item.Table_Game_Money = (int)Check_Game_Order.Price_Game;
                                                Table_Item.Text_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
                                                if (Check_Game_Order.End_Time!=null && Check_Game_Order.Paid_Date == null)
                                                {
                                                    Table_Item.Text_Foreground = Ended_Foreground;
                                                }
                                            }
                                        
                                    }
                                    else
                                    {
                                        // No open or unpaid order is left, so the tile returns to
                                        // zero time, zero money and the default color.
                                        Table_Item.Table_Timer = "00:00";
                                        Table_Item.Table_Game_Money = 0;
                                        Table_Item.Text_Foreground = Default_Foreground;
                                    }
                                }
                                else
                                    _DBContext.SaveChanges();                           
                        }

                        // Marks the order modified and saves, which writes the End_Time set above
                        // when the order was kept; a game over three counted minutes is only saved
                        // here.
                        _DBContext.Entry(Check_Table_Start).State = System.Data.Entity.EntityState.Modified;
                        _DBContext.SaveChanges();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        internal void processData()
        {
        }
        #endregion
    }
}
