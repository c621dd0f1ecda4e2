/*
 * Connects the light controller boards over two serial ports, one wired and one wireless. Their
 * names come from the first Setting_Coms row with Type_Com 1 and with Type_Com 2. Timers poll the
 * system port list, close a port whose name has vanished and reopen it when it returns. Bytes from
 * the wireless port are buffered, cut at carriage returns and passed on the UI thread to a
 * start/stop/call handler and to a handler that matches board-reported times to table timers,
 * driven by a one-minute GETALL poll. One shared instance holds the ports, senders, timers and
 * table collections, and update checks recreate desktop and Start Menu shortcuts.
 */
using AutoUpdaterDotNET;
using Lorrovan.Models;
using Lorrovan.Webs;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

using Timer = System.Timers.Timer;

using Table = Lorrovan.Models.Table;
namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {

        private Dictionary<int, List<Table_Detail_Prices>> _cachedDetailPrices = new Dictionary<int, List<Table_Detail_Prices>>();
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance creates the
        /// shared view model.
        /// </summary>
        private static HomePageMVVM2025 _instance;

		/// <summary>
		/// Every caller reading Instance gets the same object, so the ports, senders, timers and
		/// table collections here are shared across the application rather than copied per page.
		/// </summary>
		public static HomePageMVVM2025 Instance => _instance ?? (_instance = new HomePageMVVM2025());

        private ObservableCollection<Cus_Table_Home> _List_Table_Item;

        private ObservableCollection<TableTimer> _Table_TimerCollection;
        /// <summary>
        /// Table tiles searched by Id when serial lines arrive; the call blink and the GETALL
        /// handling both look tables up here, and a line naming an Id not in this collection is
        /// ignored.
        /// </summary>
        public ObservableCollection<Cus_Table_Home> List_Table_Item
        {
            get { return _List_Table_Item; }
            set
            {
                _List_Table_Item = value;
                OnPropertyChanged("List_Table_Item");
            }
        }

        public ObservableCollection<TableTimer> Table_TimerCollection
        {
            get { return _Table_TimerCollection; }
            set
            {
                this._Table_TimerCollection = value;
                OnPropertyChanged("Table_TimerCollection");
            }
        }

        public ICommand WindowLoaded { get; set; }
        private ObservableCollection<Table> _List_Table;
        public ObservableCollection<Table> List_Table
        {
            get { return _List_Table; }
            set
            {
                _List_Table = value;
                OnPropertyChanged("List_Table");
            }
        }
        public List<TableGroup> _GroupedTables;
        public List<TableGroup> GroupedTables
		{
			get
			{
				return this._GroupedTables;
			}
			set
			{
				this._GroupedTables = value;
				this.OnPropertyChanged("GroupedTables");
			}
		}

		public ICommand Click_Start { get; set; }

		public ICommand Click_Start_POS { get; set; }

		public ICommand Click_Stop { get; set; }

		public ICommand Click_Stop_POS { get; set; }

        public ICommand Click_Paused { get; set; }

        public ICommand Click_Detail_Table { get; set; }
        
        public ICommand Click_Open_Menu { get; set; }

        private List<Setting_Coms> _setting_Com;
        /// <summary>
        /// Filled by RefreshSettingCom; the first row with Type_Com 1 names the wired port and the
        /// first with Type_Com 2 the wireless one, and any further rows of the same type are not
        /// read.
        /// </summary>
        public List<Setting_Coms> setting_Com
        {
            get { return _setting_Com; }
            set
            {
                _setting_Com = value;
                OnPropertyChanged("setting_Com");
            }

        }

        /// <summary>
        /// Each is replaced by a new sender whenever its port opens successfully; until then it is
        /// null, and SyncTimer_Tick and the GETALL handling skip sending through a null wireless
        /// sender.
        /// </summary>
        public SerialCommandSender _serialWiredSender;
        public SerialCommandSender _serialWireLessSender;

        public SerialPort serialWire
        {
            get { return _serialWire; }
            set { _serialWire = value; }
        }

        public SerialPort serialWireless
        {
            get { return _serialWireless; }
            set { _serialWireless = value; }
        }

        /// <summary>
        /// Each connect attempt stops the existing timer before creating its replacement, so the
        /// old timer stops firing port checks.
        /// </summary>
        private Timer checkSerialWiredTimer;
        private Timer checkSerialWirelessTimer;

        private WebServerService _webServerService;

        #region Github Version
        /// <summary>
        /// Writes Lorrovan.lnk into a Lorrovan folder under the current user's Start Menu Programs
        /// folder, deleting any shortcut already there first. The shortcut is built through the
        /// WScript.Shell COM object found by ProgID and called late-bound through dynamic; any
        /// exception, including one from a missing COM class, is only written to debug output and
        /// never reaches the caller.
        /// </summary>
        private void CreateStartMenuShortcut()
        {
            try
            {
                // Get path to the Lorrovan.exe from the same folder
                string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The shortcut targets Lorrovan.exe beside the assembly. If that file is missing,
                // the running process's own path is used.
                string exePath = Path.Combine(currentDirectory, "Lorrovan.exe");

                // Make sure the executable exists
                if (!File.Exists(exePath))
                {
                    // Fall back to the path of the running process
                    exePath = Process.GetCurrentProcess().MainModule.FileName;
                }

                // Start Menu path for the current user
                string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string shortcutDir = Path.Combine(startMenuPath, "Lorrovan");

                // Create folder if it doesn't exist
                if (!Directory.Exists(shortcutDir))
                {
                    Directory.CreateDirectory(shortcutDir);
                }

                string shortcutPath = Path.Combine(shortcutDir, "Lorrovan.lnk");

                // Remove old shortcut if exists
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }

                // Create shortcut using WScript.Shell
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                shortcut.Description = "Lorrovan - Phần Mềm Quản Lý Billiards Tắt / Bật Đèn";
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                // The ",0" suffix picks the first icon resource inside the executable.
                shortcut.IconLocation = exePath + ",0";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CreateStartMenuShortcut] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the same shortcut as the Start Menu version but places it straight on the current
        /// user's Desktop. It is called after an update download succeeds and from the updater's
        /// exit handler.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            try
            {
                // Get path to the Lorrovan.exe from the same folder
                string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string exePath = Path.Combine(currentDirectory, "Lorrovan.exe");

                // Make sure the executable exists
                if (!File.Exists(exePath))
                {
                    // Fall back to the path of the running process
                    exePath = Process.GetCurrentProcess().MainModule.FileName;
                }

                // Desktop shortcut path for the current user
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktopPath, "Lorrovan.lnk");

                // Remove old shortcut if exists
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }

                // Create shortcut using WScript.Shell
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                shortcut.Description = "Lorrovan - Phần Mềm Quản Lý Billiards Tắt / Bật Đèn";
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                shortcut.IconLocation = exePath + ",0";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CreateDesktopShortcut] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Recreates the desktop shortcut, blocks the calling thread for five seconds, then shuts
        /// the WPF application down; an exception anywhere here is shown in an error message box
        /// instead of being rethrown.
        /// </summary>
        private void AutoUpdater_ApplicationExitEvent()
        {
            try
            {
                CreateDesktopShortcut();
                System.Threading.Thread.Sleep(5000);

                // Exit application
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi thoát ứng dụng: {ex.Message}",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Event handler for update check
        private void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            // A failed check shows an error box. An available update asks Yes/No; on Yes it
            // downloads, and only when DownloadUpdate returns true does it recreate the desktop
            // shortcut, announce a restart and shut down. With no update a note goes to the global
            // snackbar queue, skipped when that queue is null.
            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    MessageBoxResult dialogResult = MessageBox.Show(
                        $"Phiên bản mới {args.CurrentVersion} đã có sẵn!\n\n" +
                        $"Phiên bản hiện tại: {args.InstalledVersion}\n\n" +
                        "Bạn có muốn cập nhật ngay không?",
                        "Cập nhật có sẵn",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // Choosing No leaves the application running with no further prompt.
                    if (dialogResult == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // Bắt đầu download và cài đặt
                            if (AutoUpdater.DownloadUpdate(args))
                            {
                                CreateDesktopShortcut();
                                MessageBox.Show(
                                    "Cập nhật thành công! Ứng dụng sẽ khởi động lại.",
                                    "Thành công",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);

                                // Exit application
                                System.Windows.Application.Current.Shutdown();
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(
                                $"Lỗi cập nhật: {ex.Message}",
                                "Lỗi",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }
                else
                {
                    // Thay vì MessageBox, gửi ra SnackbarMessageQueue
                    MainWindow.GlobalMessageQueue?.Enqueue("Bạn đang sử dụng phiên bản mới nhất.");
                }
            }
            else
            {
                MessageBox.Show(
                    $"Lỗi kiểm tra cập nhật:\n{args.Error.Message}",
                    "Lỗi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion
        #region Công Tắc
        /// <summary>
        /// Opens the wired controller port at 9600 baud, 8 data bits, no parity, one stop bit, no
        /// handshake. It returns at once when settings are not loaded, the port is already open or
        /// no name is configured, so repeated calls from the watchdog do nothing once the port is
        /// connected.
        /// </summary>
        private void ConnectSerialWired()
        {
            try
            {
                if (setting_Com == null)
                    return;

                if (serialWire.IsOpen)
                    return;

                string nameCom = "";
                var check_Com = setting_Com.Where(c => c.Type_Com == 1).FirstOrDefault();
                
                if( check_Com != null )
                {
                    nameCom = check_Com.Setting_Com;
                }
                

                if (string.IsNullOrEmpty(nameCom))
                    return;

                // The bottom bar shows this board and port before the open is tried, so the name
                // stays visible even when opening fails.
                BottomBarViewModels.Instance.Lorrovan_Board = "Lorrovan Wired Controller";
                BottomBarViewModels.Instance.Lorrovan_COM = nameCom;

                serialWire.PortName = nameCom;
                serialWire.BaudRate = 9600;
                serialWire.Handshake = Handshake.None;
                serialWire.Parity = Parity.None;
                serialWire.DataBits = 8;
                serialWire.StopBits = StopBits.One;

                // A read waits at most 200 ms and a write 50 ms before the port throws a timeout.
                serialWire.ReadTimeout = 200;
                serialWire.WriteTimeout = 50;

                if (!serialWire.IsOpen)
                {
                    serialWire.Open();

                    // Resetting the counter on success means the next run of failures shows its
                    // warning again, since the warning appears only when the counter reaches 1.
                    isShowWiredDisconect = 0;
                    _serialWiredSender = new SerialCommandSender(serialWire);

                    // After a successful open the watchdog polls every 5 seconds; the failure path
                    // below polls every 2 seconds so retries come faster while disconnected.
                    checkSerialWiredTimer?.Stop();
                    checkSerialWiredTimer = new System.Timers.Timer(5000);
                    checkSerialWiredTimer.Elapsed -= CheckSerialWiredPort;
                    checkSerialWiredTimer.Elapsed += CheckSerialWiredPort;
                    checkSerialWiredTimer.Start();
                    // Timed games still running resume their light-off countdown on this port (the
                    // port the detail page hands to SelectEventForGame)
                    AutoLightOffManager.Instance.RestoreTimersOnStartup(serialWire);


                    BottomBarViewModels.Instance.Status_Foreground = Default_Foreground;
                    BottomBarViewModels.Instance.Lorrovan_COM_Status = "Đã kết nối";
                }
            }
            catch (Exception ex)
            {
                // The counter grows with each consecutive failure and only the first, where it
                // equals 1, shows the modal warning, so a retry every 2 seconds does not stack
                // message boxes.
                isShowWiredDisconect++;
                // This method also runs from timer threads, so the message box is raised through
                // the UI dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (isShowWiredDisconect == 1)
                    {
                        Window mainWindow = System.Windows.Application.Current?.MainWindow;
                        System.Windows.MessageBox.Show(mainWindow,
                        $"Chưa kết nối đến Lorrovan Wired Controller\n" +
                        $"Lỗi : {ex.Message}\n" +
                        "Vui lòng thực hiện các bước sau...\n" +
                        "B1: Kiểm tra dây USB kết nối từ Tủ Điện đến Máy Tính\n" +
                        "-Nếu dây đã được cắm,rút ra và cắm lại dây USB đó.\n" +
                        "-Rút ra từ ổ nào cắm lại đúng ổ đó.\n" +
                        "B2 : Nếu cổng COM đã được thay đổi\n" +
                        "-Vào Cài Đặt => Cài Đặt Tắt/Bật Đèn\n" +
                        "-Chọn lại cổng COM => Lưu để thay đổi.\n" +
                        "Chú ý : Cổng COM được chọn phải khác COM1 và COM2.\n" +
                        "Để biết chính xác cổng COM nào vui lòng nhấn nút Window trên bàn phím \n" +
                        " Sau đó nhập 'Device Manager / Trình Điều Khiển'\n" +
                        " Chọn Ports (COM & LPT) sẽ thấy danh sách các cổng COM.\n" +
                        " Cổng COM có dạng USB-SERIAL CH340 là cổng chính xác\n" +
                        "Nhìn góc trái phía cuối màn hình để xem trạng thái kết nối",
                        "Cảnh báo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    }
                });
                // The status text carries the raw exception message and switches to the stop
                // colour.
                BottomBarViewModels.Instance.Lorrovan_COM_Status = $"{ex.Message}";
                BottomBarViewModels.Instance.Status_Foreground = Stop_Foreground;


                // A failed open still starts the watchdog at 2 seconds, so CheckSerialWiredPort
                // keeps calling ConnectSerialWired until the port appears and opens.
                checkSerialWiredTimer?.Stop();
                checkSerialWiredTimer = new System.Timers.Timer(2000);
                checkSerialWiredTimer.Elapsed -= CheckSerialWiredPort;
                checkSerialWiredTimer.Elapsed += CheckSerialWiredPort;
                checkSerialWiredTimer.Start();
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread at every tick. If the configured wired name is missing from
        /// the system's port list, an open handle is closed and the status set to reconnecting; if
        /// the name is present but the port is closed, ConnectSerialWired is retried. Example: a
        /// USB cable is pulled, COM5 leaves the list and the port is closed; once COM5 is listed
        /// again, the next tick reopens it.
        /// </summary>
        private void CheckSerialWiredPort(object sender, ElapsedEventArgs e)
        {
            string nameCom = "";
            var check_Com = setting_Com.Where(c => c.Type_Com == 1).FirstOrDefault();

            if (check_Com != null)
            {
                 nameCom = check_Com.Setting_Com;
            }

            if (string.IsNullOrEmpty(nameCom))
                return;

            // GetPortNames lists only the ports present at this moment, so a removed USB serial
            // adapter drops its name from the list.
            if (!SerialPort.GetPortNames().Contains(nameCom))
            {
                // The disconnect warning fires when an open handle is left on a vanished port,
                // and that handle is closed so the port can be opened again when it returns.
                if (serialWire.IsOpen)
                {
                    // This shares the counter with failed opens; the snackbar appears only when
                    // this is the first increment since the last successful open.
                    isShowWiredDisconect++;
                    serialWire.Close();
                    BottomBarViewModels.Instance.Lorrovan_COM_Status = "Mất kết nối, đang kết nối lại....";
                    BottomBarViewModels.Instance.Status_Foreground = Stop_Foreground;
                    if (isShowWiredDisconect == 1)
                    {
                        // Show in WPF UI/Notification
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Window mainWindow = System.Windows.Application.Current?.MainWindow;
                            MainWindow.GlobalMessageQueue?.Enqueue( $"Mất kết nối cổng {nameCom}. Đang thử kết nối lại...\n" +
                                        $"Nếu sau 1 phút không kết nối lại được thực hiện các bước sau...\n" +
                                        $"B1: Kiểm tra dây USB kết nối từ Tủ Điện đến Máy Tính\n" +
                                        $"-Nếu dây đã được cắm,rút ra và cắm lại dây USB đó.\n" +
                                        $"-Rút ra từ ổ nào cắm lại đúng ổ đó.\n" +
                                        $"B2 : Nếu cổng COM đã được thay đổi\n" +
                                        $"-Vào Cài Đặt => Cài Đặt Tắt/Bật Đèn\n" +
                                        $"-Chọn lại cổng COM => Lưu để thay đổi.\n" +
                                        $"Chú ý : Cổng COM được chọn phải khác COM1 và COM2.\n" +
                                        $" -Để biết chính xác cổng COM nào vui lòng nhấn nút Window trên bàn phím \n" +
                                        $" -Sau đó gõ 'Device Manager / Trình Điều Khiển'\n" +
                                        $" -Chọn Ports (COM & LPT) sẽ thấy danh sách các cổng COM.\n" +
                                        $" -Cổng COM có dạng USB-SERIAL CH340 là cổng chính xác\n" +
                                        $"Nhìn góc trái phía cuối màn hình để xem trạng thái kết nối");     
                            
                        });
                    }
                    
                }
            }
            else
            {
                // Reconnect if needed
                if (!serialWire.IsOpen)
                {
                    ConnectSerialWired();
                }
            }
        }

        /// <summary>
        /// Wireless counterpart of CheckSerialWiredPort, keyed on Type_Com 2 and calling
        /// ConnectSerialWireLess. It writes the same bottom-bar status fields as the wired check,
        /// so whichever check ran last decides what the bar shows.
        /// </summary>
        private void CheckSerialWirelessPort(object sender, ElapsedEventArgs e)
        {
            string nameCom = "";
            var check_Com = setting_Com.Where(c => c.Type_Com == 2).FirstOrDefault();

            if (check_Com != null)
            {
                nameCom = check_Com.Setting_Com;
            }

            if (string.IsNullOrEmpty(nameCom))
                return;

            if (!SerialPort.GetPortNames().Contains(nameCom))
            {
                if (serialWireless.IsOpen)
                {
                    // A separate counter, so wired and wireless disconnect notices are counted
                    // independently.
                    isShowWirelessDisconect++;
                    serialWireless.Close();
                    BottomBarViewModels.Instance.Lorrovan_COM_Status = "Mất kết nối, đang kết nối lại....";
                    BottomBarViewModels.Instance.Status_Foreground = Stop_Foreground;
                    if (isShowWirelessDisconect == 1)
                    {
                        // Show in WPF UI/Notification
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Window mainWindow = System.Windows.Application.Current?.MainWindow;
                            MainWindow.GlobalMessageQueue?.Enqueue($"Mất kết nối cổng {nameCom}. Đang thử kết nối lại...\n" +
                                        $"Nếu sau 1 phút không kết nối lại được thực hiện các bước sau...\n" +
                                        $"B1: Kiểm tra dây USB kết nối từ Tủ Điện đến Máy Tính\n" +
                                        $"-Nếu dây đã được cắm,rút ra và cắm lại dây USB đó.\n" +
                                        $"-Rút ra từ ổ nào cắm lại đúng ổ đó.\n" +
                                        $"B2 : Nếu cổng COM đã được thay đổi\n" +
                                        $"-Vào Cài Đặt => Cài Đặt Tắt/Bật Đèn\n" +
                                        $"-Chọn lại cổng COM => Lưu để thay đổi.\n" +
                                        $"Chú ý : Cổng COM được chọn phải khác COM1 và COM2.\n" +
                                        $" -Để biết chính xác cổng COM nào vui lòng nhấn nút Window trên bàn phím \n" +
                                        $" -Sau đó gõ 'Device Manager / Trình Điều Khiển'\n" +
                                        $" -Chọn Ports (COM & LPT) sẽ thấy danh sách các cổng COM.\n" +
                                        $" -Cổng COM có dạng USB-SERIAL CH340 là cổng chính xác\n" +
                                        $"Nhìn góc trái phía cuối màn hình để xem trạng thái kết nối"); 
                        });
                    }

                }
            }
            else
            {
                // Reconnect if needed
                if (!serialWireless.IsOpen)
                {
                    ConnectSerialWireLess();
                }
            }
        }

        #endregion

        #region Wireless
        /// <summary>
        /// Opens the wireless port with the same 9600 8N1 framing as the wired one, but with longer
        /// timeouts and DTR/RTS raised, and subscribes port_DataReceived for incoming lines. Being
        /// async void, it returns to its caller at its first await, and exceptions after that are
        /// still caught by its own catch. While the sync timer is not enabled, it waits 10 seconds
        /// after connecting and then starts GETALL polling on the UI thread.
        /// </summary>
        public async void ConnectSerialWireLess()
        {
            try
            {
                if (setting_Com == null)
                    return;

                if (serialWireless.IsOpen)
                    return;

                string nameCom = "";

                var check_Com = setting_Com.Where(c => c.Type_Com == 2).FirstOrDefault();

                if (check_Com != null)
                {
                    nameCom = check_Com.Setting_Com;
                }

                if (string.IsNullOrEmpty(nameCom))
                    return;

                BottomBarViewModels.Instance.Lorrovan_Board = "Lorrovan Wireless Controller";
                BottomBarViewModels.Instance.Lorrovan_COM = nameCom;

                serialWireless.PortName = nameCom;
                serialWireless.BaudRate = 9600;
                serialWireless.Handshake = Handshake.None;
                serialWireless.Parity = Parity.None;
                serialWireless.DataBits = 8;
                serialWireless.StopBits = StopBits.One;

                serialWireless.ReadTimeout = 2000;   // đợi dữ liệu đến
                serialWireless.WriteTimeout = 1000;  // đợi gửi xong

                // NewLine affects only ReadLine and WriteLine; port_DataReceived splits incoming
                // text on carriage returns itself.
                serialWireless.DtrEnable = true;
                serialWireless.RtsEnable = true;
                serialWireless.NewLine = "\r\n";

                // Đăng ký sự kiện nhận
                serialWireless.DataReceived -= port_DataReceived;
                // Removing before adding keeps a single subscription when this method runs again
                // for a reconnect on the same SerialPort object.
                serialWireless.DataReceived += port_DataReceived;

                if (!serialWireless.IsOpen)
                {
                    serialWireless.Open();
                    // A fresh sender per successful open, so later sends go through the port just
                    // opened.
                    _serialWireLessSender = new SerialCommandSender(serialWireless);
                    isShowWirelessDisconect = 0;

                    checkSerialWirelessTimer?.Stop();
                    checkSerialWirelessTimer = new System.Timers.Timer(2000);
                    checkSerialWirelessTimer.Elapsed -= CheckSerialWirelessPort;
                    checkSerialWirelessTimer.Elapsed += CheckSerialWirelessPort;
                    checkSerialWirelessTimer.Start();

                    BottomBarViewModels.Instance.Status_Foreground = Default_Foreground;
                    BottomBarViewModels.Instance.Lorrovan_COM_Status = "Đã kết nối";
                }

                // Checked on each call that gets this far; StartSyncTimer enables the timer, so
                // once polling runs the delay and start are skipped.
                if (!syncTimer.IsEnabled)
                {
                    // The first GETALL goes out about 10 seconds after the port opens.
                    await Task.Delay(10000);
                    // start Timer get all thời gian.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => StartSyncTimer());
                }

            }
            catch (Exception ex)
            {
                // The same once-per-run warning rule as the wired port, using the wireless
                // counter; this path leaves the bottom-bar status text unchanged.
                isShowWirelessDisconect++;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (isShowWirelessDisconect == 1)
                    {
                        Window mainWindow = System.Windows.Application.Current?.MainWindow;
                        System.Windows.MessageBox.Show(mainWindow,
                        $"Chưa kết nối đến Lorrovan Wireless Controller\n" +
                        $"Lỗi : {ex.Message}\n" +
                        "Vui lòng thực hiện các bước sau...\n" +
                        "B1: Kiểm tra dây USB kết nối từ Tủ Điện đến Máy Tính\n" +
                        "-Nếu dây đã được cắm,rút ra và cắm lại dây USB đó.\n" +
                        "-Rút ra từ ổ nào cắm lại đúng ổ đó.\n" +
                        "B2 : Nếu cổng COM đã được thay đổi\n" +
                        "-Vào Cài Đặt => Cài Đặt Tắt/Bật Đèn\n" +
                        "-Chọn lại cổng COM => Lưu để thay đổi.\n" +
                        "Chú ý : Cổng COM được chọn phải khác COM1 và COM2.\n" +
                        "Để biết chính xác cổng COM nào vui lòng nhấn nút Window trên bàn phím \n" +
                        " Sau đó nhập 'Device Manager / Trình Điều Khiển'\n" +
                        " Chọn Ports (COM & LPT) sẽ thấy danh sách các cổng COM.\n" +
                        " Cổng COM có dạng USB-SERIAL CH340 là cổng chính xác\n" +
                        "Nhìn góc trái phía cuối màn hình để xem trạng thái kết nối",
                        "Cảnh báo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    }
                });

                checkSerialWirelessTimer?.Stop();
                checkSerialWirelessTimer = new System.Timers.Timer(2000);
                checkSerialWirelessTimer.Elapsed -= CheckSerialWirelessPort;
                checkSerialWirelessTimer.Elapsed += CheckSerialWirelessPort;
                checkSerialWirelessTimer.Start();
            }
        }

        /// <summary>
        /// Raised by SerialPort on a worker thread. It reads the waiting bytes, decodes them with
        /// the system default code page and appends them to receiveBuffer, since one line can
        /// arrive across several events. Only text ended by a carriage return is processed; each
        /// complete line goes to both HandleCommand and HandleGetAllResponse on the UI thread, and
        /// errors are logged rather than thrown.
        /// </summary>
        public async void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Khi dữ liệu về
                byte[] buffer = new byte[serialWireless.BytesToRead];
                serialWireless.Read(buffer, 0, buffer.Length);
                string received = Encoding.Default.GetString(buffer); // Đổi mã hóa

                receiveBuffer.Append(received);

                // Kiểm tra xem có dấu \r không trong toàn bộ buffer
                if (receiveBuffer.ToString().Contains("\r"))
                {
                    // Tách buffer thành các dòng nếu có nhiều dòng trong một lần nhận
                    string bufferText = receiveBuffer.ToString();
                    // Example: a buffer holding "*01T00:10#", a carriage return and then "*02T00:"
                    // has its last carriage return at index 10. One line, "*01T00:10#", is
                    // processed, and "*02T00:" stays buffered until its own carriage return
                    // arrives. Empty pieces between consecutive carriage returns are dropped.
                    int lastCr = bufferText.LastIndexOf('\r');
                    var lines = bufferText.Substring(0, lastCr).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var line in lines)
                    {
                        // Invoke blocks this worker thread until each line is handled, so lines
                        // are processed in arrival order.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Process command
                            HandleCommand(line.Trim());
                            HandleGetAllResponse(line.Trim());
                        });
                    }

                    // Once the lines split from it have been dispatched, the buffer keeps only
                    // the text after the last '\r'.
                    receiveBuffer.Clear();
                    receiveBuffer.Append(bufferText.Substring(lastCr + 1));
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite($"Serial error: {ex?.ToString()}");
            }
        }

        /// <summary>
        /// Ends the table's game when its time is up: the off frame on the given port and the game
        /// closed (AutoStopTable).
        /// </summary>
        async public Task AutoStopTableAsync(int tableId, SerialPort serialPort)
        {
            await AutoStopTable(tableId, serialPort);
        }

        /// <summary>
        /// Finds the first '*' followed, after optional spaces, by one or two digits and returns
        /// that number, or 0 when nothing matches. Examples: "*7S" gives 7, "* 12P" gives 12, and
        /// "*123" gives 12 because only two digits are taken.
        /// </summary>
        internal int ExtractTableId(string input)
        {
            var match = Regex.Match(input, @"\*\s*(\d{1,2})");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int id))
            {
                return id;
            }
            return 0;
        }

        /// <summary>
        /// Tests the S, P and C patterns in that order and acts on the first match; a line matching
        /// none is ignored. S and P run the start and stop POS commands with the parsed table Id,
        /// which is 0 when none is found; C blinks that table's tile. Any exception is shown in a
        /// message box.
        /// </summary>
        private void HandleCommand(string Full_Char)
        {
            try
            {
                // Handle Start Command
                if (regexCommands["S"].IsMatch(Full_Char))
                {
                    int id = ExtractTableId(Full_Char);
                    Click_Start_POS.Execute(new StartStopParameter { Id_Table = id });
                }
                else if (regexCommands["P"].IsMatch(Full_Char))
                {
                    int id = ExtractTableId(Full_Char);
                    Click_Stop_POS.Execute(new StartStopParameter { Id_Table = id });
                }
                else if (regexCommands["C"].IsMatch(Full_Char))
                {
                    int id = ExtractTableId(Full_Char);
                    // Looked up by Id, as the S and P frames do; an unknown table is ignored.
                    var currentTable = List_Table_Item.FirstOrDefault(t => t.Id == id);
                    if (currentTable == null) return;

                    // This handler is already running through the dispatcher, so this Invoke on
                    // the UI thread runs the block directly.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var callBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#DB0000");
                        var defaultBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#2F8F9D");

                        // Blink timing: 25 ticks of 200 ms, about 5 seconds. Odd counts set the
                        // default colour and even counts the red, so tick 25, the last, leaves the
                        // tile in its default colour.
                        DispatcherTimer blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                        int counter = 0;

                        blink.Tick += (s, ae) =>
                        {
                            counter++;
                            currentTable.Backgorund_Color = (counter % 2 == 0) ? callBrush : defaultBrush;

                            if (counter == 25)
                                blink.Stop();
                        };

                        blink.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Each call builds a new one-minute DispatcherTimer on the calling thread's dispatcher,
        /// sends GETALL at once through a direct tick and then starts the timer;
        /// ConnectSerialWireLess calls it through the UI dispatcher.
        /// </summary>
        public void StartSyncTimer()
        {
            syncTimer = new DispatcherTimer();
            syncTimer.Interval = TimeSpan.FromMinutes(1); // 1 phút
            syncTimer.Tick += SyncTimer_Tick;
            SyncTimer_Tick(null, null); // chạy ngay lần đầu
            syncTimer.Start();
        }

        /// <summary>
        /// Sends nothing until a wireless port has opened and created its sender; the replies
        /// return through port_DataReceived to HandleGetAllResponse.
        /// </summary>
        private void SyncTimer_Tick(object sender, EventArgs e)
        {
            if (_serialWireLessSender != null)
                _serialWireLessSender.SendCommand("GETALL");
        }

        /// <summary>
        /// Matches each "*NNThh:mm#" group in the line to a table, so "*03T01:25#" means table 3 at
        /// 85 minutes. A running table whose local minutes differ by 2 or more has its local time
        /// sent back to the board. A stopped table with a non-zero reported time is started from a
        /// backdated start time. Unknown Ids, and a zero time on a stopped table, are ignored.
        /// </summary>
        private async void HandleGetAllResponse(string fullData)
        {
            var matches = Regex.Matches(fullData, @"\*(\d{2})T(\d{2}):(\d{2})#");

            foreach (Match match in matches)
            {
                int id = int.Parse(match.Groups[1].Value);
                int minutes = int.Parse(match.Groups[2].Value) * 60 + int.Parse(match.Groups[3].Value);

                var table = List_Table_Item.FirstOrDefault(t => t.Id == id);
                if (table != null)
                {
                    // The cast drops seconds, so 82 minutes 50 seconds counts as 82.
                    int currentMinutes = (int)table.Timer.ElapsedTime.TotalMinutes;

                    if (table.Timer.IsRunning)
                    {
                        // Example: board 85 and local 82 give a gap of 3, so "*03T01:22#" is sent
                        // to correct the board; a gap of 1 is left alone.
                        if (Math.Abs(minutes - currentMinutes) >= 2)
                        {
                            var cmdSendSerial = $"*{id:00}T{table.Timer.ElapsedTime:hh\\:mm}#";
                            Console.WriteLine($"Send to ID {id}: {cmdSendSerial}");
                            if (_serialWireLessSender != null)
                                _serialWireLessSender.SendCommand(cmdSendSerial);
                        }
                    }
                    else
                    {
                        // Nếu chưa chạy mà serial có time > 0 → tự start bàn
                        if (minutes != 0)
                        {
                            // Example: 85 reported minutes read at 20:00 give a start time of
                            // 18:35, so the restarted game is placed 85 minutes back.
                            DateTime StartTimeFromTimer = PreciseClockService.Instance.CurrentTime.DateTime;
                            StartTimeFromTimer = StartTimeFromTimer.AddMinutes(-minutes);
                            await TableIsPlayMoney(table, null, StartTimeFromTimer);
                            // The restart path signals nothing: the board that answered gets the on frame.
                            _serialWireLessSender?.SendCommand(table.Current_Table.Mobile_Mac);
                        }
                    }
                }
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Loads every Setting_Coms row into a new list, disposing the database context before
        /// connecting, then tries both ports. Each connect returns early while its port is open, so
        /// a changed port name in settings is applied only to a port that is currently closed.
        /// </summary>
        public void RefreshSettingCom()
        {
            using (var context = new BilliardsDatabaseEntities())
            {
                setting_Com = new List<Setting_Coms>(context.Setting_Coms);
            }

            ConnectSerialWired();
            ConnectSerialWireLess();
        }
        #endregion

        /// <summary>
        /// Runs InitTableCollection on a thread-pool thread and completes when it finishes; an
        /// exception from it surfaces at this await.
        /// </summary>
        public async Task RefreshTableMoneyOnlyAsync()
        {
            await Task.Run(() =>
            {
                InitTableCollection();
            });
        }

    }
}
