/*
 * Sets up the home page view model. The constructor starts the web server service, hooks the
 * auto-updater events and wires the page commands; each command first resolves its parameter to a
 * table card through FindTableItem. WindowLoaded runs a one-time database maintenance pass on a
 * worker task and then refreshes money and serial state. The pause command records the pause on
 * the open game's latest Event_Register row, stops the card's timer and sends the table's
 * Table_Mac to both serial senders. InitTableCollection loads the table bundle and rebuilds
 * List_Table_Item on the dispatcher.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Constructor, fields and the table collection loader of the home page (wired as the older
    /// HomePageViewModels wires its own).
    /// </summary>
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        private SerialPort _serialWire = new SerialPort();
        /// <summary>
        /// The second serial port is created unopened here, like the first.
        /// </summary>
        private SerialPort _serialWireless = new SerialPort();
        private int isShowWiredDisconect = 0;
        private int isShowWirelessDisconect = 0;
        private DispatcherTimer syncTimer = new DispatcherTimer();
        private StringBuilder receiveBuffer = new StringBuilder();
        private readonly object _startGameLock = new object();
        /// <summary>
        /// Set on the first WindowLoaded so the maintenance pass runs once per view model instance,
        /// however often the page loads.
        /// </summary>
        private bool _maintained;

        Brush Default_Foreground = (Brush)new BrushConverter().ConvertFrom("#FFFFFF");
        Brush Started_Foreground = (Brush)new BrushConverter().ConvertFrom("#FF0000");
        Brush Stop_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
        /// <summary>
        /// Brushes are parsed once from hex strings; InitTableCollection passes Default_Background
        /// to every card it creates.
        /// </summary>
        Brush Default_Background = (Brush)new BrushConverter().ConvertFrom("#2F8F9D");

        /// <summary>
        /// Board commands framed as *&lt;1-2 digit id&gt;&lt;letter&gt;...#: S start, P stop, C call.
        /// </summary>
        internal Dictionary<string, Regex> regexCommands = new Dictionary<string, Regex>
        {
            { "S", new Regex(@"\*\s*(\d{1,2})\s*[Ss][^#]*#", RegexOptions.Compiled) },
            { "P", new Regex(@"\*\s*(\d{1,2})\s*[Pp][^#]*#", RegexOptions.Compiled) },
            { "C", new Regex(@"\*\s*(\d{1,2})\s*[Cc][^#]*#", RegexOptions.Compiled) }
        };

        private string _Staff_Name;
        public string Staff_Name { get => _Staff_Name; set { _Staff_Name = value; OnPropertyChanged("Staff_Name"); } }

        private HomePageMVVM2025()
        {
            // Starts empty so bindings and FindTableItem have a collection before the first load.
            List_Table_Item = new ObservableCollection<Cus_Table_Home>();
            _webServerService = new WebServerService(); _webServerService.Start();
            AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
            AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;

            WindowLoaded = new RelayCommand<object>((p) => true, async (p) =>
            {
                try
                {
                    // The update check starts on every load, unlike the maintenance below.
                    AutoUpdaterDotNET.AutoUpdater.Start(ServerEndpoints.Ftp("Lorrovan/updates/AutoUpdate.xml"));
                    // Database maintenance, once (the page loads again on every return to it) and
                    // before the tables load; a failed compaction is logged by CompactDatabase and
                    // the tables still load.
                    if (!_maintained)
                    {
                        // The flag is set before awaiting, so a second load during the maintenance
                        // pass skips it instead of running it twice.
                        _maintained = true;
                        await Task.Run(() =>
                        {
                            // Repair and duplicate cleanup are not guarded. An exception from
                            // either reaches the outer catch and skips the refresh, and since the
                            // flag is already set, maintenance is not retried.
                            CheckAndRepairSilent();
                            CleanupDuplicateGames();
                            try { CompactDatabase(); } catch (Exception) { }
                        });
                    }
                    // Awaited after maintenance, so the cards read the database as it stands once
                    // that pass has finished.
                    await RefreshAllAsync();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            });

            // CanExecute rejects only a null parameter; a parameter that matches no table passes,
            // and the command then does nothing.
            Click_Start = new RelayCommand<object>((p) => p != null, async (p) =>
            {
                var table = FindTableItem(p);
                if (table != null) await TableIsPlayMoney(table);
            });
            Click_Start_POS = new RelayCommand<object>((p) => p != null, async (p) =>
            {
                var table = FindTableItem(p);
                // Only a StartStopParameter carries a staff id; a card passed here yields a null
                // staff id.
                if (table != null) await TableIsPlayMoney(table, (p as StartStopParameter)?.Id_Staff);
            });
            Click_Stop = new RelayCommand<object>((p) => p != null, (p) =>
            {
                var table = FindTableItem(p);
                if (table != null) Table_IsStop(table);
            });
            Click_Stop_POS = new RelayCommand<object>((p) => p != null, (p) =>
            {
                var table = FindTableItem(p);
                // Pause_Table gets a new parameter built from the resolved table, so a card passed
                // here works as well.
                if (table != null) Pause_Table(new StartStopParameter { Id_Table = table.Id, Id_Staff = (p as StartStopParameter)?.Id_Staff });
            });

            // Pause: the game's Event_Register row gets Id_Event 1 and the time it began; starting
            // the table again (TableIsPlayMoney) adds the paused minutes to Id_Staff.
            Click_Paused = new RelayCommand<object>((p) => p != null, (p) =>
            {
                var table = FindTableItem(p);
                if (table == null) return;
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The table's open game is the one with no End_Time; if there is none, the
                    // card is left untouched.
                    var game = db.Game_Orders.FirstOrDefault(c => c.End_Time == null && c.Id_Table == table.Id);
                    if (game == null) return;
                    // The newest Event_Register row of the game is reused. If none exists, one is
                    // added with Id_Staff 0 so the paused-minute count starts from zero.
                    var run = db.Event_Register.Where(c => c.Id_Customer == game.Id).OrderByDescending(c => c.Created_Date).FirstOrDefault();
                    if (run == null)
                    {
                        run = new Event_Register { Id_Customer = game.Id, Id_Staff = 0 };
                        db.Event_Register.Add(run);
                    }
                    run.Id_Event = 1;
                    run.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    db.SaveChanges();
                }
                // The timer stops only after SaveChanges succeeds; if saving throws, the card
                // keeps ticking and nothing is sent.
                table.Timer.Stop();
                TableIsPaused(table);
                // Each non-null sender gets the table's Table_Mac.
                _serialWiredSender?.SendCommand(table.Current_Table.Table_Mac);
                _serialWireLessSender?.SendCommand(table.Current_Table.Table_Mac);
            });

            Click_Open_Menu = new RelayCommand<object>((p) => p != null, (p) =>
            {
                var table = FindTableItem(p);
                if (table != null) OrderGet(table);
            });

            Click_Detail_Table = new RelayCommand<object>((p) => p != null, (p) =>
            {
                var table = FindTableItem(p);
                if (table == null) return;
                New_Login_Window newLoginWindow = new New_Login_Window();
                LoginWindowViewModels loginWindowViewModels = newLoginWindow.DataContext as LoginWindowViewModels;

                DetailTableNewVersion newDetailTabalView = new DetailTableNewVersion();
                DetailTableNewVersionViewModel detailTableNewVersionViewModel = newDetailTabalView.DataContext as DetailTableNewVersionViewModel;
                detailTableNewVersionViewModel.Id_Table = table.Id;
                detailTableNewVersionViewModel.Serial_Port = serialWireless;
                detailTableNewVersionViewModel.Serial_Port_On_Off = serialWire;

                // With no signed-in sale id, the login dialog opens for module 6 and shows the
                // detail view after a successful login. ShowDialog blocks until the dialog closes.
                if (loginWindowViewModels.Id_Sale == null)
                {
                    loginWindowViewModels.Module_Access = 6;
                    loginWindowViewModels.isWindow = false;
                    // The login view model is shared: a print login closed unused leaves isPrint set,
                    // which would take this sale login for a print one.
                    loginWindowViewModels.isPrint = false;
                    loginWindowViewModels.Open_Element_Affter_Login_Success = newDetailTabalView;
                    newLoginWindow.ShowDialog();
                }
                else
                {
                    // With a sale already signed in, the detail view replaces the main window's
                    // current view directly.
                    MainViewModels mainViewModel = Application.Current.MainWindow.DataContext as MainViewModels;
                    mainViewModel.Current_View = null;
                    mainViewModel.Current_View = newDetailTabalView;
                }
            });
        }

        /// <summary>
        /// The board and the socket pass a StartStopParameter, the page passes the card itself.
        /// </summary>
        private Cus_Table_Home FindTableItem(object p)
        {
            // A card is used as is. A StartStopParameter is matched by Id_Table in the current
            // list, so a table missing from the list gives null.
            if (p is Cus_Table_Home card) return card;
            if (p is StartStopParameter sp) return List_Table_Item.FirstOrDefault(t => t.Id == sp.Id_Table);
            return null;
        }

        /// <summary>
        /// Shows the tables, refreshes their money and the light boards' serial state.
        /// </summary>
        public async Task RefreshAllAsync()
        {
            await RefreshTableMoneyOnlyAsync();
            RefreshTableProductMoney();
            RefreshSettingCom();
        }

        /// <summary>
        /// Loads tables, open games and unpaid products, then rebuilds the cards on the UI thread
        /// (brushes and timers belong to it).
        /// </summary>
        private void InitTableCollection()
        {
            // The data is loaded on the calling thread; only building the cards runs on the
            // dispatcher.
            var dataBundle = LoadAllTableDataAsync();
            // Invoke waits for the UI thread, so List_Table_Item has been replaced by the time
            // this method returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Timers of the old cards are stopped so no replaced card keeps ticking; a null
                // list is treated as empty.
                foreach (var old in List_Table_Item ?? new ObservableCollection<Cus_Table_Home>())
                    old.Timer?.Stop();

                var items = new ObservableCollection<Cus_Table_Home>();
                foreach (var Item in dataBundle.List_Table_Database)
                {
                    // A table with no open game or no unpaid product gets an empty list rather
                    // than a missing key.
                    var Check_Game_Order = dataBundle.GameOrdersByTable.ContainsKey(Item.Id)
                        ? dataBundle.GameOrdersByTable[Item.Id]
                        : new List<Game_Orders>();
                    var Check_Output_Order = dataBundle.OutputOrdersByTable.ContainsKey(Item.Id)
                        ? dataBundle.OutputOrdersByTable[Item.Id]
                        : new List<Ouput_Orders>();
                    items.Add(CreateTableItem(Item, Default_Background, Check_Game_Order, Check_Output_Order));
                }
                // The new collection replaces the old one in a single assignment rather than being
                // filled in place.
                List_Table_Item = items;
            });
        }
    }
}
