/*
 * Controls the lifecycle of each table card on the home page: starting a per-table clock that
 * prices play minute by minute, ending a game and writing its check, bill and archive rows, and
 * moving Table_Details rows between status codes. The start methods fill the shared
 * _Check_Game_Order field, start a one-minute DispatcherTimer, register it in
 * TimeUpdateTableDictionary and drop the table from TableStartDictionary. The end methods stop and
 * unregister that timer, reset the Cus_Table_Home card and close the table's open Check_Start row.
 * The status methods change id_status through _BilliardDb and then rebuild the cards with
 * Get_Table_Action, some also refreshing the booking alert. Most methods first check the card's
 * Game_Status or the Property_Table status and do nothing when the check fails.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        #region Start Game Table Time
        /// <summary>
        /// Runs only for a card in Game_Status 1. It stamps one clock reading on the card and on
        /// the shared _Check_Game_Order, reads the table price, and starts a one-minute timer. Each
        /// tick advances the card clock and starts a one-second one-shot timer that closes the
        /// order and saves it. The timer is stored in TimeUpdateTableDictionary so that the end
        /// methods can stop it, and the border is turned off last.
        /// </summary>
        private void Table_StopTimeFree(int id)
        {
            // Any with both conditions makes the method a no-op when no card has this id or the
            // card is not in status 1. SingleOrDefault below then returns that card, unless two
            // cards share the id, in which case it throws.
            if (Lb_Table.Any(c => c.Game_Status == 1 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                // One clock reading feeds both the card's start text and Time_Start, so the two
                // always agree.
                DateTime dateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                Table_Item.Table_Start_Time = dateTime.ToString();
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                // _Check_Game_Order is a class field, not a local. Each tick handler in this file
                // reads the field when it fires, so it acts on whatever object the field holds at
                // that moment, and that may have been set by a later start on another table.
                _Check_Game_Order.Time_Start = dateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Unit = null;
                _Check_Game_Order.Price_Game = 0;
                // Fetch the Table object from the database
                Table Check_Price_Table = _BilliardDb.Table.Single(c => c.Id_Table == Table_Item.Id);
                // Single above throws when no Table row has this id. The price is divided by 60
                // and the text of the result is parsed back to an int, so 120 gives "2" and then
                // 2. A null price turns into empty text, which Int32.Parse rejects with an
                // exception.
                int Price_Unit = Int32.Parse((Check_Price_Table.Table_Price / 60).ToString());
                Table_Item.Price_Unit = Price_Unit;
                // Counter lives in this closure, one per started timer, and counts ticks, so it
                // equals whole minutes since Start.
                int Counter = 0;
                int currentDay = dateTime.DayOfYear;
                // DispatcherTimer ticks run on the dispatcher thread about a minute apart, so the
                // handler can set the card's bound properties directly.
                Time_Update_Table.Tick += (a, b) =>
                {
                    using (var _billiardsDatabaseEntities = new BilliardsDatabaseEntities())
                    {
                        Counter++;

                        // Update the timer display
                        TimeSpan timer = TimeSpan.FromMinutes(Counter);
                        // The elapsed minutes are shown as hours and minutes: Counter 75 gives
                        // 01:15. hh shows only the hours component, so 1500 minutes (one day and
                        // one hour) also shows as 01:00.
                        Table_Item.Table_Timer = timer.ToString(@"hh\:mm");

                        // A new one-shot timer is created on every minute tick. It fires about a
                        // second later, and its handler stops it after its work, so it runs once.
                        DispatcherTimer timer1 = new DispatcherTimer();
                        timer1.Interval = TimeSpan.FromSeconds(1);
                        timer1.Tick += (h, d) =>
                        {
                            // If the field holds an order, the one-shot marks it ended with price
                            // 0 and IsFree 0 and saves it through the shared _BilliardDb. Setting
                            // the state to Modified marks every column for update, so the whole
                            // row is written.
                            if (_Check_Game_Order != null)
                            {
                                _Check_Game_Order.Price_Game = 0;
                                _Check_Game_Order.Time_End = PreciseClockService.Instance.CurrentTime.DateTime;
                                _Check_Game_Order.IsEnd = 1;
                                _Check_Game_Order.Id_Staff = Id_Staff;
                                _Check_Game_Order.IsFree = 0;
                                _BilliardDb.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                                _BilliardDb.SaveChanges();

                            }
                            // Stop is reached only after the save returns, so a throwing
                            // SaveChanges leaves this one-shot enabled.
                            timer1.Stop();
                        };
                        timer1.Start();
                        // This line runs right after timer1.Start and before the one-shot fires,
                        // so Time_End is set in memory about a second before the one-shot sets it
                        // again and saves it.
                        _Check_Game_Order.Time_End = PreciseClockService.Instance.CurrentTime.DateTime;
                    }
                };

                // The timer starts before it is registered. If a timer is already stored under
                // this table id, the new one still runs but is not stored, and the end methods
                // stop only the stored one.
                Time_Update_Table.Start();
                if (!TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                {
                    TimeUpdateTableDictionary.Add(Table_Item.Id, Time_Update_Table);
                }

                // Once the clock is running, any pending entry for this table in
                // TableStartDictionary is removed.
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }


                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }

        /// <summary>
        /// Ends the game on a card in Game_Status 0 and records its outcome in a fixed order: an
        /// archive row, then the card reset and timer stop, then the closed check, the bill, the
        /// table detail status and a second archive row. The writes go through several SaveChanges
        /// calls in sequence, so a failure part way leaves the earlier saves in the database. The
        /// outer catch then rebuilds the cards with Get_Table_Action.
        /// </summary>
        private void Game_Action_Table(int id)
        {
            // The guard needs the card for this id in Game_Status 0. Any other state makes the
            // method return without a write.
            if (Lb_Table.Any(c => c.Game_Status == 0 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                // The pending entry is removed before any database work, so it is gone even if the
                // first archive save fails.
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                // Every failure after the first archive save lands in the outer catch. That
                // includes Single finding zero or several open checks, a null Price_Game on a game
                // order, and a missing detail row.
                try
                {
                    // Update the border which related to the table
                    try
                    {
                        // The first archive row is saved on its own before anything else changes.
                        // If it fails, the method returns with the card, the timer and the check
                        // rows as they were.
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }

                    // From here on the card is reset in memory before the database work. If a
                    // later step throws, the card stays reset and the outer catch reloads the card
                    // list.
                    BorderTable_On(id);

                    // Change the card status
                    Table_Item.Start_Time = "--:--";
                    // These are the card's idle values. Later steps read Table_Timer, Id_Game and
                    // Table_Game_Money after this reset, so they see 00:00, 0 and 0.
                    Table_Item.Table_Timer = "00:00";
                    Table_Item.Id_Game = 0;
                    Table_Item.Game_Status = 0; // Not started
                    Table_Item.Game_Time = "00:00";
                    Table_Item.Order_List = new List<Orders_Proprity>();
                    Table_Item.Table_Game_Money = 0;

                    // Stopping the stored timer ends the per-minute ticks for this table. Removing
                    // the key lets the next start method register a new timer under the same id.
                    if (TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                    {
                        // Stop and remove the timer for the specific table
                        TimeUpdateTableDictionary[Table_Item.Id].Stop();
                        TimeUpdateTableDictionary.Remove(Table_Item.Id);
                    }

                    // Update the related object in the database
                    Check_Start Check_Start_Item = _BilliardDb.Check_Start.Single(c => c.Id_Table == id && c.IsEnd == 0);
                    // The check found above (Single throws unless exactly one row for the table
                    // has IsEnd 0) gets its end time from the same clock the start methods use.
                    Check_Start_Item.Time_End = PreciseClockService.Instance.CurrentTime.DateTime;
                    Check_Start_Item.IsEnd = 1; // Closed

                    // Add the related game orders to the price calculation
                    if (Check_Start_Item.IsFree == 0 || Check_Start_Item.IsFree == null)
                    {
                        // Only checks with IsFree 0 or null are priced, and a free check keeps its
                        // stored Price_Game. The sum starts from Table_Game_Money and filters on
                        // the card's Id_Game, and both are 0 after the reset above.
                        // Price_Game.Value throws on an order whose price is null.
                        foreach (Game_Orders Game_Order_Item in _BilliardDb.Game_Orders.Where(c => c.Id_Game == Table_Item.Id_Game))
                        {
                            Table_Item.Table_Game_Money += Game_Order_Item.Price_Game.Value;
                        }

                        // Update the data in the database
                        Check_Start_Item.Price_Game = Table_Item.Table_Game_Money;
                    }

                    // Save the created object
                    _BilliardDb.Entry(Check_Start_Item).State = System.Data.Entity.EntityState.Modified;
                    // This save closes the check before the bill is touched, so the bill below
                    // reads the Price_Game just stored. EDIT_CLIENTCARD_BYID then receives the
                    // card's Cus_Id, money and timer as they stand after the reset and the sum,
                    // together with the check id.
                    _BilliardDb.SaveChanges();

                    // Client Card Function
                    EDIT_CLIENTCARD_BYID(Table_Item.Cus_Id, Table_Item.Table_Game_Money, Table_Item.Table_Timer, Check_Start_Item.Id);

                    // Check the bill status
                    BayAll Check_BayAll = _BilliardDb.BayAll.SingleOrDefault(c => c.Id_Table == id && c.Id_Game == Check_Start_Item.Id && c.Bay_Price > 0);
                    // The lookup above matches only a bill for this table and check with a price
                    // above 0. A bill with price 0 or less does not match, so a new one is added
                    // beside it. SingleOrDefault throws if more than one bill matches.
                    if (Check_BayAll != null)
                    {
                        Check_BayAll.Bay_Price = Check_Start_Item.Price_Game;
                        _BilliardDb.Entry(Check_BayAll).State = System.Data.Entity.EntityState.Modified;
                    }
                    else
                    {
                        // Create a new bill
                        BayAll MyBay = new BayAll
                        {
                            Id_Game = Check_Start_Item.Id,
                            Id_Table = Check_Start_Item.Id_Table,
                            Id_Staff = Id_Staff,
                            Bay_Price = Check_Start_Item.Price_Game,
                            Discount = null,
                            isCollection = 0, // No
                            collection_Id = Check_Start_Item.Id
                        };
                        // The new bill uses the check id as both Id_Game and collection_Id and
                        // starts uncollected with no discount. It is written by the next
                        // SaveChanges together with the table detail change.
                        _BilliardDb.BayAll.Add(MyBay);
                    }

                    // Update the table details to make it available
                    Table_Details Check_Table_Detiles = _BilliardDb.Table_Details.SingleOrDefault(c => c.Id_table == id && c.Id == Check_Start_Item.Id_Table_Status);
                    // The detail row is matched through the check's Id_Table_Status. If none
                    // matches, SingleOrDefault returns null and this line throws into the outer
                    // catch, after the check has already been saved.
                    Check_Table_Detiles.id_status = 1; // Available
                    _BilliardDb.Entry(Check_Table_Detiles).State = System.Data.Entity.EntityState.Modified;

                    // Save the changes
                    _BilliardDb.SaveChanges();

                    // Record the archive for this process
                    try
                    {
                        // A second archive row records that the bill was saved. If it fails, a
                        // message is shown, but the check, bill and detail row stay written.
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة وحفظ الفاتورة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }
                }
                catch (Exception a)
                {
                    // Get_Table_Action rebuilds the cards from stored state, so the display
                    // matches whatever saves succeeded before the error.
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }
            }
        }


        /// <summary>
        /// Handles a card in Game_Status 2: it moves the table's detail row from status 1 to 3,
        /// reloads the cards and refreshes the booking alert. The method is async void, so the
        /// caller does not wait for it. Exceptions inside the try, including ones after the await,
        /// are caught here, and BorderTable_On runs after either path.
        /// </summary>
        private async void Game_NotStart_Table(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 2 && c.Id == id))
            {
                // Update the table status before proceeding
                try
                {
                    // Single needs exactly one detail row for the table with status 1. Otherwise
                    // it throws, and the catch shows a message and reloads.
                    Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
                    Check_Table_Item.id_status = 3; // Disabled
                    _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                    _BilliardDb.SaveChanges();

                    // Update the card display
                    Get_Table_Action();
                    // The booking count decides whether the alert is shown or cleared.
                    int count = await Update_Count_Tables_Bookings();

                    if (count != 0)
                    {
                        // Counts below 10 get a leading zero: 7 becomes 07, while 12 and 120 stay
                        // as they are.
                        TableCount_Alert = (count < 10 ? "0" : "") + $"{count}";
                        // The collection is replaced with a new one holding a single default
                        // Notifications item, so repeated calls never grow it past one entry. The
                        // ring sound plays every time the count is not zero.
                        Lb_Notification = new ObservableCollection<Notifications>() { new Notifications() };
                        OpacityIndicati0on = "1";
                        MyRingService.Play();
                    }
                    else
                    {
                        // On a zero count the current collection is cleared in place, so
                        // Lb_Notification must not be null here.
                        Lb_Notification.Clear();
                        OpacityIndicati0on = "0";
                        YouAreNotifi = Visibility.Collapsed;
                        TableCount_Alert = null;
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }

                // Update the border which related to the table
                BorderTable_On(id);
            }
        }

        /// <summary>
        /// For a table whose Property_Table entry has id_status 1, disables the home page buttons,
        /// sets the table's Table_Details row to status 0 and rebuilds the cards.
        /// </summary>
        private void C_TableStart(int id)
        {
            // Disable buttons before proceeding
            if (Property_Table.Any(c => c.Id == id && c.id_status == 1))
            {
                // Only the first menu entry whose MenuAction is a HomePageViewModels has its
                // buttons disabled. It may be this instance or another one, and the loop stops at
                // the first match. This method does not enable the buttons again.
                foreach (HBM_Menu menu in Manager_MainMenu)
                {
                    if (menu.MenuAction is HomePageViewModels)
                    {
                        (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                        break;
                    }
                }

                // Update the table status to free
                Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
                // The guard reads Property_Table, but the update uses a fresh Single query on
                // Table_Details. If the two disagree, Single throws, and this method does not
                // catch it.
                Check_Table_Item.id_status = 0;
                _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                _BilliardDb.SaveChanges();

                // Update the card property
                Get_Table_Action();
            }
        }

        /// <summary>
        /// Moves the table's detail row from status 1 to 5 and rebuilds the cards. It has no guard,
        /// so callers must only use it when exactly one status 1 row exists for the table.
        /// Otherwise Single throws, and this method does not catch it. The buttons are disabled
        /// before that query.
        /// </summary>
        private void C_Table_OFF(int id)
        {
            // Disable buttons before proceeding
            foreach (HBM_Menu menu in Manager_MainMenu)
            {
                if (menu.MenuAction is HomePageViewModels)
                {
                    (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                    break;
                }
            }

            // Update the table status to off
            Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
            Check_Table_Item.id_status = 5;
            _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
            _BilliardDb.SaveChanges();

            Get_Table_Action();
        }

        /// <summary>
        /// Follows the same steps as C_TableStart, but for a table in status 2. The Property_Table
        /// guard and the Single query both look for status 2, and the row goes to 0.
        /// </summary>
        private void C_TableStart_Pousing(int id)
        {
            // Disable buttons before proceeding
            if (Property_Table.Any(c => c.Id == id && c.id_status == 2))
            {
                foreach (HBM_Menu menu in Manager_MainMenu)
                {
                    if (menu.MenuAction is HomePageViewModels)
                    {
                        (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                        break;
                    }
                }

                // Update the table status to free
                Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 2);
                Check_Table_Item.id_status = 0;
                _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                _BilliardDb.SaveChanges();

                // Update the card property
                Get_Table_Action();
            }
        }


        /// <summary>
        /// Disables the home page buttons, rebuilds the cards and refreshes the booking alert. It
        /// changes no database row itself and has no guard on the table state.
        /// </summary>
        private async void C_TableOn(int id)
        {
            // Disable buttons before proceeding
            foreach (HBM_Menu menu in Manager_MainMenu)
            {
                if (menu.MenuAction is HomePageViewModels)
                {
                    (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                    break;
                }
            }

            // The try covers both the reload and the awaited count, so a failure in either shows a
            // message. The buttons stay disabled in that case.
            try
            {
                Get_Table_Action();

                // Update the count of bookings and notifications
                int count = await Update_Count_Tables_Bookings();

                if (count != 0)
                {
                    TableCount_Alert = (count < 10 ? "0" : "") + $"{count}";

                    // Notification of table bookings is available
                    Lb_Notification = new ObservableCollection<Notifications>() { new Notifications() };
                    OpacityIndicati0on = "1";
                    MyRingService.Play();
                }
                else
                {
                    Lb_Notification.Clear();
                    OpacityIndicati0on = "0";
                    YouAreNotifi = Visibility.Collapsed;
                    TableCount_Alert = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
            }
        }


        #endregion

        #region Start Game before payment
        /// <summary>
        /// Starts a priced per-minute timer for a card in Game_Status 1, like Game3_Action_Table,
        /// but marks the shared order IsFree 1 and also sets Id_Game and Count_Minutes. While
        /// IsFree stays 1, each tick saves the order with Price_Game 0 and Price_Unit 0, while the
        /// card's Table_Game_Money still grows.
        /// </summary>
        private void Table_StopTimeFree1(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 1 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                DateTime dateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                Table_Item.Table_Start_Time = dateTime.ToString();
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                _Check_Game_Order.Time_Start = dateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Game = 0;
                _Check_Game_Order.Id_Game = Table_Item.Id_Game;
                _Check_Game_Order.Count_Minutes = 0;
                // IsFree 1 is the flag that each tick checks just before saving.
                _Check_Game_Order.IsFree = 1;

                Table Check_Price_Table = _BilliardDb.Table.Single(c => c.Id_Table == Table_Item.Id);
                int Price_Unit = Int32.Parse((Check_Price_Table.Table_Price / 60).ToString());
                Table_Item.Price_Unit = Price_Unit;
                int Counter = 0;
                int currentDay = dateTime.DayOfYear;
                // Each tick opens its own BilliardsDatabaseEntities, reloads the price bands for
                // this table type, adds one minute's charge, and saves the shared order through
                // that context. The using block disposes the context when the tick ends.
                Time_Update_Table.Tick += (a, b) =>
                {
                    using (var _billiardsDatabaseEntities = new BilliardsDatabaseEntities())
                    {
                        Counter++;
                        TimeSpan timer = TimeSpan.FromMinutes(Counter);
                        Table_Item.Table_Timer = timer.ToString(@"hh\:mm");
                        // The bands are read again on every tick, so band edits apply from the
                        // next minute without a restart. A band's Id_Table is compared with the
                        // table's Id_Table_Type.
                        ObservableCollection<Table_Detail_Prices> Lb_Check_Table_Details_Price = new ObservableCollection<Table_Detail_Prices>(_billiardsDatabaseEntities.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type));
                        if (Lb_Check_Table_Details_Price.Count == 0)
                        {
                            // With no bands, the money is recomputed from scratch as Price_Unit
                            // times minutes: Price_Unit 2 after 15 ticks gives 30.
                            Table_Item.Table_Game_Money = Price_Unit * Counter;
                        }
                        else
                        {
                            bool CheckPrice = false;

                            foreach (var item in Lb_Check_Table_Details_Price)
                            {
                                // Each band's start and end are reduced to times of day and placed
                                // on the current date, which is read once per band.
                                DateTime DatetimeH = PreciseClockService.Instance.CurrentTime.DateTime;
                                TimeSpan CheckStartTime = item.Start_Time.TimeOfDay;
                                TimeSpan CheckEndTime = item.End_Time.TimeOfDay;

                                DateTime startDateTime = DatetimeH.Date.Add(CheckStartTime);
                                DateTime endDateTime = DatetimeH.Date.Add(CheckEndTime);

                                // A negative span means the band wraps past midnight. For a band
                                // from 22:00 to 02:00 at 23:30, start is today 22:00 and end moves
                                // to tomorrow 02:00. At 01:00, start moves back to yesterday 22:00
                                // and end stays today 02:00. Both times fall inside the band.
                                if ((endDateTime - startDateTime).TotalHours < 0)
                                {
                                    if (DatetimeH >= startDateTime)
                                    {
                                        // We've crossed midnight into the next day
                                        endDateTime = endDateTime.AddDays(1);
                                    }
                                    else
                                    {
                                        // We're within the same day but before the start time
                                        startDateTime = startDateTime.AddDays(-1);
                                    }
                                }

                                // Both bounds are inclusive, and the first matching band in query
                                // order wins. Its Price is added once per minute on top of the
                                // order's running Price_Game: a running total of 40 and a band
                                // price of 3 give 43 on both the card and the order.
                                if (DatetimeH >= startDateTime && DatetimeH <= endDateTime)
                                {
                                    Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + item.Price;
                                    _Check_Game_Order.Price_Game += item.Price;
                                    CheckPrice = true;
                                    break;
                                }
                            }

                            // When no band matches, the full Table_Price is added for this minute,
                            // not the per-minute Price_Unit.
                            if (CheckPrice == false)
                            {
                                Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + Check_Price_Table.Table_Price.Value;
                                _Check_Game_Order.Price_Game += Check_Price_Table.Table_Price.Value;
                                CheckPrice = false;
                            }
                        }


                        _Check_Game_Order.Id_Staff = Id_Staff;
                        // The order total is overwritten with the card total. In the band cases
                        // the two are already equal. In the no-band case this sets it to
                        // Price_Unit times minutes.
                        _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                        // Count_Minutes rises by one per tick, starting from the 0 set at start.
                        _Check_Game_Order.Count_Minutes += 1;

                        if (_Check_Game_Order.IsFree == 1)
                        {
                            _Check_Game_Order.Price_Game = 0;
                            _Check_Game_Order.Price_Unit = 0;
                        }

                        // Setting the state to Modified attaches the shared order to this tick's
                        // context and marks every column for update, so the whole row is written
                        // with the values above.
                        _billiardsDatabaseEntities.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                        _billiardsDatabaseEntities.SaveChanges();

                    }
                };

                Time_Update_Table.Start();
                // As in Table_StopTimeFree, if an id is already stored, the old timer stays
                // registered and the new one is not stored.
                if (!TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                {
                    TimeUpdateTableDictionary.Add(Table_Item.Id, Time_Update_Table);
                }

                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }


                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }

        /// <summary>
        /// Ends a game with the same steps, in the same order, as Game_Action_Table: archive row,
        /// card reset, timer stop, check close, bill, table detail status 1, and a second archive
        /// row.
        /// </summary>
        private void Game2_Action_Table(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 0 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                try
                {
                    // Update the border which related to the table
                    try
                    {
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        // If this save fails, the method returns before the card, the timer or any
                        // check row changes.
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }

                    BorderTable_On(id);

                    // Change the card status
                    Table_Item.Start_Time = "--:--";
                    Table_Item.Table_Timer = "00:00";
                    Table_Item.Id_Game = 0;
                    Table_Item.Game_Status = 0; // Not started
                    Table_Item.Game_Time = "00:00";
                    Table_Item.Order_List = new List<Orders_Proprity>();
                    Table_Item.Table_Game_Money = 0;

                    if (TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                    {
                        // Stop and remove the timer for the specific table
                        TimeUpdateTableDictionary[Table_Item.Id].Stop();
                        // After this removal, a later start on the same table registers its new
                        // timer instead of skipping the registration.
                        TimeUpdateTableDictionary.Remove(Table_Item.Id);
                    }

                    // Update the related object in the database
                    Check_Start Check_Start_Item = _BilliardDb.Check_Start.Single(c => c.Id_Table == id && c.IsEnd == 0);
                    // The open check must be unique for the table. Zero or several rows with IsEnd
                    // 0 make Single above throw into the outer catch.
                    Check_Start_Item.Time_End = PreciseClockService.Instance.CurrentTime.DateTime;
                    Check_Start_Item.IsEnd = 1; // Closed

                    // Add the related game orders to the price calculation
                    if (Check_Start_Item.IsFree == 0 || Check_Start_Item.IsFree == null)
                    {
                        // This sum runs after the card reset, so it starts from 0 and filters on
                        // Id_Game 0. A free check skips it and keeps its stored price.
                        foreach (Game_Orders Game_Order_Item in _BilliardDb.Game_Orders.Where(c => c.Id_Game == Table_Item.Id_Game))
                        {
                            Table_Item.Table_Game_Money += Game_Order_Item.Price_Game.Value;
                        }

                        // Update the data in the database
                        Check_Start_Item.Price_Game = Table_Item.Table_Game_Money;
                    }

                    // Save the created object
                    _BilliardDb.Entry(Check_Start_Item).State = System.Data.Entity.EntityState.Modified;
                    // The check is saved closed here. Later failures do not undo this save.
                    _BilliardDb.SaveChanges();

                    // Client Card Function
                    EDIT_CLIENTCARD_BYID(Table_Item.Cus_Id, Table_Item.Table_Game_Money, Table_Item.Table_Timer, Check_Start_Item.Id);

                    // Check the bill status
                    BayAll Check_BayAll = _BilliardDb.BayAll.SingleOrDefault(c => c.Id_Table == id && c.Id_Game == Check_Start_Item.Id && c.Bay_Price > 0);
                    // The check's price either overwrites an existing positive-price bill or goes
                    // into a new bill row.
                    if (Check_BayAll != null)
                    {
                        Check_BayAll.Bay_Price = Check_Start_Item.Price_Game;
                        _BilliardDb.Entry(Check_BayAll).State = System.Data.Entity.EntityState.Modified;
                    }
                    else
                    {
                        // Create a new bill
                        BayAll MyBay = new BayAll
                        {
                            Id_Game = Check_Start_Item.Id,
                            Id_Table = Check_Start_Item.Id_Table,
                            Id_Staff = Id_Staff,
                            Bay_Price = Check_Start_Item.Price_Game,
                            Discount = null,
                            isCollection = 0, // No
                            collection_Id = Check_Start_Item.Id
                        };
                        _BilliardDb.BayAll.Add(MyBay);
                    }

                    // Update the table details to make it available
                    Table_Details Check_Table_Detiles = _BilliardDb.Table_Details.SingleOrDefault(c => c.Id_table == id && c.Id == Check_Start_Item.Id_Table_Status);
                    // If no detail row matches the check's Id_Table_Status, the reference is null
                    // and this line throws into the outer catch.
                    Check_Table_Detiles.id_status = 1; // Available
                    _BilliardDb.Entry(Check_Table_Detiles).State = System.Data.Entity.EntityState.Modified;

                    // Save the changes
                    _BilliardDb.SaveChanges();

                    // Record the archive for this process
                    try
                    {
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة وحفظ الفاتورة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        // This second archive save is separate. If it fails, the earlier check and
                        // bill writes remain.
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    // The reload makes the cards match the stored state after a partial failure.
                    Get_Table_Action();
                }
            }
        }

        /// <summary>
        /// Like Game_NotStart_Table, this moves the detail row from status 1 to 3. Instead of
        /// rebuilding the cards, it sets the existing card back to Game_Status 0 and turns its
        /// border on, then refreshes the booking alert. BorderTable_On runs again after the try, so
        /// on success it is called twice.
        /// </summary>
        private async void Game2_NotStart_Table(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 2 && c.Id == id))
            {
                // Update the table status before proceeding
                try
                {
                    // Single throws unless exactly one status 1 detail row exists for the table,
                    // and the catch then reloads.
                    Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
                    Check_Table_Item.id_status = 3; // Disabled
                    _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                    _BilliardDb.SaveChanges();

                    // Fetch the relevant table item and update its status
                    Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                    // SingleOrDefault returns null when no card has this id, and then the card
                    // update is skipped. Two cards with the id make it throw into the catch.
                    if (Table_Item != null)
                    {
                        // Update the game status and table display properties
                        Table_Item.Game_Status = 0; // Update game status (e.g., from 2: "Not Started" to 0: "Free")
                        BorderTable_On(id); // Change the border color to indicate a free state
                    }

                    // Update the booking count and notifications
                    int count = await Update_Count_Tables_Bookings();
                    if (count != 0)
                    {
                        // Update TableCount_Alert based on count value
                        TableCount_Alert = (count < 10 ? "0" : "") + $"{count}";

                        // Add notification if there are pending bookings
                        Lb_Notification = new ObservableCollection<Notifications>() { new Notifications() };
                        OpacityIndicati0on = "1";
                        MyRingService.Play();
                    }
                    else
                    {
                        // Clear notifications if no pending bookings
                        Lb_Notification.Clear();
                        OpacityIndicati0on = "0";
                        YouAreNotifi = Visibility.Collapsed;
                        TableCount_Alert = null;
                    }
                }
                catch (Exception a)
                {
                    // On failure the cards are rebuilt from stored state, which may differ from
                    // the card change made above.
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }

                // Update the border which related to the table
                BorderTable_On(id);
            }
        }


        /// <summary>
        /// Same as C_TableStart_Pousing: for a status 2 table it disables the home page buttons,
        /// sets the detail row to 0 and rebuilds the cards.
        /// </summary>
        private void Game2_TableStart_Pousing(int id)
        {
            // Disable buttons before proceeding
            if (Property_Table.Any(c => c.Id == id && c.id_status == 2))
            {
                foreach (HBM_Menu menu in Manager_MainMenu)
                {
                    if (menu.MenuAction is HomePageViewModels)
                    {
                        (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                        break;
                    }
                }

                // Update the table status to free
                Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 2);
                Check_Table_Item.id_status = 0;
                _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                _BilliardDb.SaveChanges();

                // Update the card property
                Get_Table_Action();
            }
        }


        /// <summary>
        /// Same as C_TableOn: it disables the home page buttons, rebuilds the cards and refreshes
        /// the booking alert without any database write.
        /// </summary>
        private async void Game2_TableOn(int id)
        {
            // Disable buttons before proceeding
            foreach (HBM_Menu menu in Manager_MainMenu)
            {
                if (menu.MenuAction is HomePageViewModels)
                {
                    (menu.MenuAction as HomePageViewModels).IsEnabled_Button = false;
                    break;
                }
            }

            try
            {
                Get_Table_Action();

                // Update the count of bookings and notifications
                int count = await Update_Count_Tables_Bookings();

                if (count != 0)
                {
                    // The alert text is zero-padded below 10: 3 shows as 03.
                    TableCount_Alert = (count < 10 ? "0" : "") + $"{count}";

                    // Notification of table bookings is available
                    Lb_Notification = new ObservableCollection<Notifications>() { new Notifications() };
                    OpacityIndicati0on = "1";
                    MyRingService.Play();
                }
                else
                {
                    Lb_Notification.Clear();
                    OpacityIndicati0on = "0";
                    YouAreNotifi = Visibility.Collapsed;
                    TableCount_Alert = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
            }
        }
        #endregion

        #region IND games

        /// <summary>
        /// Starts the priced per-minute timer for a card in Game_Status 1 or 4, with the same band
        /// pricing as Table_StopTimeFree1 but with IsFree 0, so the saved order keeps the running
        /// total. Before pricing starts, it also looks up the table's open check and removes that
        /// check id from TimeStartGame.
        /// </summary>
        private void Game3_Action_Table(int id)
        {
            if (Lb_Table.Any(c => (c.Game_Status == 1 || c.Game_Status == 4) && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                DateTime dateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                Table_Item.Table_Start_Time = dateTime.ToString();
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                _Check_Game_Order.Time_Start = dateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Game = 0;
                _Check_Game_Order.Id_Game = Table_Item.Id_Game;
                _Check_Game_Order.Count_Minutes = 0;
                _Check_Game_Order.IsFree = 0;
                // This Single is outside any try. With no open check, or more than one, for the
                // table, it throws out of this method after the order fields above have already
                // been changed.
                Check_Start Check_Start_Item = _BilliardDb.Check_Start.Single(c => c.Id_Table == id && c.IsEnd == 0);

                // TimeStartGame is keyed by check id, while the two dictionaries used below are
                // keyed by table id.
                if (TimeStartGame.ContainsKey(Check_Start_Item.Id))
                {
                    TimeStartGame.Remove(Check_Start_Item.Id);
                }

                Table Check_Price_Table = _BilliardDb.Table.Single(c => c.Id_Table == Table_Item.Id);
                // Example: a Table_Price of 180 gives a Price_Unit of 3, which the no-band branch
                // uses per minute.
                int Price_Unit = Int32.Parse((Check_Price_Table.Table_Price / 60).ToString());
                Table_Item.Price_Unit = Price_Unit;
                int Counter = 0;
                int currentDay = dateTime.DayOfYear;
                Time_Update_Table.Tick += (a, b) =>
                {
                    using (var _billiardsDatabaseEntities = new BilliardsDatabaseEntities())
                    {
                        Counter++;
                        TimeSpan timer = TimeSpan.FromMinutes(Counter);
                        Table_Item.Table_Timer = timer.ToString(@"hh\:mm");
                        // The bands for the table type are reloaded through this tick's own
                        // context each minute.
                        ObservableCollection<Table_Detail_Prices> Lb_Check_Table_Details_Price = new ObservableCollection<Table_Detail_Prices>(_billiardsDatabaseEntities.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type));
                        if (Lb_Check_Table_Details_Price.Count == 0)
                        {
                            // With no bands and Price_Unit 3, the card shows 3 after the first
                            // tick, 6 after the second, and so on.
                            Table_Item.Table_Game_Money = Price_Unit * Counter;
                        }
                        else
                        {
                            bool CheckPrice = false;

                            foreach (var item in Lb_Check_Table_Details_Price)
                            {
                                DateTime DatetimeH = PreciseClockService.Instance.CurrentTime.DateTime;
                                TimeSpan CheckStartTime = item.Start_Time.TimeOfDay;
                                TimeSpan CheckEndTime = item.End_Time.TimeOfDay;

                                DateTime startDateTime = DatetimeH.Date.Add(CheckStartTime);
                                DateTime endDateTime = DatetimeH.Date.Add(CheckEndTime);

                                // For a band from 20:00 to 23:00 the span is positive, so no shift
                                // applies: 21:15 is inside and 23:30 is not.
                                if ((endDateTime - startDateTime).TotalHours < 0)
                                {
                                    if (DatetimeH >= startDateTime)
                                    {
                                        // We've crossed midnight into the next day
                                        endDateTime = endDateTime.AddDays(1);
                                    }
                                    else
                                    {
                                        // We're within the same day but before the start time
                                        startDateTime = startDateTime.AddDays(-1);
                                    }
                                }

                                // A time that sits exactly on a band edge counts as inside, and
                                // the first band that matches stops the loop.
                                if (DatetimeH >= startDateTime && DatetimeH <= endDateTime)
                                {
                                    Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + item.Price;
                                    _Check_Game_Order.Price_Game += item.Price;
                                    CheckPrice = true;
                                    break;
                                }
                            }

                            if (CheckPrice == false)
                            {
                                // With no matching band, the whole Table_Price is added this
                                // minute: a running total of 50 and a price of 180 give 230.
                                Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + Check_Price_Table.Table_Price.Value;
                                _Check_Game_Order.Price_Game += Check_Price_Table.Table_Price.Value;
                                CheckPrice = false;
                            }
                        }


                        _Check_Game_Order.Id_Staff = Id_Staff;
                        _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                        _Check_Game_Order.Count_Minutes += 1;

                        // IsFree was set to 0 above, so this branch is skipped unless the field's
                        // IsFree is 1 when the tick fires.
                        if (_Check_Game_Order.IsFree == 1)
                        {
                            _Check_Game_Order.Price_Game = 0;
                            _Check_Game_Order.Price_Unit = 0;
                        }

                        // The order is saved every minute, so the stored Price_Game and
                        // Count_Minutes lag the card by at most one tick.
                        _billiardsDatabaseEntities.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                        _billiardsDatabaseEntities.SaveChanges();

                    }
                };

                Time_Update_Table.Start();
                // If a timer for this table is already registered, the new one is not stored, and
                // the end methods will not stop it.
                if (!TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                {
                    TimeUpdateTableDictionary.Add(Table_Item.Id, Time_Update_Table);
                }

                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }


                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }
        /// <summary>
        /// Same as Game3_Action_Table, but only for cards whose Is_FreeTime is true, and without
        /// the Check_Start lookup or the TimeStartGame removal. The order still starts with IsFree
        /// 0, so ticks save the running total.
        /// </summary>
        private void Game3_Action_Table1(int id)
        {
            if (Lb_Table.Any(c => (c.Game_Status == 1 || c.Game_Status == 4) && c.Is_FreeTime == true && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                DateTime dateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                Table_Item.Table_Start_Time = dateTime.ToString();
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                _Check_Game_Order.Time_Start = dateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Game = 0;
                _Check_Game_Order.Id_Game = Table_Item.Id_Game;
                _Check_Game_Order.Count_Minutes = 0;
                _Check_Game_Order.IsFree = 0;

                Table Check_Price_Table = _BilliardDb.Table.Single(c => c.Id_Table == Table_Item.Id);
                // Int32.Parse throws if the price is null or the division does not give a whole
                // number's text.
                int Price_Unit = Int32.Parse((Check_Price_Table.Table_Price / 60).ToString());
                Table_Item.Price_Unit = Price_Unit;
                int Counter = 0;
                int currentDay = dateTime.DayOfYear;
                Time_Update_Table.Tick += (a, b) =>
                {
                    using (var _billiardsDatabaseEntities = new BilliardsDatabaseEntities())
                    {
                        Counter++;
                        TimeSpan timer = TimeSpan.FromMinutes(Counter);
                        Table_Item.Table_Timer = timer.ToString(@"hh\:mm");
                        // Each tick queries the bands through a fresh context that is disposed at
                        // the end of the tick.
                        ObservableCollection<Table_Detail_Prices> Lb_Check_Table_Details_Price = new ObservableCollection<Table_Detail_Prices>(_billiardsDatabaseEntities.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type));
                        if (Lb_Check_Table_Details_Price.Count == 0)
                        {
                            Table_Item.Table_Game_Money = Price_Unit * Counter;
                        }
                        else
                        {
                            bool CheckPrice = false;

                            foreach (var item in Lb_Check_Table_Details_Price)
                            {
                                DateTime DatetimeH = PreciseClockService.Instance.CurrentTime.DateTime;
                                TimeSpan CheckStartTime = item.Start_Time.TimeOfDay;
                                TimeSpan CheckEndTime = item.End_Time.TimeOfDay;

                                DateTime startDateTime = DatetimeH.Date.Add(CheckStartTime);
                                DateTime endDateTime = DatetimeH.Date.Add(CheckEndTime);

                                // An end time earlier than the start time marks a band that
                                // crosses midnight, and one of its ends is shifted by a day to
                                // match the current time.
                                if ((endDateTime - startDateTime).TotalHours < 0)
                                {
                                    if (DatetimeH >= startDateTime)
                                    {
                                        // We've crossed midnight into the next day
                                        endDateTime = endDateTime.AddDays(1);
                                    }
                                    else
                                    {
                                        // We're within the same day but before the start time
                                        startDateTime = startDateTime.AddDays(-1);
                                    }
                                }

                                // The band price is added once per tick, so a band price of 2 over
                                // ten minutes adds 20.
                                if (DatetimeH >= startDateTime && DatetimeH <= endDateTime)
                                {
                                    Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + item.Price;
                                    _Check_Game_Order.Price_Game += item.Price;
                                    CheckPrice = true;
                                    break;
                                }
                            }

                            if (CheckPrice == false)
                            {
                                Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + Check_Price_Table.Table_Price.Value;
                                _Check_Game_Order.Price_Game += Check_Price_Table.Table_Price.Value;
                                CheckPrice = false;
                            }
                        }


                        _Check_Game_Order.Id_Staff = Id_Staff;
                        // The order total is copied from the card total before the IsFree check,
                        // which can zero it.
                        _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                        _Check_Game_Order.Count_Minutes += 1;

                        if (_Check_Game_Order.IsFree == 1)
                        {
                            _Check_Game_Order.Price_Game = 0;
                            _Check_Game_Order.Price_Unit = 0;
                        }

                        _billiardsDatabaseEntities.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                        _billiardsDatabaseEntities.SaveChanges();

                    }
                };

                Time_Update_Table.Start();
                if (!TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                {
                    TimeUpdateTableDictionary.Add(Table_Item.Id, Time_Update_Table);
                }

                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }


                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }
        /// <summary>
        /// Same body as Game3_Action_Table1. The only difference is that the guard requires
        /// Is_FreeTime false, so the two methods accept different cards.
        /// </summary>
        private void Game3_Action_Table2(int id)
        {
            if (Lb_Table.Any(c => (c.Game_Status == 1 || c.Game_Status == 4) && c.Is_FreeTime == false && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                DateTime dateTime = PreciseClockService.Instance.CurrentTime.DateTime;
                Table_Item.Table_Start_Time = dateTime.ToString();
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                _Check_Game_Order.Time_Start = dateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Game = 0;
                _Check_Game_Order.Id_Game = Table_Item.Id_Game;
                _Check_Game_Order.Count_Minutes = 0;
                _Check_Game_Order.IsFree = 0;

                Table Check_Price_Table = _BilliardDb.Table.Single(c => c.Id_Table == Table_Item.Id);
                // Example: a price of 60 gives a Price_Unit of 1, so the no-band branch charges 1
                // per minute.
                int Price_Unit = Int32.Parse((Check_Price_Table.Table_Price / 60).ToString());
                Table_Item.Price_Unit = Price_Unit;
                int Counter = 0;
                int currentDay = dateTime.DayOfYear;
                Time_Update_Table.Tick += (a, b) =>
                {
                    using (var _billiardsDatabaseEntities = new BilliardsDatabaseEntities())
                    {
                        Counter++;
                        TimeSpan timer = TimeSpan.FromMinutes(Counter);
                        Table_Item.Table_Timer = timer.ToString(@"hh\:mm");
                        // An empty band list sends the tick to the simple Price_Unit times minutes
                        // branch below.
                        ObservableCollection<Table_Detail_Prices> Lb_Check_Table_Details_Price = new ObservableCollection<Table_Detail_Prices>(_billiardsDatabaseEntities.Table_Detail_Prices.Where(c => c.Id_Table == Check_Price_Table.Id_Table_Type));
                        if (Lb_Check_Table_Details_Price.Count == 0)
                        {
                            Table_Item.Table_Game_Money = Price_Unit * Counter;
                        }
                        else
                        {
                            bool CheckPrice = false;

                            foreach (var item in Lb_Check_Table_Details_Price)
                            {
                                DateTime DatetimeH = PreciseClockService.Instance.CurrentTime.DateTime;
                                TimeSpan CheckStartTime = item.Start_Time.TimeOfDay;
                                TimeSpan CheckEndTime = item.End_Time.TimeOfDay;

                                DateTime startDateTime = DatetimeH.Date.Add(CheckStartTime);
                                DateTime endDateTime = DatetimeH.Date.Add(CheckEndTime);

                                // With a wrapping band from 23:00 to 01:00 at 00:30, start moves
                                // back to yesterday 23:00, and 00:30 falls inside.
                                if ((endDateTime - startDateTime).TotalHours < 0)
                                {
                                    if (DatetimeH >= startDateTime)
                                    {
                                        // We've crossed midnight into the next day
                                        endDateTime = endDateTime.AddDays(1);
                                    }
                                    else
                                    {
                                        // We're within the same day but before the start time
                                        startDateTime = startDateTime.AddDays(-1);
                                    }
                                }

                                if (DatetimeH >= startDateTime && DatetimeH <= endDateTime)
                                {
                                    Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + item.Price;
                                    _Check_Game_Order.Price_Game += item.Price;
                                    CheckPrice = true;
                                    break;
                                }
                            }

                            // This fallback adds the table's full price for the minute when the
                            // current time is outside every band.
                            if (CheckPrice == false)
                            {
                                Table_Item.Table_Game_Money = (int)_Check_Game_Order.Price_Game.Value + Check_Price_Table.Table_Price.Value;
                                _Check_Game_Order.Price_Game += Check_Price_Table.Table_Price.Value;
                                CheckPrice = false;
                            }
                        }


                        _Check_Game_Order.Id_Staff = Id_Staff;
                        _Check_Game_Order.Price_Game = Table_Item.Table_Game_Money;
                        _Check_Game_Order.Count_Minutes += 1;

                        if (_Check_Game_Order.IsFree == 1)
                        {
                            _Check_Game_Order.Price_Game = 0;
                            _Check_Game_Order.Price_Unit = 0;
                        }

                        // The shared order is attached to this tick's context and written in full
                        // each minute.
                        _billiardsDatabaseEntities.Entry(_Check_Game_Order).State = System.Data.Entity.EntityState.Modified;
                        _billiardsDatabaseEntities.SaveChanges();

                    }
                };

                Time_Update_Table.Start();
                if (!TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                {
                    TimeUpdateTableDictionary.Add(Table_Item.Id, Time_Update_Table);
                }

                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }


                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }
        /// <summary>
        /// Same steps as Game_NotStart_Table: the detail row goes from status 1 to 3, the cards are
        /// rebuilt, the booking alert is refreshed, and then BorderTable_On runs after either path.
        /// </summary>
        private async void Game3_NotStart_Table(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 2 && c.Id == id))
            {
                // Update the table status before proceeding
                try
                {
                    // Single needs exactly one status 1 detail row for the table. Otherwise the
                    // catch shows a message and reloads.
                    Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
                    Check_Table_Item.id_status = 3; // Disabled
                    _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                    _BilliardDb.SaveChanges();

                    // Update the card display
                    Get_Table_Action();
                    int count = await Update_Count_Tables_Bookings();

                    if (count != 0)
                    {
                        // Example: a count of 4 gives 04, and a count of 15 gives 15.
                        TableCount_Alert = (count < 10 ? "0" : "") + $"{count}";
                        Lb_Notification = new ObservableCollection<Notifications>() { new Notifications() };
                        OpacityIndicati0on = "1";
                        MyRingService.Play();
                    }
                    else
                    {
                        Lb_Notification.Clear();
                        OpacityIndicati0on = "0";
                        YouAreNotifi = Visibility.Collapsed;
                        TableCount_Alert = null;
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }

                // Update the border which related to the table
                BorderTable_On(id);
            }
        }

        /// <summary>
        /// Ends a card in status 1 or 4 on screen only. It resets the card, turns the border on,
        /// and stops and unregisters the timer. No check, bill or archive row is written, and the
        /// shared order keeps its last saved values. A card in any other state gets a message in
        /// the else branch.
        /// </summary>
        private void Game3_Action_Table_Ind(int id)
        {
            if (Lb_Table.Any(c => (c.Game_Status == 1 || c.Game_Status == 4) && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                // The try covers only in-memory steps, so the catch handles failures from
                // BorderTable_On, the card setters or the timer removal.
                try
                {
                    // Update the border which related to the table
                    BorderTable_On(id);

                    // Change the card status
                    Table_Item.Start_Time = "--:--";
                    Table_Item.Table_Timer = "00:00";
                    Table_Item.Id_Game = 0;
                    Table_Item.Game_Status = 0; // Not started
                    Table_Item.Game_Time = "00:00";
                    Table_Item.Order_List = new List<Orders_Proprity>();
                    Table_Item.Table_Game_Money = 0;

                    // After this, no tick runs for the table, so the order row stops changing.
                    if (TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                    {
                        // Stop and remove the timer for the specific table
                        TimeUpdateTableDictionary[Table_Item.Id].Stop();
                        TimeUpdateTableDictionary.Remove(Table_Item.Id);
                    }


                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }
            }
            else
            {
                MessageBox.Show("خطاء آخر");
            }
        }
        /// <summary>
        /// Same as Game3_Action_Table_Ind, but a card in any other state is ignored without a
        /// message.
        /// </summary>
        private void Game3_Action_Table_Ind11(int id)
        {
            if (Lb_Table.Any(c => (c.Game_Status == 1 || c.Game_Status == 4) && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                try
                {
                    // Update the border which related to the table
                    BorderTable_On(id);

                    // Change the card status
                    Table_Item.Start_Time = "--:--";
                    Table_Item.Table_Timer = "00:00";
                    Table_Item.Id_Game = 0;
                    Table_Item.Game_Status = 0; // Not started
                    Table_Item.Game_Time = "00:00";
                    Table_Item.Order_List = new List<Orders_Proprity>();
                    Table_Item.Table_Game_Money = 0;

                    // Stopping before removing ensures that the registered timer for this table
                    // does not tick again.
                    if (TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                    {
                        // Stop and remove the timer for the specific table
                        TimeUpdateTableDictionary[Table_Item.Id].Stop();
                        TimeUpdateTableDictionary.Remove(Table_Item.Id);
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }
            }
        }

        /// <summary>
        /// For a card in Game_Status 0, this resets the shared order's start fields, clears the
        /// table's pending TableStartDictionary entry, and turns its border off. Nothing is saved
        /// to the database, and the card's start text is not set.
        /// </summary>
        private void Game_Action_Table4(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 0 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                DispatcherTimer Time_Update_Table = new DispatcherTimer();
                Time_Update_Table.Tag = id;
                Time_Update_Table.Interval = TimeSpan.FromMinutes(1);
                // Time_Start is read straight from the clock here, with no local copy, because
                // only this field uses it.
                _Check_Game_Order.Time_Start = PreciseClockService.Instance.CurrentTime.DateTime;
                _Check_Game_Order.Time_End = null;
                _Check_Game_Order.IsEnd = 0;
                _Check_Game_Order.Id_Staff = Id_Staff;
                _Check_Game_Order.Id_Table = Table_Item.Id;
                _Check_Game_Order.Price_Unit = null;
                _Check_Game_Order.Price_Game = 0;

                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                // Update the card status or perform any other necessary actions
                BorderTable_Off(id);
            }
        }

        /// <summary>
        /// Moves the detail row from status 1 to 3 and rebuilds the cards, then forces the card to
        /// Game_Status 0. It does not refresh the booking alert, and it is synchronous, unlike the
        /// other NotStart methods.
        /// </summary>
        private void Game_NotStart_Table4(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 2 && c.Id == id))
            {
                // Update the table status before proceeding
                try
                {
                    // Single throws unless exactly one status 1 detail row exists for the table,
                    // and the catch then shows a message and reloads.
                    Table_Details Check_Table_Item = _BilliardDb.Table_Details.Single(c => c.Id_table == id && c.id_status == 1);
                    Check_Table_Item.id_status = 3; // Disabled
                    _BilliardDb.Entry(Check_Table_Item).State = System.Data.Entity.EntityState.Modified;
                    _BilliardDb.SaveChanges();

                    // Update the card display
                    Get_Table_Action();
                    // The lookup runs after Get_Table_Action, so it reads Lb_Table as that call
                    // left it. BorderTable_On runs here and again after the try.
                    Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                    if (Table_Item != null)
                    {
                        // Update the game status and table display properties
                        Table_Item.Game_Status = 0; // Update game status (e.g., from 2: "Not Started" to 0: "Free")
                        BorderTable_On(id); // Change the border color to indicate a free state
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    Get_Table_Action();
                }

                // Update the border which related to the table
                BorderTable_On(id);
            }
        }

        /// <summary>
        /// Ends a game exactly as Game_Action_Table does: the same two archive rows, check close,
        /// bill, and detail row set to status 1, in the same order.
        /// </summary>
        private void Game_Action_Table3(int id)
        {
            if (Lb_Table.Any(c => c.Game_Status == 0 && c.Id == id))
            {
                Cus_Table_Home Table_Item = Lb_Table.SingleOrDefault(c => c.Id == id);
                // The pending entry goes before any database work, so it is gone even when the
                // method returns early.
                if (TableStartDictionary.ContainsKey(Table_Item.Id))
                {
                    TableStartDictionary.Remove(Table_Item.Id);
                }

                try
                {
                    // Update the border which related to the table
                    try
                    {
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        // If this save fails, the method returns before the card, the timer or any
                        // check row changes.
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }

                    BorderTable_On(id);

                    // Change the card status
                    Table_Item.Start_Time = "--:--";
                    Table_Item.Table_Timer = "00:00";
                    Table_Item.Id_Game = 0;
                    Table_Item.Game_Status = 0; // Not started
                    Table_Item.Game_Time = "00:00";
                    Table_Item.Order_List = new List<Orders_Proprity>();
                    Table_Item.Table_Game_Money = 0;

                    if (TimeUpdateTableDictionary.ContainsKey(Table_Item.Id))
                    {
                        // Stop and remove the timer for the specific table
                        TimeUpdateTableDictionary[Table_Item.Id].Stop();
                        TimeUpdateTableDictionary.Remove(Table_Item.Id);
                    }

                    // Update the related object in the database
                    Check_Start Check_Start_Item = _BilliardDb.Check_Start.Single(c => c.Id_Table == id && c.IsEnd == 0);
                    // The single open check for the table is closed with the current clock time.
                    // Zero or several open checks throw into the outer catch.
                    Check_Start_Item.Time_End = PreciseClockService.Instance.CurrentTime.DateTime;
                    Check_Start_Item.IsEnd = 1; // Closed

                    // Add the related game orders to the price calculation
                    if (Check_Start_Item.IsFree == 0 || Check_Start_Item.IsFree == null)
                    {
                        // Priced only for non-free checks, this sum starts from the reset value 0
                        // and filters on the reset Id_Game 0.
                        foreach (Game_Orders Game_Order_Item in _BilliardDb.Game_Orders.Where(c => c.Id_Game == Table_Item.Id_Game))
                        {
                            Table_Item.Table_Game_Money += Game_Order_Item.Price_Game.Value;
                        }

                        // Update the data in the database
                        Check_Start_Item.Price_Game = Table_Item.Table_Game_Money;
                    }

                    // Save the created object
                    _BilliardDb.Entry(Check_Start_Item).State = System.Data.Entity.EntityState.Modified;
                    // The check is saved here, before the bill and the detail row, so later
                    // failures leave it closed.
                    _BilliardDb.SaveChanges();

                    // Client Card Function
                    EDIT_CLIENTCARD_BYID(Table_Item.Cus_Id, Table_Item.Table_Game_Money, Table_Item.Table_Timer, Check_Start_Item.Id);

                    // Check the bill status
                    BayAll Check_BayAll = _BilliardDb.BayAll.SingleOrDefault(c => c.Id_Table == id && c.Id_Game == Check_Start_Item.Id && c.Bay_Price > 0);
                    // A positive-price bill for this check gets the new price. Otherwise a new
                    // bill row is added with the check id as its game and collection id.
                    if (Check_BayAll != null)
                    {
                        Check_BayAll.Bay_Price = Check_Start_Item.Price_Game;
                        _BilliardDb.Entry(Check_BayAll).State = System.Data.Entity.EntityState.Modified;
                    }
                    else
                    {
                        // Create a new bill
                        BayAll MyBay = new BayAll
                        {
                            Id_Game = Check_Start_Item.Id,
                            Id_Table = Check_Start_Item.Id_Table,
                            Id_Staff = Id_Staff,
                            Bay_Price = Check_Start_Item.Price_Game,
                            Discount = null,
                            isCollection = 0, // No
                            collection_Id = Check_Start_Item.Id
                        };
                        _BilliardDb.BayAll.Add(MyBay);
                    }

                    // Update the table details to make it available
                    Table_Details Check_Table_Detiles = _BilliardDb.Table_Details.SingleOrDefault(c => c.Id_table == id && c.Id == Check_Start_Item.Id_Table_Status);
                    // A null detail row makes this line throw into the outer catch after the check
                    // save has already happened.
                    Check_Table_Detiles.id_status = 1; // Available
                    _BilliardDb.Entry(Check_Table_Detiles).State = System.Data.Entity.EntityState.Modified;

                    // Save the changes
                    _BilliardDb.SaveChanges();

                    // Record the archive for this process
                    try
                    {
                        Archive MyArchive = new Archive
                        {
                            Date = DateTime.Now,
                            Id_Staff = Id_Staff,
                            Id_Type = 2,
                            Notes = $"انهاء الطاولة وحفظ الفاتورة رقم {id}"
                        };

                        _BilliardDb.Archive.Add(MyArchive);
                        // The final archive row is saved separately. Its failure only shows a
                        // message, and the earlier writes stay.
                        _BilliardDb.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("صار خطأ في الوقت ردد العملية مره أخرى !");
                        return; // Exit if there was an error saving the archive
                    }
                }
                catch (Exception a)
                {
                    MessageBox.Show("خطاء في الوقت الحالي, الرجاء اعادت المحاولة!");
                    // The cards are rebuilt from stored state so the display reflects whichever
                    // saves completed before the error.
                    Get_Table_Action();
                }
            }
        }
        #endregion
    }
}
