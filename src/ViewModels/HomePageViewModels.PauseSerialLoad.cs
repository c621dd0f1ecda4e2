/*
 * Drives the home page's table grid: it toggles a table's pause with a per-minute counter kept in
 * the database, turns serial-port text commands into start, stop and call actions, flashes table
 * backgrounds, opens the serial port from stored settings, and rebuilds the table list from one
 * bulk database read. Serial bytes arrive in port_DataReceived and are split into
 * carriage-return-terminated commands. Each command goes to HandleCommand, which moves UI work
 * onto the WPF dispatcher, and then to ProcessMessageAsync. LoadTablesDataAsync stops existing
 * timers and loads tables, orders, events and prices once through LoadAllTableDataAsync. It then
 * builds each Cus_Table_Home through CreateTableItem and the ProcessTableState chain. Shared state
 * lives in fields of the partial class: List_Table_Item, List_Timer and List_Counter_Paused_Timmer
 * (both read back by comparing a timer's Tag with a table Id), and receiveBuffer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using SocketIOClient;
using Lorrovan.Models;
using Lorrovan.ViewModels.SettingChildViewModels;
using Google.Apis.Auth.OAuth2;
using Window = System.Windows.Window;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        /// <summary>
        /// Toggles the pause of the open game on the table whose Id is Id_Table, which must match
        /// exactly one entry in List_Table_Item. It starts the table's flashing background, sets
        /// the button flags to the paused layout (the values ProcessPausedGame also uses) and then,
        /// through the order's Event_Register row, creates a pause, resumes counting an ended one,
        /// or ends a running one. Id_Event 1 marks a running pause and Id_Staff holds the paused
        /// minutes counted so far.
        /// </summary>
        private void Paused_Timmer(int Id_Table, bool Type)
        {
            //Tìm bàn item
            Cus_Table_Home Table_Item = List_Table_Item.Where(c => c.Id == Id_Table).SingleOrDefault();

            //Conver màu cuộc gọi
            if (Table_Item.Blink == null)
            {
                // The first call for a table builds its blink timer on the UI thread and keeps it
                // in Table_Item.Blink; later calls only restart that stored timer.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Brush Default_Background;
                    Brush New_Call = (Brush)new BrushConverter().ConvertFrom("#DB0000");
                    // A table without its own colour flashes against #2F8F9D; otherwise its
                    // Cus_Background string is converted, so that value must be a colour string
                    // BrushConverter accepts.
                    if (string.IsNullOrEmpty(Table_Item.Cus_Background))
                    {
                        Default_Background = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                    }
                    else
                    {
                        Default_Background = (Brush)new BrushConverter().ConvertFrom(Table_Item.Cus_Background);
                    }
                    DispatcherTimer Blink = new DispatcherTimer();
                    int Counter_Blink = 0;
                    // Ticks every 200 ms with no stop condition: odd ticks show the default
                    // background and even ticks the red call colour, so the table keeps
                    // alternating until something stops Table_Item.Blink.
                    Blink = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 200), DispatcherPriority.Normal, delegate
                    {

                        Counter_Blink++;
                        if (Counter_Blink % 2 == 0)
                        {
                            Table_Item.Backgorund_Color = New_Call;
                        }
                        else
                        {
                            Table_Item.Backgorund_Color = Default_Background;
                        }
                    }, Application.Current.Dispatcher);
                    Table_Item.Blink = Blink;
                    Blink.Start();
                }));
            }
            else
            {
                // Errors from restarting the stored timer are swallowed so the rest of the pause
                // handling still runs.
                try
                {
                    Table_Item.Blink.Start();
                }
                catch (Exception e)
                {
                }
            }
            Table_Item.Start_Disabled = true;
            Table_Item.Stop_Disabled = false;
            // Pause controls are only changed for tables whose Active is 1; other tables keep
            // their pause flags.
            if (Table_Item.Active == 1)
            {
                Table_Item.Pause_Disabled = false;
                Table_Item.Pause_Opacity = 0.3f;
            }
            Table_Item.Start_Opacity = 1f;
            Table_Item.Stop_Opacity = 0.3f;
            using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
            {
                // Only an order with no End_Time counts as open; SingleOrDefault throws if the
                // table has more than one such order, and with none nothing in the database
                // changes.
                Game_Orders Check_Table_Start = db.Game_Orders.Where(c => c.End_Time == null && c.Id_Table == Id_Table).SingleOrDefault();
                if (Check_Table_Start != null)
                {
                    //tìm tạm ngưng
                    var Check_Paused = db.Event_Register.Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault();

                    // No row yet, so this is the first pause of this game.
                    if (Check_Paused == null)
                    {
                        //Tắt Bấm giờ bàn

                        DispatcherTimer Collect_Table_Timer = List_Timer.Where(c => (int)c.Tag == Id_Table).SingleOrDefault();
                        if (Collect_Table_Timer != null)
                        {
                            Collect_Table_Timer.Stop();
                        }
                        Table_Item.Text_Foreground = Default_Foreground;
                        //Lưu tạm ngưng
                        Event_Register M = new Event_Register()
                        {
                            Id_Customer = Check_Table_Start.Id,
                            Id_Event = 1,
                            Id_Staff = 0,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,

                        };
                        // The new row is saved before the minute timer starts, so the timer's
                        // first lookup finds it.
                        db.Event_Register.Add(M);
                        db.SaveChanges();

                        // Counting starts at zero; after three ticks, three minutes, the row's
                        // Id_Staff is 3.
                        int Counter_Paused_Time = 0;
                        // Fires once a minute on the UI dispatcher and writes the running count
                        // into the row's Id_Staff through a fresh context for each tick, since the
                        // outer db has been disposed by then.
                        DispatcherTimer Paused_Timmer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, delegate
                        {
                            Counter_Paused_Time = Counter_Paused_Time + 1;
                            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
                            {
                                // If the pause row is gone (order closed or reset), the timer
                                // removes itself from the list by matching Tag against the table
                                // Id.
                                var Pause_Add = context.Event_Register.Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault();
                                if (Pause_Add != null)
                                {
                                    Pause_Add.Id_Staff = Counter_Paused_Time;
                                    context.SaveChanges();
                                }
                                else
                                {
                                    // ToList takes a copy so entries can be removed from
                                    // List_Counter_Paused_Timmer while looping.
                                    foreach (var item in List_Counter_Paused_Timmer.ToList())
                                    {
                                        if (Convert.ToInt32(item.Tag) == Id_Table)
                                        {
                                            List_Counter_Paused_Timmer.Remove(item);
                                        }
                                    }
                                }
                            }
                        }, Application.Current.Dispatcher);
                        // Tag holds the table Id, which the removal loops compare Tag with.
                        Paused_Timmer.Tag = Id_Table;
                        // Once started, the timer is added to List_Counter_Paused_Timmer, where
                        // the end-pause branch and the tick's own cleanup find it by Tag.
                        Paused_Timmer.Start();
                        List_Counter_Paused_Timmer.Add(Paused_Timmer);

                    }
                    else
                    {
                        // Id_Event 0 means an earlier pause was ended; setting it back to 1
                        // resumes the pause.
                        if (Check_Paused.Id_Event == 0)
                        {
                            Table_Item.Text_Foreground = Default_Foreground;
                            Check_Paused.Id_Event = 1;
                            db.SaveChanges();
                            // Counting continues from the stored minutes, so a row holding 7 makes
                            // the next tick write 8; the cast needs Id_Staff to have a value.
                            int Counter_Paused_Time = (int)Check_Paused.Id_Staff;

                            // Same per-minute update and cleanup as the first-pause timer,
                            // differing only in the starting count.
                            DispatcherTimer Paused_Timmer = new DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, delegate
                            {
                                using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
                                {
                                    Counter_Paused_Time = Counter_Paused_Time + 1;
                                    var Pause_Add = context.Event_Register.Where(c => c.Id_Customer == Check_Table_Start.Id).SingleOrDefault();
                                    if (Pause_Add != null)
                                    {
                                        Pause_Add.Id_Staff = Counter_Paused_Time;
                                        context.SaveChanges();
                                    }
                                    else
                                    {
                                        foreach (var item in List_Counter_Paused_Timmer.ToList())
                                        {
                                            if (Convert.ToInt32(item.Tag) == Id_Table)
                                            {
                                                List_Counter_Paused_Timmer.Remove(item);
                                            }
                                        }
                                    }
                                }
                            }, Application.Current.Dispatcher);
                            Paused_Timmer.Tag = Id_Table;
                            Paused_Timmer.Start();
                            List_Counter_Paused_Timmer.Add(Paused_Timmer);
                        }
                        else
                        {
                            // Any other Id_Event means the pause is running: the row is marked
                            // ended, keeping its minutes in Id_Staff for a later resume.
                            Check_Paused.Id_Event = 0;
                            db.SaveChanges();
                            try
                            {
                                // A pause timer whose Tag is this table is stopped and taken out
                                // of the list; errors raised inside the loop are swallowed by the
                                // empty catch.
                                foreach (var item in List_Counter_Paused_Timmer)
                                {
                                    if (Convert.ToInt32(item.Tag) == Id_Table)
                                    {
                                        item.Stop();
                                        List_Counter_Paused_Timmer.Remove(item);
                                    }
                                }
                            }
                            catch (Exception e)
                            {

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles bytes from serial_timmer in whatever chunks they arrive: data is appended to
        /// receiveBuffer and only carriage-return-terminated commands are acted on. For example, a
        /// buffer holding "S*3\rP*" gives lastEnd 3, handles "S*3", and leaves "P*" for the next
        /// event to complete. Exceptions from reading or from the command handlers are written to
        /// the log instead of escaping the event.
        /// </summary>
        public async void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // BytesToRead is read once and exactly that many bytes are taken; bytes arriving
                // after this point wait for the next event.
                byte[] buffer = new byte[serial_timmer.BytesToRead];
                serial_timmer.Read(buffer, 0, buffer.Length);
                
                // Convert received bytes to string
                string received = Encoding.Default.GetString(buffer);
                
                // Buffer incoming data
                receiveBuffer.Append(received);

                // Process complete commands (end with \r)
                if (receiveBuffer.ToString().Contains("\r"))
                {
                    // Only the text up to the last \r is handled; a partial command after it
                    // stays in the buffer until the rest arrives.
                    string pending = receiveBuffer.ToString();
                    int lastEnd = pending.LastIndexOf('\r');
                    // Empty pieces from back-to-back carriage returns are dropped.
                    string[] lines = pending.Substring(0, lastEnd).Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        string trimmedCommand = line.Trim();
                        // Each command first updates tables through HandleCommand, then goes to
                        // ProcessMessageAsync, which is awaited before the next command starts.
                        HandleCommand(trimmedCommand);
                        await ProcessMessageAsync(trimmedCommand);
                    }
                    
                    // Drop the processed commands, keeping any partial one
                    receiveBuffer.Remove(0, lastEnd + 1);
                }
            }
            catch (Exception ex)
            {
                // Log any errors
                LogWriter.LogWrite("Serial error: " + ex?.ToString());
            }
        }
        /// <summary>
        /// Dispatches one trimmed command by testing regexCommands in the fixed order "S", "P",
        /// "C"; only the first pattern that matches acts, and text matching none is ignored. The
        /// table Id comes from ExtractTableId, and the UI changes run synchronously on the
        /// dispatcher thread through Invoke.
        /// </summary>
        private void HandleCommand(string Full_Char)
        {
            if (regexCommands["S"].IsMatch(Full_Char))
            {
                int Id_Table = ExtractTableId(Full_Char);
                // "S" calls Start_Stop_Table_Timer with true.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    Start_Stop_Table_Timer(Id_Table, true)));
            }
            else if (regexCommands["P"].IsMatch(Full_Char))
            {
                int Id_Table = ExtractTableId(Full_Char);
                // "P" calls Start_Stop_Table_Timer_Stop with false.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    Start_Stop_Table_Timer_Stop(Id_Table, false)));
            }
            else if (regexCommands["C"].IsMatch(Full_Char))
            {
                int Id_Table = ExtractTableId(Full_Char);
                // The table is found by its database Id, as the start and stop commands do; an id
                // that no table has (0 when no number was found) throws here and is caught by the
                // receive handler's catch.
                Cus_Table_Home Current_Table = List_Table_Item.First(c => c.Id == Id_Table);
                // The call flash runs 25 ticks of 200 ms, about 5 seconds. Odd ticks show #2F8F9D
                // and even ticks red, so 13 default and 12 red ticks, ending on the default
                // colour; the table's own Cus_Background is not used here.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SolidColorBrush New_Call = (SolidColorBrush)new BrushConverter().ConvertFrom("#DB0000");
                    SolidColorBrush Default_Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#2F8F9D");
                    DispatcherTimer Blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                    int Counter_Blink = 0;
                    Blink.Tick += (sender, args) =>
                    {
                        Counter_Blink++;
                        if (Counter_Blink % 2 == 0)
                        {
                            Current_Table.Backgorund_Color = New_Call;
                        }
                        else
                        {
                            Current_Table.Backgorund_Color = Default_Background;
                        }
                        if (Counter_Blink == 25)
                        {
                            Blink.Stop();
                        }
                    };
                    Blink.Start();
                }));
            }
        }
        /// <summary>
        /// Returns the first one- or two-digit number after an asterisk, with optional whitespace
        /// between, or 0 when there is none. "S * 7" gives 7, "P*12" gives 12, "S*123" gives 12
        /// because only two digits are captured, and "S7" gives 0.
        /// </summary>
        internal int ExtractTableId(string input)
        {
            string pattern = @"\*\s*(\d{1,2})"; // Chỉ tìm số sau dấu * với tối đa 2 chữ số
            Match match = Regex.Match(input, pattern);
            if (match.Success && int.TryParse(match.Groups[1].Value, out int id))
            {
                return id;
            }
            return 0;
        }
        /// <summary>
        /// Flashes the given table like the call command, 25 ticks of 200 ms ending on #2F8F9D; the
        /// &gt;= 25 test stops it on the 25th tick just as an equality test would.
        /// </summary>
        private void ShowCallBlink(Cus_Table_Home table)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Brush New_Call = (Brush)new BrushConverter().ConvertFrom("#DB0000");
                Brush Default_Background = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                int Counter_Blink = 0;
                DispatcherTimer Blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                Blink.Tick += (sender, args) =>
                {
                    Counter_Blink++;
                    if (Counter_Blink % 2 == 0)
                    {
                        table.Backgorund_Color = New_Call;
                    }
                    else
                    {
                        table.Backgorund_Color = Default_Background;
                    }
                    if (Counter_Blink >= 25)
                    {
                        Blink.Stop();
                    }
                };
                Blink.Start();
            }));
        }
        /// <summary>
        /// Opens serial at 9600 baud, 8 data bits, no parity, one stop bit and no handshake, with
        /// the port name taken from the single Setting_Coms row. It returns quietly when there is
        /// no settings row, the port is already open, or no element is marked. Any failure,
        /// including more than one settings row, shows a message box only while isLoaded is false.
        /// </summary>
        private void ConnectRS232()
        {
            try
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    var findSetting = db.Setting_Coms.SingleOrDefault();
                    if (findSetting == null)
                        return;
                    if (serial.IsOpen)
                        return;
                    string outputString = "";
                    // Setting_Com is a ';'-separated list; the first element containing "-1" is
                    // used with "-1" removed and the rest trimmed, so "COM4;COM3-1" opens "COM3".
                    string[] elements = findSetting.Setting_Com.Split(';');
                    for (int i = 0; i < elements.Length; i++)
                    {
                        if (elements[i].Contains("-1"))
                        {
                            outputString = elements[i].Replace("-1", "").Trim();
                            break;
                        }
                    }
                    if (outputString == "")
                        return;

                    serial.PortName = outputString;
                    serial.BaudRate = Convert.ToInt32(9600);
                    serial.Handshake = Handshake.None;
                    serial.Parity = Parity.None;
                    serial.DataBits = 8;
                    serial.StopBits = StopBits.One;
                    // Reads wait at most 200 ms and writes 50 ms before throwing TimeoutException.
                    serial.ReadTimeout = 200;
                    serial.WriteTimeout = 50;
                    if (!serial.IsOpen)
                    {
                        serial.Open();
                    }

                }
            }
            catch (Exception e)
            {
                if (!isLoaded)
                    MessageBox.Show("Chưa kết nối đến bật / tắt đèn !" + e.Message);
            }
        }
        /// <summary>
        /// Flashes the table with Id Id_Table for 25 ticks of 200 ms, ending on #2F8F9D. First
        /// throws InvalidOperationException when no table has that Id, before anything is queued on
        /// the dispatcher.
        /// </summary>
        public void Blink_Table(int Id_Table)
        {
            // Id_Table is the table's database Id.
            Cus_Table_Home Current_Table = List_Table_Item.First(c => c.Id == Id_Table);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Brush New_Call = (Brush)new BrushConverter().ConvertFrom("#DB0000");
                Brush Default_Background = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");
                DispatcherTimer Blink = new DispatcherTimer();
                int Counter_Blink = 0;
                Blink = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 200), DispatcherPriority.Normal, delegate
                {

                    Counter_Blink++;
                    if (Counter_Blink % 2 == 0)
                    {
                        Current_Table.Backgorund_Color = New_Call;
                    }
                    else
                    {
                        Current_Table.Backgorund_Color = Default_Background;
                    }
                    if (Counter_Blink == 25)
                    {
                        Blink.Stop();
                    }
                }, Application.Current.Dispatcher);
                Blink.Start();
            }));
        }

        /// <summary>
        /// Get Home table
        /// </summary>
        public async Task LoadTablesDataAsync()
        {
            TransformTableViewModels.isTransform = false;
            AddTableViewModels.isAddTable = false;
            // The timer and tile lists below are replaced with new instances, so existing timers
            // are stopped before their references are dropped.
            StopAllExistingTimers();

            // Load all data at once to reduce number of queries
            var dataBundle = await LoadAllTableDataAsync();

            // Fresh collections, not cleared ones; List_Table_Item is filled in the order the
            // database returns tables.
            List_Table_Item = new ObservableCollection<Cus_Table_Home>();
            List_Timer = new List<DispatcherTimer>();
            List_Timer_Table = new List<TextBlock>();

            Brush Default_Background = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");


            int i = 0;
            foreach (var Item in dataBundle.List_Table_Database)
            {
                i++;
                var Table_Item = CreateTableItem(Item, Default_Background);

                // Use the preloaded data from the dictionaries
                var Check_Game_Order = dataBundle.GameOrdersByTable.ContainsKey(Item.Id)
                    ? dataBundle.GameOrdersByTable[Item.Id]
                    : new List<Game_Orders>();

                // Tables without orders get empty lists, so ProcessTableState sees a count of 0
                // and sets the table empty.
                var Check_Output_Order = dataBundle.OutputOrdersByTable.ContainsKey(Item.Id)
                    ? dataBundle.OutputOrdersByTable[Item.Id]
                    : new List<Ouput_Orders>();

                // State is set before the product money, and both before Table_Name and Id, so
                // neither helper can rely on Table_Item.Id, which is only assigned below.
                ProcessTableState(Table_Item, Item, Check_Game_Order, Check_Output_Order, dataBundle);
                SetTableProductMoney(Table_Item, Check_Output_Order);

                // Set the table name based on culture

                if (CultureInfo.CurrentCulture.ToString() == "vi-VN")
                    Table_Item.Table_Name = Item.Vn_Table_Name;
                else
                    Table_Item.Table_Name = Item.Kr_Table_Name;

                // This database Id is what Paused_Timmer, HandleCommand and Blink_Table look
                // tables up by.
                Table_Item.Id = Item.Id;
                List_Table_Item.Add(Table_Item);
            }
        }
        /// <summary>
        /// Reads five tables in full, each query awaited through Task.Run one after another so the
        /// single context never runs two queries at once, and groups the rows into dictionaries for
        /// per-table lookup. Orders with a null Id_Table are left out of the order dictionaries.
        /// ToDictionary on the events throws ArgumentException if two Event_Register rows share an
        /// Id_Customer, so one event row per order is required for the load to succeed.
        /// </summary>
        private async Task<TableDataBundle> LoadAllTableDataAsync()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var List_Table_Database = new ObservableCollection<Models.Table>(await Task.Run((() => db.Tables.ToList())));
                var allGameOrders = await Task.Run(() => db.Game_Orders.ToList());
                var allOutputOrders = await Task.Run(() => db.Ouput_Orders.ToList());
                var allEvents = await Task.Run(() => db.Event_Register.ToList());

                var allDetailPrices = await Task.Run(() => db.Table_Detail_Prices.ToList());

                // Group game orders by table for efficient lookup
                var GameOrdersByTable = allGameOrders
                    .Where(g => g.Id_Table != null)
                    .GroupBy(g => g.Id_Table)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Group output orders by table for efficient lookup
                var OutputOrdersByTable = allOutputOrders
                    .Where(o => o.Id_Table != null)
                    .GroupBy(o => o.Id_Table)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Group events by order ID for efficient lookup
                var EventsByGameId = allEvents.ToDictionary(e => e.Id_Customer, e => e);

                // Group detail prices by table type for efficient lookup
                var DetailPricesByTableType = allDetailPrices
                    .GroupBy(p => p.Id_Table)
                    .ToDictionary(g => g.Key, g => g.ToList());

                return new TableDataBundle
                {
                    List_Table_Database = List_Table_Database,
                    GameOrdersByTable = GameOrdersByTable,
                    OutputOrdersByTable = OutputOrdersByTable,
                    EventsByGameId = EventsByGameId,
                    DetailPricesByTableType = DetailPricesByTableType
                };
            }
        }
        /// <summary>
        /// Builds the table tile with pause disabled at opacity 0.3 and a white free-game
        /// background; a null colour or exactly "#2F8F9D" reuses the shared default brush, and any
        /// other string is converted with BrushConverter.
        /// </summary>
        private Cus_Table_Home CreateTableItem(Table Item, Brush Default_Background)
        {
            var Table_Item = new Cus_Table_Home
            {
                Pause_Disabled = false,
                Pause_Opacity = 0.3f,
                IsFree_Foreground = 0.3f,
                IsFree_Background = (Brush)new BrushConverter().ConvertFrom("#FFFFFF"),
                Cus_Background = Item.Background_Color,
                Active = Item.Active
            };

            if (Item.Background_Color == null || Item.Background_Color == "#2F8F9D")
            {
                Table_Item.Backgorund_Color = Default_Background;
            }
            else
            {
                Table_Item.Backgorund_Color = (Brush)new BrushConverter().ConvertFrom(Item.Background_Color);
            }

            return Table_Item;
        }

        /// <summary>
        /// Only the order with the highest Id decides the table's state; a table with no orders at
        /// all is set empty.
        /// </summary>
        private void ProcessTableState(Cus_Table_Home Table_Item, Table Item, List<Game_Orders> Check_Game_Order,
                                  List<Ouput_Orders> Check_Output_Order, TableDataBundle dataBundle)
        {
            if (Check_Game_Order.Count() > 0)
            {
                // The order with the highest Id, the most recent one, is taken for the table.
                var Last_Game_Order = Check_Game_Order.OrderByDescending(c => c.Id).First();
                ProcessActiveGame(Table_Item, Item, Last_Game_Order, dataBundle);
            }
            else
            {
                SetEmptyTableState(Table_Item);
            }
        }

        /// <summary>
        /// Orders with a Paid_Date match neither branch, so such a table keeps the state
        /// CreateTableItem gave it and is not set empty either.
        /// </summary>
        private void ProcessActiveGame(Cus_Table_Home Table_Item, Table Item, Game_Orders Last_Game_Order,
                                  TableDataBundle dataBundle)
        {
            // Game not finished
            if (Last_Game_Order.End_Time == null && Last_Game_Order.Paid_Date == null)
            {
                ProcessRunningGame(Table_Item, Item, Last_Game_Order, dataBundle);
            }
            // Game finished but not paid
            else if (Last_Game_Order.End_Time != null && Last_Game_Order.Paid_Date == null)
            {
                ProcessFinishedGame(Table_Item, Last_Game_Order, dataBundle);
            }
        }

        /// <summary>
        /// Sets the running layout first; an event row with Id_Event 1 then switches the flags to
        /// the paused layout, while no row or any other Id_Event continues as a running game, with
        /// the row, possibly null, passed on.
        /// </summary>
        private void ProcessRunningGame(Cus_Table_Home Table_Item, Table Item, Game_Orders Last_Game_Order,
                               TableDataBundle dataBundle)
        {
            // Running layout, the mirror of ProcessPausedGame: Start_Disabled false, Stop_Disabled
            // true, Start_Opacity 0.3 and Stop_Opacity 1.
            Table_Item.Start_Disabled = false;
            Table_Item.Stop_Disabled = true;
            if (Table_Item.Active == 1)
            {
                Table_Item.Pause_Disabled = true;
                Table_Item.Pause_Opacity = 1f;
            }
            Table_Item.Start_Opacity = 0.3f;
            Table_Item.Stop_Opacity = 1f;

            SetFreeGameIndicator(Table_Item, Last_Game_Order);

            // Check event status using dictionary for efficiency
            var eventRegister = dataBundle.EventsByGameId.ContainsKey(Last_Game_Order.Id)
                ? dataBundle.EventsByGameId[Last_Game_Order.Id]
                : null;

            if (eventRegister != null && eventRegister.Id_Event == 1) // Paused game
            {
                ProcessPausedGame(Table_Item, Last_Game_Order);
            }
            else
            {
                // Active running game
                ProcessActiveRunningGame(Table_Item, Item, Last_Game_Order, eventRegister, dataBundle);
            }
        }
        /// <summary>
        /// Shows a paused game with the same flags Paused_Timmer sets and a timer text computed
        /// once from Count_Minutes. 135 minutes gives 02:15; hours are not wrapped, so 1500 minutes
        /// gives 25:00.
        /// </summary>
        private void ProcessPausedGame(Cus_Table_Home Table_Item, Game_Orders Last_Game_Order)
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

            int Total_Hours = (int)(Last_Game_Order.Count_Minutes / 60);
            int Total_Minutes = (int)(Last_Game_Order.Count_Minutes % 60);
            Table_Item.Table_Timer = $"{Total_Hours:00}:{Total_Minutes:00}";
            Table_Item.Text_Foreground = Default_Foreground;
            
        }
    }
}
