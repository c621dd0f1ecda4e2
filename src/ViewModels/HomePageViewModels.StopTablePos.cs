/*
 * Ends or restarts the timed session of one billiards table from a POS button, keeping the table's
 * on-screen item, its dispatcher timers, the open Game_Orders row and the serial devices in step.
 * The button's Tag gives the table id and its Content a staff id, after which the table's open
 * order and its Event_Register row pick the path. If that row's Id_Event is 1, the flag is
 * cleared, a fresh one-minute timer continues from the saved minute count and Mobile_Mac goes to
 * the serial ports. Otherwise every timer for the table is stopped, Table_Mac is sent, End_Time is
 * stamped and sessions of three minutes or less may be deleted. Timers are found in the shared
 * lists by the table id kept in their Tag.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        /// <summary>
        /// Uses a single context for the whole call, so entities changed in either branch are saved
        /// by the final SaveChanges or, in the short-session path, by the earlier SaveChanges
        /// calls.
        /// </summary>
        private void Stop_Table_POS(Button p)
        {
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {
                CusClickStart obj = new CusClickStart();
                // Tag must hold a number convertible to int; a failure here is outside every try
                // block and escapes the method.
                obj.Id_Table = Convert.ToInt32(p.Tag);
                obj.Id_Staff = 1000;
                // Content that cannot be read as a number leaves the staff id at 1000, which is
                // then treated as a missing id.
                try
                {
                    obj.Id_Staff = Convert.ToInt32(p.Content);
                }
                catch (Exception)
                {
                    obj.Id_Staff = 1000;
                }
                // Builds a login window only to read the ids held by its view model; the window
                // itself is not shown here.
                LoginWindow wd = new LoginWindow();
                LoginWindowViewModels login = wd.DataContext as LoginWindowViewModels;
                // Takes the Id_Sale text unless it is empty, and otherwise falls back to Id_Login.
                string _Staff_Log = login.Id_Sale.ToString() != null && !string.IsNullOrEmpty(login.Id_Sale.ToString()) ? login.Id_Sale.ToString() : login.Id_Login.ToString();
                // A staff id of 1000 (the parse fallback) or 0 is replaced by the logged-in id, so
                // the order is never stamped with those values from the button.
                if (obj.Id_Staff == 1000 || obj.Id_Staff == 0)
                {
                    obj.Id_Staff = Convert.ToInt32(_Staff_Log);
                }
                // Set only when the table item had to be taken from List_Table_Static; the outer
                // handler skips duplicate-order cleanup for such tables.
                bool IsDynamic = false;
                try
                {
                    var obj1 = new CusClickStart1();
                    obj1.obj = obj;
                    try
                    {
                        // SingleOrDefault returns null when nothing matches and throws only when
                        // two or more items share the id, so only the duplicate case falls through
                        // to the static list.
                        obj1.Table_Item = List_Table_Item.Where(c => c.Id == obj1.obj.Id_Table).SingleOrDefault();
                    }
                    catch (Exception)
                    {
                        obj1.Table_Item = List_Table_Static.Where(c => c.Id == obj1.obj.Id_Table).SingleOrDefault();
                        IsDynamic = true;
                    }
                    // Stops the blink animation and restores the card colour: Cus_Background when
                    // set, else the fixed default. A null item or a colour string BrushConverter
                    // cannot parse is ignored here.
                    try
                    {
                        obj1.Table_Item.Blink.Stop();
                        if (string.IsNullOrEmpty(obj1.Table_Item.Cus_Background))
                        {
                            obj1.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                        }
                        else
                        {
                            obj1.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(obj1.Table_Item.Cus_Background);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Exactly one open order (End_Time null) is expected; with two or more,
                    // SingleOrDefault throws and the outer handler removes the extra one and
                    // retries.
                    obj1.Check_Table_Start = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == obj1.obj.Id_Table).SingleOrDefault();
                    obj1.Check_Price_Table = db.Tables.Where(c => c.Id == obj1.obj.Id_Table).SingleOrDefault();
                    Club_Info club = db.Club_Info.SingleOrDefault();
                    // Table_Price must have a value; a null price throws and ends in the outer
                    // handler.
                    obj1.Price_Unit = obj1.Check_Price_Table.Table_Price.Value;
                    obj1.Counter = 1;
                    // Looks up the event row by matching Id_Customer to the game order's Id. With
                    // no open order, Check_Table_Start is null, this line throws and the method
                    // ends in the handler without saving.
                    var Check_Event_Register_Noel = db.Event_Register.Where(c => c.Id_Customer == obj1.Check_Table_Start.Id).SingleOrDefault();
                    // The null-conditional keeps a missing event row on the normal stop path
                    // below.
                    if (Check_Event_Register_Noel?.Id_Event == 1)
                    {
                        var obj1a = new CusClickStart1a();
                        obj1a.obj1 = obj1;
                        // Clearing the flag on the tracked entity means the next stop of this
                        // table takes the normal stop path; the change is saved by the SaveChanges
                        // after both branches.
                        Check_Event_Register_Noel.Id_Event = 0;
                        // Puts the Start, Stop and Pause flags and opacities into the opposite
                        // state from the normal stop branch; Pause is changed only for tables
                        // whose Active is 1.
                        obj1a.obj1.Table_Item.Start_Disabled = false;
                        obj1a.obj1.Table_Item.Stop_Disabled = true;
                        if (obj1a.obj1.Table_Item.Active == 1)
                        {
                            obj1a.obj1.Table_Item.Pause_Disabled = true;
                            obj1a.obj1.Table_Item.Pause_Opacity = 1f;
                        }
                        obj1a.obj1.Table_Item.Start_Opacity = 0.3f;
                        obj1a.obj1.Table_Item.Stop_Opacity = 1f;
                        try
                        {
                            try
                            {
                                // Removes any paused and running timers for this table before a
                                // new one is added, so List_Timer holds at most one timer per
                                // table id after this block.
                                var paused = List_Counter_Paused_Timmer.Where(_ => Convert.ToInt32(_.Tag) == obj1a.obj1.obj.Id_Table).SingleOrDefault();
                                if (paused != null)
                                {
                                    paused.Stop();
                                    List_Counter_Paused_Timmer.Remove(paused);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                var timer1 = List_Timer.Where(_ => Convert.ToInt32(_.Tag) == obj1a.obj1.obj.Id_Table).SingleOrDefault();
                                if (timer1 != null)
                                {
                                    timer1.Stop();
                                    List_Timer.Remove(timer1);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {

                        }
                        // The hh format shows only the hours part of the span, so 1500 minutes
                        // displays as 01:00 rather than 25:00.
                        obj1a.obj1.Table_Item.Table_Timer = TimeSpan.FromMinutes(obj1a.obj1.Check_Table_Start.Count_Minutes.Value).ToString("hh\\:mm");
                        int Game_Money = 0;
                        // The weekday is mapped to the numbering stored in Apply_Days, and the
                        // query keeps price bands for this table type whose Apply_Days contains
                        // that number as text.
                        obj1a.currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                        var List_Detail_Prices = new ObservableCollection<Table_Detail_Prices>(db.Table_Detail_Prices.Where(c => c.Id_Table == obj1a.obj1.Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(obj1a.currentDay.ToString())));
                        // With no band for today, the table's base price from Table_Price is used.
                        if (List_Detail_Prices.Count == 0)
                        {
                            obj1a.obj1.Table_Item.Table_Game_Money = obj1a.obj1.Price_Unit;
                            Game_Money = obj1a.obj1.Price_Unit;
                        }
                        else
                        {
                            bool isFound = false;
                            // Each band's times of day are placed on today's date and the first
                            // band that contains the current time sets the price.
                            foreach (var item in List_Detail_Prices)
                            {
                                var now = PreciseClockService.Instance.CurrentTime.DateTime;
                                var startTime = item.Start_Time.TimeOfDay;
                                var endTime = item.End_Time.TimeOfDay;
                                var startDate = now.Date.Add(startTime);
                                var endDate = now.Date.Add(endTime);
                                var duration = endDate - startDate;
                                // A negative duration means the band crosses midnight. Example:
                                // band 22:00–02:00; at 23:00 the end moves to 02:00 tomorrow, and
                                // at 01:00 the start moves to 22:00 yesterday, so both times fall
                                // inside.
                                if (duration.TotalHours < 0)
                                {
                                    if (now >= startDate)
                                    {
                                        endDate = endDate.AddDays(1);
                                    }
                                    else
                                    {
                                        startDate = startDate.AddDays(-1);
                                    }
                                }
                                if (now >= startDate && now <= endDate)
                                {
                                    obj1a.obj1.Table_Item.Table_Game_Money = item.Price;
                                    Game_Money = item.Price;
                                    isFound = true;
                                    break;
                                }
                            }
                            // When bands exist for today but none covers the current time, the
                            // base table price is used as well.
                            if (!isFound)
                            {
                                obj1a.obj1.Table_Item.Table_Game_Money = obj1a.obj1.Check_Price_Table.Table_Price.Value;
                                Game_Money = obj1a.obj1.Check_Price_Table.Table_Price.Value;
                            }
                        }
                        obj1a.obj1.Table_Item.Text_Foreground = Started_Foreground;
                        // The counter continues from the minutes already stored on the order
                        // rather than from 1.
                        obj1a.obj1.Counter = obj1a.obj1.Check_Table_Start.Count_Minutes.Value;
                        // Takes the newest order for the table that is unfinished or unpaid; the
                        // timer's tick handler on obj1a works with this order.
                        var List_Game = db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == obj1a.obj1.obj.Id_Table).OrderByDescending(c => c.Created_Date).ToList();
                        obj1a._Check_Game_Order = List_Game.FirstOrDefault();
                        // Ticks once per minute on the application dispatcher, so Timer_Tick runs
                        // on the UI thread.
                        DispatcherTimer timer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, obj1a.Timer_Tick, Application.Current.Dispatcher);
                        timer.Start();
                        // The Tag holds the table id that the stop code here and in later calls
                        // uses to find this timer.
                        timer.Tag = obj1a.obj1.obj.Id_Table;
                        List_Timer.Add(timer);
                        // The MAC goes to the main port when it is open, otherwise to
                        // searial_static, and as a last resort the main port is reconnected first.
                        // Each write is followed by a one-second pause on the UI thread.
                        if (serial.IsOpen)
                        {
                            try
                            {
                                serial.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1000);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            if (searial_static.IsOpen)
                            {
                                searial_static.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                // This reconnect-and-write path has no local try, so a failure
                                // here reaches the outer handler and skips the final SaveChanges.
                                isLoaded = true;
                                ConnectRS232();
                                serial.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1000);
                            }
                        }
                        // The timer port follows the same open, static, reconnect order with a 1
                        // ms pause, and its errors are swallowed.
                        if (serial_timmer.IsOpen)
                        {
                            try
                            {
                                serial_timmer.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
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
                                    serial_timmer_static.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(obj1a.obj1.Check_Price_Table.Mobile_Mac);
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
                        // Normal stop: the table's buttons return to the state for a stopped
                        // session.
                        obj1.Table_Item.Start_Disabled = true;
                        obj1.Table_Item.Stop_Disabled = false;
                        if (obj1.Table_Item.Active == 1)
                        {
                            obj1.Table_Item.Pause_Disabled = false;
                            obj1.Table_Item.Pause_Opacity = 0.3f;
                        }
                        obj1.Table_Item.Start_Opacity = 1f;
                        obj1.Table_Item.Stop_Opacity = 0.3f;
                        try
                        {
                            // Stops and removes each paused timer whose Tag matches this table. A
                            // failure inside the loop body shows a message box, and anything
                            // escaping the loop is swallowed by the surrounding catch.
                            foreach (var timer in List_Counter_Paused_Timmer)
                            {
                                try
                                {
                                    if (Convert.ToInt32(timer.Tag) == obj1.obj.Id_Table)
                                    {
                                        timer.Stop();
                                        List_Counter_Paused_Timmer.Remove(timer);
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
                            // Stops the running per-minute timer so the counter no longer advances
                            // after the stop.
                            var timer = List_Timer.Where(_ => Convert.ToInt32(_.Tag) == obj1.obj.Id_Table).SingleOrDefault();
                            if (timer != null)
                            {
                                timer.Stop();
                                List_Timer.Remove(timer);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Stop sends Table_Mac to the timer port before the main port, the reverse
                        // of the event branch's order.
                        if (serial_timmer.IsOpen)
                        {
                            try
                            {
                                serial_timmer.WriteLine(obj1.Check_Price_Table.Table_Mac);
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
                                    serial_timmer_static.WriteLine(obj1.Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(obj1.Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Only an open main port gets the one-second pause after the write; the
                        // static and reconnect paths pause 1 ms.
                        if (serial.IsOpen)
                        {
                            try
                            {
                                serial.WriteLine(obj1.Check_Price_Table.Table_Mac);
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
                                    searial_static.WriteLine(obj1.Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(obj1.Check_Price_Table.Table_Mac);
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        obj1.Table_Item.Text_Foreground = Ended_Foreground;
                        // End_Time and Id_Staff are changed on the tracked order, so sessions
                        // longer than three minutes are written by the SaveChanges after the
                        // branch.
                        obj1.Check_Table_Start.End_Time = PreciseClockService.Instance.CurrentTime.DateTime;
                        obj1.Check_Table_Start.Id_Staff = obj1.obj.Id_Staff;
                        // The stored minute count decides whether the session was too short to
                        // keep.
                        var sq1 = System.Convert.ToInt32(obj1.Check_Table_Start.Count_Minutes);
                        if (sq1 <= 3)
                        {
                            // A short session is deleted only if it has no unpaid output orders
                            // linked by Id_Game; otherwise it is kept with its new End_Time.
                            var CheckGaem = db.Ouput_Orders.Where(c => c.Paid_Date == null && c.Id_Game == obj1.Check_Table_Start.Id).OrderByDescending(c => c.Created_Date).ToList();
                            if (CheckGaem.Count <= 0)
                            {
                                // Remove and the Deleted state both mark the order for deletion,
                                // and SaveChanges writes it before the table is queried again.
                                db.Game_Orders.Remove(obj1.Check_Table_Start);
                                db.Entry(obj1.Check_Table_Start).State = System.Data.Entity.EntityState.Deleted;
                                db.SaveChanges();
                                // After the deletion, the card shows the newest remaining order
                                // that is unfinished or unpaid, if one exists.
                                var CheckDb = db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == obj1.obj.Id_Table).OrderByDescending(c => c.Created_Date).ToList();
                                if (CheckDb.Count > 0)
                                {
                                    var CheckCurrent = CheckDb.First();
                                    // Only an order that has ended but is unpaid fills the card;
                                    // an order still running leaves the card as set above.
                                    if (CheckCurrent.End_Time != null && CheckCurrent.Paid_Date == null)
                                    {
                                        var yesterday = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1 * 1).Date + (TimeSpan)CheckCurrent.End_Time.Value.TimeOfDay;
                                        var Check = (int)(CheckCurrent.End_Time.Value - CheckCurrent.Start_Time.Value).TotalMinutes;
                                        obj1.Table_Item.Table_Timer = TimeSpan.FromMinutes((int)(CheckCurrent.End_Time.Value - CheckCurrent.Start_Time.Value).TotalMinutes).ToString("hh\\:mm");
                                        obj1.Table_Item.Text_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
                                        var Check1 = (int)(CheckCurrent.End_Time.Value - CheckCurrent.Start_Time.Value).TotalMinutes;
                                        // A negative span means End_Time is earlier than
                                        // Start_Time. The whole days added below do not appear in
                                        // the hh:mm text.
                                        if (Check1 < 0)
                                        {
                                            Check1 += 24 * 60;
                                            obj1.Table_Item.Table_Timer = (yesterday - CheckCurrent.Start_Time.Value + TimeSpan.FromDays(23 * 1)).ToString("hh\\:mm");
                                        }
                                        else
                                        {
                                            // Example: 125 minutes gives "02:05", and since
                                            // TotalHours does not stop at 24, 1500 minutes gives
                                            // "25:00".
                                            var time = TimeSpan.FromMinutes((int)(CheckCurrent.End_Time.Value - CheckCurrent.Start_Time.Value).TotalMinutes);
                                            obj1.Table_Item.Table_Timer = String.Format("{0:00}:{1:00}", (int)time.TotalHours, time.Minutes);
                                        }
                                        obj1.Table_Item.Table_Game_Money = CheckCurrent.Price_Game.Value;
                                        obj1.Table_Item.Text_Foreground = Ended_Foreground;
                                    }
                                }
                                else
                                {
                                    // With no remaining open or unpaid order, the card goes back
                                    // to an empty table: 00:00, no money, default colour.
                                    obj1.Table_Item.Table_Timer = "00:00";
                                    obj1.Table_Item.Table_Game_Money = 0;
                                    obj1.Table_Item.Text_Foreground = Default_Foreground;
                                }
                            }
                            else
                            {
                                // Kept short sessions are marked Modified and saved at once, so
                                // End_Time and Id_Staff persist before the final save.
                                db.Entry(obj1.Check_Table_Start).State = System.Data.Entity.EntityState.Modified;
                                db.SaveChanges();
                            }
                        }
                    }
                    // Writes changes from both branches, including the cleared event flag and the
                    // new End_Time on longer sessions.
                    db.SaveChanges();
                }
                catch (Exception)
                {
                    try
                    {
                        // Cleanup runs only for tables found in List_Table_Item, which use the
                        // open-order query above.
                        if (!IsDynamic)
                        {
                            var CheckCrash = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == obj.Id_Table).ToList();
                            // Two or more open orders for the table make the SingleOrDefault above
                            // throw. The first order in the returned list is removed and the stop
                            // command runs again; each retry removes one extra order until one is
                            // left.
                            if (CheckCrash.Count > 1)
                            {
                                db.Game_Orders.Remove(CheckCrash[0]);
                                db.SaveChanges();
                                // Runs the whole stop through the command with the same button, so
                                // the retry repeats the steps above from the start.
                                Click_Stop_Table_POS.Execute(p);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during cleanup is shown with the table id appended after a
                        // slash.
                        MessageBox.Show(ex.Message + " / " + obj.Id_Table.ToString());
                    }
                }
            }
        }
    }
}
