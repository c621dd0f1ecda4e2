/*
 * Drives the per-table tiles on the home page. For a running game it works out elapsed and paused
 * minutes from the clock, Start_Time and Count_Minutes. It then catches up the stored price, fills
 * the timer text and starts a one-minute DispatcherTimer whose ticks bill each further minute and
 * save the order. Finished and empty tables get fixed button states, timer text and amounts, and
 * unpaid product totals are added to every tile. Per-minute rates come from time-of-day bands
 * cached in TableDataBundle, falling back to the table's own Table_Price. A serial port set up
 * from the Setting_Coms row receives GETALL and per-table "*", two characters, "T", hh:mm, "#"
 * commands during refresh, and Toggle_Is_Free switches the newest open order between free and
 * billed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        #region Process ActiveProcess Running Game
        //Process ActiveProcess Running Game
        private void ProcessActiveRunningGame(
            Cus_Table_Home Table_Item, 
            Table Item, 
            Game_Orders Last_Game_Order,
            Event_Register Check_Game_Paused,
            TableDataBundle dataBundle)
        {
            // Both stay 0 unless set below. Total_Time_Paused is later handed to the display and
            // to every timer tick, which subtract it from the clock-based elapsed time.
            int Total_Time_Paused = 0;
            int Counter = 0;

            // Taken only when a pause event exists and its Id_Event is 0; a null Check_Game_Paused
            // makes the lifted comparison false and falls to the else branch. Paused minutes are
            // wall-clock minutes since Start_Time minus the minutes already billed, e.g. started
            // 90 minutes ago with Count_Minutes 60 gives 30 paused and Counter 60.
            if (Check_Game_Paused?.Id_Event == 0)
            {
                Total_Time_Paused = (int)(PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).TotalMinutes - Last_Game_Order.Count_Minutes.Value;
                // ProcessFinishedGame reads Id_Staff of a game's event as that game's pause
                // minutes.
                Check_Game_Paused.Id_Staff = Total_Time_Paused; // Save the Pause Time the PC !

                Counter = (int)(PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).TotalMinutes - Total_Time_Paused;
            }
            else
            {
                // No Paused Record
                Counter = (int)(PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).TotalMinutes;
            }

            // Process Counter AND Price
            ProcessCounterAndPrice(Counter, Last_Game_Order, Item);

            // Cập nhật thời gian chơi 
            SetTimerDisplay(Table_Item, Counter, Last_Game_Order, Total_Time_Paused);

            // Điều chỉnh biến Counter dựa trên điều kiện
            Counter = AdjustCounterForTimer(Counter);

            // Neu Free Game - Cap Nhat Tien Ban Ve 0 Dong
            SetFreeGameMoney(Table_Item, Last_Game_Order);

            // Tạo Timmer
            CreateAndStartTimer(Table_Item, Item, Last_Game_Order, Counter, Total_Time_Paused, dataBundle);

            // Set after SetFreeGameMoney, so a free game shows 0 here as well.
            Table_Item.Text_Foreground = Started_Foreground;
            Table_Item.Table_Game_Money = Last_Game_Order.Price_Game.Value;
            Table_Item.Type = 1;
        }
        #endregion

        #region Process Counter & Price
        /// <summary>
        /// Catches the stored price up with minutes that passed while no timer was running, charged
        /// at the table's base Table_Price per minute rather than a time-band rate.
        /// </summary>
        private void ProcessCounterAndPrice(
            int Counter, 
            Game_Orders Last_Game_Order, 
            Table Item)
        {
            if (Counter != Last_Game_Order.Count_Minutes)
            {
                int minDifference = Counter - Last_Game_Order.Count_Minutes.Value;

                // Only a gap above one minute is billed; e.g. Counter 65, Count_Minutes 60 and
                // Table_Price 1000 add 5000 and set Count_Minutes to 65. A gap of one minute or a
                // negative gap leaves the order unchanged.
                if (minDifference > 1)
                {
                    using (BilliardsDatabaseEntities _db = new BilliardsDatabaseEntities())
                    {
                        Last_Game_Order.Price_Game = Last_Game_Order.Price_Game + (minDifference * Item.Table_Price);
                        Last_Game_Order.Count_Minutes = Counter;
                        _db.SaveChanges();
                    }
                }
            }
        }
        #endregion

        #region Set Timer Display
        private void SetTimerDisplay(
            Cus_Table_Home Table_Item,
            int Counter,
            Game_Orders Last_Game_Order,
            int Total_Time_Paused)
        {
            // Counter 0 or 1 shows "00:01"; because 1 is caught here, the next branch only sees
            // values above 1.
            if (Counter <= 1 && Counter >= 0) // Nếu Counter <= 1 và >= 0 thì là game mới chạy - Set Timmer 00:01
            {
                Table_Item.Table_Timer = "00:01";
            }
            else if (Counter >= 1) // Nếu Counter > 1 thì là game đang chạy - Set Timmer bằng thời gian chơi thực tế
            {
                // The shown time is recomputed from the clock rather than from Counter, less any
                // pause.
                double minutes = (PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).TotalMinutes;

                if (Total_Time_Paused > 0) // Nếu có tổng thời gian tạm dừng game, trừ đi thời gian tạm dừng 
                    minutes = minutes - Total_Time_Paused;

                TimeSpan time = TimeSpan.FromMinutes(minutes);
                // TotalHours keeps games past a day from wrapping; e.g. 135.7 minutes becomes
                // 2h15m42s and shows "02:15", and 1510 minutes shows "25:10".
                Table_Item.Table_Timer = $"{(int)time.TotalHours:00}:{time.Minutes:00}";
            }
            else if (Counter < 0) // Nếu Counter < 0 thì là game qua ngày mới - cộng thêm 1 ngày vào Timmer
            {
                // Whole days are added to the negative elapsed span, and "hh\:mm" prints only its
                // hours and minutes parts, dropping days; e.g. -150 minutes plus 23 days is
                // 22.21:30 and shows "21:30".
                TimeSpan Add_Day = TimeSpan.FromDays(23);

                if (Total_Time_Paused > 0)
                {
                    TimeSpan Time_Paused = TimeSpan.FromMinutes(-Total_Time_Paused);
                    Table_Item.Table_Timer = ((PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).Add(Time_Paused).Add(Add_Day)).ToString("hh\\:mm");
                }
                else
                {
                    Table_Item.Table_Timer = ((PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).Add(Add_Day)).ToString("hh\\:mm");
                }
            }
        }
        #endregion

        #region Adjust Counter For Timer
        /// <summary>
        /// Maps Counter to the minute count the timer is created with: 0 or 1 become 1, values
        /// above 1 pass through, and negatives get one day added, e.g. -30 becomes 1410.
        /// </summary>
        private int AdjustCounterForTimer(int Counter)
        {
            if (Counter <= 1 && Counter >= 0) // Nếu Counter <= 1 và >= 0 thì là game mới chạy - Input 1 vào
            {
                return 1;
            }
            else if (Counter >= 1) // Nếu Counter > 1 thì là game đang chạy - giữ nguyên giá trị
            {
                return Counter;
            }
            else if (Counter < 0) // Nếu Counter < 0 thì là game qua ngày mới - Cộng 1 ngày (1440 phút) vào Counter
            {
                return Counter + 1440;
            }
            return Counter;
        }
        #endregion

        #region Set Free Game
        /// <summary>
        /// Full opacity with the started brush when IsFree is 1, otherwise 0.3 opacity on a white
        /// background, the same looks Toggle_Is_Free applies.
        /// </summary>
        private void SetFreeGameIndicator(
            Cus_Table_Home Table_Item,
            Game_Orders Last_Game_Order)
        {
            if (Last_Game_Order.IsFree == 1)
            {
                Table_Item.IsFree_Foreground = 1;
                Table_Item.IsFree_Background = Started_Foreground;
            }
            else
            {
                Table_Item.IsFree_Foreground = 0.3f;
                Table_Item.IsFree_Background = (new BrushConverter().ConvertFrom("#FFFFFF") as Brush);
            }
        }

        private void SetFreeGameMoney(
            Cus_Table_Home Table_Item,
            Game_Orders Last_Game_Order)
        {
            // Only IsFree equal to 1 counts as free; the order's price fields and the tile amount
            // are zeroed in memory.
            if (Last_Game_Order.IsFree == 1)
            {
                using (BilliardsDatabaseEntities _db = new BilliardsDatabaseEntities())
                {
                    Last_Game_Order.Price_Game = 0;
                    Last_Game_Order.Price_Unit = 0;
                    Table_Item.Table_Game_Money = 0;

                    // Update back to the database
                    _db.SaveChanges();
                }
            }
        }
        #endregion

        #region Create & Start Timer
        //Tạo Timmer
        private void CreateAndStartTimer(
            Cus_Table_Home Table_Item,
            Table Item,
            Game_Orders Last_Game_Order,
            int Counter,
            int Total_Time_Paused,
            TableDataBundle dataBundle
            )
        {
            // Each running table gets its own timer, firing every minute on the application's
            // dispatcher so the tick can update bound tile properties. The lambda passes the
            // values captured here on every tick, so Total_Time_Paused stays fixed for the life of
            // the timer while the shown time is recomputed from the clock.
            DispatcherTimer Timmmer = new DispatcherTimer(
                new TimeSpan(0, 1, 0),
                DispatcherPriority.Normal,
                (sender, args) =>
                {
                    UpdateTimerTick(Table_Item, Item, Last_Game_Order, Counter, Total_Time_Paused, dataBundle);
                },
                Application.Current.Dispatcher
            );

            // The table id in Tag tells which table a timer in List_Timer belongs to.
            Timmmer.Tag = Item.Id;
            Timmmer.Start();
            List_Timer.Add(Timmmer);
        }
        #endregion

        #region Update Timer Tick & Calculate Table Price 
        /// <summary>
        /// Runs once per minute per running table: redraws the timer text, adds one minute at the
        /// current band rate to Price_Game, increments Count_Minutes and saves the order.
        /// </summary>
        private void UpdateTimerTick(
            Cus_Table_Home Table_Item,
            Table Item,
            Game_Orders Last_Game_Order,
            int Counter,
            int Total_Time_Paused,
            TableDataBundle dataBundle)
        {
            try
            {
                using (BilliardsDatabaseEntities _db = new BilliardsDatabaseEntities())
                {
                    // Phần thời điểm đánh Game ngày hôm nay
                    Counter++;
                    // IsFree is re-read without tracking on every tick, so a change saved by
                    // Toggle_Is_Free takes effect on the next minute.
                    Last_Game_Order.IsFree = _db.Game_Orders.AsNoTracking().Where(c => c.Id == Last_Game_Order.Id).Select(c => c.IsFree).FirstOrDefault();
                    // Elapsed minutes less pause, rounded up; e.g. 61.2 becomes 62 and shows
                    // "01:02". Values from 0 to 1 are shown as one minute.
                    double minutes = (PreciseClockService.Instance.CurrentTime.DateTime - Last_Game_Order.Start_Time.Value).TotalMinutes - Total_Time_Paused;
                    minutes = Math.Ceiling(minutes);

                    if (minutes >= 0 && minutes <= 1)
                    {
                        minutes = 1;
                    }

                    TimeSpan time = TimeSpan.FromMinutes(minutes);
                    Table_Item.Table_Timer = $"{(int)time.TotalHours:00}:{time.Minutes:00}";

                    // Cập nhật giá tiền
                    int Get_Table_Price = CalculateTablePrice(Item, _db, dataBundle);
                    // The tile amount and the order price both get the same per-minute rate, so
                    // they stay equal until the free check below zeros them.
                    Table_Item.Table_Game_Money = Last_Game_Order.Price_Game.Value + Get_Table_Price;
                    Last_Game_Order.Price_Game = Last_Game_Order.Price_Game + Get_Table_Price;
                    Last_Game_Order.Count_Minutes = Last_Game_Order.Count_Minutes + 1;

                    // Nếu là Game Free thì cho giá tiền luôn bằng 0
                    if (Last_Game_Order.IsFree == 1)
                    {
                        Last_Game_Order.Price_Game = 0;
                        Last_Game_Order.Price_Unit = 0;
                        Table_Item.Table_Game_Money = 0;
                    }

                    // Update back to the database
                    _db.Entry(Last_Game_Order).State = EntityState.Modified;
                    // Marking the order Modified in this new context makes SaveChanges write its
                    // columns, including Price_Game, Count_Minutes and IsFree.
                    _db.SaveChanges();
                }
            }
            catch (Exception Error)
            {
                // A failing tick is dropped; the timer keeps running and the next tick recomputes
                // from the clock and the in-memory order.
                return;
            }
        }
        #endregion
        #region Calculate Table Price 
        /// <summary>
        /// Returns the per-minute rate for the table's type at the current clock time, using the
        /// bands cached in dataBundle by Id_Table_Type.
        /// </summary>
        private static int CalculateTablePrice(
            Table Item,
            BilliardsDatabaseEntities _db,
            TableDataBundle dataBundle)
        {
            // Lấy chi tiết giá cho loại bàn này từ bộ nhớ cache
            var Check_Detail_Table_Price = dataBundle.DetailPricesByTableType.ContainsKey(Item.Id_Table_Type.Value)
                ? dataBundle.DetailPricesByTableType[Item.Id_Table_Type.Value]
                : new List<Table_Detail_Prices>();

            // A type with no bands uses the table's own Table_Price.
            if (Check_Detail_Table_Price.Count == 0)
            {
                return Item.Table_Price.Value; // Sử dụng giá mặc định nếu không tìm thấy
            }

            DateTime Now = PreciseClockService.Instance.CurrentTime.DateTime;

            foreach (var detail in Check_Detail_Table_Price)
            {
                // Only the time of day of each band's Start_Time and End_Time matters; both are
                // placed on today's date.
                TimeSpan startTime = detail.Start_Time.TimeOfDay;
                TimeSpan endTime = detail.End_Time.TimeOfDay;

                // Tạo DateTime từ Now và TimeSpan
                DateTime start = Now.Date.Add(startTime);
                DateTime end = Now.Date.Add(endTime);

                // Điều chỉnh để bao gồm cả qua đêm
                if ((end - start).TotalHours < 0)
                {
                    // An end earlier than the start marks a band over midnight, e.g. 22:00 to
                    // 02:00. At 23:30 the end moves to tomorrow 02:00; at 01:00 the start moves to
                    // yesterday 22:00; at 15:00 neither window contains now.
                    if (Now >= start)
                    {
                        // Hiện tại sau thời gian bắt đầu (ví dụ: 23:00) - thời gian kết thúc thuộc ngày hôm sau
                        end = end.AddDays(1);
                    }
                    else
                    {
                        // Hiện tại trước thời gian bắt đầu đã điều chỉnh (ví dụ: 02:00 ngày hôm sau) - thời gian bắt đầu thuộc ngày hôm trước
                        start = start.AddDays(-1);
                    }
                }

                // Both bounds are inclusive and bands are tried in list order, so at a shared
                // boundary such as 18:00 the band listed first wins.
                if (Now >= start && Now <= end)
                {
                    return detail.Price; // Giá được tìm thấy
                }
            }

            // No band covers the current time, so the table's own Table_Price applies.
            return Item.Table_Price.Value; // Giá mặc định nếu không có giá được tìm thấy 
        }
        #endregion

        #region Process Finish Game
        /// <summary>
        /// Fills a tile for a game that has an End_Time: button states, final played time less
        /// pauses, and the stored price, or 0 for a free game.
        /// </summary>
        private void ProcessFinishedGame(
            Cus_Table_Home Table_Item,
            Game_Orders Last_Game_Order,
            TableDataBundle dataBundle )
        {
            Table_Item.Start_Disabled = true;
            Table_Item.Stop_Disabled = false;
            if (Table_Item.Active == 1)
            {
                Table_Item.Pause_Disabled = false;
                Table_Item.Pause_Opacity = 0.3f;
            }
            Table_Item.Start_Opacity = 1f;
            Table_Item.Stop_Opacity = 0.3f;
            // Pause_Opacity ends at 0.3 whether or not the table is active.
            Table_Item.Pause_Opacity = 0.3f;

            // Check Game Pause
            Event_Register Check_Game_Pause_Event = dataBundle.EventsByGameId.ContainsKey(Last_Game_Order.Id)
                ? dataBundle.EventsByGameId[Last_Game_Order.Id]
                : null;
            int Counter_Event = 0;

            if (Check_Game_Pause_Event != null)
            {
                // Id_Staff of the game's event holds its pause minutes, the field
                // ProcessActiveRunningGame writes them into.
                Counter_Event = Check_Game_Pause_Event.Id_Staff.Value;
            }

            // Played minutes are End_Time minus Start_Time less pauses; e.g. 120 minutes with 15
            // paused gives 105, shown as "01:45".
            int Counter = (int)(Last_Game_Order.End_Time.Value - Last_Game_Order.Start_Time.Value).TotalMinutes - Counter_Event;

            if (Counter < 0) // Nếu Counter < 0 thì là game qua ngày mới - cộng thêm 1 ngày vào Timmer
            {
                Counter += 1440;

                // For a negative count, the end time of day is put on yesterday's date, the pause
                // is taken off and whole days are added; "hh\:mm" then shows only the hours and
                // minutes parts.
                DateTime adjustedEndTime = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1).Date.Add(Last_Game_Order.End_Time.Value.TimeOfDay);
                TimeSpan Time_Paused = TimeSpan.FromMinutes(-Counter_Event);
                TimeSpan Add_Day = TimeSpan.FromDays(23);
                
                Table_Item.Table_Timer = ((adjustedEndTime - Last_Game_Order.Start_Time.Value).Add(Time_Paused).Add(Add_Day)).ToString("hh\\:mm");
            }
            else
            {
                int Last_Couter = (int)(Last_Game_Order.End_Time.Value - Last_Game_Order.Start_Time.Value).TotalMinutes - Counter_Event;
                TimeSpan time = TimeSpan.FromMinutes(Last_Couter);
                Table_Item.Table_Timer = $"{(int)time.TotalHours:00}:{time.Minutes:00}";
            }

            // The amount comes from the stored Price_Game; nothing is recomputed for a finished
            // game.
            Table_Item.Table_Game_Money = Last_Game_Order.Price_Game.Value;
            Table_Item.Text_Foreground = Ended_Foreground;

            // Neu Free Game - Cap Nhat Tien Ban Ve 0 Dong
            if (Last_Game_Order.IsFree == 1)
            {
                Table_Item.Table_Game_Money = 0;
            }

        }
        #endregion

        #region Set Empty Table
        /// <summary>
        /// Puts a tile into the same button state as a finished game, with a "00:00" timer, default
        /// text colour and zero game and product amounts.
        /// </summary>
        private void SetEmptyTableState(Cus_Table_Home Table_Item)
        {
            Table_Item.Start_Disabled = true;
            Table_Item.Stop_Disabled = false;
            if (Table_Item.Active == 1)
            {
                Table_Item.Pause_Disabled = false;
                Table_Item.Pause_Opacity = 0.3f;
            }
            Table_Item.Start_Opacity = 1f;
            Table_Item.Stop_Opacity = 0.3f;
            Table_Item.Table_Timer = "00:00";
            Table_Item.Text_Foreground = Default_Foreground;
            Table_Item.Table_Game_Money = 0;
            Table_Item.Table_Product_Money = 0;
        }
        #endregion

        #region Set Table Product Money
        private void SetTableProductMoney(
            Cus_Table_Home Table_Item,
            List<Ouput_Orders> Check_Output_Order)
        {
            if (Check_Output_Order.Count() > 0)
            {
                // Product_Price is nullable, so Sum yields a nullable total that .Value unwraps.
                Table_Item.Table_Product_Money = Check_Output_Order.Sum(c => c.Product_Price).Value;

                // The money and cart colours switch to the started look only for a non-zero total;
                // a zero total from existing rows leaves the colours as they were.
                if (Table_Item.Table_Product_Money != 0)
                {
                    Table_Item.Text_Foreground_Money = Started_Foreground;
                    Table_Item.Cart_Foreground = Started_Cart_Foreground;
                }
            }
            else
            {
                Table_Item.Table_Product_Money = 0;
                Table_Item.Text_Foreground_Money = Default_Foreground;
                Table_Item.Cart_Foreground = Default_Cart_Foreground;
            }
        }
        #endregion
  
        #region Process Stop Game
        /// <summary>
        /// Stops each timer in List_Timer; the list keeps its entries, and a failure ends the loop
        /// silently.
        /// </summary>
        private void StopAllExistingTimers()
        {
            try
            {
                 if (List_Timer != null)
                {
                    foreach (DispatcherTimer existingTimer in List_Timer)
                    {
                        existingTimer.Stop();
                    }
                }
            }
            catch (Exception Error)
            {
                return;
            }
        }

        /// <summary>
        /// For every tile, re-reads its orders in a fresh context, sends the running game's billed
        /// minutes to the serial clock, resets tiles with no open game and refreshes product
        /// totals.
        /// </summary>
        private void RefreshAllTableProductMoney()
        {
            if (serial_timmer.IsOpen)
            {
                // GETALL is sent once before the per-table loop, only while the port is open.
                serial_timmer.WriteLine("GETALL");
            }
            foreach (Cus_Table_Home Table_Item in List_Table_Item)
            {
                using (BilliardsDatabaseEntities _db = new BilliardsDatabaseEntities())
                {
                    // Open orders are those not ended or not yet paid, newest first; an empty
                    // result means the tile is reset below.
                    List < Game_Orders > Last_Game_Order = new List<Game_Orders>
                    (_db.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == Table_Item.Id).OrderByDescending(c => c.Created_Date));

                    // Unpaid product orders for the table feed SetTableProductMoney.
                    List<Ouput_Orders> Check_Output_Order = new List<Ouput_Orders>
                    (_db.Ouput_Orders.Where(c => c.Paid_Date == null && c.Id_Table == Table_Item.Id).OrderByDescending(c => c.Created_Date));

                    //Item in ds bàn đang game
                    var runningGameOrder = _db.Game_Orders
                        .Where(c => c.End_Time == null && c.Id_Table == Table_Item.Id)
                        .SingleOrDefault();

                    //Tính toán ra số phút tổng
                    if (runningGameOrder != null)
                    {
                        try
                        {
                            var tabl = _db.Tables.Where(c => c.Id == Table_Item.Id).FirstOrDefault();
                            //Item in ds đồng hồ
                            string mobile_mac = tabl.Mobile_Mac;
                            // Characters at positions 1 and 2 of Mobile_Mac become the address
                            // part of the command.
                            string Mac = mobile_mac.Substring(1, 2);

                            // The command uses the billed Count_Minutes, not the clock; e.g. 135
                            // minutes with Mac "07" gives "*07T02:15#", the shape TimePattern
                            // matches.
                            var totalMinutes = runningGameOrder.Count_Minutes.Value;
                            var hours = totalMinutes / 60;
                            var minutes = totalMinutes % 60;

                            var time = string.Format("{0:D2}:{1:D2}", hours, minutes);
                            Console.WriteLine(time);
                            // Any error here, such as a missing table row or a Mobile_Mac shorter
                            // than three characters, skips the command for this table only.
                            string command = "*" + Mac + "T" + time + "#";

                            if (serial_timmer.IsOpen)
                            { 
                                serial_timmer.WriteLine(command);
                            }
                        }
                        catch (Exception ex) 
                        {
                        }
                    }



                    // Start - Đang chơi và dừng
                    if (Last_Game_Order.Count == 0)
                    {  
                        // With no open order the tile is reset as in SetEmptyTableState, and the
                        // free marker is also set back to the default look.
                        Table_Item.Start_Disabled = true;
                        Table_Item.Stop_Disabled = false;
                        if (Table_Item.Active == 1)
                        {
                            Table_Item.Pause_Disabled = false;
                            Table_Item.Pause_Opacity = 0.3f;
                        }
                        Table_Item.Start_Opacity = 1f;
                        Table_Item.Stop_Opacity = 0.3f;
                        Table_Item.Table_Timer = "00:00";
                        Table_Item.Text_Foreground = Default_Foreground;
                        Table_Item.Table_Game_Money = 0;
                        Table_Item.Table_Product_Money = 0;
                        Table_Item.IsFree_Foreground = 0.3f;
                        Table_Item.IsFree_Background = Default_Foreground;
                    }

                    // Start - Đang chơi mà tới game sản phẩm
                    SetTableProductMoney(Table_Item, Check_Output_Order);

                }
            }
        }
        #endregion

        #region Connect Serial RS232 Timer
        /// <summary>
        /// Opens the clock serial port from the single Setting_Coms row; it returns early when no
        /// row exists, the port is already open or no port name is found.
        /// </summary>
        public void ConnectRS232_Timer()
        {
            #region Load RS232 "Mobile MAC"
            try
            {
                // Check If Existed Setting Com
                Setting_Coms Check_Existed_Setting_Com = DataProvider.Ins.Data.Setting_Coms.SingleOrDefault();
                // If not Exist in Setting_Com
                if (Check_Existed_Setting_Com == null)
                    return;

                if (serial_timmer.IsOpen)
                    return;

                // Declare Port Com
                string Port_Com = "";

                //Split Text Into Each Component
                string Setting_Com_Text = Check_Existed_Setting_Com.Setting_Com;
                // Setting_Com holds ';'-separated entries; the first containing "-2" names the
                // port, e.g. "COM3;COM4-2" gives "COM4".
                string[] Splited_Setting_Com_Text = Setting_Com_Text.Split(';');

                // Check for -2
                for (int i = 0; i < Splited_Setting_Com_Text.Length; i++)
                {
                    if (Splited_Setting_Com_Text[i].Contains("-2"))
                    {
                        Port_Com = Splited_Setting_Com_Text[i].Replace("-2","").Trim();
                        break;
                    }
                }

                // Check If Existed Com
                if(Port_Com == "")
                    return;

                serial_timmer.PortName = Port_Com; // Assign Port Com

                // Setup Port
                serial_timmer.BaudRate = 9600; // Set Baud rate to 9600
                serial_timmer.Handshake = Handshake.None; // Set Handshake to none
                serial_timmer.Parity = Parity.None; // Set Parity to none
                serial_timmer.DataBits = 8; // Set DataBits to 8
                serial_timmer.StopBits = StopBits.One; // Set StopBits to One
                serial_timmer.ReadTimeout = 2000; // Set ReadTimeout to 2000ms
                serial_timmer.WriteTimeout = 1000; // Set WriteTimeout to 1000ms
                serial_timmer.DtrEnable = true;  // Enable DTR
                serial_timmer.RtsEnable = true;  // Enable RTS

                if (!serial_timmer.IsOpen)
                {
                    serial_timmer.Open();  // Open the serial port
                }

                // Register the DataReceived event
                serial_timmer.DataReceived += port_DataReceived;

                serial_timmer.DtrEnable = true;
                serial_timmer.RtsEnable = true;
                // WriteLine appends this "\r\n", so every command such as GETALL goes out with a
                // CR LF terminator.
                serial_timmer.NewLine = "\r\n";
            }
            catch (Exception ex) 
            {
                // The error message is shown only while isLoaded is false; otherwise connection
                // failures pass silently.
                if (!isLoaded)
                {
                    MessageBox.Show("Chưa kết nối đến đồng hồ !" + ex.Message);
                }
            }
            #endregion
        }
        #endregion
        /// <summary>
        /// Switches the newest unended order of the clicked table between free and billed; the
        /// table id comes from the button's Tag.
        /// </summary>
        private void Toggle_Is_Free(object p)
        {
            try
            {
                using (BilliardsDatabaseEntities _db = new BilliardsDatabaseEntities())
                {
                    int id = Convert.ToInt32((p as System.Windows.Controls.Button).Tag);
                        var tb = List_Table_Item.Where(c => c.Id == id).SingleOrDefault();
                        if (tb != null)
                        {
                        ObservableCollection<Game_Orders> Check_Order = new ObservableCollection<Game_Orders>(_db.Game_Orders.Where(c => c.Id_Table == id && c.End_Time == null).OrderByDescending(c => c.Created_Date));
                        if (Check_Order.Count != 0)
                        {
                            var check = Check_Order.First();
                            // A null IsFree means billed; turning free is refused once
                            // Count_Minutes exceeds 5, e.g. at 6 billed minutes.
                            if (check.IsFree == null)
                            {
                                if(check.Count_Minutes > 5)
                                {
                                    MessageBox.Show("Game đã chạy quá 5' không thể thành bàn tập !");
                                    return;
                                }
                                
                                tb.IsFree_Foreground = 1;
                                tb.IsFree_Background = Started_Foreground;
                                check.IsFree = 1;
                                // Prices are zeroed and saved at once; UpdateTimerTick keeps them
                                // at zero while IsFree is 1.
                                check.Price_Game = 0;
                                check.Price_Unit = 0;
                                tb.Table_Game_Money = 0;
                                _db.Entry(check).State = EntityState.Modified;
                                _db.SaveChanges();
                            }
                            else
                            {
                                tb.IsFree_Foreground = 0.3f;
                                tb.IsFree_Background = (new BrushConverter().ConvertFrom("#FFFFFF") as Brush);
                                // Any non-null IsFree is cleared back to null; prices stay at zero
                                // and the following ticks bill from 0 onward.
                                check.IsFree = null;
                                _db.Entry(check).State = EntityState.Modified;
                                _db.SaveChanges();
                            }
                        }
                        else
                        {
                            MessageBox.Show("Không Có Game Để Bắt Đầu Bàn Tập !");
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Any error, including a database failure, is reported in a message box.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Matches a star, two digits, "T", two-digit hours, a colon, two-digit minutes and a hash,
        /// capturing address, hours and minutes; it has the same shape as the commands
        /// RefreshAllTableProductMoney sends.
        /// </summary>
        private static readonly Regex TimePattern = new Regex(@"\*(\d{2})T(\d{2}):(\d{2})#", RegexOptions.Compiled);
        /// <summary>
        /// Static, so one list is shared by every HomePageViewModels instance.
        /// </summary>
        private static List<DispatcherTimer> List_Counter_Paused_Timmer = new List<DispatcherTimer>();
    }
}
