/*
 * Starts, resumes or stops the billiard-table session tied to the clicked button, keeping the
 * on-screen table tile, the Game_Orders rows, the per-table minute timers and two serial ports in
 * step. The button's Tag gives the table id and its Content the staff id. The database decides the
 * branch: with no open order a new one is priced, saved and timed; with an open order and a
 * register row whose Id_Event is 1 the session resumes; otherwise the open order is ended. Timers
 * are shared through the static List_Timer and List_Counter_Paused_Timmer lists and are found
 * again by their Tag, which holds the table id.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        /// <summary>
        /// Declared async void, so any exception that escapes is not returned to the caller. The
        /// single await at the end of the resume branch does not block; the Thread.Sleep calls do
        /// block the thread running this method.
        /// </summary>
        public async void StartTable(Button p)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Both ids start at 0. They are then filled from the button: the Tag must convert
                // to an int, and a Content value that does not convert leaves the staff id at
                // 1000.
                int newid_staff = 0;
                int newid_table = 0;
                newid_table = Convert.ToInt32(p.Tag);
                newid_staff = 1000;
                try
                {
                    newid_staff = Convert.ToInt32(p.Content);
                }
                catch (Exception)
                {
                    newid_staff = 1000;
                }
                // A new LoginWindow is created only to read its DataContext view model. Id_Sale is
                // used when it is set, and Id_Login otherwise.
                LoginWindow login_form = new LoginWindow();
                LoginWindowViewModels LoginWindowViewModels = (login_form.DataContext as LoginWindowViewModels);
                var currentID = LoginWindowViewModels.Id_Sale == null ? LoginWindowViewModels.Id_Login.ToString() : LoginWindowViewModels.Id_Sale.ToString();
                // 1000 and 0 both mean no staff id came from the button, so the order is charged
                // to the current login instead.
                if (newid_staff == 1000 || newid_staff == 0)
                {
                    newid_staff = Convert.ToInt32(currentID);
                }
                // Set to true only when the static fallback list supplied the tile. When it is
                // true, the recovery step in the outer catch is skipped.
                var allow_click_forward = false;
                try
                {
                    Cus_Table_Home Table_Item;
                    // SingleOrDefault throws when two tiles share the id, and the lookup also
                    // throws if List_Table_Item is unavailable. Either case falls through to the
                    // static copy of the list.
                    try
                    {
                        Table_Item = List_Table_Item.Where(c => c.Id == newid_table).SingleOrDefault();
                    }
                    catch (Exception)
                    {
                        Table_Item = HomePageViewModels.List_Table_Static.Where(c => c.Id == newid_table).SingleOrDefault();
                        allow_click_forward = true;
                    }

                    try
                    {
                        // A blinking tile is stopped and given back its own Cus_Background, or the
                        // default teal when none is set. Any error here, including a null tile, is
                        // swallowed so the start/stop logic still runs.
                        if (Table_Item.Blink != null)
                        {
                            Table_Item.Blink.Stop();
                            if (String.IsNullOrEmpty(Table_Item.Cus_Background))
                            {
                                Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                            }
                            else
                            {
                                Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(Table_Item.Cus_Background);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // SingleOrDefault throws when the table has more than one order without an
                    // End_Time. That sends control to the outer catch, which removes one of the
                    // duplicates and retries.
                    var Check_Table_Start = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == newid_table).SingleOrDefault();
                    var Check_Price_Table = db.Tables.Where(c => c.Id == newid_table).SingleOrDefault();
                    Club_Info Club_Info = db.Club_Info.SingleOrDefault();
                    // The table's base price per unit. A null Table_Price throws here, and the
                    // outer catch takes over.
                    int Price_Unit = Check_Price_Table.Table_Price.Value;
                    // Holds the elapsed minutes that are later sent to the clock port. It stays 1
                    // unless the resume branch copies the stored Count_Minutes into it.
                    int Counter = 1;
                    // No open order means the table is idle, so this branch starts a new session.
                    if (Check_Table_Start == null)
                    {
                        // The display starts at one minute, matching the Count_Minutes = 1 stored
                        // in the new order.
                        Table_Item.Table_Timer = "00:01";
                        // Start is disabled and Stop enabled. The pause button is only touched for
                        // tiles whose Active is 1.
                        Table_Item.Start_Disabled = false;
                        Table_Item.Stop_Disabled = true;
                        if (Table_Item.Active == 1)
                        {
                            Table_Item.Pause_Disabled = true;
                            Table_Item.Pause_Opacity = 1;
                        }
                        Table_Item.Start_Opacity = 0.3f;
                        Table_Item.Stop_Opacity = 1;
                        int Game_Price = 0;
                        // Day number in the app's own numbering. Its string form is matched as a
                        // substring of Apply_Days on each time-band price row.
                        int currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                        // Time-band prices are keyed by the table's type (Id_Table_Type), not by
                        // the table id, so every table of one type shares the same bands.
                        var Check_Price_Apply = new ObservableCollection<Table_Detail_Prices>(db.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(currentDay.ToString())));
                        // With no band for today, the table's base price applies.
                        if (Check_Price_Apply.Count == 0)
                        {
                            Table_Item.Table_Game_Money = Price_Unit;
                            Game_Price = Price_Unit;
                        }
                        else
                        {
                            // The bands are checked in the order the query returns them, and the
                            // first band that contains the current time sets the price.
                            var check_detail_price = false;
                            foreach (var table_detail_prices in Check_Price_Apply)
                            {
                                var time_forward = PreciseClockService.Instance.CurrentTime.DateTime;
                                var timeTBD_Start = table_detail_prices.Start_Time.TimeOfDay;
                                var timeTBD_End = table_detail_prices.End_Time.TimeOfDay;

                                // Only the clock times of Start_Time and End_Time are used, placed
                                // on today's date.
                                DateTime startDateTime = time_forward.Date.Add(timeTBD_Start);
                                DateTime endDateTime = time_forward.Date.Add(timeTBD_End);

                                TimeSpan diff = endDateTime - startDateTime;

                                // A negative length marks a band that crosses midnight. For
                                // example, 22:00–02:00 at 23:00 moves the end to 02:00 tomorrow,
                                // while at 01:00 it moves the start back to 22:00 yesterday; both
                                // times then fall inside the band.
                                if (diff.TotalHours < 0)
                                {
                                    if (time_forward >= startDateTime)
                                    {
                                        endDateTime = endDateTime.AddDays(1);
                                    }
                                    else
                                    {
                                        startDateTime = startDateTime.AddDays(-1);
                                    }
                                }

                                // Both bounds are inclusive, so a time equal to one band's end and
                                // the next band's start takes whichever band comes first.
                                if (time_forward >= startDateTime && time_forward <= endDateTime)
                                {
                                    Table_Item.Table_Game_Money = table_detail_prices.Price;
                                    Game_Price = table_detail_prices.Price;
                                    check_detail_price = true;
                                    break;
                                }
                            }
                            // No band matched the current time, so the base Table_Price is used
                            // again.
                            if (!check_detail_price)
                            {
                                Table_Item.Table_Game_Money = Convert.ToInt32(Check_Price_Table.Table_Price);
                                Game_Price = Convert.ToInt32(Check_Price_Table.Table_Price);
                                check_detail_price = false;
                            }
                        }
                        Table_Item.Text_Foreground = Started_Foreground;
                        // The new order records one counted minute, with both the unit price and
                        // the game price set to the chosen band or base price. End_Time stays
                        // null, and that null is how later calls recognise the table as running.
                        var newOrder = new Game_Orders
                        {
                            Id_Table = newid_table,
                            Start_Time = PreciseClockService.Instance.CurrentTime.DateTime,
                            Count_Minutes = 1,
                            Price_Unit = Game_Price,
                            Price_Game = Game_Price,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Id_Staff = newid_staff
                        };
                        db.Game_Orders.Add(newOrder);
                        db.Entry(newOrder).State = EntityState.Added;
                        // Saving here gives the order its stored identity before the timer
                        // captures it.
                        db.SaveChanges();
                        Game_Orders _Check_Game_Order = newOrder;
                        // The timer fires once a minute on the application dispatcher. It passes
                        // the tick handler the tile, the table row, the new order, today's day
                        // number and the base Price_Unit (not the band price).
                        var timer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, (s, ev) => Table_Timer_Tick(Table_Item, Check_Price_Table, _Check_Game_Order, currentDay, Price_Unit), Application.Current.Dispatcher);
                        timer.Start();
                        // The Tag holds the table id. The resume and stop branches look the timer
                        // up by this Tag in List_Timer, so each table should have at most one
                        // timer there.
                        timer.Tag = newid_table;
                        HomePageViewModels.List_Timer.Add(timer);
                        // The table's Mobile_Mac is written to the main port. The one-second sleep
                        // spaces it from the next write.
                        if (serial.IsOpen)
                        {
                            try
                            {
                                serial.WriteLine(Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1000);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                // When the instance port is closed, the static port is tried next.
                                // If that is also closed, the instance port is reconnected through
                                // ConnectRS232 and written to.
                                if (HomePageViewModels.searial_static.IsOpen)
                                {
                                    try
                                    {
                                        HomePageViewModels.searial_static.WriteLine(Check_Price_Table.Mobile_Mac);
                                        Thread.Sleep(1000);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    // isLoaded is set before every reconnect call in this method.
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Mobile_Mac is also sent to the second port (serial_timmer), with only a
                        // 1 ms pause after the write.
                        if (serial_timmer.IsOpen)
                        {
                            try
                            {
                                serial_timmer.WriteLine(Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1);
                            }
                            catch (Exception ex)
                            {
                                // If the write fails, the port is reconnected and the write is
                                // tried once more. A message box then shows the table's Mobile_Mac
                                // and the original error.
                                isLoaded = true;
                                ConnectRS232_Timer();
                                serial_timmer.WriteLine(Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1);
                                MessageBox.Show("Không gửi dữ liệu đến đồng hồ được - " + Check_Price_Table.Mobile_Mac + ex.Message);
                            }
                        }
                        else
                        {
                            // This mirrors the main port: the static timer port is tried first,
                            // then the instance port after a reconnect. Errors are ignored.
                            try
                            {
                                if (HomePageViewModels.serial_timmer_static.IsOpen)
                                {
                                    HomePageViewModels.serial_timmer_static.WriteLine(Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // The register row is found by matching Id_Customer against the open
                        // order's Id. An Id_Event of 1 on that row is what sends a running order
                        // down the resume branch.
                        var Check_Event = db.Event_Register.Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault();
                        if (Check_Event != null && Check_Event.Id_Event == 1)
                        {
                            // The marker is cleared and saved at once, so the next click on this
                            // table takes the stop branch instead.
                            Check_Event.Id_Event = 0;
                            db.SaveChanges();
                            Table_Item.Start_Disabled = false;
                            Table_Item.Stop_Disabled = true;
                            if (Table_Item.Active == 1)
                            {
                                Table_Item.Pause_Disabled = true;
                                Table_Item.Pause_Opacity = 1;
                            }
                            Table_Item.Start_Opacity = 0.3f;
                            Table_Item.Stop_Opacity = 1;
                            try
                            {
                                // The paused-counter timer for this table is stopped and dropped
                                // from the shared list. Any exception raised while the list is
                                // changed during the loop is swallowed.
                                foreach (var paused_timer in HomePageViewModels.List_Counter_Paused_Timmer)
                                {
                                    if ((int)paused_timer.Tag == newid_table)
                                    {
                                        paused_timer.Stop();
                                        HomePageViewModels.List_Counter_Paused_Timmer.Remove(paused_timer);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // The display shows the minutes already counted on the order. hh shows
                            // only the hours within a day, so 75 minutes becomes "01:15".
                            var Count_Time = TimeSpan.FromMinutes((double)Check_Table_Start.Count_Minutes.Value);
                            Table_Item.Table_Timer = Count_Time.ToString(@"hh\:mm");
                            // The price is picked again with the same day-and-band rules as at
                            // start, using the current time of the resume.
                            int Game_Price = 0;
                            int currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                            var Check_Price_Apply = new ObservableCollection<Table_Detail_Prices>(db.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(currentDay.ToString())));
                            if (Check_Price_Apply.Count == 0)
                            {
                                Table_Item.Table_Game_Money = Price_Unit;
                                Game_Price = Price_Unit;
                            }
                            else
                            {
                                var check_detail_price = false;
                                foreach (var table_detail_prices in Check_Price_Apply)
                                {
                                    var time_forward = PreciseClockService.Instance.CurrentTime.DateTime;
                                    var timeTBD_Start = table_detail_prices.Start_Time.TimeOfDay;
                                    var timeTBD_End = table_detail_prices.End_Time.TimeOfDay;

                                    DateTime startDateTime = time_forward.Date.Add(timeTBD_Start);
                                    DateTime endDateTime = time_forward.Date.Add(timeTBD_End);

                                    TimeSpan diff = endDateTime - startDateTime;

                                    if (diff.TotalHours < 0)
                                    {
                                        if (time_forward >= startDateTime)
                                        {
                                            endDateTime = endDateTime.AddDays(1);
                                        }
                                        else
                                        {
                                            startDateTime = startDateTime.AddDays(-1);
                                        }
                                    }

                                    if (time_forward >= startDateTime && time_forward <= endDateTime)
                                    {
                                        Table_Item.Table_Game_Money = table_detail_prices.Price;
                                        Game_Price = table_detail_prices.Price;
                                        check_detail_price = true;
                                        break;
                                    }
                                }
                                if (!check_detail_price)
                                {
                                    Table_Item.Table_Game_Money = Convert.ToInt32(Check_Price_Table.Table_Price);
                                    Game_Price = Convert.ToInt32(Check_Price_Table.Table_Price);
                                    check_detail_price = false;
                                }
                            }
                            Table_Item.Text_Foreground = Started_Foreground;
                            // The minute count carries on from the stored Count_Minutes instead of
                            // restarting at 1.
                            Counter = Check_Table_Start.Count_Minutes.Value;
                            // Orders for this table that are either unfinished or unpaid, newest
                            // Created_Date first. The newest one is the order the new timer will
                            // update.
                            var Game_Orders_List = new List<Game_Orders>(db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == newid_table)
                                .OrderByDescending(c => c.Created_Date));
                            Game_Orders _Check_Game_Order = Game_Orders_List.FirstOrDefault();
                            try
                            {
                                // Any existing timer for the table is stopped and removed before
                                // the new one is added, which keeps a single timer per Tag. If the
                                // lookup throws, for example when two timers share the Tag, the
                                // error is swallowed.
                                var timerlast = HomePageViewModels.List_Timer.Where(c => (int)c.Tag == newid_table).SingleOrDefault();
                                if (timerlast != null)
                                {
                                    timerlast.Stop();
                                    HomePageViewModels.List_Timer.Remove(timerlast);
                                }
                                timerlast = null;
                            }
                            catch (Exception)
                            {
                            }
                            // Same minute timer as at start, but bound to the newest unfinished or
                            // unpaid order found above.
                            var timer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, (s, ev) => Table_Timer_Tick(Table_Item, Check_Price_Table, _Check_Game_Order, currentDay, Price_Unit), Application.Current.Dispatcher);
                            timer.Start();
                            timer.Tag = newid_table;
                            HomePageViewModels.List_Timer.Add(timer);
                            // The main port is written directly when it is open. When it is
                            // closed, it is reconnected without trying the static port first.
                            if (serial.IsOpen)
                            {
                                try
                                {
                                    serial.WriteLine(Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                try
                                {
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // A closed clock port gets one reconnect attempt. If it is still
                            // closed, or the attempt throws, the method logs the problem and
                            // returns early, so the final SaveChanges below is skipped; the
                            // Id_Event change was already saved.
                            if (!serial_timmer.IsOpen)
                            {
                                try
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    if (!serial_timmer.IsOpen)
                                    {
                                        LogWriter.LogWrite("Không thể mở cổng COM.");
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWrite("Lỗi khi mở COM: " + ex.Message);
                                    return;
                                }
                            }
                            try
                            {
                                // This write ends with a carriage return instead of using
                                // WriteLine. The following one-second delay is awaited, so the
                                // dispatcher keeps running while it waits.
                                serial_timmer.Write(Check_Price_Table.Mobile_Mac + "\r");
                                await Task.Delay(1000);
                                // The table row is read again by the tile's id to get its current
                                // Mobile_Mac.
                                var Check_Table = db.Tables.FirstOrDefault(c => c.Id == Table_Item.Id);
                                if (Check_Table != null)
                                {
                                    string value = Check_Table.Mobile_Mac;
                                    if (value.Length >= 3)
                                    {
                                        // Characters 1 and 2 of Mobile_Mac (the second and third)
                                        // identify the clock in the frame. This is why values
                                        // shorter than three characters are logged and skipped.
                                        string result = value.Substring(1, 2);
                                        string hour = TimeSpan.FromMinutes(Counter).ToString(@"hh\:mm");
                                        // The frame is "*", the two characters, "T", the elapsed
                                        // hh:mm and "#\r". For Mobile_Mac "X12" and Counter 95 it
                                        // is "*12T01:35#\r". WriteLine then adds the port's own
                                        // line ending after it.
                                        string data = "*" + result + "T" + hour + "#" + "\r";
                                        Console.WriteLine(data);
                                        serial_timmer.WriteLine(data);
                                    }
                                    else
                                    {
                                        LogWriter.LogWrite($"Mobile_Mac không hợp lệ: {value}");
                                    }
                                }
                                else
                                {
                                    LogWriter.LogWrite($"Không tìm thấy bàn có ID: {Table_Item.Id}");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite($"Lỗi gửi dữ liệu qua COM: {ex.Message}");
                            }
                        }
                        else
                        {
                            // This branch ends a running session: Start is enabled again, Stop is
                            // disabled, and the pause control is reset for tiles whose Active is
                            // 1.
                            Table_Item.Start_Disabled = true;
                            Table_Item.Stop_Disabled = false;
                            if (Table_Item.Active == 1)
                            {
                                Table_Item.Pause_Disabled = false;
                                Table_Item.Pause_Opacity = 0.3f;
                            }
                            Table_Item.Start_Opacity = 1;
                            Table_Item.Stop_Opacity = 0.3f;
                            try
                            {
                                // The table's minute timer is stopped and removed, so the order
                                // stops counting.
                                var timer = HomePageViewModels.List_Timer.Where(c => (int)c.Tag == newid_table).SingleOrDefault();
                                if (timer != null)
                                {
                                    timer.Stop();
                                    HomePageViewModels.List_Timer.Remove(timer);
                                }
                                timer = null;
                            }
                            catch (Exception)
                            {
                            }
                            // For a stop, Table_Mac is sent instead of Mobile_Mac, first to the
                            // clock port and then to the main port. Each port is reconnected if it
                            // is closed, and errors are ignored.
                            if (serial_timmer.IsOpen)
                            {
                                try
                                {
                                    serial_timmer.WriteLine(Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                try
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            if (serial.IsOpen)
                            {
                                try
                                {
                                    serial.WriteLine(Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1000);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                try
                                {
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1000);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            Table_Item.Text_Foreground = Ended_Foreground;
                            // The order is closed with the current time, and the staff member who
                            // stopped it is recorded. These changes are saved either here or by
                            // the final SaveChanges.
                            Check_Table_Start.End_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                            Check_Table_Start.Id_Staff = newid_staff;
                            var Check_Minute = Convert.ToInt32(Check_Table_Start.Count_Minutes);
                            // A game of three minutes or less is only deleted when it has no
                            // unpaid Ouput_Orders attached through Id_Game. If it has some, it is
                            // kept as an ended order.
                            if (Check_Minute <= 3)
                            {
                                var OuputOrders = new List<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Paid_Date == null && c.Id_Game == Check_Table_Start.Id)
                                          .OrderByDescending(c => c.Created_Date));
                                if (OuputOrders.Count() == 0)
                                {
                                    // The short, empty game is removed and saved right away, so
                                    // the query below no longer sees it.
                                    db.Game_Orders.Remove(Check_Table_Start);
                                    db.Entry(Check_Table_Start).State = EntityState.Deleted;
                                    db.SaveChanges();

                                    // After the deletion, the tile shows the newest remaining
                                    // unfinished or unpaid order for the table. With no such
                                    // order, it falls back to the "00:00" default.
                                    var Master_Game_Orders = new List<Game_Orders>(db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == newid_table)
                                    .OrderByDescending(c => c.Created_Date));
                                    if (Master_Game_Orders.Count() > 0)
                                    {
                                        var Master_Order0 = Master_Game_Orders.First();
                                        // Only an order that is ended but unpaid changes the
                                        // display. An order that is still running leaves the tile
                                        // as the stop set it.
                                        if (Master_Order0.End_Time != null && Master_Order0.Paid_Date == null)
                                        {
                                            // The time of day of the order's End_Time is placed on
                                            // yesterday's date. This value is used only when
                                            // End_Time falls before Start_Time.
                                            DateTime yesterday = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                                            yesterday = yesterday.Date;
                                            yesterday = yesterday.Add(Master_Order0.End_Time.Value.TimeOfDay);
                                            TimeSpan totalTime = TimeSpan.FromDays(23);
                                            int Count_Minutes = (int)(Master_Order0.End_Time.Value - Master_Order0.Start_Time.Value).TotalMinutes;

                                            Table_Item.Table_Timer = TimeSpan.FromMinutes(Count_Minutes).ToString(@"hh\:mm");

                                            Table_Item.Text_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
                                            int Mins = (int)(Master_Order0.End_Time.Value - Master_Order0.Start_Time.Value).TotalMinutes;
                                            // A negative span means End_Time is earlier than
                                            // Start_Time. The text is then built from yesterday's
                                            // date at the end clock time minus Start_Time; hh:mm
                                            // drops the whole days, including the 23 added.
                                            if (Mins < 0)
                                            {
                                                Mins += 1440;
                                                Table_Item.Table_Timer = ((yesterday - Master_Order0.Start_Time.Value) + totalTime).ToString(@"hh\:mm");
                                            }
                                            else
                                            {
                                                Mins = (int)(Master_Order0.End_Time.Value - Master_Order0.Start_Time.Value).TotalMinutes;
                                                TimeSpan timeSpan = TimeSpan.FromMinutes(Mins);
                                                Table_Item.Table_Timer = string.Format("{0:00}:{1:00}", (int)timeSpan.TotalHours, timeSpan.Minutes);
                                            }
                                            // The tile shows the stored game price of that ended
                                            // order, and its foreground is set back to the ended
                                            // colour.
                                            Table_Item.Table_Game_Money = Master_Order0.Price_Game.Value;
                                            Table_Item.Text_Foreground = Ended_Foreground;
                                        }
                                        Master_Order0 = null;
                                    }
                                    else
                                    {
                                        // With no unfinished or unpaid orders left, the tile goes
                                        // back to its idle look.
                                        Table_Item.Table_Timer = "00:00";
                                        Table_Item.Table_Game_Money = 0;
                                        Table_Item.Text_Foreground = Default_Foreground;
                                    }
                                }
                                else
                                {
                                    // The order has unpaid output items, so it stays in the
                                    // database; this save keeps its End_Time and staff change.
                                    db.SaveChanges();
                                }
                            }
                        }
                    }
                    // This commits the End_Time and staff update for stops longer than three
                    // minutes. Other branches have already saved, so it only persists whatever is
                    // still pending.
                    db.SaveChanges();
                }
                catch (Exception)
                {
                    try
                    {
                        // Recovery runs only when the tile came from the normal list. It targets a
                        // table that has more than one order without an End_Time, which is the
                        // case that made SingleOrDefault throw.
                        if (!allow_click_forward)
                        {
                            var game_order = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == newid_table).ToList();
                            if (game_order.Count > 1)
                            {
                                // One of the open orders is deleted, namely the first in the order
                                // the query returns them, with no sorting applied.
                                db.Game_Orders.Remove(game_order[0]);
                                db.SaveChanges();
                                // The start/stop command is run again with the same button, now
                                // that one duplicate open order is gone.
                                Click_Start_Stop_Command.Execute(p);
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        // If the recovery itself fails, the error message is shown together with
                        // the table id.
                        MessageBox.Show(ex1.Message + " / " + newid_table.ToString());
                    }
                }
            }
        }
    }
}
