/*
 * Starts a billiards table's game from a point-of-sale button. The button's Tag gives the table id
 * and its Content the staff id, and the logged-in account fills in when Content is missing, 0 or
 * 1000. The method resets the table tile's blinking state. If the database has no open Game_Orders
 * row for the table, it picks a rate from the day and time-window rules in Table_Detail_Prices,
 * inserts an order, starts a one-minute DispatcherTimer that re-bills it, and writes the table's
 * Mobile_Mac line to two groups of serial ports. If any step throws, a non-static table with
 * duplicate open orders has one of them deleted and the start/stop command is run again.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using FirebaseAdmin.Messaging;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        /// <summary>
        /// p.Tag must hold a value Convert.ToInt32 accepts; it is converted outside any try, so
        /// otherwise the method throws.
        /// </summary>
        private void Start_Table_POS(Button p)
        {

            // One context serves the lookups, the insert and the duplicate cleanup in the outer
            // catch.
            using (var _context = new BilliardsDatabaseEntities())
            {
                // 1000 marks a button with no usable staff id; it is kept when Content can't be
                // converted, and both 1000 and 0 are later replaced by the signed-in account.
                var _Values = new
                {
                    Id_Table = Convert.ToInt32(p.Tag),
                    Id_Staff = 1000
                };
                try
                {
                    _Values = new
                    {
                        Id_Table = Convert.ToInt32(p.Tag),
                        Id_Staff = Convert.ToInt32(p.Content)
                    };

                }
                catch (Exception)
                {

                    _Values = new
                    {
                        Id_Table = Convert.ToInt32(p.Tag),
                        Id_Staff = 1000
                    };
                }


                // The LoginWindow is constructed but not shown here; only its DataContext is read.
                // Id_Sale is used when its text is non-empty, else Id_Login.
                LoginWindow wd = new LoginWindow();

                var _AccountLogged = wd.DataContext as LoginWindowViewModels;

                var value_id_staff = "";

                if (!string.IsNullOrEmpty(_AccountLogged.Id_Sale.ToString()))
                {
                    value_id_staff = _AccountLogged.Id_Sale.ToString();
                }
                else
                {
                    value_id_staff = _AccountLogged.Id_Login.ToString();
                }

                // Example: a button whose Content is "abc" keeps 1000, and one whose Content is
                // "0" gets 0; either way the staff id becomes the number in value_id_staff.
                if ((_Values.Id_Staff == 1000 || _Values.Id_Staff == 0))
                {
                    _Values = new
                    {
                        Id_Table = _Values.Id_Table,
                        Id_Staff = Convert.ToInt32(value_id_staff)
                    };
                }



                // Set when the tile had to be looked up in List_Table_Static; the outer catch
                // skips duplicate cleanup for such tables.
                bool is_tatble_static = false;


                try
                {


                    var _Update_Foreground_Tb = new
                    {
                        Table_Item = (Cus_Table_Home)null
                    };

                    // SingleOrDefault returns null when no tile matches and throws only when
                    // several match or the list is null, so List_Table_Static is searched only in
                    // that throwing case.
                    try
                    {
                        _Update_Foreground_Tb = new
                        {
                            Table_Item = List_Table_Item.Where(c => c.Id == _Values.Id_Table).SingleOrDefault()
                        };
                    }
                    catch (Exception)
                    {
                        _Update_Foreground_Tb = new
                        {
                            Table_Item = List_Table_Static.Where(c => c.Id == _Values.Id_Table).SingleOrDefault()
                        };

                        is_tatble_static = true;
                    }


                    // Stops a running blink and restores the tile colour from its Cus_Background
                    // string, or #2F8F9D when that is empty. A null tile or an unparsable colour
                    // is swallowed here.
                    try
                    {
                        if (_Update_Foreground_Tb.Table_Item.Blink != null)
                        {

                            _Update_Foreground_Tb.Table_Item.Blink.Stop();

                            if (string.IsNullOrEmpty(_Update_Foreground_Tb.Table_Item.Cus_Background))
                            {
                                _Update_Foreground_Tb.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                            }
                            else
                            {
                                _Update_Foreground_Tb.Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom($"{_Update_Foreground_Tb.Table_Item.Cus_Background}");
                            }


                        }
                    }
                    catch (Exception)
                    {

                    }




                    // SingleOrDefault throws when the table has more than one order without
                    // End_Time, which sends control to the outer catch.
                    var _Check_Game_Order = _context.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == _Values.Id_Table).SingleOrDefault();

                    // The table row must exist, since Table_Price is cast just below without a
                    // null check.
                    var _Check_Price_Table = _context.Tables.Where(c => c.Id == _Values.Id_Table).SingleOrDefault();

                    var _Check_Club_Info = _context.Club_Info.SingleOrDefault();


                    var _Table_Item = new
                    {
                        Price_Unit = (int)_Check_Price_Table.Table_Price,
                        Counter = 1,
                        Check_Price_Table = _Check_Price_Table
                    };





                    // Only a table with no open order is started; for a running table the method
                    // stops after the tile reset and the final SaveChanges.
                    if (_Check_Game_Order is null)
                    {

                        var _Initial = new
                        {
                            Table_Item = _Update_Foreground_Tb.Table_Item,
                            currentDay = ConvertDayOfWeekToCustomNumber(PreciseClockService.Instance.CurrentTime.DateTime.DayOfWeek),
                        };

                        // A just-started tile shows 00:01, sets the Start and Stop flags, dims
                        // Start to 0.30 and keeps Stop at full opacity. Pause is changed only when
                        // Active is 1.
                        _Initial.Table_Item.Table_Timer = "00:01";
                        _Initial.Table_Item.Start_Disabled = false;
                        _Initial.Table_Item.Stop_Disabled = true;

                        if (_Initial.Table_Item.Active == 1)
                        {
                            _Initial.Table_Item.Pause_Disabled = true;
                            _Initial.Table_Item.Pause_Opacity = 1;

                        }
                        _Initial.Table_Item.Start_Opacity = 0.30f;
                        _Initial.Table_Item.Stop_Opacity = 1;

                        int Table_Game_Money = 0;



                        var _getTypeTableid = Convert.ToInt32(_Table_Item.Check_Price_Table.Id_Table_Type);



                        // Rules match on Id_Table equal to the table's type id, not its own id.
                        // Apply_Days is matched as text containing the day number, so day 3
                        // matches any Apply_Days string with the character 3 in it.
                        var _List_Apply_Table_Detail = new ObservableCollection<Table_Detail_Prices>(_context.Table_Detail_Prices
                            .Where(c => c.Id_Table == _Table_Item.Check_Price_Table.Id_Table_Type && c.Apply_Days.Contains(_Initial.currentDay.ToString())));


                        // With no rule for today, the rate is the table's Table_Price cast to int.
                        if (_List_Apply_Table_Detail.Count == 0)
                        {
                            _Initial.Table_Item.Table_Game_Money = _Table_Item.Price_Unit;
                            Table_Game_Money = _Table_Item.Price_Unit;
                        }
                        else
                        {
                            bool is_have_mactching_table_details = false;

                            // Rules are tried in the order the query returns them, and the first
                            // window containing now wins.
                            foreach (var _item in _List_Apply_Table_Detail)
                            {
                                var _now = PreciseClockService.Instance.CurrentTime.DateTime;
                                var _startOnly = _item.Start_Time.TimeOfDay; // Phần thời gian của start_time
                                var _endOnly = _item.End_Time.TimeOfDay; // Phần thời gian của end_time

                                var _startDate = _now.Date.Add(_startOnly);
                                var _endDate = _now.Date.Add(_endOnly);

                                var durationHours = (_endDate - _startDate).TotalHours;

                                if (durationHours < 0) // Xử lý qua đêm nếu có
                                {
                                    // Example for a 22:00 to 02:00 window. At 23:30 the end moves
                                    // to tomorrow 02:00 and matches. At 01:00 the start moves to
                                    // yesterday 22:00 and matches. At 12:00 the start also moves
                                    // back, and noon falls outside.
                                    if (_now >= _startDate)
                                    {
                                        _endDate = _endDate.AddDays(1);
                                    }
                                    else
                                    {
                                        _startDate = _startDate.AddDays(-1);
                                    }
                                }

                                // Both bounds are inclusive, so exactly 02:00 still matches a
                                // 22:00 to 02:00 window.
                                if (_now >= _startDate && _now <= _endDate)
                                {
                                    _Initial.Table_Item.Table_Game_Money = _item.Price;
                                    Table_Game_Money = _item.Price;
                                    is_have_mactching_table_details = true;
                                    break;
                                }
                            }
                            // No window matched, so the base Table_Price is used.
                            if (is_have_mactching_table_details == false)
                            {
                                _Initial.Table_Item.Table_Game_Money = Convert.ToInt32(_Table_Item.Check_Price_Table.Table_Price);
                                Table_Game_Money = Convert.ToInt32(_Table_Item.Check_Price_Table.Table_Price);
                                is_have_mactching_table_details = false;
                            }


                        }



                        _Initial.Table_Item.Text_Foreground = Started_Foreground;



                        // Count_Minutes starts at 1 and Price_Game at one full hourly rate; the
                        // timer overwrites both on each tick.
                        var New_Time_Login = new Game_Orders()
                        {
                            Id_Table = _Initial.Table_Item.Id,
                            Start_Time = PreciseClockService.Instance.CurrentTime.DateTime,
                            Count_Minutes = 1,
                            Price_Unit = Table_Game_Money,
                            Price_Game = Table_Game_Money,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Id_Staff = _Values.Id_Staff,
                        };


                        _context.Game_Orders.Add(New_Time_Login);

                        _context.Entry(New_Time_Login).State = EntityState.Added;

                        // The order is saved before the query below so that it is among the rows
                        // that query returns.
                        _context.SaveChanges();


                        // Here an order counts as open while End_Time or Paid_Date is null. The
                        // newest Created_Date wins, which is the row just saved unless another
                        // open row for this table has a later Created_Date.
                        var _Check_Game_Order_Counter = new List<Game_Orders>(_context.Game_Orders.Where(c => (c.End_Time == null || c.Paid_Date == null) && c.Id_Table == _Initial.Table_Item.Id)
                            .OrderByDescending(c => c.Created_Date));

                        var _Running_Game_Order = _Check_Game_Order_Counter.FirstOrDefault();

                        // Runs every minute on the UI thread and saves through a context of its
                        // own, since this method's context is disposed by then. The bill is the number of
                        // started half-hours times half the hourly price. Example: 31 minutes at
                        // 60000 gives ceil(31/30)=2 times 30000, so 60000.
                        var Monitoring_Timer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, delegate
                        {
                            var _Date_Added = new
                            {
                                Min_Added = (PreciseClockService.Instance.CurrentTime.DateTime - _Running_Game_Order.Start_Time.Value).TotalMinutes
                            };

                            _Initial.Table_Item.Table_Game_Money = (int)((int)(Math.Ceiling((decimal)_Date_Added.Min_Added / 30)) * ((decimal)Table_Game_Money / 2));

                            // Count_Minutes holds the elapsed time truncated to whole minutes.
                            _Running_Game_Order.Count_Minutes = (int)_Date_Added.Min_Added;

                            _Running_Game_Order.Price_Game = _Initial.Table_Item.Table_Game_Money;




                            // Counter rises by one on each tick from whatever value the tile
                            // already holds.
                            var _Initial_value_to_num = Convert.ToInt32(_Initial.Table_Item.Counter);

                            _Initial_value_to_num += 1;

                            _Initial.Table_Item.Counter = _Initial_value_to_num;


                            using (var _Timer_Context = new BilliardsDatabaseEntities())
                            {
                                // IsFree is re-read from the database on each tick. When it is 1,
                                // the prices and the tile amount are zeroed for that tick; if it
                                // returns to 0, the next tick recomputes them by the formula.
                                _Running_Game_Order.IsFree = _Timer_Context.Game_Orders.Where(c => c.Id == _Running_Game_Order.Id).Select(c => c.IsFree).FirstOrDefault();
                                if (_Running_Game_Order.IsFree == 1) { _Running_Game_Order.Price_Game = 0; _Running_Game_Order.Price_Unit = 0; _Initial.Table_Item.Table_Game_Money = 0; }
                                // Marking the entity Modified attaches it to this new context, and
                                // SaveChanges updates the row with the recomputed minutes and
                                // prices.
                                _Timer_Context.Entry(_Running_Game_Order).State = EntityState.Modified;
                                _Timer_Context.SaveChanges();
                            }
                        }, Application.Current.Dispatcher);


                        Monitoring_Timer.Start();

                        // The table id on Tag links each timer in List_Timer to its table.
                        Monitoring_Timer.Tag = _Initial.Table_Item.Id;

                        List_Timer.Add(Monitoring_Timer);


                        // Mobile_Mac is written to serial, or to searial_static if serial is
                        // closed. When both are closed, ConnectRS232 is called and the line goes
                        // to serial. Each write pauses the thread for one second, and failures are
                        // ignored.
                        if (serial.IsOpen)
                        {

                            try
                            {
                                serial.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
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
                                    try
                                    {
                                        searial_static.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                        Thread.Sleep(1000);
                                    }
                                    catch (Exception)
                                    {


                                    }
                                }
                                else
                                {
                                    this.isLoaded = true;
                                    ConnectRS232();
                                    serial.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1000);
                                }


                            }
                            catch (Exception)
                            {


                            }
                        }




                        // If the write to serial_timmer throws, the port is reconnected, the write
                        // retried and a message box shows the MAC and the error. An exception from
                        // that retry is not caught here and reaches the outer catch.
                        if (serial_timmer.IsOpen)
                        {
                            try
                            {
                                serial_timmer.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1);
                            }
                            catch (Exception ex)
                            {

                                this.isLoaded = true;
                                ConnectRS232_Timer();
                                serial_timmer.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                Thread.Sleep(1);

                                MessageBox.Show("Không gửi dữ liệu đến đồng hồ được - " + _Table_Item.Check_Price_Table.Mobile_Mac + ex.Message);
                            }
                        }
                        else
                        {
                            try
                            {
                                // When serial_timmer is closed, serial_timmer_static is used if
                                // open. Otherwise ConnectRS232_Timer is called and the line goes
                                // to serial_timmer. Errors in this branch are ignored.
                                if (serial_timmer_static.IsOpen)
                                {
                                    serial_timmer_static.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                                else
                                {
                                    this.isLoaded = true;
                                    ConnectRS232_Timer();
                                    serial_timmer.WriteLine(_Table_Item.Check_Price_Table.Mobile_Mac);
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception) { }
                        }


                    }



                    _context.SaveChanges();
                }
                catch (Exception)
                {
                    // Reached when any step above throws, including duplicate open orders making
                    // SingleOrDefault fail.
                    try
                    {
                        if (!is_tatble_static)
                        {
                            // With no OrderBy, [0] is whichever open order the database returns
                            // first. One duplicate is deleted and Click_Start_Stop_Command_POS
                            // runs again with the same button; with one or zero open orders
                            // nothing is removed.
                            var _List_Open_Orders = _context.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == _Values.Id_Table).ToList();

                            if (_List_Open_Orders.Count > 1)
                            {
                                _context.Game_Orders.Remove(_List_Open_Orders[0]);
                                _context.SaveChanges();
                                Click_Start_Stop_Command_POS.Execute(p);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure during the cleanup is shown with the table id appended.
                        MessageBox.Show(ex.Message + " / " + _Values.Id_Table.ToString());
                    }
                }
            }

        }
    }
}
