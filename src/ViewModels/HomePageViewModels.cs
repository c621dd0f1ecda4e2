using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        private ObservableCollection<Cus_Table_Home> _List_Table_Item;

        /// <summary>
        /// Parses a board time report with TimePattern: group 1 is the slave (table) id, groups 2
        /// and 3 are elapsed hours and minutes. Non-matching messages are ignored, and a zero
        /// elapsed time creates nothing.
        /// </summary>
        public async Task ProcessMessageAsync(string message)
        {
            // Biểu thức chính quy để phân tích tin nhắn
            var match = TimePattern.Match(message);


            if (!match.Success)
                return;

            // Lấy thông tin từ tin nhắn
            int slaveId = int.Parse(match.Groups[1].Value);
            int hour = int.Parse(match.Groups[2].Value);
            int minute = int.Parse(match.Groups[3].Value);

            // Tính tổng số phút
            int totalMinutes = (hour * 60) + minute;

            // A report of 00:00 means the board has no running time, so no order is opened and the
            // table list is not reloaded.
            if (totalMinutes > 0)
            {
                // Gọi hàm cập nhật
                UpdateSlaveTime(slaveId, totalMinutes);

                // Dispatcher.Invoke with an async lambda returns the Task from
                // LoadTablesDataAsync, so awaiting it waits for the reload to finish on the UI
                // thread.
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await LoadTablesDataAsync();
                });
            }

        }

        /// <summary>
        /// Opens a game order for a table from elapsed minutes reported by its board. The start is
        /// back-dated from the current clock, for example 1h25 at 14:00 gives a start of 12:35 and
        /// Count_Minutes 85.
        /// </summary>
        private void UpdateSlaveTime(int id, int totalMinutes)
        {
            // Lấy thời gian hiện tại
            DateTime currentTime = PreciseClockService.Instance.CurrentTime.DateTime;

            // Tính thời gian bắt đầu (Start_Time) bằng cách trừ số phút từ thời gian hiện tại
            DateTime startTime = currentTime - TimeSpan.FromMinutes(totalMinutes);

            // Kiểm tra xem đã có order nào cho slave này hay chưa và chưa kết thúc
            var existingOrder = DataProvider.Ins.Data.Game_Orders.SingleOrDefault(c => c.Id_Table == id && c.End_Time==null);
            // An already open order is left unchanged, so repeated reports from a running board
            // never create duplicates or refresh the charge.
            if (existingOrder != null)
            {
               
                // Nếu đã có order cho slave này, bỏ qua việc tạo mới và không cập nhật gì thêm
                return;
            }

            var tableItem = DataProvider.Ins.Data.Tables.FirstOrDefault(c => c.Id == id);
            if (tableItem == null)
                return;

            // A null table price is treated as 0, and that value is used for any minute outside
            // every rate frame.
            int defaultPrice = tableItem.Table_Price ?? 0;
            // .Value throws when the table has no type, so every table that reports time must have
            // Id_Table_Type set.
            int typeId = tableItem.Id_Table_Type.Value;

            // Created_Date is also the back-dated start, not the insert time, and Price_Unit is
            // the rate in force at the start minute only.
            var newOrder = new Game_Orders
            {
                Id_Table = id,
                Created_Date = startTime,
                Start_Time = startTime,
                Count_Minutes = totalMinutes,
                Price_Game = CalculateAmount(startTime, currentTime, typeId, defaultPrice),
                Price_Unit = GetPriceAt(startTime.TimeOfDay, typeId, defaultPrice),
                Id_Staff = 1000
            };

            // Thêm order mới vào cơ sở dữ liệu
            DataProvider.Ins.Data.Game_Orders.Add(newOrder);
            DataProvider.Ins.Data.SaveChanges();

        }

        /// <summary>
        /// Sums the per-minute rate over [start, end), one rate per started minute. For example,
        /// 10:58 to 11:02 with 10:00-11:00 at 100 and otherwise 150 gives 2*100 + 2*150 = 500. If
        /// end is at or before start, the result is 0.
        /// </summary>
        public int CalculateAmount(DateTime start, DateTime end, int typeTable, int defaultPrice)
        {
            int total = 0;

            // Duyệt qua từng phút trong khoảng thời gian
            while (start < end)
            {
                // Lấy giá của phút này
                total += GetPriceAt(start.TimeOfDay, typeTable,defaultPrice);

                // Tăng thời gian lên 1 phút
                start = start.AddMinutes(1);
            }

            return total;
        }

        /// <summary>
        /// Returns the rate of the first frame for the table type whose time-of-day range holds the
        /// time. Only the time part of the frame dates is compared.
        /// </summary>
        public int GetPriceAt(TimeSpan time, int tableType, int defaultPrice)
        {
            // Lấy danh sách khung giá cho loại bàn này
            var priceFrames = DataProvider.Ins.Data.Table_Detail_Prices
                .Where(c => c.Id_Table == tableType).ToList();

            foreach (var frame in priceFrames)
            {
                var frameStart = frame.Start_Time.TimeOfDay;
                var frameEnd = frame.End_Time.TimeOfDay;

                // The start is inclusive and the end exclusive, so a frame ending at 00:00 or one
                // that wraps past midnight (end before start) never matches, and those minutes
                // fall back to the default price. With overlapping frames, the first one returned
                // by the query wins.
                if (time >= frameStart && time < frameEnd)
                {
                    // Nếu trong khung giờ này, trả về giá của khung đó
                    return frame.Price;
                }
            }

            // Nếu không tìm thấy khung giờ phù hợp, trả về giá mặc định
            return defaultPrice;
        }



        public ObservableCollection<Cus_Table_Home> List_Table_Item { get => _List_Table_Item; set { _List_Table_Item = value; OnPropertyChanged("List_Table_Item"); } }
        /// <summary>
        /// Static copy of the list, used by the reset command when the instance list cannot be
        /// searched.
        /// </summary>
        public static ObservableCollection<Cus_Table_Home> List_Table_Static;
        public ICommand Click_Detail_Table { get; set; }
        public ICommand WindowLoaded { get; set; }
        public ICommand Click_Start_Stop_Command { get; set; }
        public ICommand Click_Start_Stop_Command_2 { get; set; }
        public ICommand Click_Is_Free { get; set; }

        public ICommand Click_Stop_Table_POS { get; set; }
        public ICommand Click_Start_Stop_Command_POS { get; set; }
        public ICommand ResetTable_Command { get; set; }
        public ICommand Click_Paused { get; set; }
        private bool isLoaded = false;
        public ICommand Click_Open_Menu { get; set; }
        Brush Default_Foreground = (Brush)new BrushConverter().ConvertFrom("#FFFFFF");
        Brush Started_Foreground = (Brush)new BrushConverter().ConvertFrom("#FF0000");
        float Default_Cart_Foreground = 0.3f;
        float Started_Cart_Foreground = 1f;
        Brush Ended_Foreground = (Brush)new BrushConverter().ConvertFrom("#000000");
        public SerialPort serial = new SerialPort();
        public SerialPort serial_timmer = new SerialPort();
        public static SerialPort searial_static;
        public static SerialPort serial_timmer_static;
        Brush IsFree_Background = (Brush)new BrushConverter().ConvertFrom("#FFFFFF");
        private Queue<byte> recievedData = new Queue<byte>();
        /// <summary>
        /// Board commands framed as *&lt;1-2 digit id&gt;&lt;letter&gt;...#, one pattern per letter
        /// (S, P, C, K, T), matched case-insensitively with optional spaces.
        /// </summary>
        internal Dictionary<string, Regex> regexCommands = new Dictionary<string, Regex>
    {
        { "S", new Regex(@"\*\s*(\d{1,2})\s*[Ss][^#]*#", RegexOptions.Compiled) },
        { "P", new Regex(@"\*\s*(\d{1,2})\s*[Pp][^#]*#", RegexOptions.Compiled) },
        {
            "C", new Regex(@"\*\s*(\d{1,2})\s*[Cc][^#]*#", RegexOptions.Compiled) }   ,
        {"K", new Regex(@"\*\s*(\d{1,2})\s*[Kk][^#]*#", RegexOptions.Compiled) },
        {"T", new Regex(@"\*\s*(\d{1,2})\s*[Tt][^#]*#", RegexOptions.Compiled) }
    };


        StringBuilder receiveBuffer = new StringBuilder();

        static List<TextBlock> List_Timer_Table = new List<TextBlock>();
        static List<DispatcherTimer> List_Timer = new List<DispatcherTimer>();

        /// <summary>
        /// Maps Monday to 2 through Saturday to 7, and Sunday to 8.
        /// </summary>
        public int ConvertDayOfWeekToCustomNumber(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? 8 : (int)dayOfWeek + 1;
        }

        public HomePageViewModels()
        {
            
            Click_Open_Menu = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;

                return true;
            }, (p) =>
            {
                try
                {
                   
                    using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                    {
                    }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }

            });


            Click_Is_Free = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, Toggle_Is_Free);

            // On load, starts a forced, mandatory update check run as admin, opens both serial
            // ports, publishes them statically, then reloads the tables only on first load or
            // after a table transfer or add.
            WindowLoaded = new RelayCommand<object>((p)=>true,async (p) =>
            {
                try
                {
                    AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = true;
                    AutoUpdaterDotNET.AutoUpdater.Start(ServerEndpoints.Ftp("Lorrovan/updates/AutoUpdate.xml"));
                    AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = true;
                    AutoUpdaterDotNET.AutoUpdater.Mandatory = true;
                    AutoUpdaterDotNET.AutoUpdater.UpdateMode =AutoUpdaterDotNET.Mode.Forced;
                    // The exit handler waits, then shuts the app down so the updater can replace
                    // it.
                    AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;

                        ConnectRS232();
                    ConnectRS232_Timer();
                    searial_static = serial;
                    serial_timmer_static = serial_timmer;
                    if ((isLoaded == false || TransformTableViewModels.isTransform == true)|| SettingChildViewModels.AddTableViewModels.isAddTable == true)
                    {

                        await LoadTablesDataAsync();
                    }
                    RefreshAllTableProductMoney();
                    List_Table_Static = List_Table_Item;
                    isLoaded = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            });


            Click_Paused = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, (Button p) =>
            {
                // Sends K and then P to the timer board, 200 ms apart. Ids below 10 are
                // zero-padded to two digits. Send errors are swallowed, and the pause state is
                // still set locally.
                int IdTable = Convert.ToInt32(p.Tag);
                if (serial_timmer.IsOpen)
                {
                    try
                    {
                        if (IdTable < 10)
                        {
                            serial_timmer.WriteLine("*0" + IdTable.ToString() + "K#");
                            Thread.Sleep(200);
                            serial_timmer.WriteLine("*0" + IdTable.ToString() + "P#");

                        }
                        else
                        {
                            serial_timmer.WriteLine("*" + IdTable.ToString() + "K#");
                            Thread.Sleep(200);
                            serial_timmer.WriteLine("*" + IdTable.ToString() + "P#");
                        }
                        Thread.Sleep(1);
                    }
                    catch (Exception ex)
                    {
                    }


                }
                else
                {
                    try
                    {
                        isLoaded = true;
                        // If the timer port is closed, it is reopened before sending.
                        ConnectRS232_Timer();
                        if (IdTable < 10)
                        {
                            serial_timmer.WriteLine("*0" + IdTable.ToString() + "K#");
                            Thread.Sleep(200);
                            serial_timmer.WriteLine("*0" + IdTable.ToString() + "P#");
                        }
                        else
                        {
                            serial_timmer.WriteLine("*" + IdTable.ToString() + "K#");
                            Thread.Sleep(200);
                            serial_timmer.WriteLine("*" + IdTable.ToString() + "P#");
                        }
                        Thread.Sleep(1);
                    }
                    catch (Exception ex)
                    {
                    }

                }
                Paused_Timmer(IdTable, true);
            });
            ResetTable_Command = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, (Button p) =>
            {
                // Resets only the displayed state of the table: timer 00:00, both money values 0,
                // start enabled and stop disabled. The database is not changed.
                int Id_Table = Convert.ToInt32(p.Tag);
                Cus_Table_Home itemTable;
                try
                {
                    // SingleOrDefault throws if the id appears twice, or if the list is null. In
                    // either case the static list is searched instead.
                    itemTable = List_Table_Item.Where(c => c.Id == Id_Table).SingleOrDefault();
                }
                catch (Exception ex)
                {
                    itemTable = List_Table_Static.Where(c => c.Id == Id_Table).SingleOrDefault();
                }

                if (itemTable != null)
                {
                    itemTable.Table_Timer = "00:00";
                    itemTable.Start_Disabled = true;
                    itemTable.Stop_Disabled = false;

                    // Pause is re-enabled only for tables whose Active value is 1.
                    if (itemTable.Active == 1)
                    {
                        itemTable.Pause_Disabled = true;
                        itemTable.Pause_Opacity = 1;
                    }

                    itemTable.Cart_Foreground = 0.3f;
                    itemTable.Start_Opacity = 1f;
                    itemTable.Stop_Opacity = 0.3f;
                    itemTable.Table_Game_Money = 0;
                    itemTable.Table_Product_Money = 0;
                    itemTable.Text_Foreground = Default_Foreground;
                    itemTable.Text_Foreground_Money = Default_Foreground;
                }
            });
            Click_Start_Stop_Command_POS = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, Start_Table_POS);

