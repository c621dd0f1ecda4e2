/*
 * Starts, resumes or ends the game on a billiard table when its button is clicked, and keeps the
 * database, the on-screen table item, the per-table DispatcherTimers and the serial devices in
 * step. The button's Tag gives the table id and its Content may give a staff id. The open
 * Game_Orders row for that table decides the path: no open row starts a new game, an open row with
 * a matching Event_Register entry whose Id_Event is 1 resumes it, and any other open row ends it.
 * The start and resume paths pick a per-minute price from time-of-day tariffs and send the table's
 * Mobile_Mac to the serial ports; the end path sends Table_Mac. Every change goes through one
 * database context, and a failure may delete an extra open game and run the command again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Threading;
using System.IO.Ports;
using System.Web;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Data.Entity;
using System.Data;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        
        /// <summary>
        /// Handles one click on a table button: it reads the table and staff ids from the button,
        /// reads the table's state from the database, and then runs one of three paths. Each path
        /// changes the item's button states, its timers and its serial output, and the method ends
        /// with a single save.
        /// </summary>
        private void Start_Stop_Table(Button p)
        { 
            // One context serves every query and save in the method, the catch block's retry
            // included, and it is disposed when the method returns.
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {
                UILib _UILib = new UILib();
                // A null Tag converts to 0, while a Tag that is not numeric throws here, before
                // any try block, so the exception leaves the method.
                _UILib.Id_Table = Convert.ToInt32(p.Tag);
                _UILib.Id_Staff = 1000;
                try
                {
                    // The button's Content may carry a staff id; text that is not numeric leaves
                    // the value at 1000.
                    _UILib.Id_Staff = Convert.ToInt32(p.Content);
                }
                catch (Exception)
                {
                    _UILib.Id_Staff = 1000;
                }
                LoginWindow loginWindow = new LoginWindow();
                // The staff id fallback comes from the view model that a newly created LoginWindow
                // has as its DataContext.
                LoginWindowViewModels _login = loginWindow.DataContext as LoginWindowViewModels;

                // Id_Sale is used when its text is non-empty; otherwise Id_Login is used.
                string staff_sales_id_string = string.IsNullOrEmpty(_login.Id_Sale?.ToString())
                    ? _login.Id_Login.ToString()
                    : _login.Id_Sale?.ToString();
                // 1000 and 0 both count as "no staff id on the button", so the login id takes
                // their place; a non-numeric login string would throw into the outer catch.
                if (_UILib.Id_Staff == 1000 || _UILib.Id_Staff == 0)
                {
                    _UILib.Id_Staff = Convert.ToInt32(staff_sales_id_string);
                }

                // Records whether the item came from List_Table_Static, so that the outer catch
                // skips its duplicate cleanup for those tables.
                var check_table_static_position = false;
                try
                {
                    var check_table = new _table()
                    {
                        Click_Info = _UILib,
                    };
                    try
                    {
                        // SingleOrDefault returns null when nothing matches and throws only when
                        // several items match, so the static list is searched only in that
                        // throwing case.
                        check_table.Table_Item = List_Table_Item.Where(c => c.Id == check_table.Click_Info.Id_Table).SingleOrDefault();
                    }
                    catch (Exception)
                    {
                        // Static items are matched on Id equal to the table id plus 1.5; when this
                        // finds nothing as well, Table_Item stays null and later uses throw into
                        // the outer catch.
                        check_table.Table_Item = List_Table_Static.Where(c => c.Id == check_table.Click_Info.Id_Table + 1.5).SingleOrDefault();
                        check_table_static_position = true;
                    }
                    try
                    {
                        // Stops the item's blink animation and sets its background to
                        // Cus_Background, or to a fixed colour when that is empty; a null item or
                        // a colour string that cannot be parsed is ignored here.
                        check_table.Table_Item.Blink.Stop();
                        if (string.IsNullOrEmpty(check_table.Table_Item.Cus_Background))
                        {
                            check_table.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                        }
                        else
                        {
                            check_table.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(check_table.Table_Item.Cus_Background);
                        }
                    }
                    catch (Exception)
                    {

                    }
                    // Looks for the game still running on this table, meaning a row with no
                    // End_Time; two such rows make SingleOrDefault throw, and the outer catch then
                    // removes one of them and retries.
                    check_table.Check_Table_Start = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == check_table.Click_Info.Id_Table).SingleOrDefault();
                    check_table.Check_Price_Table = db.Tables.Where(c => c.Id == check_table.Click_Info.Id_Table).SingleOrDefault();
                    var club_info = db.Club_Info.SingleOrDefault();
                    // Table_Price is nullable; a null value throws here, so none of the three
                    // paths runs and the outer catch takes over.
                    check_table.Price_Unit = check_table.Check_Price_Table.Table_Price.Value;
                    // The minute counter starts at 1, to match the "00:01" shown and the
                    // Count_Minutes of 1 stored for a new game.
                    check_table.Counter = 1;
                    // No open game means a new game is started. Otherwise the Event_Register
                    // lookup below decides between resuming and ending.
                    if (check_table.Check_Table_Start == null)
                    {
                        var holder = new _holder()
                        {
                            Table_Info = check_table
                        };
                        // A new game shows one minute elapsed at once and sets the Start/Stop
                        // flags and opacities for the running state.
                        holder.Table_Info.Table_Item.Table_Timer = "00:01";
                        holder.Table_Info.Table_Item.Start_Disabled = false;
                        holder.Table_Info.Table_Item.Stop_Disabled = true;
                        // Pause controls are changed only for items whose Active value is 1; null
                        // counts as 0.
                        if ((holder.Table_Info.Table_Item.Active ?? 0) == 1)
                        {
                            holder.Table_Info.Table_Item.Pause_Disabled = true;
                            holder.Table_Info.Table_Item.Pause_Opacity = 1f;
                        }
                        holder.Table_Info.Table_Item.Start_Opacity = 0.3f;
                        holder.Table_Info.Table_Item.Stop_Opacity = 1f;
                        int price = 0;
                        // The day number comes from the app's precise clock and is matched as text
                        // against Apply_Days.
                        holder.currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);  // app date
                        // Tariff rows are matched on the table's type (Id_Table_Type), not on its
                        // own id, and on the current day appearing in Apply_Days.
                        var tblDetails = new ObservableCollection<Table_Detail_Prices>(db.Table_Detail_Prices.Where(c => c.Id_Table == holder.Table_Info.Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(holder.currentDay.ToString())));
                        // When no tariff applies today, the table's base price is used; Price_Unit
                        // holds the same Table_Price value.
                        if (tblDetails.Count == 0)
                        {
                            holder.Table_Info.Table_Item.Table_Game_Money = holder.Table_Info.Price_Unit;
                            price = holder.Table_Info.Price_Unit;
                        }
                        else
                        {
                            bool tableItemSet = false;  // Track which table item to change
                            // Rows are checked in the order the query returns them, and the first
                            // row whose window contains the current time sets the price.
                            foreach (var tbl in tblDetails)
                            {
                                DateTime now = PreciseClockService.Instance.CurrentTime.DateTime; // Now
                                TimeSpan startTime = tbl.Start_Time.TimeOfDay;
                                TimeSpan endTime = tbl.End_Time.TimeOfDay;

                                // Create DateTime objects for start and end times
                                DateTime start = now.Date.Add(startTime);
                                DateTime end = now.Date.Add(endTime);

                                // Calculate duration
                                TimeSpan duration = end - start;

                                // If end time is before start time, adjust dates
                                if (duration.TotalHours < 0)
                                {
                                    // Example of a window that crosses midnight: 22:00 to 02:00
                                    // gives a duration of -20 h. At 23:30, now is after start, so
                                    // end moves to 02:00 tomorrow. At 01:00, now is before start,
                                    // so start moves back to 22:00 yesterday. Both times fall
                                    // inside the window.
                                    if (now >= start)
                                    {
                                        // Current time is after start, end time is tomorrow
                                        end = end.AddDays(1);
                                    }
                                    else
                                    {
                                        // Current time is before start, start time was yesterday
                                        start = start.AddDays(-1);
                                    }
                                }
                                // Both ends of the window count as inside, so two windows sharing
                                // a boundary minute go to whichever row comes first.
                                if (now >= start && now <= end)
                                {
                                    holder.Table_Info.Table_Item.Table_Game_Money = tbl.Price;
                                    price = tbl.Price;
                                    tableItemSet = true;  // Mark that we found a match
                                    break;  // Exit the loop since we found our match
                                }

                            }

                            // If no time period matched, use default price
                            if (!tableItemSet)
                            {
                                // No window matched, so the price falls back to the table's base
                                // Table_Price.
                                holder.Table_Info.Table_Item.Table_Game_Money = holder.Table_Info.Check_Price_Table.Table_Price.Value;
                                price = holder.Table_Info.Check_Price_Table.Table_Price.Value;
                                tableItemSet = false;
                            }
                        }

                        holder.Table_Info.Table_Item.Text_Foreground = Started_Foreground;
                        // The new game stores the chosen price as both Price_Unit and Price_Game,
                        // with a count of one minute and the staff id worked out above.
                        var game_order = new Game_Orders()
                        {
                            Id_Table = holder.Table_Info.Click_Info.Id_Table,
                            Start_Time = PreciseClockService.Instance.CurrentTime.DateTime,
                            Count_Minutes = 1,
                            Price_Unit = price,
                            Price_Game = price,
                            Id_Staff = holder.Table_Info.Click_Info.Id_Staff,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                        };
                        db.Game_Orders.Add(game_order);
                        // The save comes first so that the reload below sees the new row.
                        db.SaveChanges();
                        // The newest open or unpaid game for this table, by Created_Date, is
                        // normally the row just saved; the holder's tick handler is handed this
                        // row.
                        var List_Output_Orders = new List<Game_Orders>(db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == holder.Table_Info.Click_Info.Id_Table).OrderByDescending(c => c.Created_Date).ToList());
                        holder._Check_Game_Order = List_Output_Orders.FirstOrDefault();
                        // A one-minute timer on the application dispatcher calls the holder's
                        // Planned_Timer_Tick.
                        var newPlannedTimer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, holder.Planned_Timer_Tick, Application.Current.Dispatcher);
                        newPlannedTimer.Start();
                        // The table id in Tag is the key that the resume and end paths use to find
                        // and stop this timer in List_Timer.
                        newPlannedTimer.Tag = holder.Table_Info.Click_Info.Id_Table;
                        List_Timer.Add(newPlannedTimer);
                        // Ports are tried in order: serial if open, then searial_static if open,
                        // otherwise ConnectRS232 is called and the write goes to serial. Write
                        // failures are swallowed.
                        if (serial.IsOpen)
                        {
                            try
                            {
                                serial.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                // The sleep blocks the calling thread for one second after the
                                // write.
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
                                if (searial_static.IsOpen)
                                {
                                    // This checks searial_static and writes through it.
                                    searial_static.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    // isLoaded is set before ConnectRS232 is called, and the write
                                    // then goes to serial.
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                        // The second device gets the same Mobile_Mac through serial_timmer,
                        // serial_timmer_static, or a fresh ConnectRS232_Timer connection, with a 1
                        // ms sleep.
                        if (serial_timmer.IsOpen)
                        {
                            try
                            {
                                serial_timmer.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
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
                                if (serial_timmer_static.IsOpen)
                                {
                                    serial_timmer_static.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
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
                        // Event_Register is matched on Id_Customer against the open game's Id; two
                        // matches throw into the outer catch.
                        var event_register_item = db.Event_Register.Where(c => c.Id_Customer == check_table.Check_Table_Start.Id).SingleOrDefault();
                        // An Id_Event of 1 sends the click to the resume path; any other value, or
                        // no row, sends it to the end path.
                        if (event_register_item != null && event_register_item.Id_Event == 1)
                        {
                            var holder = new _paused_holder()
                            {
                                Table_Info = check_table
                            };
                            // Clearing Id_Event is persisted by the final SaveChanges.
                            event_register_item.Id_Event = 0;

                            holder.Table_Info.Table_Item.Start_Disabled = false;
                            holder.Table_Info.Table_Item.Stop_Disabled = true;
                            if ((holder.Table_Info.Table_Item.Active ?? 0) == 1)
                            {
                                holder.Table_Info.Table_Item.Pause_Disabled = true;
                                holder.Table_Info.Table_Item.Pause_Opacity = 1f;
                            }
                            holder.Table_Info.Table_Item.Start_Opacity = 0.3f;
                            holder.Table_Info.Table_Item.Stop_Opacity = 1f;
                            DispatcherTimer newPausedTimer;
                            try
                            {
                                // tat toan bo bo dem tung phut
                                try
                                {
                                    // Stops the per-minute counter kept for this table while it
                                    // was paused, and drops it from List_Counter_Paused_Timmer.
                                    DispatcherTimer timmer_paused = List_Counter_Paused_Timmer.Where(h => (int)h.Tag == holder.Table_Info.Click_Info.Id_Table).SingleOrDefault();
                                    if (timmer_paused != null)
                                    {
                                        timmer_paused.Stop();
                                        List_Counter_Paused_Timmer.Remove(timmer_paused);
                                    }
                                }
                                catch (Exception)
                                {

                                }

                                // tat time hien thoi gian
                                try
                                {
                                    // Stops any display timer still registered for this table, so
                                    // that only the new timer below ticks for it.
                                    DispatcherTimer timmer = List_Timer.Where(h => (int)h.Tag == holder.Table_Info.Click_Info.Id_Table).SingleOrDefault();
                                    if (timmer != null)
                                    {
                                        timmer.Stop();
                                        List_Timer.Remove(timmer);
                                    }
                                }
                                catch (Exception ex)
                                {

                                }

                            }
                            catch (Exception)
                            {

                            }
                            // The shown time is rebuilt from the stored minute count. The hh
                            // format holds only the hours part, 0 to 23, so 1500 minutes shows as
                            // "01:00".
                            TimeSpan result = TimeSpan.FromMinutes((int)holder.Table_Info.Check_Table_Start.Count_Minutes);
                            holder.Table_Info.Table_Item.Table_Timer = result.ToString(@"hh\:mm");
                            int price = 0;
                            holder.currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);  // app date
                            // The price is chosen again with the same day and time-window rules as
                            // a new game, so a resumed game takes the tariff in force now.
                            var tblDetails = new ObservableCollection<Table_Detail_Prices>(db.Table_Detail_Prices.Where(c => c.Id_Table == holder.Table_Info.Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(holder.currentDay.ToString())));
                            if (tblDetails.Count == 0)
                            {
                                holder.Table_Info.Table_Item.Table_Game_Money = holder.Table_Info.Price_Unit;
                                price = holder.Table_Info.Price_Unit;
                            }
                            else
                            {
                                bool tableItemSet = false;  // Track which table item to change
                                foreach (var tbl in tblDetails)
                                {
                                    DateTime now = PreciseClockService.Instance.CurrentTime.DateTime; // Now
                                    TimeSpan startTime = tbl.Start_Time.TimeOfDay;
                                    TimeSpan endTime = tbl.End_Time.TimeOfDay;

                                    // Create DateTime objects for start and end times
                                    DateTime start = now.Date.Add(startTime);
                                    DateTime end = now.Date.Add(endTime);

                                    // Calculate duration
                                    TimeSpan duration = end - start;

                                    // If end time is before start time, adjust dates
                                    if (duration.TotalHours < 0)
                                    {
                                        if (now >= start)
                                        {
                                            // Current time is after start, end time is tomorrow
                                            end = end.AddDays(1);
                                        }
                                        else
                                        {
                                            // Current time is before start, start time was yesterday
                                            start = start.AddDays(-1);
                                        }
                                    }
                                    if (now >= start && now <= end)
                                    {
                                        holder.Table_Info.Table_Item.Table_Game_Money = tbl.Price;
                                        price = tbl.Price;
                                        tableItemSet = true;  // Mark that we found a match
                                        break;  // Exit the loop since we found our match
                                    }

                                }

                                // If no time period matched, use default price
                                if (!tableItemSet)
                                {
                                    holder.Table_Info.Table_Item.Table_Game_Money = holder.Table_Info.Check_Price_Table.Table_Price.Value;
                                    price = holder.Table_Info.Check_Price_Table.Table_Price.Value;
                                    tableItemSet = false;
                                }
                            }

                            holder.Table_Info.Table_Item.Text_Foreground = Started_Foreground;
                            // The counter continues from the stored Count_Minutes instead of
                            // restarting at 1; a null value throws into the outer catch.
                            holder.Table_Info.Counter = holder.Table_Info.Check_Table_Start.Count_Minutes.Value;
                            var List_Output_Orders = new List<Game_Orders>(db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == holder.Table_Info.Click_Info.Id_Table).OrderByDescending(c => c.Created_Date).ToList());
                            holder._Check_Game_Order = List_Output_Orders.FirstOrDefault();
                            // The resumed game ticks through the holder's Paused_Timer_Tick, and
                            // its Tag is the table id like every other display timer.
                            newPausedTimer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, holder.Paused_Timer_Tick, Application.Current.Dispatcher);
                            newPausedTimer.Start();
                            newPausedTimer.Tag = holder.Table_Info.Click_Info.Id_Table;
                            List_Timer.Add(newPausedTimer);
                            if (serial.IsOpen)
                            {
                                try
                                {
                                    serial.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            else
                            {
                                // This fallback has no try block of its own, so a failure to
                                // connect or write goes to the outer catch, after the new timer
                                // has already started.
                                if (searial_static.IsOpen)
                                {
                                    searial_static.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }
                            }
                            if (serial_timmer.IsOpen)
                            {
                                try
                                {
                                    serial_timmer.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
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
                                    if (serial_timmer_static.IsOpen)
                                    {
                                        serial_timmer_static.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
                                        Thread.Sleep(1);
                                    }
                                    else
                                    {
                                        isLoaded = true;
                                        ConnectRS232_Timer();
                                        serial_timmer.WriteLine(holder.Table_Info.Check_Price_Table.Mobile_Mac);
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
                            // End path: the Start/Stop flags and opacities are set the other way
                            // round from the start and resume paths.
                            check_table.Table_Item.Start_Disabled = true;
                            check_table.Table_Item.Stop_Disabled = false;
                            if ((check_table.Table_Item.Active ?? 0) == 1)
                            {
                                check_table.Table_Item.Pause_Disabled = false;
                                check_table.Table_Item.Pause_Opacity = 0.3f;
                            }
                            check_table.Table_Item.Start_Opacity = 1f;
                            check_table.Table_Item.Stop_Opacity = 0.3f;
                            try
                            {
                                // Stops and removes every paused-counter timer tagged with this
                                // table id; a failure inside the loop shows a message box.
                                foreach (DispatcherTimer planned_counter in List_Counter_Paused_Timmer)
                                {
                                    try
                                    {
                                        if ((int)planned_counter.Tag == check_table.Click_Info.Id_Table)
                                        {
                                            planned_counter.Stop();
                                            List_Counter_Paused_Timmer.Remove(planned_counter);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        MessageBox.Show("Lỗi tắt bộ đếm thời gian");
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                            try
                            {
                                // The game's display timer is found by its Tag, stopped, and
                                // removed from List_Timer.
                                DispatcherTimer closeTimer = List_Timer.Where(h => (int)h.Tag == check_table.Click_Info.Id_Table).SingleOrDefault();
                                if (closeTimer != null)
                                {
                                    closeTimer.Stop();
                                    List_Timer.Remove(closeTimer);
                                }
                            }
                            catch (Exception)
                            {


                            }
                            // Ending sends Table_Mac, not Mobile_Mac, and writes to the timer
                            // device before the main port, the reverse of the start order.
                            if (serial_timmer.IsOpen)
                            {
                                try
                                {
                                    serial_timmer.WriteLine(check_table.Check_Price_Table.Table_Mac);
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
                                    if (serial_timmer_static.IsOpen)
                                    {
                                        serial_timmer_static.WriteLine(check_table.Check_Price_Table.Table_Mac);
                                        Thread.Sleep(1);
                                    }
                                    else
                                    {
                                        isLoaded = true;
                                        ConnectRS232_Timer();
                                        serial_timmer.WriteLine(check_table.Check_Price_Table.Table_Mac);
                                        Thread.Sleep(1);
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                            // Only the write on an already open serial port sleeps 1000 ms here;
                            // the fallback paths sleep 1 ms.
                            if (serial.IsOpen)
                            {
                                try
                                {
                                    serial.WriteLine(check_table.Check_Price_Table.Table_Mac);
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
                                    if (searial_static.IsOpen)
                                    {
                                        // The write on this path goes to searial_static; the closed
                                        // path connects through ConnectRS232 and writes to serial.
                                        searial_static.WriteLine(check_table.Check_Price_Table.Table_Mac);
                                        Thread.Sleep(1);
                                    }
                                    else
                                    {
                                        isLoaded = true;
                                        ConnectRS232();
                                        serial.WriteLine(check_table.Check_Price_Table.Table_Mac);
                                        Thread.Sleep(1);
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                            check_table.Table_Item.Text_Foreground = Ended_Foreground;
                            // The end time and the ending staff id are written to the tracked row,
                            // and the final SaveChanges persists them unless the row is deleted
                            // below.
                            check_table.Check_Table_Start.End_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                            check_table.Check_Table_Start.Id_Staff = check_table.Click_Info.Id_Staff;
                            // A null Count_Minutes converts to 0, so such a game counts as short.
                            int mins = Convert.ToInt32(check_table.Check_Table_Start.Count_Minutes);
                            // A game of three minutes or less is deleted, but only when it has no
                            // unpaid Ouput_Orders; so 3 minutes deletes it and 4 keeps it.
                            if (mins <= 3)
                            {
                                // Ouput_Orders rows are linked to the game by Id_Game; an unpaid
                                // one keeps the game row in place.
                                var List_Output_Games = new List<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == check_table.Check_Table_Start.Id && c.Paid_Date == null).OrderByDescending(c => c.Created_Date).ToList());
                                if (List_Output_Games.Count() <= 0)
                                {
                                    db.Game_Orders.Remove(check_table.Check_Table_Start);
                                    // Marking the entry Deleted after Remove makes sure the save
                                    // issues the delete.
                                    db.Entry(check_table.Check_Table_Start).State = System.Data.Entity.EntityState.Deleted;
                                    db.SaveChanges();
                                    // After the short game is deleted, the table shows the newest
                                    // remaining open or unpaid game, if there is one.
                                    var check_order = new List<Game_Orders>(db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == check_table.Click_Info.Id_Table).OrderByDescending(c => c.Created_Date).ToList());
                                    if (check_order.Count() > 0)
                                    {
                                        var Open_Order = check_order.First();
                                        // Only a game that has ended but is unpaid is shown; a
                                        // still running newest game leaves the display as it was.
                                        if (Open_Order.End_Time != null && Open_Order.Paid_Date == null)
                                        {
                                            DateTime time_counter = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                                            time_counter = time_counter.Date + Convert.ToDateTime(Open_Order.End_Time).TimeOfDay;
                                            TimeSpan fromDays = TimeSpan.FromDays(23);
                                            // Elapsed minutes are the whole minutes between that
                                            // game's Start_Time and End_Time.
                                            int minutes = (int)(Convert.ToDateTime(Open_Order.End_Time) - Convert.ToDateTime(Open_Order.Start_Time)).TotalMinutes;

                                            check_table.Table_Item.Table_Timer = TimeSpan.FromMinutes(minutes).ToString(@"hh\:mm");

                                            check_table.Table_Item.Text_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
                                            int totalMinutes = (int)(Convert.ToDateTime(Open_Order.End_Time) - Convert.ToDateTime(Open_Order.Start_Time)).TotalMinutes;


                                            // A negative span means End_Time comes before
                                            // Start_Time. The shown time is then rebuilt from
                                            // yesterday's date plus End_Time's time of day, minus
                                            // Start_Time, plus fromDays.
                                            if (totalMinutes < 0)
                                            {
                                                totalMinutes += 1440;
                                                check_table.Table_Item.Table_Timer = (time_counter - Open_Order.Start_Time.Value + fromDays).ToString(@"hh\:mm");
                                            }
                                            else
                                            {
                                                // Hours come from TotalHours, so they are not capped
                                                // at 23: 1500 minutes shows as "25:00".
                                                int minutes_of_day = (int)(Convert.ToDateTime(Open_Order.End_Time) - Convert.ToDateTime(Open_Order.Start_Time)).TotalMinutes;
                                                TimeSpan result_in_minutes = TimeSpan.FromMinutes(minutes_of_day);
                                                check_table.Table_Item.Table_Timer = $"{(int)result_in_minutes.TotalHours:00}:{result_in_minutes.Minutes:00}";
                                            }
                                            // The money shown is the stored Price_Game of that
                                            // ended game; a null value throws into the outer
                                            // catch.
                                            check_table.Table_Item.Table_Game_Money = (int)Open_Order.Price_Game;
                                            check_table.Table_Item.Text_Foreground = Ended_Foreground;
                                        }
                                    }
                                    else
                                    {
                                        // With no open or unpaid game left, the item goes back to
                                        // its idle display.
                                        check_table.Table_Item.Table_Timer = "00:00";
                                        check_table.Table_Item.Table_Game_Money = 0;
                                        check_table.Table_Item.Text_Foreground = Default_Foreground;
                                    }

                                }
                                else
                                {
                                    // With unpaid outputs the game is kept, and this save persists
                                    // its End_Time and Id_Staff.
                                    db.SaveChanges();
                                }
                            }
                        }
                    }
                    // One save persists the changes made by whichever path ran, such as the
                    // End_Time, the Id_Staff and the cleared Id_Event.
                    db.SaveChanges();
                }
                catch (Exception)
                {
                    try
                    {
                        // Cleanup runs only for tables found in List_Table_Item.
                        if (!check_table_static_position)
                        {
                            var List_Game = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == _UILib.Id_Table).ToList();
                            // More than one game without End_Time on the same table makes the
                            // SingleOrDefault lookup above throw, so the first of them is deleted
                            // and the click is run again.
                            if (List_Game.Count() > 1)
                            {
                                db.Game_Orders.Remove(List_Game[0]);
                                db.SaveChanges();
                                // The command is executed again with the same button, which starts
                                // this handling over with a fresh context.
                                Click_Start_Stop_Command_2.Execute(p);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during cleanup is shown as a message with the table id
                        // added.
                        MessageBox.Show(ex.Message + " / " + _UILib.Id_Table.ToString());
                    }
                }


            }
        }
    }
}
