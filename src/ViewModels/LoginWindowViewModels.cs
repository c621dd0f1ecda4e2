/*
 * A WPF view model behind the login windows that handles password login, fingerprint login and
 * fingerprint attendance against the billiards database. Password login checks the typed account
 * and password on a background thread, then checks the role's module list for the requested
 * Module_Access. Both login paths then fill either the sale fields or the login fields, and
 * optionally Printer_Name, and open Open_Element_Affter_Login_Success before closing the login
 * window. Fingerprint attendance closes the staff member's open shift, working out overtime and
 * pay, or opens a new shift with late minutes. Callers set Module_Access, isPrint, isWindow and
 * the target element before the window is shown, and read the result properties after it closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorrovan.Models;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Holds the login inputs, the settings that callers put in before showing a login window, and
    /// the result fields they read back after it closes. All three login flows are built as command
    /// lambdas in the constructor.
    /// </summary>
    internal class LoginWindowViewModels : BaseViewModels
    {
        private bool _IsEmployeeAttendanceMode;
        public bool IsEmployeeAttendanceMode
        {
            get { return _IsEmployeeAttendanceMode; }
            set { _IsEmployeeAttendanceMode = value; OnPropertyChanged("IsEmployeeAttendanceMode"); }
        }
        /// <summary>
        /// Replaced as a whole by WindowLoaded and never changed item by item, so each load raises
        /// a single property change with all users sorted by Real_Name.
        /// </summary>
        private ObservableCollection<User> _List_User_Register;

        public ObservableCollection<User> List_User_Register
        {
            get { return _List_User_Register; }
            set { _List_User_Register = value; OnPropertyChanged("List_User_Register"); }
        }

        /// <summary>
        /// Module number that the login must be allowed to open. The value 0 skips the module check
        /// in both login paths, so any user whose role has a non-empty module list gets in.
        /// </summary>
        private int _Module_Access;
        public int Module_Access
        {
            get { return _Module_Access; }
            set { _Module_Access = value; OnPropertyChanged("Module_Access"); }
        }
        /// <summary>
        /// The command parameter is the account TextBox itself, not a string. CanExecute reads its
        /// Text directly, and the execute lambda also uses it to find the window to close.
        /// </summary>
        public ICommand Login_Command { get; set; }
        
        /// <summary>
        /// After a successful login this is overwritten with the user's stored Account, even when
        /// they typed their phone number.
        /// </summary>
        private string _Account;
        public string Account
        {
            get => _Account;
            set { _Account = value; OnPropertyChanged("Account"); }
        }

        /// <summary>
        /// Set only through PasswordBox_Changed, because a WPF PasswordBox does not expose its
        /// Password as a bindable dependency property. Every password login attempt clears it again
        /// in its finally block.
        /// </summary>
        private string _Password;
        public string Password
        {
            get => _Password;
            set { _Password = value; OnPropertyChanged("Password"); }
        }

        /// <summary>
        /// The last PasswordBox that raised a change. It is kept so the password commands can blank
        /// the visible box as well as the Password property.
        /// </summary>
        private PasswordBox _PassBox;
        public PasswordBox PassBox
        {
            get => _PassBox;
            set { _PassBox = value; OnPropertyChanged("PassBox"); }
        }

        public ICommand PasswordBox_Changed { get; set; }
        public ICommand WindowLoaded { get; set; }
        public ICommand LoginWithFingerPrinter { get; set; }
        public ICommand AttendanceWithFingerPrinter { get; set; }

        /// <summary>
        /// Selects what a successful login opens: true shows Open_Element_Affter_Login_Success as a
        /// modal Window, false places it in the main window's Current_View. It is reset to false
        /// only after a dialog has actually been shown.
        /// </summary>
        private bool _isWindow;
        public bool isWindow
        {
            get { return _isWindow; }
            set { _isWindow = value; OnPropertyChanged("isWindow"); }
        }

        // Properties dành cho việc nhận kết quả sau khi Login thành công
        public int Id_Login { get; set; }
        /// <summary>
        /// These are filled by the non-sale branch of both login paths. Id_Sale and Name_Sale are
        /// filled only when a role 3 user logs in while Module_Access is 6 and isPrint is false.
        /// </summary>
        public string Name_Login { get; set; }
        public int? Id_Sale { get; set; }
        public string Name_Sale { get; set; }
        /// <summary>
        /// A one-shot flag. When it is set, a successful login copies the user's Real_Name into
        /// Printer_Name and clears the flag, so the next login fills the normal fields again.
        /// </summary>
        public bool isPrint { get; set; }
        public string Printer_Name { get; set; }

        /// <summary>
        /// When isWindow is true, this must be a Window, because the code casts it with "as" and
        /// calls ShowDialog on the result. When isWindow is false, any FrameworkElement works,
        /// since it is only assigned to Current_View.
        /// </summary>
        public FrameworkElement Open_Element_Affter_Login_Success { get; set; }

        /// <summary>
        /// All behaviour lives in the command lambdas built here. They share the view model's
        /// properties, so the flags a caller sets before showing the window change how the next
        /// login finishes.
        /// </summary>
        public LoginWindowViewModels()
        {
            // 1. Load Data (Async để không đơ UI)
            WindowLoaded = new RelayCommand<object>((p) => true, async (p) =>
            {
                // Both login windows share this view model (App.xaml): a shown login starts with no
                // password left from a login window closed unused and no name from an earlier print login.
                Password = null;
                Printer_Name = null;
                try
                {
                    // The query runs on a thread-pool thread with its own context, which is
                    // disposed when the lambda ends, so loading users does not block the window
                    // while it opens.
                    await Task.Run(() =>
                    {
                        using (var context = new BilliardsDatabaseEntities())
                        {
                            // Lấy danh sách từ DB
                            var users = context.Users.OrderBy(u => u.Real_Name).ToList();

                            // The new collection is bound to UI controls, so it is created and
                            // assigned on the dispatcher thread rather than on the pool thread
                            // that ran the query.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                List_User_Register = new ObservableCollection<User>(users);
                                System.Diagnostics.Debug.WriteLine($"[LoginWindow] Loaded {users.Count} users");
                            });
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Load failures are only written to debug output. The window stays open, and
                    // the user list keeps whatever value it had before.
                    System.Diagnostics.Debug.WriteLine("[LoginWindow Load Error] " + ex.Message);
                }
            });

            // 2. PasswordBox changed
            PasswordBox_Changed = new RelayCommand<PasswordBox>((p) => true, (p) =>
            {
                // Storing the box lets later failure and cleanup code reset the visible password,
                // which the Password property alone cannot do.
                PassBox = p;
                Password = p.Password;
            });

            // 3. LOGIN COMMAND (Async & NonBlocking UI)
            Login_Command = new RelayCommand<object>((p) =>
            {
                // CanExecute uses the TextBox's current text, not the Account property, so the
                // button follows what is typed. It returns false when either the text or Password
                // is null or empty.
                var test = p as TextBox;
                var Account = "";
                if (test != null)
                {
                    Account = test.Text;
                }
                if (string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(Account))
                    return false;
                return true;
            }, async (p) =>
            {
                try
                {
                    var _p = p as TextBox;
                    // The text and the window are read here on the UI thread, before Task.Run,
                    // because WPF controls may only be touched from the thread that owns them.
                    string Current_Account = _p.Text;
                    Window Login_Form_Window = Window.GetWindow(_p);

                    // --- ASYNC OPERATION START ---
                    var loginResult = await Task.Run(() =>
                    {
                        // Luôn tạo Context mới để tránh lỗi thread-safety
                        using (var context = new BilliardsDatabaseEntities())
                        {
                            // 1. Check User/Pass
                            var checkUserOrPass = context.Users
                                .Where(s => (s.Account == Current_Account || s.Number_Phone == Current_Account)
                                            && s.Password == Password)
                                .FirstOrDefault();

                            if (checkUserOrPass == null)
                            {
                                // Every branch returns an anonymous object with the same three
                                // members in the same order, so the compiler can infer one result
                                // type for the Task.
                                return new { Success = false, Message = "Sai tên đăng nhập hoặc mật khẩu!", User = (User)null };
                            }
                            else
                            {
                                // --- DÙNG USERROLECACHE THAY VÌ QUERY DATABASE ---
                                // Lấy từ cache thay vì query database
                                int roleId = checkUserOrPass.Role ?? 0;
                                // A user with no Role is looked up as role 0. The module list
                                // comes from UserRoleCache instead of a database query.
                                string moduleAccessDb = UserRoleCache.GetModuleAccess(roleId);

                                // An empty list denies access. Otherwise the list is split on runs
                                // of non-digits and the pieces are compared exactly. For example,
                                // "1, 3,16" gives "1", "3", "16": Module_Access 3 passes, 6 fails,
                                // and 0 always passes.
                                if (string.IsNullOrEmpty(moduleAccessDb))
                                {
                                    return new { Success = false, Message = "Bạn không có quyền truy cập vào đây!", User = (User)null };
                                }
                                else
                                {
                                    // Kiểm tra quyền truy cập module
                                    if (!Regex.Split(moduleAccessDb, @"\D+").Contains(Module_Access.ToString()) && Module_Access != 0)
                                    {
                                        return new { Success = false, Message = "Bạn không có quyền truy cập vào đây!", User = (User)null };
                                    }
                                    else
                                    {
                                        // Success
                                        return new { Success = true, Message = "", User = checkUserOrPass };
                                    }
                                }
                            }
                        }
                    }); // --- ASYNC OPERATION END ---

                    // Handle Result on UI Thread
                    if (!loginResult.Success)
                    {
                        // Failures only show the message and clear the password. The login window
                        // stays open for another try, and the finally block clears the password
                        // again.
                        MessageBox.Show(loginResult.Message);
                        Password = ""; // Reset password
                        if (PassBox != null) PassBox.Password = "";
                        return;
                    }

                    var authenticatedUser = loginResult.User;

                    // Logic phân quyền sau khi đăng nhập thành công
                    if (authenticatedUser.Role == 3 && this.Module_Access == 6)
                    {
                        // A role 3 user logging into module 6 either becomes the print name or,
                        // when isPrint is false, the sale fields. In both cases
                        // BottomBarViewModels shows that user as the current staff member, and
                        // Id_Login and Name_Login are left untouched.
                        if (isPrint)
                        {
                            Printer_Name = authenticatedUser.Real_Name;
                            isPrint = false;
                        }
                        else
                        {
                            Id_Sale = authenticatedUser.Id;
                            Name_Sale = authenticatedUser.Real_Name;
                            Account = authenticatedUser.Account;
                        }
                        BottomBarViewModels.Instance.Name_Of_Staff = authenticatedUser.Real_Name;

                    }
                    else
                    {
                        // Every other successful login fills the login result fields. When isPrint
                        // is set, the same user also becomes the print name.
                        Id_Login = authenticatedUser.Id;
                        Name_Login = authenticatedUser.Real_Name;
                        Account = authenticatedUser.Account;
                        if (isPrint)
                        {
                            Printer_Name = authenticatedUser.Real_Name;
                            isPrint = false;
                        }
                    }

                    // If isWindow is set but no element was given, nothing opens and the login
                    // window still closes below. Errors from the dialog are shown without skipping
                    // that close.
                    if (isWindow)
                    {
                        try
                        {
                            if (Open_Element_Affter_Login_Success != null)
                            {
                                Window Open_This = Open_Element_Affter_Login_Success as Window;
                                // ShowDialog blocks until the opened window closes, so the login
                                // window stays open behind it and is closed only afterwards.
                                Open_This.ShowDialog();
                                isWindow = false;
                            }
                        }
                        catch(Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                        
                    }
                    else
                    {
                        // Relies on Application.Current.MainWindow being a MainWindow whose
                        // DataContext is a MainViewModels. Any other setup throws here, which the
                        // outer catch reports as a login error.
                        MainWindow currentWindow = Application.Current.MainWindow as MainWindow;
                        MainViewModels vm = currentWindow.DataContext as MainViewModels;
                        if (Open_Element_Affter_Login_Success != null)
                        {
                            vm.Current_View = Open_Element_Affter_Login_Success;
                        }
                    }
                    // Closing comes last, so callers that waited on the login window see the
                    // result properties already filled.
                    Login_Form_Window.Close();
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the background query, is logged and also
                    // shown in an error box. The login window stays open.
                    System.Diagnostics.Debug.WriteLine("[Login Error] " + ex.Message);
                    MessageBox.Show("Lỗi đăng nhập: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Clear Password on UI if needed at the end
                    Password = "";
                    // Runs after success as well as failure, so no password stays in the view
                    // model or the box once an attempt ends.
                    if (PassBox != null) PassBox.Password = "";
                }
            });
            // 4. LOGIN BẰNG VÂN TAY (nếu có nút riêng)
            LoginWithFingerPrinter = new RelayCommand<Window>((p) => true, async (p) =>
            {
                try
                {
                    var loginWindow = p;
                    // The shared fingerprint manager is started lazily: the first fingerprint
                    // action shows a waiting box, which blocks until dismissed, and then awaits
                    // initialisation.
                    var zkManager = Services.ZKFingerManager.Instance;

                    if (!zkManager.IsReady)
                    {
                        MessageBox.Show("⏳ Đang khởi tạo máy vân tay...", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        bool initResult = await zkManager.InitializeAsync();

                        if (!initResult)
                        {
                            MessageBox.Show("❌ Không thể khởi tạo máy vân tay!\nVui lòng kiểm tra kết nối.",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Identification returns one of two outcomes: a failure with a message, or a
                    // match that is marked either as a staff user, carrying UserId, or as a
                    // customer, carrying Customer.
                    var verifyResult = await zkManager.IdentifyFingerprintAsync();

                    if (!verifyResult.Success)
                    {
                        MessageBox.Show($"❌ {verifyResult.Message}", "Xác thực thất bại",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Customer fingerprints are identified but refused, so only Users rows can log
                    // in this way.
                    if (!verifyResult.IsUser)
                    {
                        MessageBox.Show($"❌ Đây là vân tay khách hàng: {verifyResult.Customer.Real_Name}\n" +
                                       $"Không thể dùng để đăng nhập hệ thống!",
                            "Không hợp lệ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // Find looks the user up by primary key. This path reads the role straight
                        // from the UserRoles table, while password login goes through
                        // UserRoleCache.
                        var user = db.Users.Find(verifyResult.UserId.Value);

                        if (user == null)
                        {
                            MessageBox.Show("❌ Không tìm thấy thông tin nhân viên!",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // SingleOrDefault returns null for a user with no matching role, which is
                        // then denied along with roles that have an empty module list.
                        var userRole = db.UserRoles
                            .Where(x => x.Id == user.Role)
                            .SingleOrDefault();

                        if (userRole == null || string.IsNullOrEmpty(userRole.Module_Access))
                        {
                            MessageBox.Show("❌ Bạn không có quyền truy cập vào đây!",
                                "Không có quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        string moduleAccessDb = userRole.Module_Access;

                        // Same token match as in password login. Here, though, it runs on the UI
                        // thread inside the open database context.
                        if (!Regex.Split(moduleAccessDb, @"\D+").Contains(Module_Access.ToString()) && Module_Access != 0)
                        {
                            MessageBox.Show("❌ Bạn không có quyền truy cập module này!",
                                "Không có quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Fills the same result fields as password login, with the same special
                        // case for role 3 in module 6 and the same one-shot handling of isPrint.
                        if (user.Role == 3 && this.Module_Access == 6)
                        {
                            if (isPrint)
                            {
                                Printer_Name = user.Real_Name;
                                isPrint = false;
                            }
                            else
                            {
                                Id_Sale = user.Id;
                                Name_Sale = user.Real_Name;
                                Account = user.Account;
                            }
                            BottomBarViewModels.Instance.Name_Of_Staff = user.Real_Name;
                        }
                        else
                        {
                            Id_Login = user.Id;
                            Name_Login = user.Real_Name;
                            Account = user.Account;
                            if (isPrint)
                            {
                                Printer_Name = user.Real_Name;
                                isPrint = false;
                            }
                        }

                        try
                        {
                            // Unlike password login, a failure while opening the target is caught
                            // here, and the login window then stays open, because Close comes
                            // after the opening step.
                            if (isWindow)
                            {
                                if (Open_Element_Affter_Login_Success != null)
                                {
                                    Window openWindow = Open_Element_Affter_Login_Success as Window;
                                    openWindow.ShowDialog();
                                    isWindow = false;
                                }
                            }
                            else
                            {
                                MainWindow currentWindow = Application.Current.MainWindow as MainWindow;
                                MainViewModels vm = currentWindow.DataContext as MainViewModels;
                                if (Open_Element_Affter_Login_Success != null)
                                {
                                    vm.Current_View = Open_Element_Affter_Login_Success;
                                }
                            }

                            // The greeting is queued only if the main window's message queue
                            // exists; the null-conditional call skips it otherwise.
                            MainWindow.GlobalMessageQueue?.Enqueue($"✅ Xác thực thành công!\nXin chào: {user.Real_Name}");
                            loginWindow.Close();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"❌ Lỗi mở màn hình: {ex.Message}",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            // Records attendance from a fingerprint. If the staff member has a shift with no
            // End_Time, the latest one is closed with total, overtime and pay figures. If not, a
            // new shift is opened with its late minutes. Both branches save right away and close
            // the login window.
            AttendanceWithFingerPrinter = new RelayCommand<Window>((p) => true, async (p) =>
            {
                try
                {
                    var loginWindow = p;
                    var zkManager = Services.ZKFingerManager.Instance;

                    if (!zkManager.IsReady)
                    {
                        MessageBox.Show("⏳ Đang khởi tạo máy vân tay...", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        bool initResult = await zkManager.InitializeAsync();

                        if (!initResult)
                        {
                            MessageBox.Show("❌ Không thể khởi tạo máy vân tay!\nVui lòng kiểm tra kết nối.",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    var verifyResult = await zkManager.IdentifyFingerprintAsync();

                    if (!verifyResult.Success)
                    {
                        MessageBox.Show($"❌ {verifyResult.Message}", "Xác thực thất bại",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (!verifyResult.IsUser)
                    {
                        MessageBox.Show($"❌ Đây là vân tay khách hàng: {verifyResult.Customer.Real_Name}\n" +
                                       $"Khách hàng không thể điểm danh!",
                            "Không hợp lệ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var user = db.Users.Find(verifyResult.UserId.Value);

                        if (user == null)
                        {
                            MessageBox.Show("❌ Không tìm thấy thông tin nhân viên!",
                                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        //🔧 KIỂM TRA CẤU HÌNH GIỜ TRƯỚC KHI TÍNH LƯƠNG
                        if (user.Start_Time == null || user.End_Time == null)
                        {
                            MessageBox.Show("❌ Vui lòng cài đặt giờ đi làm và giờ về của nhân viên này!",
                                "Thiếu cấu hình", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // Lấy giờ hiện tại chính xác từ NTP
                        var todayNow = PreciseClockService.Instance.CurrentTime.DateTime;
                        // Kiểm tra xem có ca đang mở (chưa check-out) không
                        var openShift = db.User_Check_Times
                            .Where(c => c.Id_Staff == user.Id && c.End_Time == null)
                            .OrderByDescending(c => c.Start_Time)
                            .FirstOrDefault();

                        // An open shift means this scan is a check-out, whatever day the shift
                        // began. Shifts left open from earlier days are closed here too.
                        if (openShift != null)
                        {
                            //TÍNH THỜI GIAN CHÍNH XÁC
                            var totalDuration = todayNow - openShift.Start_Time.Value;

                            //CẢNH BÁO NẾU CA LÀM VIỆC QUÁ LÂU (> 24 GIỜ)
                            if (totalDuration.TotalHours > 24)
                            {
                                // Choosing anything but Yes leaves the shift open and the window
                                // showing, and nothing is saved.
                                var confirmResult = MessageBox.Show(
                                    "⚠️ CA LÀM VIỆC QUÁ LÂU!\n\n" +
                                    $"Giờ vào: {openShift.Start_Time:dd/MM/yyyy HH:mm}\n" +
                                    $"Giờ hiện tại: {todayNow:dd/MM/yyyy HH:mm}\n" +
                                    $"Thời gian: {totalDuration.Days} ngày {totalDuration.Hours} giờ\n\n" +
                                    "Bạn có chắc muốn kết thúc ca này?",
                                    "Cảnh báo",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);

                                if (confirmResult != MessageBoxResult.Yes)
                                {
                                    return; // Hủy check-out
                                }
                            }

                            // Phút thực tế (TimeSpan)
                            TimeSpan currentTime = todayNow.TimeOfDay;
                            // Only the time of day is taken from the stored End_Time. It is then
                            // placed on the date the shift began.
                            TimeSpan shiftEnd = user.End_Time.Value.TimeOfDay;

                            // Minutes are cut down to whole numbers. For example, a check-in
                            // Monday 07:55 and a check-out Monday 17:30 give 575 minutes, shown as
                            // 9h 35m.
                            int totalMinutes = (int)totalDuration.TotalMinutes;
                            int totalHours = totalMinutes / 60;

                            // Tăng ca = Giờ về thực tế - Giờ kết thúc định mức (theo ngày của ca)
                            DateTime shiftEndAt = openShift.Start_Time.Value.Date + shiftEnd;
                            // An end time earlier than the start time marks a shift that runs past
                            // midnight. For example, with a 22:00 start and a 06:00 end, a shift
                            // begun Monday 21:50 is due to end Tuesday 06:00, so a check-out at
                            // Tuesday 06:20 gives 20.
                            if (shiftEnd < user.Start_Time.Value.TimeOfDay) shiftEndAt = shiftEndAt.AddDays(1);
                            // Negative values mean the staff member left early. For the 08:00 to
                            // 17:00 example, checking out at 17:30 gives 30 and checking out at
                            // 16:45 gives -15.
                            int plusMinutes = (int)(todayNow - shiftEndAt).TotalMinutes;

                            // These values live only in memory until the SaveChanges below, which
                            // comes after pay has been worked out.
                            openShift.End_Time = todayNow;
                            openShift.Plus_Time = plusMinutes;
                            openShift.Total_Time = totalMinutes;

                            // ✅ TÍNH LƯƠNG DỰA THEO TYPE_SALARY
                            try
                            {
                                // Type_Salary 1 treats Salary as a monthly amount and pays one
                                // day's share. Every other value treats it as an hourly rate.
                                if (user.Type_Salary == 1) // LƯƠNG THÁNG
                                {
                                    // Tính số ngày làm việc trong tháng
                                    var firstDayOfMonth = new DateTime(todayNow.Year, todayNow.Month, 1);
                                    var firstDayOfNextMonth = firstDayOfMonth.AddMonths(1);
                                    int totalDaysInMonth = (firstDayOfNextMonth - firstDayOfMonth).Days;
                                    // The calendar length of the month of the check-out, minus the
                                    // allowed days off. For example, a 30-day month with
                                    // Non_Working_Day 4 leaves 26 days, so a Salary of 7,800,000
                                    // gives 300,000 per paid day.
                                    int workingDaysInMonth = totalDaysInMonth - (user.Non_Working_Day ?? 0);
                                    
                                    // A days-off count equal to or larger than the month would
                                    // give zero or a negative divisor, so it is raised to 1 and
                                    // the whole salary goes to one day.
                                    if (workingDaysInMonth <= 0)
                                        workingDaysInMonth = 1; // Tránh chia cho 0
                                    
                                    // Lương ngày = Lương tháng / Số ngày làm việc (chỉ tính cho ca đầu tiên trong ngày)
                                    var shiftDayStart = openShift.Start_Time.Value.Date;
                                    var shiftDayEnd = shiftDayStart.AddDays(1);
                                    // Only the first paid shift started on the same date gets the
                                    // day's pay. This query runs in the database before
                                    // SaveChanges, so the shift being closed still has a null
                                    // End_Time there and does not count against itself.
                                    bool paidToday = db.User_Check_Times.Any(c => c.Id_Staff == user.Id && c.End_Time != null &&
                                                                                  c.Start_Time >= shiftDayStart && c.Start_Time < shiftDayEnd &&
                                                                                  c.Salary_Day > 0);
                                    openShift.Salary_Day = paidToday ? 0 : user.Salary / workingDaysInMonth;
                                }
                                else // LƯƠNG GIỜ (mặc định)
                                {
                                    // Salary is taken as a rate per hour. For example, 30,000
                                    // gives 500 per minute, so 575 minutes pay 287,500, with any
                                    // fraction dropped by the cast.
                                    decimal salaryPerMinute = (decimal)((user.Salary ?? 0) / 60.0);
                                    openShift.Salary_Day = (int?)(salaryPerMinute * totalMinutes);
                                }
                            }
                            catch
                            {
                                // A pay calculation error does not stop the check-out: the shift
                                // is still saved, with zero pay.
                                openShift.Salary_Day = 0; // Safe fallback
                            }

                            // A single save writes the end time, overtime, total and pay together.
                            db.SaveChanges();
                            
                            // The note shown to the user follows the sign of plusMinutes: positive
                            // is overtime, negative is minutes left early, and zero is on time.
                            string message = plusMinutes > 0 ? $"⭐ Làm thêm: {plusMinutes} phút" : 
                                             plusMinutes < 0 ? $"⚠️ Về sớm: {Math.Abs(plusMinutes)} phút" : 
                                             "✓ Đúng giờ";

                            MainWindow.GlobalMessageQueue?.Enqueue(
                                $"✅ CHECK OUT THÀNH CÔNG!\n" +
                                $"👤 Nhân viên: {user.Real_Name}\n" +
                                $"🕐 Giờ vào: {openShift.Start_Time:dd/MM HH:mm}\n" +
                                $"🕐 Giờ ra: {todayNow:dd/MM HH:mm}\n" +
                                $"⏱️ Tổng giờ: {totalHours}h {totalMinutes % 60}m\n" +
                                $"{message}\n" +
                                $"💰 Lương ca: {openShift.Salary_Day:n0}đ");
                            
                            // Log chi tiết
                            System.Diagnostics.Debug.WriteLine($"[ATTENDANCE] ✅ CHECK-OUT: {user.Real_Name}");
                            System.Diagnostics.Debug.WriteLine($"   Start: {openShift.Start_Time:dd/MM/yyyy HH:mm}");
                            System.Diagnostics.Debug.WriteLine($"   End: {todayNow:dd/MM/yyyy HH:mm}");
                            System.Diagnostics.Debug.WriteLine($"   Total: {totalMinutes} minutes");

                            // ✅ ĐÓNG CỬA SỔ LOGIN SAU KHI CHECK-OUT THÀNH CÔNG
                            loginWindow?.Close();
                        }
                        else
                        {
                            // ✅ TRƯỜNG HỢP CHECK-IN (VÀO CA)
                            // Không check: ngày hôm trước lười thao tác thì vẫn điểm danh bình thường

                            // Lấy ngày hôm nay (không tính giờ)
                            var todayStart = todayNow.Date;
                            // The day is taken as 00:00:00 to 23:59:59 of the check-in date. The
                            // list is read before the new shift is added, so it holds only earlier
                            // shifts.
                            var todayEnd = todayStart.AddDays(1).AddSeconds(-1);

                            // Đếm số ca của ngày hôm nay
                            var todayShifts = db.User_Check_Times
                                .Where(c => c.Id_Staff == user.Id &&
                                           c.Start_Time >= todayStart &&
                                           c.Start_Time <= todayEnd)
                                .OrderBy(c => c.Start_Time)
                                .ToList();

                            // Tính đi muộn dựa trên MỖI CA
                            // nhưng giờ làm vẫn được cộng đầy đủ
                            TimeSpan currentTime = todayNow.TimeOfDay;
                            TimeSpan shiftStartTime = user.Start_Time.Value.TimeOfDay;

                            // Lateness is measured against the configured start time of day only,
                            // and early arrivals clamp to 0. For example, with an 08:00 start, a
                            // check-in at 08:35 gives 35 and one at 07:50 gives 0.
                            int lateMinutes = (int)(currentTime - shiftStartTime).TotalMinutes;
                            lateMinutes = lateMinutes < 0 ? 0 : lateMinutes; // Chỉ tính muộn

                            // ✅ GHI CHÚ: Không cần reset! Mỗi ca độc lập
                            // - Ca 1: 08:00 → Minus_Time = 0
                            // - Ca 2: 08:35 → Minus_Time = 30 (vẫn tính đầy đủ!)
                            // - Ca 3 (ngày mới): 08:00 → Minus_Time = 0 (reset tự nhiên)

                            var newShift = new User_Check_Times()
                            {
                                Id_Staff = user.Id,
                                Start_Time = todayNow,
                                End_Time = null,
                                Minus_Time = lateMinutes,      // ❌ Đi muộn tính theo GIỜ CHẬM TRỄ HIỆN TẠI
                                Plus_Time = 0,
                                Total_Time = 0,
                                Salary_Day = 0,
                                Created_Date = todayNow
                            };

                            // The new shift starts with zero totals and pay. Those are filled in
                            // by the check-out branch when this row is found as the open shift.
                            db.User_Check_Times.Add(newShift);
                            db.SaveChanges();

                            // Thông báo
                            string lateMessage = lateMinutes > 0 ? $"⚠️ Đi muộn: {lateMinutes} phút" : "✓ Đúng giờ";
                            // With two earlier shifts today the message reads shift 3, because the
                            // count excludes the shift just added. The first shift of the day gets
                            // no count line.
                            string shiftCountMessage = todayShifts.Count > 0 ? $"\n📋 Ca thứ {todayShifts.Count + 1} trong ngày" : "";

                            MainWindow.GlobalMessageQueue?.Enqueue(
                                $"✅ CHECK IN THÀNH CÔNG!\n" +
                                $"👤 Nhân viên: {user.Real_Name}\n" +
                                $"🕐 Giờ vào: {currentTime:hh\\:mm}\n" +
                                $"{lateMessage}" +
                                $"{shiftCountMessage}");
                            
                            // Log chi tiết
                            System.Diagnostics.Debug.WriteLine($"[ATTENDANCE] ✅ CHECK-IN: {user.Real_Name}");
                            System.Diagnostics.Debug.WriteLine($"   Time: {todayNow:dd/MM/yyyy HH:mm}");
                            System.Diagnostics.Debug.WriteLine($"   Shift count today: {todayShifts.Count + 1}");

                            // ✅ ĐÓNG CỬA SỔ LOGIN SAU KHI CHECK-IN THÀNH CÔNG
                            loginWindow?.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ Lỗi: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Diagnostics.Debug.WriteLine($"[ATTENDANCE ERROR] {ex}");
                }
            });
        }
    }
}