#if FOREIGN_MODEL
            // This body is written against another program's data model (Invoices joined through
            // Tables_Invoices, Columns, View_Order_Info_UnFinished, Tool, GeneralSetting), none of
            // which exists here; it stays out of the build.
            Click_Start_Stop_Command = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, async (Button p) =>
            {
               
                // Refuses the action once the number of unfinished orders reaches the licensed
                // table limit.
                List<Order_Info_UnFinished> tableLoop = DataProvider.Ins.Data.View_Order_Info_UnFinished.OrderByDescending(c => c.Sort).ToList();
                if (tableLoop.Count >= Tool.Instance.Int_Limit_Licensure)
                {
                    MessageBox.Show($"Quý khách đã sử dụng phần mềm DRAVOTIX vượt quá số lượng bàn hiện tại {Tool.Instance.Int_Limit_Licensure} bàn, vui lòng liên hệ với trung tâm hỗ trợ của DRAVOTIX để bảo trì.", "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int IdTable = Convert.ToInt32(p.Tag);
                // A table with an invoice in status 2 is closed: the invoice is set to status 1,
                // points are assigned, and its game order is ended. Without one, only the table
                // status is cleared.
                var MyData = (from invoice in DataProvider.Ins.Data.Invoices
                              join io in DataProvider.Ins.Data.Tables_Invoices on invoice.Id equals io.Id_Invoice
                              where io.Id_Table == IdTable && invoice.Status == 2
                              select new
                              {
                                  invoice
                              }).FirstOrDefault();
                if (MyData != null)
                {
                    using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                    {
                        var Invoices = db.Invoices.Where(c => c.Id == MyData.invoice.Id).SingleOrDefault();
                        var Invoices_Details = db.Invoices_Details.Where(c => c.Id_Invoice == MyData.invoice.Id).ToList();
                        // SingleOrDefault expects at most one game order per invoice. Game_Orders
                        // can be null here; the savings check then counts it as a zero price.
                        var Game_Orders = db.Game_Orders.Where(c => c.Id_Invoice == MyData.invoice.Id).SingleOrDefault();
                        
                       

                      

                        if (Invoices != null)
                        {
                            Invoices.Status = 1;

                            if (Models.Tool.Instance.SavingsSchemeVisibility == true && !(Invoices_Details.Count == 0 && (Game_Orders == null || Game_Orders.Price == 0)))
                            {
                                    var generalSetting =await GeneralSetting.GetCurrentSettingsAsync();

                                    var cpDetails = Invoices_Details.ToList();
                            }

                            if  (Invoices.Id_Customer != null)
                            {
                                // Points are the sum of detail amounts times the customer's rank
                                // percent, floored. For example, 250000 at 3 gives 7500. A
                                // customer without RP earns 0.
                                Invoices.Point_For_Muliple_Accounts = Invoices_Details.Sum(detail => detail.Amount * (decimal)(Invoices.Customer.RP != null ? Invoices.Customer.RP.RankPoints : 0) / 100);
                                Invoices.Point_For_Muliple_Accounts = Math.Floor(Invoices.Point_For_Muliple_Accounts??0);
                            }
                        }

                        if (Game_Orders != null && Tool.Instance.Int_Status_Active == 1)
                        {
                            // The game order is ended only when its device serial, IP and security
                            // value match this machine's licence values, and the licence status is
                            // active.
                            if (Game_Orders.Serial_Decive == Tool.Instance.Serial_Licence && Game_Orders.Ip_End == Tool.Instance.Ipv4_Address && Game_Orders.Security == Tool.Instance.Security)
                            {
                                Game_Orders.End_Time = DateTime.Now;

                                // A child order's parent is ended at the same time.
                                // SingleOrDefault returns null if the parent is missing, and the
                                // next line then throws.
                                if (Game_Orders.Parent_Id != null)
                                {
                                    var Game_Orders_Parent = db.Game_Orders.Where(c => c.Id == Game_Orders.Parent_Id).SingleOrDefault();
                                    Game_Orders_Parent.End_Time = DateTime.Now;
                                    db.SaveChanges();
                                }
                            }
                        }
                        db.SaveChanges();

                    }
                    LoadEmptyTables();
                    await LoadTablesDataAsync();
                    await RefreshProductMoney(IdTable);




                    #region Kiểm tra khóa bàn
                    var Table_ = DataProvider.Ins.Data.Tables.Where(c => c.Id == IdTable).SingleOrDefault();
                    if (Table_.Status != null)
                    {
                        // While the table still has a status, every column with Status 1 is
                        // released: its customer status is cleared and its invoice link removed.
                        DataProvider.Ins.Data.Columns.Where(c => c.Status == 1).ToList().ForEach(c => { c.Status_Column_Customer = 0; c.Id_Invoice = null; });
                        DataProvider.Ins.Data.SaveChanges();
                    }
                    #endregion

                }
                else  // chưa thực hiện bán đồ ở hóa đơn nào thì xóa bàn luôn.
                {
                    var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == IdTable).SingleOrDefault();
                    Table.Status = null;
                    DataProvider.Ins.Data.SaveChanges();

                    DataProvider.Ins.Data.Columns.Where(c => c.Status == 1).ToList().ForEach(c => { c.Status_Column_Customer = 0; c.Id_Invoice = null; });
                    DataProvider.Ins.Data.SaveChanges();
                    LoadEmptyTables();
                    await LoadTablesDataAsync();

                }

            });
