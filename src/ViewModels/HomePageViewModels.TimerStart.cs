/*
 * Starts or resumes the per-minute billing clock for one billiards table and keeps its on-screen
 * tile, its open game order in the database and an optional serial display in step. The method
 * reads the table's open order and base price. If the order carries a resume flag, it continues
 * the counter from the stored minutes and also sends the time out over the serial port. Otherwise,
 * when no order is open and Type is true, it creates a new order. Both branches then attach a
 * one-minute DispatcherTimer that adds a minute's price to the order's stored total on each tick.
 * The tick's result depends on the timer-of-day price rules that apply at that moment. The timer
 * is registered in List_Timer under the table id. Any unhandled failure ends in a cleanup that
 * deletes a surplus open order for the table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Lorrovan.Models;
using Application = System.Windows.Application;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        /// <summary>
        /// Id_Table is matched both against the in-memory tiles in List_Table_Item and against the
        /// Tables and Game_Orders rows. A new game is created only when no open order exists and
        /// Type is true. When an open order exists without the resume flag, or Type is false, the
        /// call only stops the blink, restores the colour and sets the button states.
        /// </summary>
        private void Start_Stop_Table_Timer(int Id_Table, bool Type)
        {
            try
            {
                // This context serves only the setup. Each timer tick opens its own context,
                // because the timer runs long after this using block has disposed this one.
                using (BilliardsDatabaseEntities Context = new BilliardsDatabaseEntities())
                {
                    // SingleOrDefault throws if two tiles share the id. That exception escapes to
                    // the outer catch at the bottom of the method.
                    Cus_Table_Home Table_Item = List_Table_Item.Where(c => c.Id == Id_Table).SingleOrDefault();
                    // A null tile, a null Blink or an unparsable colour string in Cus_Background
                    // is swallowed here, so the database work below still runs.
                    try
                    {
                        Table_Item.Blink.Stop();
                        // An empty or null custom background falls back to the fixed default
                        // colour.
                        if (string.IsNullOrEmpty(Table_Item.Cus_Background))
                        {
                            Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                        }
                        else
                        {
                            Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(Table_Item.Cus_Background);
                        }
                    }
                    catch (Exception) { }
                    // This looks up the table's open order, meaning one with no End_Time. With two
                    // or more open orders for the table, SingleOrDefault throws, and the outer
                    // catch then deletes one of them.
                    Game_Orders Check_Table_Start = Context.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).SingleOrDefault<Game_Orders>();
                    Table Check_Price_Table = Context.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    Club_Info Club_Info_Value = Context.Club_Info.SingleOrDefault();
                    // This is the base price per minute, used whenever no timed rule matches. If
                    // the table row is missing or its Table_Price is null, this line throws and
                    // control goes to the outer catch.
                    int Price_Unit = Check_Price_Table.Table_Price.Value;
                    // Counter is captured by the timer delegates below and holds the elapsed
                    // minutes shown on the tile. It is shared state that lives as long as the
                    // timer.
                    int Counter = 1;

                    try
                    {
                        // These button states are set before the branch is chosen, so they apply
                        // whether the call resumes, creates a game or changes nothing more.
                        Table_Item.Start_Disabled = false;
                        Table_Item.Stop_Disabled = true;
                        if (Table_Item.Active == 1)
                        {
                            Table_Item.Pause_Disabled = true;
                            Table_Item.Pause_Opacity = 1;
                        }
                        Table_Item.Start_Opacity = 0.3f;
                        Table_Item.Stop_Opacity = 1f;
                        // The event row is keyed by the open order's Id. When there is no open
                        // order, reading Check_Table_Start.Id throws, the catch further down
                        // swallows it, and control reaches the new-game check with
                        // Check_Table_Start null.
                        Event_Register Check_Event_Ispurchased = Context.Event_Register
                                           .Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault<Event_Register>();
                        // Id_Event 1 marks an order to resume. It is reset to 0 and saved before
                        // anything else, so a later call for the same order takes the non-resume
                        // path.
                        if (Check_Event_Ispurchased != null && Check_Event_Ispurchased.Id_Event == 1)
                        {
                            Check_Event_Ispurchased.Id_Event = 0;
                            Context.SaveChanges();
                            // Counter from Last Time
                            try
                            {
                                // The paused counter for this table is found by its Tag, which
                                // holds the table id. It is stopped and removed so that it cannot
                                // run beside the new timer. A non-int Tag or a duplicate match
                                // throws and is swallowed.
                                var itemToRemove = List_Counter_Paused_Timmer.Where(c => (int)c.Tag == Id_Table).SingleOrDefault();
                                if (itemToRemove != null)
                                {
                                    itemToRemove.Stop();
                                    List_Counter_Paused_Timmer.Remove(itemToRemove);
                                }
                            }
                            catch (Exception) { }
                            // The "hh" format shows only the hours part of the TimeSpan. For
                            // example, 75 stored minutes display as 01:15, while 1500 minutes (one
                            // day and one hour) display as 01:00.
                            TimeSpan elapsedResultTIme = TimeSpan.FromMinutes(Check_Table_Start.Count_Minutes.Value);
                            Table_Item.Table_Timer = elapsedResultTIme.ToString("hh\\:mm");

                            int Price_Game = 0;
                            // Calculate price base on time to  apply price
                            if (Check_Price_Table != null)
                            {
                                // A rule applies when its Id_Table equals the table's type id and
                                // its Apply_Days text contains the weekday number as a substring.
                                int currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                                ObservableCollection<Table_Detail_Prices> ful = new
                                  ObservableCollection<Table_Detail_Prices>(Context.Table_Detail_Prices
                                      .Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                      && c.Apply_Days.Contains(currentDay.ToString())));
                                // With no rule for today, the base price is the per-minute amount.
                                if (ful.Count == 0)
                                {
                                    Table_Item.Table_Game_Money = Price_Unit;
                                    Price_Game = Price_Unit;
                                }
                                else
                                {
                                    bool found = false;
                                    foreach (var item in ful)
                                    {
                                        // The clock is read again for every rule, so each
                                        // comparison uses the time at that moment.
                                        DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                        // Get the start and end times for the current rule
                                        TimeSpan startTime = item.Start_Time.TimeOfDay;
                                        TimeSpan endTime = item.End_Time.TimeOfDay;

                                        // Convert the start and end times to DateTime objects
                                        DateTime startDateTime = currentTime.Date.Add(startTime);
                                        DateTime endDateTime = currentTime.Date.Add(endTime);

                                        // A negative span means the window crosses midnight. For a
                                        // 22:00 to 02:00 rule, a time of 23:30 moves the end to
                                        // 02:00 tomorrow, so it matches. A time of 01:00 moves the
                                        // start to 22:00 yesterday, so it also matches. A time of
                                        // 12:00 also moves the start back, but it lies after the
                                        // 02:00 end and does not match.
                                        if ((endDateTime - startDateTime).TotalHours < 0)
                                        {
                                            if (currentTime >= startDateTime)
                                            {
                                                endDateTime = endDateTime.AddDays(1); // Move end time to next day
                                            }
                                            else
                                            {
                                                startDateTime = startDateTime.AddDays(-1); // Move start time to previous day
                                            }
                                        }

                                        // Check if the current time falls within the time range
                                        if (currentTime >= startDateTime && currentTime <= endDateTime)
                                        {
                                            // Both bounds are inclusive, and the first matching
                                            // rule in the order the query returns wins. On resume,
                                            // the tile shows only this one-minute price until the
                                            // first tick replaces it with the stored total plus a
                                            // minute.
                                            Table_Item.Table_Game_Money = item.Price;
                                            Price_Game = item.Price;
                                            found = true;
                                            break;
                                        }
                                    }
                                    // When rules exist for today but none covers the current time,
                                    // the base price is used.
                                    if (!found)
                                    {
                                        Table_Item.Table_Game_Money = Price_Unit;
                                        Price_Game = Price_Unit;
                                        found = false;
                                    }
                                }

                            }

                            Table_Item.Text_Foreground = Started_Foreground;
                            // The counter continues from the stored minutes. With 75 stored, the
                            // first tick shows 01:16.
                            Counter = Check_Table_Start.Count_Minutes.Value;
                            // Get last order
                            List<Game_Orders> ListGame_Orders = new List<Game_Orders>
                                (Context.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == Id_Table)
                                    .OrderByDescending(c => c.Created_Date));
                            // This picks the newest order by Created_Date among the table's orders
                            // that are still open or still unpaid. The timer adds to this order,
                            // and it is held in memory across ticks.
                            var _Check_Game_Order = ListGame_Orders.FirstOrDefault();


                            // This is a one-minute timer that runs its delegate on the
                            // application's UI dispatcher, so the tile's properties are updated on
                            // the UI thread. The delegate shares Counter, Price_Game, Table_Item
                            // and _Check_Game_Order with this call.
                            System.Windows.Threading.DispatcherTimer Timer_Started =
                                new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 1, 0),
                                DispatcherPriority.Normal, delegate
                                {
                                    // Each tick uses a fresh context. The order captured above is
                                    // attached to it as Modified further down.
                                    using (BilliardsDatabaseEntities _Context = new BilliardsDatabaseEntities())
                                    {
                                        try
                                        {
                                            // UnStop Working Game
                                            Counter = Counter + 1;

                                            // Counter moves up by one minute per tick, independent
                                            // of what the database holds.
                                            TimeSpan elapsedTime = TimeSpan.FromMinutes(Counter);
                                            Table_Item.Table_Timer = elapsedTime.ToString("hh\\:mm");

                                            // The tick loads the rules of the table type for the
                                            // current weekday, as at start.
                                            int tickDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                                            // The rules are queried again on every tick, so a
                                            // change of weekday or a newly saved rule affects the
                                            // next minute's price.
                                            ObservableCollection<Table_Detail_Prices> content2 = new ObservableCollection<Table_Detail_Prices>
                                                               (_Context.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                                               && c.Apply_Days.Contains(tickDay.ToString())));

                                            if (content2.Count == 0)
                                            {
                                                // The new total is the order's in-memory total plus
                                                // one minute at the base price. For example, 500
                                                // plus a base price of 10 gives 510.
                                                Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                                Price_Game = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                            }
                                            else
                                            {
                                                bool Ishaveday = false;
                                                foreach (var item in content2)
                                                {
                                                    DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                                    // Get the start and end times for the current rule
                                                    TimeSpan startTime = item.Start_Time.TimeOfDay;
                                                    TimeSpan endTime = item.End_Time.TimeOfDay;
                                                    // Convert the start and end times to DateTime objects
                                                    DateTime startDateTime = currentTime.Date.Add(startTime);
                                                    DateTime endDateTime = currentTime.Date.Add(endTime);

                                                    // This is the same midnight handling as at start. A
                                                    // rule window that wraps past midnight is stretched
                                                    // to the next day or back to the previous one.
                                                    if ((endDateTime - startDateTime).TotalHours < 0)
                                                    {
                                                        if (currentTime >= startDateTime)
                                                        {
                                                            endDateTime = endDateTime.AddDays(1); // Move end time to next day
                                                        }
                                                        else
                                                        {
                                                            startDateTime = startDateTime.AddDays(-1); // Move start time to previous day
                                                        }
                                                    }

                                                    // Check if the current time falls within the time range
                                                    if (currentTime >= startDateTime && currentTime <= endDateTime)
                                                    {
                                                        // The per-minute price of the first matching rule is
                                                        // added to the running total.
                                                        Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + item.Price;
                                                        Price_Game = _Check_Game_Order.Price_Game.Value + item.Price;
                                                        Ishaveday = true;
                                                        break;
                                                    }

                                                }
                                                // If no rule window covers the current minute, the
                                                // base price is added instead.
                                                if (Ishaveday == false)
                                                {
                                                    Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                                    Price_Game = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                                    Ishaveday = false;
                                                }
                                            }
                                            // IsFree is read back from the database on every tick,
                                            // so a value saved there after the game started is
                                            // picked up on the next minute.
                                            _Check_Game_Order.IsFree = _Context.Game_Orders.Where(c => c.Id == _Check_Game_Order.Id).Select(c => c.IsFree).FirstOrDefault();
                                            // A free game shows 0, and its unit price is zeroed
                                            // before the total is copied below.
                                            if (_Check_Game_Order.IsFree == 1) { Table_Item.Table_Game_Money = 0; _Check_Game_Order.Price_Unit = 0; }
                                            // The stored total is taken from the tile's value. For
                                            // a free game this writes 0 on each tick, so nothing
                                            // accumulates.
                                            _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                                            // Count_Minutes moves by one per tick on the in-memory
                                            // order, which then holds the value the next tick
                                            // builds on.
                                            _Check_Game_Order.Count_Minutes = _Check_Game_Order.Count_Minutes + 1;
                                            // The order is attached here as Modified so the save
                                            // writes the new total and minutes; failures are
                                            // swallowed each minute.
                                            _Context.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                                            _Context.SaveChanges();
                                        }

                                        catch (Exception) { }
                                    }
                                },
                            Application.Current.Dispatcher);
                            // The first tick fires one minute after Start, not immediately.
                            Timer_Started.Start();

                            // The Tag holds the table id, the same key the paused-counter lookup
                            // above matches on. List_Timer keeps the timer reachable by table.
                            Timer_Started.Tag = Id_Table;
                            List_Timer.Add(Timer_Started);
                            // Send TIMER to PC44
                            TimeSpan Hour_Timer_Send = TimeSpan.FromMinutes(Counter);
                            // This is the same hh:mm text as the tile shows after resuming, taken
                            // from the stored minutes.
                            string Final_Hour_Timer = Hour_Timer_Send.ToString("hh\\:mm");
                            // The time is written to the serial display only when the port is
                            // already open. Unlike the new-game branch, this path sends the time.
                            if (serial_timmer.IsOpen)
                            {
                                // Ids below 10 get a leading zero, so table 7 at 75 minutes sends
                                // *07T01:15# and table 12 sends *12T01:15#. WriteLine then appends
                                // the port's newline.
                                if (Table_Item.Id > 9)
                                {
                                    serial_timmer.WriteLine("*" + Table_Item.Id + "T" + Final_Hour_Timer + "#");
                                }
                                else
                                {
                                    serial_timmer.WriteLine("*0" + Table_Item.Id + "T" + Final_Hour_Timer + "#");
                                }
                            }
                            // Returning here keeps the new-game branch from also running for a
                            // resumed order.
                            return;
                        }
                    }
                    catch (Exception) { }
                    // A new order is created only when the table has no open order.
                    if (Check_Table_Start == null)
                    {
                        // With Type false and no open order, the method does nothing further.
                        if (Type == true)
                        {
                            Table_Item.Start_Disabled = false;
                            Table_Item.Stop_Disabled = true;
                            if (Table_Item.Active == 1)
                            {
                                Table_Item.Pause_Disabled = true;
                                Table_Item.Pause_Opacity = 1;
                            }
                            Table_Item.Start_Opacity = 0.3f;
                            Table_Item.Stop_Opacity = 1f;
                            // A new game displays its first minute straight away, matching
                            // Count_Minutes 1 on the new order.
                            Table_Item.Table_Timer = "00:01";
                            int Price_Game = 0;
                            // The weekday is taken once here and used for the rule lookup of the
                            // first minute.
                            int currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                            // Calculate price base on time to  apply price
                            if (Check_Price_Table != null)
                            {
                                // This runs the same rule selection as the resume path. The first
                                // minute is charged at the matching rule's price or at the base
                                // price.
                                ObservableCollection<Table_Detail_Prices> content2 = new ObservableCollection<Table_Detail_Prices>
                                    (Context.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                    && c.Apply_Days.Contains(currentDay.ToString())));
                                if (content2.Count == 0)
                                {
                                    Table_Item.Table_Game_Money = Price_Unit;
                                    Price_Game = Price_Unit;
                                }
                                else
                                {
                                    bool Ishaveday = false;
                                    foreach (var item in content2)
                                    {
                                        DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                        // Get the start and end times for the current rule
                                        TimeSpan startTime = item.Start_Time.TimeOfDay;
                                        TimeSpan endTime = item.End_Time.TimeOfDay;

                                        // Convert the start and end times to DateTime objects
                                        DateTime startDateTime = currentTime.Date.Add(startTime);
                                        DateTime endDateTime = currentTime.Date.Add(endTime);

                                        // A start time later than the end time means the window
                                        // wraps past midnight. It is shifted the same way as in
                                        // the resume path.
                                        if ((endDateTime - startDateTime).TotalHours < 0)
                                        {
                                            if (currentTime >= startDateTime)
                                            {
                                                endDateTime = endDateTime.AddDays(1); // Move end time to next day
                                            }
                                            else
                                            {
                                                startDateTime = startDateTime.AddDays(-1); // Move start time to previous day
                                            }
                                        }

                                        // Check if the current time falls within the time range
                                        if (currentTime >= startDateTime && currentTime <= endDateTime)
                                        {
                                            Table_Item.Table_Game_Money = item.Price;
                                            Price_Game = item.Price;
                                            Ishaveday = true;
                                            break;
                                        }


                                    }
                                    // When no rule window matches, the first minute is charged at
                                    // the base price.
                                    if (Ishaveday == false)
                                    {
                                        Table_Item.Table_Game_Money = Price_Unit;
                                        Price_Game = Price_Unit;
                                        Ishaveday = false;
                                    }
                                }

                            }
                            Table_Item.Text_Foreground = Started_Foreground;

                            // The new order starts at one minute, with the first minute's price as
                            // its total and the base price as its unit price.
                            Game_Orders NewGame = new Game_Orders()
                            {
                                Id_Table = Id_Table,
                                Start_Time = PreciseClockService.Instance.CurrentTime.DateTime,
                                Count_Minutes = 1, // Add 1 Minutes
                                Price_Unit = Price_Unit,
                                Price_Game = Price_Game,
                                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,

                            };
                            Context.Game_Orders.Add(NewGame);
                            Context.Entry(NewGame).State = System.Data.Entity.EntityState.Added;
                            // The save must come before the query below, so the newly created
                            // order can be read back.
                            Context.SaveChanges();
                            // Get last order
                            List<Game_Orders> ListGame_Orders = new List<Game_Orders>
                                (Context.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == Id_Table)
                                .OrderByDescending(c => c.Created_Date));
                            // This is normally the order just saved, being the newest open or
                            // unpaid order for the table. Its Id is assigned by the save above and
                            // is used when the tick re-reads IsFree.
                            var _Check_Game_Order = ListGame_Orders.FirstOrDefault();
                            System.Windows.Threading.DispatcherTimer Timer_Started =
                                new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 1, 0),
                                DispatcherPriority.Normal, delegate
                                {
                                    // Errors in a save or query are swallowed, as in the resume
                                    // path, so they do not escape on the UI dispatcher.
                                    using (BilliardsDatabaseEntities _Context = new BilliardsDatabaseEntities())
                                    {
                                        try
                                        {
                                        // UnStop Working Game
                                        Counter = Counter + 1;
                                        // Counter starts at 1 on a new game, so the first tick
                                        // shows 00:02, and the order's Count_Minutes also goes to
                                        // 2.
                                        TimeSpan elapsedResultTIme = TimeSpan.FromMinutes(Counter);

                                        Table_Item.Table_Timer = elapsedResultTIme.ToString("hh\\:mm");
                                        // As in the resume path, the rules are read with the
                                        // current weekday filter on each tick.
                                        int tickDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek);
                                        ObservableCollection<Table_Detail_Prices> content2 = new ObservableCollection<Table_Detail_Prices>
                                                           (_Context.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type
                                                           && c.Apply_Days.Contains(tickDay.ToString())));

                                        // Each tick adds one minute at the base price to the
                                        // stored total when no rule applies today.
                                        if (content2.Count == 0)
                                        {
                                            Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                            Price_Game = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                        }
                                        else
                                        {
                                            bool Ishaveday = false;
                                            foreach (var item in content2)
                                            {
                                                DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                                // Get the start and end times for the current rule
                                                TimeSpan startTime = item.Start_Time.TimeOfDay;
                                                TimeSpan endTime = item.End_Time.TimeOfDay;

                                                // Convert the start and end times to DateTime objects
                                                DateTime startDateTime = currentTime.Date.Add(startTime);
                                                DateTime endDateTime = currentTime.Date.Add(endTime);

                                                // This is the wrap-past-midnight adjustment again.
                                                // It is needed because each tick checks the current
                                                // time against the rule window.
                                                if ((endDateTime - startDateTime).TotalHours < 0)
                                                {
                                                    if (currentTime >= startDateTime)
                                                    {
                                                        endDateTime = endDateTime.AddDays(1); // Move end time to next day
                                                    }
                                                    else
                                                    {
                                                        startDateTime = startDateTime.AddDays(-1); // Move start time to previous day
                                                    }
                                                }

                                                // Check if the current time falls within the time range
                                                if (currentTime >= startDateTime && currentTime <= endDateTime)
                                                {
                                                    // With a matching rule, its per-minute price is
                                                    // added to the total carried by the in-memory order.
                                                    Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + item.Price;
                                                    Price_Game = _Check_Game_Order.Price_Game.Value + item.Price;
                                                    Ishaveday = true;
                                                    break;
                                                }

                                            }
                                            if (Ishaveday == false)
                                            {
                                                Table_Item.Table_Game_Money = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                                Price_Game = _Check_Game_Order.Price_Game.Value + Price_Unit;
                                                Ishaveday = false;
                                            }
                                        }
                                        // The free flag is taken from the database row, not from
                                        // the copy held in memory.
                                        _Check_Game_Order.IsFree = _Context.Game_Orders.Where(c => c.Id == _Check_Game_Order.Id).Select(c => c.IsFree).FirstOrDefault();
                                        // Zeroing both the tile and the unit price makes the copy
                                        // below store 0 as the total.
                                        if (_Check_Game_Order.IsFree == 1) { Table_Item.Table_Game_Money = 0; _Check_Game_Order.Price_Unit = 0; }
                                        // The tile's value becomes the order's stored total, which
                                        // the next tick adds to.
                                        _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                                        // The minute count is kept in step with Counter on the
                                        // order that is saved.
                                        _Check_Game_Order.Count_Minutes = _Check_Game_Order.Count_Minutes + 1;
                                        // The captured order belongs to the disposed setup
                                        // context. Setting Modified attaches it to this tick's
                                        // context, so all of its properties are written.
                                        _Context.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;

                                        _Context.SaveChanges();
                                        }
                                        catch (Exception) { }
                                    }
                                },
                            Application.Current.Dispatcher);
                            // The tick delegate first runs one minute after this call.
                            Timer_Started.Start();
                            // The Tag set to the table id is what lets other code find this timer
                            // by table.
                            Timer_Started.Tag = Id_Table;
                            List_Timer.Add(Timer_Started);
                        }

                    }
                }

            }
            catch (Exception)
            {
                // This is reached after any unhandled failure in the setup, including the
                // exception SingleOrDefault throws when the table has two open orders.
                try
                {
                    // The cleanup uses the shared DataProvider context, not the disposed local
                    // one.
                    List<Game_Orders> List_Checkerr = DataProvider.Ins.Data.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).ToList();
                    if (List_Checkerr.Count > 1)
                    {
                        // Only one surplus open order is removed per failure: the first one the
                        // unordered query returns. The start is not retried afterwards.
                        DataProvider.Ins.Data.Game_Orders.Remove(List_Checkerr[0]);
                        DataProvider.Ins.Data.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // If the cleanup itself fails, the message is shown together with the table id
                    // so the affected table can be identified.
                    MessageBox.Show(ex.Message + " / " + Id_Table.ToString());
                }

            }
        }

    }
}
