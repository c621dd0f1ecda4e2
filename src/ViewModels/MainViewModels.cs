/*
 * Drives the main window's startup and the subscription check that can end the application. When
 * the window loads, it sets the thread culture, shows the home page and runs Check_Expriend.
 * Check_Expriend posts the stored server account, then compares the server's dates, device ID and
 * active flags, and calls Shutdown when the account is not valid. It then re-checks the locally
 * saved Reg_End against PreciseClockService, so the saved date decides expiry when the server
 * gives no answer. After the check, loading seeds the chat list, starts the self-hosted SignalR
 * server and starts SocketManager on the dispatcher. Two helpers total product quantities over a
 * date range.
 */
using Lorrovan.UserControlBilliards;
using Newtonsoft.Json;
using SocketIOClient;
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Printing;
using QRCoder;
using System.Data;
using System.Drawing.Printing;
using System.Windows.Xps;
using System.Windows.Media.Animation;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.AspNet.SignalR.Client;
using System.Windows.Controls;
using Path = System.IO.Path;

namespace Lorrovan.ViewModels
{
    class MainViewModels : BaseViewModels
    {

        #region Hiển thị View đang hiện
        // Hiển thị View đang hiện
        private System.Windows.FrameworkElement _Current_View;

        /// <summary>
        /// The setter raises PropertyChanged, so anything bound to Current_View shows whichever
        /// view was assigned last.
        /// </summary>
        public System.Windows.FrameworkElement Current_View { get => _Current_View; set { _Current_View = value; OnPropertyChanged("Current_View"); } }
        #endregion
        #region Các command trong hàm khởi động 
        /// <summary>
        /// Assigned in the constructor; runs the whole startup sequence, including the subscription
        /// check.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        #endregion
        #region Các command đóng và thu nhỏ cửa sổ
        public ICommand WindowClosing { get; set; }

        /// <summary>
        /// Disconnects the socket client if it is connected, then closes the window passed as the
        /// parameter; it cannot run when that parameter is null.
        /// </summary>
        public ICommand CloseWindowCommand { get; set; }
        #endregion
        #region TextBox Chat 
        public SocketIOClient.SocketIO client;
        private ObservableCollection<ChatMessages> _List_Message;
        /// <summary>
        /// Replaced with a new collection on each load rather than cleared, so the setter's
        /// notification is what makes bindings show the new list.
        /// </summary>
        public ObservableCollection<ChatMessages> List_Message
        {
            get
            {
                return _List_Message;
            }
            set
            {
                _List_Message = value;
                OnPropertyChanged("List_Message");
            }
        }
        #endregion
        #region Hàm kiểm tra thời hạn đăng kí tài khoản
        /// <summary>
        /// Works in two phases. Phase one checks with the server and may update or end the app;
        /// phase two always runs afterwards and checks the saved Reg_End locally. A network failure
        /// in phase one only shows a message, so phase two still enforces expiry.
        /// </summary>
        void Check_Expriend()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("billiards-login"));

                var postData = "";

                // SingleOrDefault throws if the table has more than one row and gives null if it
                // has none; either way the outer catch shows the message and phase two runs.
                var ServerAccount = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();


                postData += string.Format("account_name=" + ServerAccount.Account_Name + "&account_pass=" + ServerAccount.Account_Password);

                var data = Encoding.UTF8.GetBytes(postData);