#else
            // The start handler of this page is StartTable (HomePageViewModels.StartTable.cs), whose
            // duplicate-order recovery runs again through this command.
            Click_Start_Stop_Command = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, StartTable);
#endif
            Click_Stop_Table_POS = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, Stop_Table_POS);
            Click_Start_Stop_Command_2 = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, Start_Stop_Table);

            // Without a logged-in sale, a login window is opened first and the detail view is
            // shown after it succeeds. Otherwise the main window switches straight to the detail
            // view. Both routes hand over the two serial ports and the table id from the button
            // tag.
            Click_Detail_Table = new RelayCommand<Button>((Button p) =>
            {
                if (p == null)
                    return false;
                return true;

            }, (Button p) =>
            {
                

                    New_Login_Window newLoginWindow = new New_Login_Window();
                LoginWindowViewModels loginWindowViewModels = newLoginWindow.DataContext as LoginWindowViewModels;

                int module_access = Convert.ToInt32(p.Tag);


                if (loginWindowViewModels.Id_Sale == null)
                {

                    loginWindowViewModels.Module_Access = 6;


                    DetailTableNewVersion newDetailTabalView = new DetailTableNewVersion();
                    DetailTableNewVersionViewModel detailTableNewVersionViewModel = newDetailTabalView.DataContext as DetailTableNewVersionViewModel;

                        loginWindowViewModels.isWindow = false;
                        loginWindowViewModels.Open_Element_Affter_Login_Success = newDetailTabalView;
                        detailTableNewVersionViewModel.Id_Table = Convert.ToInt32(p.Tag);
                    detailTableNewVersionViewModel.Serial_Port = serial_timmer;
                    detailTableNewVersionViewModel.Serial_Port_On_Off = serial;
                    newLoginWindow.ShowDialog();


                }
                else
                {
                    DetailTableNewVersion newDetailTabalView = new DetailTableNewVersion();
                    DetailTableNewVersionViewModel detailTableNewVersionViewModel = newDetailTabalView.DataContext as DetailTableNewVersionViewModel;

                        detailTableNewVersionViewModel.Serial_Port = serial_timmer;
                    detailTableNewVersionViewModel.Serial_Port_On_Off = serial;
                    detailTableNewVersionViewModel.Id_Table = Convert.ToInt32(p.Tag);

                        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                        MainViewModels mainViewModel = mainWindow.DataContext as MainViewModels;

                        // Setting Current_View to null first makes the host show the new view even
                        // if the same type was already displayed.
                        mainViewModel.Current_View = null;

                        mainViewModel.Current_View = newDetailTabalView;
                }


            });

        }
        private Grid GetWindowParent(Button p)
        {
            Grid gdParent = p.Parent as Grid;
            return gdParent;
        }

        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", PreciseClockService.Instance.CurrentTime.DateTime.ToLongTimeString(),
                PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }

        private void AutoUpdater_ApplicationExitEvent()
        {
            
            // Waits 5 s before shutdown so the updater can start first.
            Thread.Sleep(5000);
            Application.Current.Shutdown();
        }
    }
}
