/*
 * Drives the first-run login and registration window. Bound properties collect the field values,
 * and the Login and Register commands post them as form data to the server API, with the password
 * replaced by its SHA-256 hex digest. Registration sends the account details plus this machine's
 * processor id and shows whatever message the server returns. Login checks the server's answer,
 * the subscription end date and the bound device id, then stores or refreshes the local
 * Server_Accounts row and closes the window with a true dialog result. Every request is
 * synchronous with a five-second timeout, and errors appear as message boxes.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Cryptography;

namespace Lorrovan.ViewModels
{
    class FirstLoginViewModels : BaseViewModels
    {
        #region Properties Change
        private string _Account;
        private string _Reg_Account;
        private string _Reg_Phone;
        private string _Reg_Password;
        private string _Re_Reg_Password;
        private string _Reg_Address;
        private string _Reg_Clb_Name;
        private string _Password;
        public string Password { get => _Password; set { _Password = value; OnPropertyChanged(nameof(Password)); } }
        public string Account { get => _Account; set { _Account = value; OnPropertyChanged(nameof(Account)); } }
        public string Reg_Account { get => _Reg_Account; set { _Reg_Account = value; OnPropertyChanged(nameof(Reg_Account)); } }
        public string Reg_Phone { get => _Reg_Phone; set { _Reg_Phone = value; OnPropertyChanged(nameof(Reg_Phone)); } }
        public string Reg_Address { get => _Reg_Address; set { _Reg_Address = value; OnPropertyChanged(nameof(Reg_Address)); } }
        public string Reg_Password { get => _Reg_Password; set { _Reg_Password = value; OnPropertyChanged(nameof(Reg_Password)); } }
        public string Re_Reg_Password { get => _Re_Reg_Password; set { _Re_Reg_Password = value; OnPropertyChanged(nameof(Re_Reg_Password)); } }
        public string Reg_Clb_Name { get => _Reg_Clb_Name; set { _Reg_Clb_Name = value; OnPropertyChanged(nameof(Reg_Clb_Name)); } }
        #endregion

        #region Command
        /// <summary>
        /// In WPF, PasswordBox.Password is not a bindable dependency property. The view therefore
        /// passes the PasswordBox itself as the parameter, and these commands copy its text into
        /// Password, Reg_Password and Re_Reg_Password.
        /// </summary>
        public ICommand PasswordBox_Changed { get; set; }
        public ICommand Reg_PasswordBox_Changed { get; set; }
        public ICommand Re_Reg_PasswordBox_Changed { get; set; }
        public ICommand Login_Command { get; set; }
        public ICommand Register_Command { get; set; }
        public ICommand CloseWindowCommand { get; set; }
        #endregion

        private CultureInfo Current_Culture = CultureInfo.CurrentCulture;

        public FirstLoginViewModels()
        {
            PasswordBox_Changed = new RelayCommand<object>((object p) =>
            {
                if (p == null) return false;
                return true;
            }, (object p) =>
            {
                // Requires the command parameter to be the PasswordBox itself.
                Password = (p as PasswordBox).Password.ToString();
            });
            Reg_PasswordBox_Changed = new RelayCommand<object>((object p) =>
            {
                if (p == null) return false;
                return true;
            }, (object p) =>
            {
                Reg_Password = (p as PasswordBox).Password.ToString();
            });
            Re_Reg_PasswordBox_Changed = new RelayCommand<object>((object p) =>
            {
                if (p == null) return false;
                return true;
            }, (object p) =>
            {
                Re_Reg_Password = (p as PasswordBox).Password.ToString();
            });
            // Closing through this command ends the whole application, not just the dialog.
            CloseWindowCommand = new RelayCommand<object>((object p) => true, (object p) => { Application.Current.Shutdown(); });
            Register_Command = new RelayCommand<object>((object p) =>
            {
                if (p == null) return false;
                // Register stays disabled until all six fields are non-empty. Whether the two
                // passwords match is checked only when the command runs.
                if (string.IsNullOrEmpty(Reg_Account) ||
                    string.IsNullOrEmpty(Reg_Password) ||
                    string.IsNullOrEmpty(Reg_Clb_Name) ||
                    string.IsNullOrEmpty(Re_Reg_Password) ||
                    string.IsNullOrEmpty(Reg_Phone) ||
                    string.IsNullOrEmpty(Reg_Address)
                    ) return false;
                return true;
            }, (object p) =>
            {
                // Ordinal string comparison, so case and spaces count. A mismatch shows a message
                // and sends nothing.
                if(Reg_Password!=Re_Reg_Password)
                {
                    MessageBox.Show("Mật khẩu lần 1 và lần 2 không đúng... Xin nhập lại !");
                }
                else
                {
                    // Binds the new account to this machine's processor id, the same value Login
                    // later compares with the server's device_id.
                    string device_id = GetComputerId();
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("billiards-reg"));
                        request.Method = "POST";
                        // Không treo app nếu server không bắt tay được khi máy tắt mạng.
                        request.Timeout = 5000;
                        // Text fields are URL-encoded so characters such as & or = cannot split
                        // the form. The password is sent as 64 hex characters.
                        string postData = string.Format("account_name=" + WebUtility.UrlEncode(Reg_Account) + "&device_id=" + device_id +
                                                        "&account_pass=" + Sha256Encode(Reg_Password) +
                                                        "&account_phone=" + WebUtility.UrlEncode(Reg_Phone) +
                                                        "&account_address=" + WebUtility.UrlEncode(Reg_Address) +
                                                        "&account_clb=" + WebUtility.UrlEncode(Reg_Clb_Name));
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                        request.ContentType = "application/x-www-form-urlencoded";
                        request.Accept = "application/json";
                        // ContentLength must be the UTF-8 byte count, not the character count. For
                        // example, "Hà" is 2 characters but 3 bytes, because à takes two bytes.
                        request.ContentLength = data.Length;
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(data, 0, data.Length);
                        }
                        // The inner catch handles WebException from GetResponse, which
                        // HttpWebRequest also throws for HTTP error statuses and timeouts. The
                        // outer catch handles failures while writing the request and JSON errors.
                        try
                        {
                            using (var twitpicResponse = (HttpWebResponse)request.GetResponse())
                            {
                                using (var reader = new StreamReader(twitpicResponse.GetResponseStream()))
                                {
                                    string jsonResponse = reader.ReadToEnd();
                                    // error_msg is shown whether or not registration succeeded, so
                                    // the server's text is the user's only feedback.
                                    Cus_Server_Account server_Account = JsonConvert.DeserializeObject<Cus_Server_Account>(jsonResponse);
                                    MessageBox.Show(server_Account.error_msg);
                                }
                            }
                        }
                        catch (WebException ex2)
                        {
                            MessageBox.Show("Lỗi : "+ex2.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            });
            Login_Command = new RelayCommand<object>((object p) =>
            {
                if (p == null) return false;
                // Login is enabled only with a window parameter and a non-empty account and
                // password.
                if (string.IsNullOrEmpty(Account) || string.IsNullOrEmpty(Password)) return false;
                return true;
            }, (object p) =>
            {
                
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("billiards-login"));
                    request.Method = "POST";
                    // Không treo app nếu server không bắt tay được khi máy tắt mạng.
                    request.Timeout = 5000;
                    // Hashes the password the same way as registration, so the server can compare
                    // both values.
                    string postData = string.Format("account_name=" + WebUtility.UrlEncode(Account) +
                                                    "&account_pass=" + Sha256Encode(Password)
                                                    );
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.Accept = "application/json";
                    request.ContentLength = data.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    try
                    {
                        using (var twitpicResponse = (HttpWebResponse)request.GetResponse())
                        {
                            using (var reader = new StreamReader(twitpicResponse.GetResponseStream()))
                            {
                                string jsonResponse = reader.ReadToEnd();
                                Cus_Server_Account server_Account = JsonConvert.DeserializeObject<Cus_Server_Account>(jsonResponse);
                                // Any status other than 1 shows the server's error_msg and stops
                                // without touching the local database.
                                if (server_Account.status == 1)
                                {
                                    // Server date strings are parsed with vi-VN rules, so they are
                                    // read day before month whatever the machine's own culture.
                                    DateTimeFormatInfo dtfi = new CultureInfo("vi-VN", false).DateTimeFormat;
                                    DateTime time_server = Convert.ToDateTime(server_Account.time_server, dtfi);
                                    DateTime reg_end = Convert.ToDateTime(server_Account.reg_end, dtfi);
                                    DateTime reg_start = Convert.ToDateTime(server_Account.reg_start, dtfi);
                                    // The account counts as expired as soon as server time passes
                                    // reg_end by any amount. Example: reg_end at midnight and
                                    // server time one hour later gives about 0.04 days, which is
                                    // above 0.
                                    if ((time_server - reg_end).TotalDays > 0)
                                    {
                                        MessageBox.Show("Tài khoản của bạn đã hết hạn sử dụng phần mềm \n Vui lòng liên hệ với chúng tôi để gia hạn !");
                                        return;
                                    }
                                    string device_id = GetComputerId();
                                    // A null device_id from the server means no machine is bound
                                    // yet, so login proceeds. A different non-null id blocks
                                    // login.
                                    if (device_id != server_Account.device_id && server_Account.device_id != null)
                                    {
                                        MessageBox.Show("Có vẻ bạn đã thay đổi máy tính \n Vui lòng liện hệ với chúng tôi để được hỗ trợ !");
                                        return;
                                    }
                                    else
                                    {
                                        // SingleOrDefault returns null for an empty table and
                                        // throws if the table has two or more rows; the outer
                                        // catch shows that exception as a message box.
                                        var query = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();
                                        if (query == null)
                                        {
                                            // First login on this machine: stores the account with
                                            // its hashed password, the active flag as text and the
                                            // registration dates, then reports this device to the
                                            // server.
                                            Server_Accounts server_Accounts = new Server_Accounts()
                                            {
                                                Account_Name = Account,
                                                Account_Password = Sha256Encode(Password),
                                                Account_Actives = server_Account.account_active.ToString(),
                                                Reg_End = reg_end.ToShortDateString(),
                                                Reg_Start = reg_start.ToShortDateString(),
                                                Device_Id = device_id
                                            };
                                            DataProvider.Ins.Data.Server_Accounts.Add(server_Accounts);
                                            // Luu device
                                            HttpWebRequest request_drive = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("update-device"));
                                            request_drive.Method = "POST";
                                            // Không treo app nếu server không bắt tay được khi máy tắt mạng.
                                            request_drive.Timeout = 5000;
                                            // Sends the device id to bind, using the same hashed
                                            // credentials as the login request.
                                            string postData_drive = string.Format("account_name=" + WebUtility.UrlEncode(Account) +
                                                                            "&account_pass=" + Sha256Encode(Password) +
                                                                            "&device_id=" + device_id
                                                                            );
                                            byte[] data_drive = System.Text.Encoding.UTF8.GetBytes(postData_drive);
                                            request_drive.ContentType = "application/x-www-form-urlencoded";
                                            request_drive.Accept = "application/json";
                                            request_drive.ContentLength = data_drive.Length;
                                            using (var stream = request_drive.GetRequestStream())
                                            {
                                                stream.Write(data_drive, 0, data_drive.Length);
                                            }
                                        }
                                        else
                                        {
                                            // Later logins overwrite the existing row with the
                                            // current credentials, active flag, dates and device
                                            // id.
                                            query.Account_Name = Account;
                                            query.Account_Password = Sha256Encode(Password);
                                            query.Account_Actives = server_Account.account_active.ToString();
                                            query.Reg_End = reg_end.ToLongDateString();
                                            query.Reg_Start = reg_start.ToLongDateString();
                                            query.Device_Id = device_id;
                                        }
                                        // Saving happens only after the expiry and device checks
                                        // pass, so a refused login leaves the local row unchanged.
                                        DataProvider.Ins.Data.SaveChanges();
                                        // Closes the dialog as a successful login (any other close ends the program).
                                        (p as Window).DialogResult = true;
                                    }
                                }
                                else { MessageBox.Show(server_Account.error_msg); return;}
                                

                                
                            }
                        }
                    }
                    catch (WebException ex2)
                    {
                        MessageBox.Show("Lỗi : " + ex2.Message);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
        }
        /// <summary>
        /// Hashes the string's UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters,
        /// two for each byte of the 32-byte digest. A null argument throws from GetBytes.
        /// </summary>
        public string Sha256Encode(string str)
        {
            using (var sha256 = SHA256.Create())
            {
                var hashedBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
                var builder = new System.Text.StringBuilder();
                for (var i = 0; i < hashedBytes.Length; i++)
                {
                    // "x2" pads each byte to two lowercase digits, so 10 becomes "0a" and every
                    // result has the same length.
                    builder.Append(hashedBytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// Reads processorID from the first processor instance that WMI returns for
        /// win32_processor. If there are no instances, the result stays empty.
        /// </summary>
        private string GetComputerId()
        {

            string id = string.Empty;
            ManagementClass managementClass = new ManagementClass("win32_processor");
            var moc = managementClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // id is still empty on the first pass, so the first instance is always taken and
                // the break ends the loop.
                if (id == "")
                {
                    id = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            return id;
        }
    }
}