                request.Method = "POST";
                //Chờ 5 giây vì serv free .........
                request.Timeout = 5000;
                // A form-encoded body is sent and a JSON answer is asked for; ContentLength must
                // be set before the request stream is opened below.
                request.ContentType = "application/x-www-form-urlencoded";
                request.Accept = "application/json";
                request.ContentLength = data.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                try
                {
                    // GetResponse throws WebException on a timeout or an error status; the inner
                    // catch only shows the message.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = reader.ReadToEnd();
                        Cus_Server_Account data_server = JsonConvert.DeserializeObject<Cus_Server_Account>(responseString);
                        // A status of 1 means the server accepted the name and password; any other
                        // value leads to the re-login prompt in the else branch.
                        if (data_server.status == 1)
                        {

                            CultureInfo provider = CultureInfo.CurrentCulture;
                            // These parse with the current culture, which WindowLoaded has already
                            // set to ko-KR or vi-VN before calling this method.
                            DateTime server_time = Convert.ToDateTime(data_server.time_server, provider.DateTimeFormat);
                            DateTime reg_end = Convert.ToDateTime(data_server.reg_end, provider.DateTimeFormat);
                            DateTime reg_start = Convert.ToDateTime(data_server.reg_start, provider.DateTimeFormat);
                            int Account_Active = Convert.ToInt32(data_server.status);
                            // Saves only when the end date changed, so a normal start does not
                            // write to the database; phase two later reads this saved value.
                            if (reg_end.ToString() != ServerAccount.Reg_End)
                            {
                                ServerAccount.Reg_End = reg_end.ToString();
                                DataProvider.Ins.Data.SaveChanges();
                            }
                            //Check thời gian kích hoạt
                            if (Account_Active == 0)
                            {
                                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Tài khoản của bạn chưa được kích hoạt !! \n Vui lòng gọi 0300.000.000 để kích hoạt !", "Billiards Monster", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                                // Each failed check calls Shutdown and then returns, so none of
                                // the later checks or the device update run.
                                Application.Current.Shutdown();
                                return;
                            }
                            //Check hạn sử dụng
                            if ((server_time - reg_end).TotalDays > 0)
                            {
                                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Tài khoản của bạn đã hết hạn sử dụng phần mềm \n Vui lòng gọi 0300.000.000 để gia hạn !", "Billiards Monster", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                                // The end date is saved before shutting down, so the local check
                                // on the next start also sees the account as expired.
                                ServerAccount.Reg_End = reg_end.ToString();
                                DataProvider.Ins.Data.SaveChanges();
                                Application.Current.Shutdown();
                                return;
                            }
                            //Check Device ID
                            var id = GetComputerId();
                            // A mismatch only counts when the server already has a device; a null
                            // device_id means no device is bound yet, and it is handled below.
                            if (id != data_server.device_id && data_server.device_id != null)
                            {
                                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Có vẻ bạn đã thay đổi máy tính \n Vui lòng gọi 0300.000.000 để được hỗ trợ !", "Billiards Monster", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                                Application.Current.Shutdown();
                                return;
                            }
                            // This is checked separately from status; the account must have
                            // account_active equal to 1 as well.
                            if (Convert.ToInt32(data_server.account_active) != 1)
                            {
                                System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Tài khoản của bạn đã bị khóa hoặc Chúng tôi đã thay đổi chính sách.\n Vui lòng gọi 0300.000.000 để được hỗ trợ !", "Billiards Monster", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                                Application.Current.Shutdown();
                                return;
                            }
                            // First login from any machine: the processor ID from GetComputerId is
                            // posted to update-device to bind this device to the account.
                            if (data_server.device_id == null || data_server.device_id == "")
                            {
                                //Cập nhật thiết bị nếu thiết bị chưa log
                                var update_device = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("update-device"));

                                var postData_update_device = "";

                                postData_update_device += string.Format("account_name=" + ServerAccount.Account_Name + "&account_pass=" + ServerAccount.Account_Password + "&device_id=" + id);

                                var data_update = Encoding.UTF8.GetBytes(postData_update_device);

                                update_device.Method = "POST";
                                //Chờ 5 giây vì serv free .........
                                update_device.Timeout = 5000;
                                update_device.ContentType = "application/x-www-form-urlencoded";
                                update_device.Accept = "application/json";
                                update_device.ContentLength = data_update.Length;

                                using (var stream = update_device.GetRequestStream())
                                {
                                    stream.Write(data_update, 0, data_update.Length);
                                }
                            }
                        }
                        else
                        {
                            //Tài khoản đăng nhập không đúng
                            MessageBoxResult result = System.Windows.MessageBox.Show("Đăng nhập lại ?", "Tài khoản đăng nhập không đúng !!!", MessageBoxButton.YesNo);
                            // Yes opens First_Login, and any result other than true shuts down; on
                            // true, the method goes on to the local check.
                            if (result == MessageBoxResult.Yes)
                            {
                                First_Login child = new First_Login();
                                if (child.ShowDialog() != true) Application.Current.Shutdown();
                            }
                            else
                            {
                                Application.Current.Shutdown();
                            }
                        }
                    }
                }
                catch (WebException ex)
                {

                    // The error is only shown; execution falls through to the local expiry check.
                    System.Windows.MessageBox.Show("Lỗi : " + ex.Message);
                }


            }
            catch (Exception ex)
            {

                // Catches parse failures, a missing account row and other errors; phase two still
                // runs after this.
                System.Windows.MessageBox.Show(ex.Message);
            }
            try
            {
                var ServerAccount = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();

                // This uses PreciseClockService, not the server response, so it works offline.
                DateTime server_time = PreciseClockService.Instance.CurrentTime.DateTime;
                // The saved Reg_End is parsed with a fixed vi-VN format, whatever the thread
                // culture is.
                var dtformat = new CultureInfo("vi-VN", false).DateTimeFormat;


                DateTime reg_end = Convert.ToDateTime(ServerAccount.Reg_End, dtformat);
                // Uses >= here, unlike > in phase one, so the exact end instant already counts as
                // expired offline.
                if ((server_time - reg_end).TotalDays >= 0)
                {
                    System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Tài khoản của bạn đã hết hạn sử dụng phần mềm \n Vui lòng gọi 0300.000.000 để gia hạn !", "Billiards Monster", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (Exception)
            {


            }

        }
        /// <summary>
        /// Reads Win32_Processor through WMI and returns the ProcessorId of the first instance; it
        /// returns an empty string when there are no instances.
        /// </summary>
        private string GetComputerId()
        {
            string id = string.Empty;

            var mc = new System.Management.ManagementClass("win32_processor");
            var mo = mc.GetInstances();

            foreach (var item in mo)
            {
                // With the break below, only the first processor's ID is ever used.
                if (id == "")
                {
                    //Get only the first CPU's ID
                    id = item.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            return id;
        }
        /// <summary>
        /// Sums Product_Quantity of output orders for one product between the two dates, with both
        /// ends included. The cast to int? makes Sum return null instead of throwing when no row
        /// matches; if any other error occurs, the result stays 0.
        /// </summary>
        public int? Sum_Product_Ouput(System.DateTime Start_Date, System.DateTime End_Date, int Product_Id)
        {
            using (var entries = new BilliardsDatabaseEntities())
            {
                int? total = 0;
                try
                {
                    total = entries.Ouput_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Product == Product_Id).Sum(x => (int?)x.Product_Quantity);
                }
                catch (Exception)
                {

                }
                return total;

            }
        }
        /// <summary>
        /// Same as Sum_Product_Ouput but over Input_Orders. For example, inputs of 5 and 3 in range
        /// give 8, and no matching rows give null.
        /// </summary>
        public int? Sum_Product_Input(System.DateTime Start_Date, System.DateTime End_Date, int Product_Id)
        {
            using (var entries = new BilliardsDatabaseEntities())
            {
                int? total = 0;
                try
                {
                    total = entries.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date && c.Id_Product == Product_Id).Sum(x => (int?)x.Product_Quantity);
                }
                catch (Exception)
                {

                }
                return total;

            }
        }
        #endregion
        //Check Máy Chủ Co Trả Dữ Liệu Về Không => Đó Chính Là Ping
        internal DateTime lastPong = DateTime.Now;
        /// <summary>
        /// Only wires up the commands; nothing runs until the view executes WindowLoaded or
        /// CloseWindowCommand.
        /// </summary>
        public MainViewModels()
        {
            CloseWindowCommand = new RelayCommand<Window>((p) => { return p == null ? false : true; }, (p) =>
            {
                if (client != null && client.Connected)
                {
                    // DisconnectAsync is not awaited, so the window closes without waiting for the
                    // disconnect to finish.
                    client.DisconnectAsync();
                }
                
                p.Close();
            });
            
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // Only an exact ko-KR current culture selects Korean; every other culture
                    // falls back to vi-VN.
                    if (CultureInfo.CurrentCulture.ToString() == "ko-KR")
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("ko-KR");
                       
                    }
                    else
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("vi-VN");
                    }
                    // The home page is shown before the check, so it is visible while the server
                    // request waits for up to 5 seconds.
                    App.SetLanguageDictionary();
                    //Hiển thị trang chủ
                    Current_View = HomePageUC.Instance;
                    //Kiểm tra thời hạn sử dụng
                    Check_Expriend();



                }
                catch (Exception ex)
                {

                    // Catches culture, language and view errors; the chat and server setup below
                    // still run afterwards.
                    System.Windows.MessageBox.Show(ex.Message);
                }


                //TextBox Chat LoL
                List_Message = new ObservableCollection<ChatMessages>();
                // Fills the chat list with two fixed sample messages.
                List_Message.Add(new ChatMessages() { UserName = "Minh", Message = "Đây là cái gì vậy ????" ,FirstMessage=true,ImageSource= "https://images.example/avatars/user1.jpg" }) ;
                List_Message.Add(new ChatMessages() { UserName = "Chủ cửa hàng", Message = "Tôi muốn hỏi cái này" ,ImageSource= "https://images.example/avatars/user2.jpg", FirstMessage = true }) ;

                // Starts the self-hosted SignalR server; if it fails to start,
                // NotificationLiveServerService shows the error itself.
                var SignalR = new NotificationLiveServerService();
                SignalR.Start();

                //Bọc task
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                    // Invoke returns once the async lambda reaches its first await, so
                    // SocketManager.Start finishes on its own without blocking the load command.
                    await SocketManager.Instance.Start();
                })); 

            });
        }
        /// <summary>
        /// Copies the params array into a new List; called with no arguments, it returns an empty
        /// list.
        /// </summary>
        public static List<T> CreateList<T>(params T[] elements)

        {
            return new List<T>(elements);
        }
    }
}
