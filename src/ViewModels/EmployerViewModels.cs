/*
 * Drives an employee's self-service window: it finds the logged-in user, shows their profile and
 * standard working hours, records check-in and check-out shifts, sums time and penalty/bonus
 * records over a date range, estimates the pay from those sums, saves profile edits and exports
 * the result to an Excel sheet. Every command reads the account from the view model of a freshly
 * created LoginWindow and then looks that account up in DataProvider.Ins.Data. The commands share
 * the bound properties. WindowLoaded and Get_Check_Time_Command fill the lists and the Total_*
 * sums. The check-in and check-out commands write User_Check_Times rows and reload only the list.
 * Export_Excel_Command writes whatever the lists and sums hold at that moment. The PasswordBox
 * that loading and editing need is captured by those commands' CanExecute, so the view must pass
 * it as the command parameter.
 */
using Lorrovan.Models;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// All logic lives in the constructor's command lambdas; the properties are plain notifying
    /// wrappers, so setting any of them from code updates the bound view at once.
    /// </summary>
    internal class EmployerViewModels : BaseViewModels
    {
        #region =========== Properties Fields ===============
        /// <summary>
        /// Both filter bounds start at the clock's current time; WindowLoaded then replaces them
        /// with the first and last day of the current month.
        /// </summary>
        private System.DateTime _Start_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;
        private System.DateTime _End_Filter_Date = PreciseClockService.Instance.CurrentTime.DateTime;

        /// <summary>
        /// The three lists are replaced as a whole on every load rather than edited in place, so
        /// bindings see a property change instead of collection-change events.
        /// </summary>
        private ObservableCollection<Error_Users> _List_Errors;
        private ObservableCollection<User_Check_Errors> _List_User_Check_Errors;
        private ObservableCollection<User_Check_Times> _List_User_Check_Times;
        private string _Title_Window;
        private string _Account;
        private string _Real_Name;
        private string _Number_Phone;
        private string _Address;
        private DateTime _Date_Of_Birth;

        /// <summary>
        /// THÊM: Thời gian làm việc chuẩn
        /// </summary>
        private DateTime _Start_Time;
        private DateTime _End_Time;

        /// <summary>
        /// THÊM: Mức lương
        /// </summary>
        private int? _Salary;

        /// <summary>
        /// THÊM: Các thuộc tính tổng kết
        /// </summary>
        private int? _Total_Time;
        /// <summary>
        /// The time totals are sums of minutes and the money totals sums of the record prices. They
        /// start null until WindowLoaded sets them to 0, and a null total stays null after += and
        /// makes the pay formulas yield null.
        /// </summary>
        private int? _Total_Late_Time;
        private int? _Total_Excess_Time;
        private int? _Total_Error_Money;
        private int? _Total_Excess_Money;
        private int? _Total_Bonus_Money;
        #endregion

        #region =========== Properties Time===============
        /// <summary>
        /// These sums are recomputed only by WindowLoaded and Get_Check_Time_Command; check-in and
        /// check-out leave them at their last values.
        /// </summary>
        public int? Total_Time { get { return _Total_Time; } set { _Total_Time = value; OnPropertyChanged("Total_Time"); } }
        public int? Total_Late_Time { get { return _Total_Late_Time; } set { _Total_Late_Time = value; OnPropertyChanged("Total_Late_Time"); } }
        public int? Total_Excess_Time { get { return _Total_Excess_Time; } set { _Total_Excess_Time = value; OnPropertyChanged("Total_Excess_Time"); } }
        public int? Total_Error_Money { get { return _Total_Error_Money; } set { _Total_Error_Money = value; OnPropertyChanged("Total_Error_Money"); } }
        public int? Total_Bonus_Money { get { return _Total_Bonus_Money; } set { _Total_Bonus_Money = value; OnPropertyChanged("Total_Bonus_Money"); } }
        public int? Total_Excess_Money { get { return _Total_Excess_Money; } set { _Total_Excess_Money = value; OnPropertyChanged("Total_Excess_Money"); } }
        #endregion

        #region =========== Properties UI ===============
        /// <summary>
        /// These profile fields are filled from the user record on load, and Edit_User_Info writes
        /// all of them except Salary, Start_Time and End_Time back to it.
        /// </summary>
        public string Account { get { return _Account; } set { _Account = value; OnPropertyChanged("Account"); } }
        public string Real_Name { get { return _Real_Name; } set { _Real_Name = value; OnPropertyChanged("Real_Name"); } }
        public string Number_Phone { get { return _Number_Phone; } set { _Number_Phone = value; OnPropertyChanged("Number_Phone"); } }
        public string Address { get { return _Address; } set { _Address = value; OnPropertyChanged("Address"); } }
        public DateTime Date_Of_Birth { get { return _Date_Of_Birth; } set { _Date_Of_Birth = value; OnPropertyChanged("Date_Of_Birth"); } }
        public DateTime Start_Time { get { return _Start_Time; } set { _Start_Time = value; OnPropertyChanged("Start_Time"); } }
        public DateTime End_Time { get { return _End_Time; } set { _End_Time = value; OnPropertyChanged("End_Time"); } }
        public int? Salary { get { return _Salary; } set { _Salary = value; OnPropertyChanged("Salary"); } }
        public string Title_Window { get { return _Title_Window; } set { _Title_Window = value; OnPropertyChanged("Title_Window"); } }

        /// <summary>
        /// The filter is read by Get_Check_Time_Command as whole days, inclusive at both ends, and
        /// by the export for its file name and header rows.
        /// </summary>
        public System.DateTime Start_Filter_Date { get { return _Start_Filter_Date; } set { _Start_Filter_Date = value; OnPropertyChanged("Start_Filter_Date"); } }
        public System.DateTime End_Filter_Date { get { return _End_Filter_Date; } set { _End_Filter_Date = value; OnPropertyChanged("End_Filter_Date"); } }

        public ObservableCollection<Error_Users> List_Errors { get { return _List_Errors; } set { _List_Errors = value; OnPropertyChanged("List_Errors"); } }
        public ObservableCollection<User_Check_Errors> List_User_Check_Errors { get { return _List_User_Check_Errors; } set { _List_User_Check_Errors = value; OnPropertyChanged("List_User_Check_Errors"); } }
        public ObservableCollection<User_Check_Times> List_User_Check_Times { get { return _List_User_Check_Times; } set { _List_User_Check_Times = value; OnPropertyChanged("List_User_Check_Times"); } }
        #endregion

        #region =========== Command ===============
        /// <summary>
        /// The setters are public, but every command is assigned once, in the constructor.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Check_Time_Command { get; set; }
        public ICommand Edit_User_Info { get; set; }
        public ICommand Get_Check_Time_Command { get; set; }
        public ICommand End_Check_Time_Command { get; set; }
        public ICommand Export_Excel_Command { get; set; }
        #endregion

        #region =========== Password ===============
        /// <summary>
        /// Holds the PasswordBox passed as a command parameter, because a PasswordBox's text is
        /// read and written here directly instead of through a binding.
        /// </summary>
        PasswordBox Password { get; set; }
        #endregion

        /// <summary>
        /// The culture is captured at construction and used to parse the short date string back
        /// into a DateTime, so formatting and parsing use the same date format.
        /// </summary>
        private System.Globalization.CultureInfo Current_Culture = CultureInfo.CurrentCulture;
        /// <summary>
        /// Each command lambda catches its own exceptions and reports them in a MessageBox, except
        /// Edit_User_Info, which has no try block.
        /// </summary>
        public EmployerViewModels()
        {
            // CanExecute stores the parameter as the PasswordBox. Execute relies on that side
            // effect having run first, and a null parameter disables the command.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                if (p == null) return false;

                Password = p as PasswordBox;

                return true;
            }, (p) =>
            {
                try
                {
                    // All totals are set to 0 before summing, because += on a null int? would
                    // leave them null.
                    Total_Time = 0; Total_Late_Time = 0; Total_Excess_Time = 0; Total_Error_Money = 0; Total_Excess_Money = 0; Total_Bonus_Money = 0; Total_Error_Money = 0;

                    // A new LoginWindow is built only to read its LoginWindowViewModels.Account,
                    // so the lookup finds whatever account that view model exposes when it is
                    // created.
                    LoginWindow LoginWD = new LoginWindow();
                    LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;

                    // SingleOrDefault returns null when no user has this account, which ends the
                    // load quietly, and throws when more than one does, which lands in the catch
                    // below.
                    var User_Item = DataProvider.Ins.Data.Users.Where(c => c.Account == UserLoginVM.Account).SingleOrDefault();
                    if (User_Item == null) return;

                    int double_minutes_to_work = (User_Item.Start_Time != null && User_Item.End_Time != null) ? (int)(User_Item.End_Time.Value - User_Item.Start_Time.Value).TotalMinutes : 0;
                    if (double_minutes_to_work == 0) double_minutes_to_work = 1;
                    // This is the day count of the current calendar month, for example 30 for a
                    // 30-day month, used as the base of the monthly salary split.
                    int day_in_month = DateTime.DaysInMonth(PreciseClockService.Instance.CurrentTime.DateTime.Year, PreciseClockService.Instance.CurrentTime.DateTime.Month);

                    if (User_Item != null)
                    {
                        Account = User_Item.Account;
                        Real_Name = User_Item.Real_Name;
                        Number_Phone = User_Item.Number_Phone;
                        Password.Password = User_Item.Password;
                        Address = User_Item.Address;
                        Date_Of_Birth = User_Item.Date_Of_Birth.Value;
                        Salary = User_Item.Salary;

                        // Formatting today as a short date and parsing it back keeps only the date
                        // at midnight, so adding a stored time of day gives today's shift times.
                        DateTime ln = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), Current_Culture.DateTimeFormat);

                        if (User_Item.Start_Time != null && User_Item.End_Time != null)
                        {
                            // Only the time of day of the stored start and end is kept. For
                            // example, a stored 08:00 becomes 08:00 today, whatever date the
                            // stored value carries.
                            this.Start_Time = (ln + User_Item.Start_Time.Value.TimeOfDay);
                            this.End_Time = (ln + User_Item.End_Time.Value.TimeOfDay);
                        }
                    }

                    // The title is set after the null check above, so User_Item is known to exist
                    // here.
                    Title_Window = "Thông tin nhân viên : " + User_Item.Real_Name;

                    DateTime date = PreciseClockService.Instance.CurrentTime.DateTime;

                    // Tạo ngày đầu tháng (ví dụ: 2025-11-01)
                    DateTime Start_Date_Of_Month = new DateTime(date.Year, date.Month, 1);

                    // Tạo ngày đầu tháng sau tháng này
                    DateTime End_Date_Of_Month = Start_Date_Of_Month.AddMonths(1);

                    // The query below uses the first day of next month as an exclusive bound,
                    // while the filter shows the last day of this month, so both cover the same
                    // whole days.
                    Start_Filter_Date = Start_Date_Of_Month;
                    End_Filter_Date = End_Date_Of_Month.AddDays(-1);

                    // Both lists are limited to this user's records created in the current month.
                    // This check-error list is not sorted, and the check-time list here is not
                    // ordered either.
                    List_User_Check_Errors = new ObservableCollection<User_Check_Errors>(DataProvider.Ins.Data.User_Check_Errors.Where(c => c.Created_Date >= Start_Date_Of_Month && c.Created_Date < End_Date_Of_Month && c.Id_Staff == User_Item.Id));
                    List_User_Check_Times = new ObservableCollection<User_Check_Times>(DataProvider.Ins.Data.User_Check_Times.Where(c => c.Created_Date >= Start_Date_Of_Month && c.Created_Date < End_Date_Of_Month && c.Id_Staff == User_Item.Id));
                    
                    // The full list of error types is loaded with no filter.
                    List_Errors = new ObservableCollection<Error_Users>(DataProvider.Ins.Data.Error_Users);

                    // Null fields are skipped, so a shift still open, whose time fields are not
                    // yet set, adds nothing beyond the zeros stored at check-in.
                    foreach (var item in List_User_Check_Times)
                    {
                        if (item.Total_Time != null)
                            Total_Time += item.Total_Time;
                            
                        if (item.Minus_Time != null)
                            Total_Late_Time += item.Minus_Time;
                            
                        if (item.Plus_Time != null)
                            Total_Excess_Time += item.Plus_Time;
                    }

                    foreach (var item in List_User_Check_Errors)
                    {
                        if (item.Error_Price != null)
                        {
                            // Type 1 counts as a penalty; any other value, including null, counts
                            // as a bonus.
                            if ((item.Type ?? (byte?)0) == 1)
                                Total_Error_Money += item.Error_Price;
                            else
                                Total_Bonus_Money += item.Error_Price;
                        }
                    }

                    // Type_Salary 1 means a monthly salary split per day worked; any other value
                    // is treated as an hourly rate applied to Total_Time in minutes.
                    if (User_Item.Type_Salary == 1)
                    {
                        // Working days are the month's days minus Non_Working_Day. Its .Value
                        // throws when it is null, and a result of 0 makes the division below
                        // throw; both end in the catch.
                        var time_non_working_day = day_in_month - User_Item.Non_Working_Day.Value;
                        // Days worked are the distinct calendar dates among the loaded check-ins,
                        // so two shifts on one date count once. A null Created_Date throws here.
                        var group_count_day = List_User_Check_Times.GroupBy(x => x.Created_Date.Value.Date).Count();

                        // This is integer arithmetic with the division done first. For example,
                        // 9,000,000 / 26 working days = 346,153, times 20 days worked = 6,923,060,
                        // before penalties and bonuses are applied.
                        var salary_day = Salary / time_non_working_day * group_count_day;
                        var total_day = salary_day - Total_Error_Money + Total_Bonus_Money;
                        Total_Excess_Money = DetailTableNewVersionViewModel.RoundUpToThousand(total_day.Value);
                    }
                    else
                    {
                        // With Salary 30,000 and Total_Time 450 minutes: 30,000 * 450 / 60 =
                        // 225,000, then minus penalties plus bonuses. A null Salary makes the
                        // whole expression null, and .Value throws into the catch.
                        Total_Excess_Money = DetailTableNewVersionViewModel.RoundUpToThousand(((Salary * Total_Time / 60) - Total_Error_Money + Total_Bonus_Money).Value);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure above, including a missing birth date or a zero divisor, stops
                    // the load at that point and leaves the properties already set in place.
                    MessageBox.Show("Lỗi tải thông tin: " + ex.Message);
                }
            });

            // The filter command repeats the load's summing and pay logic, but over the chosen
            // Start_Filter_Date to End_Filter_Date range instead of the current month.
            Get_Check_Time_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    LoginWindow LoginWD = new LoginWindow();
                    LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;

                    var User_Item = DataProvider.Ins.Data.Users.Where(c => c.Account == UserLoginVM.Account).SingleOrDefault();

                    // Bao gồm cả ngày bắt đầu và kết thúc đầy đủ
                    DateTime _S_Date = Start_Filter_Date.Date; // 2025-11-01 00:00:00
                    // The end bound is the last second of the end day, compared with <=, so a
                    // record at 23:59:30 on that day is included.
                    DateTime _E_Date = End_Filter_Date.Date.AddDays(1).AddSeconds(-1); // 2025-11-30 23:59:59

                    // Lọc dữ liệu chính xác
                    List_User_Check_Times = new ObservableCollection<User_Check_Times>(
                        DataProvider.Ins.Data.User_Check_Times
                            .Where(c => c.Created_Date >= _S_Date && c.Created_Date <= _E_Date && c.Id_Staff == User_Item.Id)
                            .OrderBy(c => c.Created_Date)
                    );
                    
                    List_User_Check_Errors = new ObservableCollection<User_Check_Errors>(
                        DataProvider.Ins.Data.User_Check_Errors.Where(c => c.Created_Date >= _S_Date && c.Created_Date <= _E_Date && c.Id_Staff == User_Item.Id)
                    );

                    // Total_Excess_Money is not reset here because both branches below assign it
                    // directly.
                    Total_Time = 0;
                    Total_Late_Time = 0;
                    Total_Excess_Time = 0;
                    Total_Error_Money = 0;
                    Total_Bonus_Money = 0;

                    foreach (var item in List_User_Check_Times)
                    {
                        if (item.Total_Time != null)
                            Total_Time += item.Total_Time;

                        if (item.Minus_Time != null)
                            Total_Late_Time += item.Minus_Time;

                        if (item.Plus_Time != null)
                            Total_Excess_Time += item.Plus_Time;
                    }

                    foreach (var item in List_User_Check_Errors)
                    {
                        if (item.Error_Price != null)
                        {
                            // The same rule applies as on load: Type 1 adds to the penalty total,
                            // and anything else adds to the bonus total.
                            if ((item.Type ?? (byte?)0) == 1)
                                Total_Error_Money += item.Error_Price;
                            else
                                Total_Bonus_Money += item.Error_Price;
                        }
                    }

                    if (User_Item.Type_Salary == 1)
                    {
                        // The monthly divisor uses the month of the range's start date only, even
                        // when the filter range spans several months.
                        var time_non_working_day = DateTime.DaysInMonth(_S_Date.Year, _S_Date.Month) - User_Item.Non_Working_Day.Value;
                        var group_count_day = List_User_Check_Times.GroupBy(x => x.Created_Date.Value.Date).Count();

                        // The arithmetic is identical to the load: the salary is divided by the
                        // working days, then multiplied by the distinct dates found in the
                        // filtered range.
                        int? salary_day = Salary / time_non_working_day * group_count_day;
                        int? total_day = salary_day - Total_Error_Money + Total_Bonus_Money;
                        Total_Excess_Money = DetailTableNewVersionViewModel.RoundUpToThousand(total_day.Value);
                    }
                    else
                    {
                        // The result can be negative when penalties exceed earnings. It is passed
                        // to RoundUpToThousand unchanged.
                        int? total_day = (Salary * Total_Time / 60) - Total_Error_Money + Total_Bonus_Money;
                        Total_Excess_Money = DetailTableNewVersionViewModel.RoundUpToThousand(total_day.Value);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi lọc dữ liệu: " + ex.Message);
                }
            });

            // Check-out closes the newest open shift of this user, computes its overtime, minutes
            // and pay, saves the shift, reports the result and reloads the current month's list.
            End_Check_Time_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    LoginWindow LoginWD = new LoginWindow();
                    LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;
                    var User_Item = DataProvider.Ins.Data.Users.Where(c => c.Account == UserLoginVM.Account).SingleOrDefault();

                    // Without the standard end time, overtime cannot be measured, so check-out
                    // stops here. A missing user throws on this line instead and is caught below.
                    if (User_Item.Start_Time == null || User_Item.End_Time == null)
                    {
                        MessageBox.Show("Vui lòng cài đặt giờ đi làm và giờ về của nhân viên này!");
                        return;
                    }

                    // This one clock reading is used for the end time, the duration, the overtime
                    // and the refresh month, so they all agree with each other.
                    var Now_Time = PreciseClockService.Instance.CurrentTime.DateTime;

                    // Tìm ca làm CHƯA KẾT THÚC (không giới hạn ngày)
                    var OneCheck_Time = DataProvider.Ins.Data.User_Check_Times
                        .Where(c => c.Id_Staff == User_Item.Id && c.End_Time == null)
                        .OrderByDescending(c => c.Start_Time)
                        .FirstOrDefault();

                    // The search has no date limit, so a shift opened on an earlier day can still
                    // be closed here.
                    if (OneCheck_Time == null)
                    {
                        MessageBox.Show(
                            "❌ Không tìm thấy ca làm việc đang mở!\n\n" +
                            "Vui lòng điểm danh đi làm trước khi kết thúc ca.",
                            "Thông báo",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    // ✅ CẢNH BÁO nếu ca quá 24 giờ
                    var duration = Now_Time - OneCheck_Time.Start_Time.Value;
                    // A shift longer than 24 hours needs confirmation. Answering No leaves the
                    // shift open and saves nothing.
                    if (duration.TotalHours > 24)
                    {
                        var result = MessageBox.Show(
                            $"⚠️ CA LÀM VIỆC QUÁ LÂU!\n\n" +
                            $"Giờ vào: {OneCheck_Time.Start_Time:dd/MM/yyyy HH:mm}\n" +
                            $"Giờ hiện tại: {Now_Time:dd/MM/yyyy HH:mm}\n" +
                            $"Thời gian: {duration.Days} ngày {duration.Hours} giờ\n\n" +
                            "Bạn có chắc muốn kết thúc ca này?",
                            "Cảnh báo",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning
                        );

                        if (result != MessageBoxResult.Yes)
                            return;
                    }

                    // Tính giờ ra
                    TimeSpan timeNowDateTime = Now_Time.TimeOfDay;
                    // Only times of day are compared for overtime; the real elapsed time comes
                    // from duration.
                    TimeSpan timeOfWorkEndDateTime = User_Item.End_Time.Value.TimeOfDay;

                    // Chấm công kết thúc
                    OneCheck_Time.End_Time = Now_Time;

                    // Tính Plus_Time (+ là làm thêm, - là về sớm)
                    TimeSpan diffTime = timeNowDateTime - timeOfWorkEndDateTime;
                    // The difference is wrapped into the range -12h to +12h. With an end time of
                    // 17:00 and a check-out at 01:30, -15:30 becomes +8:30, or 510 minutes of
                    // overtime; a check-out at 16:40 gives -20.
                    if (diffTime > TimeSpan.FromHours(12)) diffTime -= TimeSpan.FromDays(1);
                    else if (diffTime < TimeSpan.FromHours(-12)) diffTime += TimeSpan.FromDays(1);
                    // The cast truncates toward zero, so 90.9 minutes becomes 90 and -0.5 becomes
                    // 0.
                    int Plus_Time = (int)diffTime.TotalMinutes;
                    OneCheck_Time.Plus_Time = Plus_Time;

                    // ✅ TÍNH Total_Time CHÍNH XÁC (có thể qua đêm)
                    int Total_Time = (int)duration.TotalMinutes;
                    // The local Total_Time here shadows the property of the same name, so these
                    // assignments change only the shift record and not the displayed total.
                    int total_hours = Total_Time / 60;
                    OneCheck_Time.Total_Time = Total_Time;

                    // ✅ Tính lương TROONG THỜI GIAN THỰC
                    try
                    {
                        // The pay month is the check-out month, not the month in which the shift
                        // started.
                        DateTime firstDayMonth = new DateTime(Now_Time.Year, Now_Time.Month, 1);
                        DateTime lastDayMonth = firstDayMonth.AddMonths(1).AddDays(-1);

                        if (User_Item.Type_Salary == 1)
                        {
                            // The inclusive day count equals the days in the month. From the 1st
                            // to the 30th is 29 days plus 1, giving 30.
                            int num_days = Convert.ToInt32((lastDayMonth - firstDayMonth).TotalDays) + 1;
                            var time_non_working_day = num_days - User_Item.Non_Working_Day.Value;

                            // ✅ Gán lương tính toán vào ca làm việc (chỉ tính cho ca đầu tiên trong ngày)
                            DateTime Shift_Day_Start = OneCheck_Time.Start_Time.Value.Date;
                            DateTime Shift_Day_End = Shift_Day_Start.AddDays(1);
                            int Shift_Id = OneCheck_Time.Id;
                            // Another closed shift that started on the same date and already
                            // carries pay makes this one unpaid. The current shift is excluded by
                            // Id, so a second shift on a day earns 0.
                            bool Paid_Today = DataProvider.Ins.Data.User_Check_Times.Any(c => c.Id_Staff == User_Item.Id && c.Id != Shift_Id && c.End_Time != null &&
                                                                                             c.Start_Time >= Shift_Day_Start && c.Start_Time < Shift_Day_End &&
                                                                                             c.Salary_Day > 0);
                            // This is integer division: 9,000,000 / 26 gives 346,153 for the first
                            // shift of the day.
                            OneCheck_Time.Salary_Day = Paid_Today ? 0 : User_Item.Salary / time_non_working_day;
                        }
                        else
                        {
                            // Hourly pay is the minutes times the rate divided by 60, for example
                            // 450 * 30,000 / 60 = 225,000. A null Salary makes .Value throw into
                            // the catch below.
                            OneCheck_Time.Salary_Day = Total_Time * (User_Item.Salary.Value) / 60;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception in the pay block lands here, including a null
                        // Non_Working_Day or zero working days, not only a missing salary. The
                        // shift is still saved, with 0 pay.
                        MessageBox.Show("Chưa nhập lương. Không thể tính lương!");
                        OneCheck_Time.Salary_Day = 0;
                    }

                    // Lưu tất cả thay đổi
                    DataProvider.Ins.Data.SaveChanges();

                    // Thông báo kết quả
                    var timeWorkStr = Plus_Time > 0
                        ? $"⭐ Làm thêm: {Plus_Time} phút"
                        : Plus_Time < 0
                            ? $"⚠️ Về sớm: {Math.Abs(Plus_Time)} phút"
                            : "✓ Đúng giờ";

                    // An overnight shift is detected by the start date differing from the
                    // check-out date.
                    var dayCrossStr = OneCheck_Time.Start_Time.Value.Date != Now_Time.Date
                        ? $"\n🌙 Ca qua đêm (bắt đầu {OneCheck_Time.Start_Time:dd/MM HH:mm})"
                        : "";

                    // The hours and minutes shown come from the truncated minute count; for
                    // example, 510 minutes shows as 8h 30m.
                    MessageBox.Show(
                        $"✅ Kết thúc ca làm việc thành công!\n\n" +
                        $"👤 Nhân viên: {User_Item.Real_Name}\n" +
                        $"🕐 Giờ vào: {OneCheck_Time.Start_Time:dd/MM HH:mm}\n" +
                        $"🕐 Giờ ra: {Now_Time:dd/MM HH:mm}\n" +
                        $"⏱️ Tổng giờ: {total_hours}h {Total_Time % 60}m\n" +
                        $"{timeWorkStr}" +
                        $"{dayCrossStr}\n" +
                        $"💰 Lương ca: {OneCheck_Time.Salary_Day:n0}đ",
                        "Thành công",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    // Debug log
                    Debug.WriteLine($"[ATTENDANCE] ✅ CHECK-OUT: {User_Item.Real_Name}");
                    // These lines go only to attached debug listeners; the user sees only the
                    // message box above.
                    Debug.WriteLine($"   Start: {OneCheck_Time.Start_Time:dd/MM/yyyy HH:mm}");
                    Debug.WriteLine($"   End: {Now_Time:dd/MM/yyyy HH:mm}");
                    Debug.WriteLine($"   Duration: {duration}");

                    // ✅ REFRESH DỮ LIỆU - Chỉ tháng hiện tại
                    DateTime Start_Date_Of_Month_Refresh = new DateTime(Now_Time.Year, Now_Time.Month, 1);
                    // Only the check-time list is reloaded, using the exclusive
                    // first-of-next-month bound. The check-error list and the totals keep their
                    // previous values.
                    DateTime End_Date_Of_Month_Refresh = Start_Date_Of_Month_Refresh.AddMonths(1);

                    // Load lại danh sách - SẮP XẾP theo ngày điểm danh
                    List_User_Check_Times = new ObservableCollection<User_Check_Times>(
                        DataProvider.Ins.Data.User_Check_Times
                            .Where(c => c.Created_Date >= Start_Date_Of_Month_Refresh &&
                                       c.Created_Date < End_Date_Of_Month_Refresh &&
                                       c.Id_Staff == User_Item.Id)
                            .OrderBy(c => c.Created_Date)
                    );
                    
                }
                catch (Exception ex)
                {
                    // Reaching this catch leaves nothing saved when the failure comes before
                    // SaveChanges.
                    MessageBox.Show("Lỗi kết thúc ca: " + ex.Message, "Lỗi",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Debug.WriteLine($"[END_CHECK_TIME ERROR] {ex}");
                }
            });

            // Check-in refuses a second open shift on the same date, records the minutes late
            // against the standard start time, inserts the new shift and reloads the month's list.
            Add_Check_Time_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    LoginWindow LoginWD = new LoginWindow();
                    LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;
                    // SingleOrDefault gives null for an unknown account, and the next line's
                    // property access then throws into the catch.
                    var User_Item = DataProvider.Ins.Data.Users.Where(c => c.Account == UserLoginVM.Account).SingleOrDefault();

                    // ✅ KIỂM TRA THỜI GIAN HỢP LỆ
                    if (User_Item.Start_Time == null || User_Item.End_Time == null)
                    {
                        MessageBox.Show("Vui lòng cài đặt giờ đi làm và giờ về của nhân viên này!");
                        return;
                    }

                    // Thời gian hiện tại
                    DateTime today = PreciseClockService.Instance.CurrentTime.DateTime;
                    var todayStart = today.Date;
                    // The day's range ends at 23:59:59, compared inclusively against Created_Date.
                    var todayEnd = todayStart.AddDays(1).AddSeconds(-1);

                    // Tìm ca làm CHƯA KẾT THÚC của ngày hôm nay
                    var existingCheckIn = DataProvider.Ins.Data.User_Check_Times
                        .Where(c =>
                            c.Id_Staff == User_Item.Id &&
                            c.Created_Date >= todayStart &&
                            c.Created_Date <= todayEnd &&
                            c.End_Time == null
                        )
                        .FirstOrDefault();

                    // Only open shifts created today are checked here, whereas check-out closes
                    // the newest open shift from any day. So an open shift from yesterday does not
                    // block a new check-in.
                    if (existingCheckIn != null)
                    {
                        MessageBox.Show(
                            $"❌ Bạn đang có ca làm việc chưa kết thúc!\n" +
                            $"Thời gian bắt đầu: {existingCheckIn.Start_Time:HH:mm}\n" +
                            $"Vui lòng kết thúc ca hiện tại trước khi bắt đầu ca mới."
                        );
                        return;
                    }

                    // Tính giờ đến
                    TimeSpan timeNowDateTime = today.TimeOfDay;
                    TimeSpan timeOfWorkDateTime = User_Item.Start_Time.Value.TimeOfDay;

                    // Đi muộn bao nhiêu phút
                    int minusTime = (int)(timeNowDateTime - timeOfWorkDateTime).TotalMinutes;
                    // Early arrival counts as zero minutes late. With a start of 08:00, a check-in
                    // at 07:50 gives 0 and one at 08:25 gives 25.
                    minusTime = minusTime < 0 ? 0 : minusTime; // Nếu đi sớm thì không tính đi muộn

                    // ✅ TẠO CA LÀM MỚI - End_Time = null để chưa check-out
                    var insertUserCheckTimes = new User_Check_Times
                    {
                        Id_Staff = User_Item.Id,

                        // ✅ QUAN TRỌNG: Lưu Start_Time với ngày + giờ
                        Start_Time = today.Date + timeNowDateTime, // Ngày hôm nay + giờ hiện tại

                        End_Time = null,  // ✅ NULL = Chưa kết thúc, coi như chưa tính ngày

                        Minus_Time = minusTime,
                        Plus_Time = 0,      // ✅ SẼ CẬP NHẬT KHI check-out
                        Total_Time = 0,     // ✅ SẼ CẬP NHẬT KHI check-out
                        Salary_Day = 0,     // ✅ SẼ CẬP NHẬT KHI check-out

                        Created_Date = today  // Ngày điểm danh (dùng để group trong báo cáo)
                    };

                    // The fields that are set to zero here are filled at check-out, and End_Time
                    // null marks the shift as open for check-out to find.
                    DataProvider.Ins.Data.User_Check_Times.Add(insertUserCheckTimes);
                    DataProvider.Ins.Data.SaveChanges();

                    // Thông báo
                    MessageBox.Show(
                        $"✅ Điểm danh thành công!\n" +
                        $"Giờ đi làm: {timeNowDateTime:hh\\:mm}\n" +
                        $"{(minusTime > 0 ? $"⚠️ Đi muộn: {minusTime} phút" : "✓ Đúng giờ")}"
                    );

                    // ✅ REFRESH DỮ LIỆU - Chỉ tháng hiện tại
                    DateTime Start_Date_Of_Month = new DateTime(today.Year, today.Month, 1);
                    // The refresh uses the check-in month with an exclusive upper bound on the
                    // first of the next month.
                    DateTime End_Date_Of_Month = Start_Date_Of_Month.AddMonths(1);

                    // ✅ Load lại danh sách theo ngày điểm danh
                    List_User_Check_Times = new ObservableCollection<User_Check_Times>(
                        DataProvider.Ins.Data.User_Check_Times
                            .Where(c => c.Created_Date >= Start_Date_Of_Month &&
                                       c.Created_Date < End_Date_Of_Month &&
                                       c.Id_Staff == User_Item.Id)
                            .OrderBy(c => c.Created_Date)
                    );

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi điểm danh: " + ex.Message);
                }
            });

            // CanExecute again stores the PasswordBox from the parameter, which Execute needs for
            // the new password.
            Edit_User_Info = new RelayCommand<object>((p) =>
            {
                if (p == null) return false;

                Password = p as PasswordBox;

                return true;
            }, (p) =>
            {
                LoginWindow LoginWD = new LoginWindow();
                LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;

                var User_Item = DataProvider.Ins.Data.Users.Where(c => c.Account == UserLoginVM.Account).SingleOrDefault();

                // The password is written from the box's text as it stands, with no check on its
                // content, and an exception here propagates because there is no try block.
                User_Item.Password = Password.Password;

                User_Item.Real_Name = Real_Name;

                User_Item.Number_Phone = Number_Phone;

                User_Item.Address = Address;

                User_Item.Date_Of_Birth = Date_Of_Birth;

                // All property edits above are saved in one call.
                DataProvider.Ins.Data.SaveChanges();
            });
    
            // The export builds a workbook in memory from the user's record, the loaded check-time
            // list and the current totals. It writes the workbook to the chosen path and then
            // opens it.
            Export_Excel_Command = new RelayCommand<object>((p) => true, (p) =>
            {
                try
                {
                    // Hộp thoại lưu file
                    var dialog = new Microsoft.Win32.SaveFileDialog()
                    {
                        Filter = "Excel | *.xlsx | Excel 2003 | *.xls",
                        FileName = $"BangChamCong_{Real_Name}_{Start_Filter_Date:yyyyMMdd}_{End_Filter_Date:yyyyMMdd}.xlsx"
                    };

                    // ShowDialog returns a nullable bool, so comparing it with true treats both
                    // Cancel and null as a cancel.
                    if (dialog.ShowDialog() != true) return;

                    string filePath = dialog.FileName;
                    // The user is looked up again after the dialog, so a cancelled dialog never
                    // touches the data.
                    if (string.IsNullOrEmpty(filePath))
                    {
                        MessageBox.Show("Đường dẫn không hợp lệ!", "Lỗi",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Lấy thông tin user
                    LoginWindow LoginWD = new LoginWindow();
                    LoginWindowViewModels UserLoginVM = LoginWD.DataContext as LoginWindowViewModels;
                    var User_Item = DataProvider.Ins.Data.Users
                        .Where(c => c.Account == UserLoginVM.Account)
                        .SingleOrDefault();

                    if (User_Item == null)
                    {
                        MessageBox.Show("Không tìm thấy thông tin nhân viên!", "Lỗi",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }


                    // The package is disposed at the end of the using block; the file is written
                    // from a byte array before that.
                    using (var package = new ExcelPackage())
                    {
                        // ===== THÔNG TIN CÔNG TY & DOCUMENT PROPERTIES =====
                        package.Workbook.Properties.Author = "BilBo";
                        package.Workbook.Properties.Title = "Bảng Chấm Công & Tính Lương";
                        package.Workbook.Properties.Created = System.DateTime.Now;

                        // The sheet's default font is set on the whole range before any
                        // cell-specific style overrides it.
                        var worksheet = package.Workbook.Worksheets.Add("Bảng Chấm Công");

                        // Thiết lập font mặc định
                        worksheet.Cells.Style.Font.Size = 11;
                        worksheet.Cells.Style.Font.Name = "Times New Roman";

                        // ===== TIÊU ĐỀ CHÍNH =====
                        int row = 1;
                        // The title is merged across ten columns, one more than the nine columns
                        // of the table.
                        worksheet.Cells[row, 1, row, 10].Merge = true;
                        worksheet.Cells[row, 1].Value = "BẢNG CHẤM CÔNG VÀ TÍNH LƯƠNG";
                        worksheet.Cells[row, 1].Style.Font.Size = 16;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        row++;

                        // ===== THÔNG TIN NHÂN VIÊN =====
                        worksheet.Cells[row, 1].Value = "Nhân viên:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        // Each information row has a bold label in column 1 and a value merged
                        // over columns 2 to 4.
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        worksheet.Cells[row, 2].Value = User_Item.Real_Name;
                        row++;

                        worksheet.Cells[row, 1].Value = "Số điện thoại:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        worksheet.Cells[row, 2].Value = User_Item.Number_Phone;
                        row++;

                        worksheet.Cells[row, 1].Value = "Loại lương:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        // The sheet shows the same Type_Salary rule as the pay formulas: 1 is
                        // monthly, and any other value is hourly.
                        worksheet.Cells[row, 2].Value = User_Item.Type_Salary == 1 ? "Lương Tháng" : "Lương Giờ";
                        row++;

                        worksheet.Cells[row, 1].Value = "Mức lương:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        worksheet.Cells[row, 2].Value = User_Item.Salary;
                        // The number format keeps the value numeric in Excel and shows it with
                        // thousands separators and a đ suffix.
                        worksheet.Cells[row, 2].Style.Numberformat.Format = "#,##0 \"đ\"";
                        row++;

                        worksheet.Cells[row, 1].Value = "Từ ngày:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        worksheet.Cells[row, 2].Value = Start_Filter_Date.ToString("dd/MM/yyyy");
                        row++;

                        worksheet.Cells[row, 1].Value = "Đến ngày:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 2, row, 4].Merge = true;
                        worksheet.Cells[row, 2].Value = End_Filter_Date.ToString("dd/MM/yyyy");
                        row++;

                        row++; // Dòng trống

                        // ===== HEADER BẢNG CA LÀM VIỆC =====
                        string[] headers = { "STT", "Ngày", "Giờ Vào", "Giờ Ra", "Đi Muộn (phút)",
                                            "Làm Thêm (phút)", "Tổng Giờ (phút)", "Lương Ca (đ)", "Ghi Chú" };

                        // The header count, nine, also bounds the row borders, the merges and the
                        // auto-fit loop below.
                        int headerRow = row;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            var cell = worksheet.Cells[headerRow, i + 1];
                            cell.Value = headers[i];
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                            cell.Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
                            cell.Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        }
                        row++;

                        // ===== DATA CA LÀM =====
                        int cnt = 1;
                        // The rows come from the list as last loaded, which is not necessarily the
                        // Start_Filter_Date to End_Filter_Date range named in the file.
                        if (List_User_Check_Times != null && List_User_Check_Times.Count > 0)
                        {
                            // The rows are sorted by creation date here, because the list loaded
                            // by WindowLoaded is unsorted.
                            foreach (var item in List_User_Check_Times.OrderBy(x => x.Created_Date))
                            {
                                int col = 1;

                                // STT
                                worksheet.Cells[row, col++].Value = cnt++;

                                // Ngày
                                worksheet.Cells[row, col].Value = item.Created_Date?.ToString("dd/MM/yyyy");
                                // Each col++ sits on the last use of a column, so the values and
                                // styles of one cell share the same index.
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Center;

                                // Giờ vào
                                worksheet.Cells[row, col].Value = item.Start_Time?.ToString("HH:mm");
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Center;

                                // Giờ ra
                                worksheet.Cells[row, col].Value =
                                    item.End_Time?.ToString("HH:mm") ?? "Chưa kết thúc";
                                // A null End_Time marks an open shift and prints a text label in
                                // place of a time.
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Center;

                                // Đi muộn
                                worksheet.Cells[row, col].Value = item.Minus_Time ?? 0;
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Right;

                                // Làm thêm
                                var plusTime = item.Plus_Time ?? 0;
                                // Overtime is kept in a variable because it drives both the cell
                                // color and the note text.
                                worksheet.Cells[row, col].Value = plusTime;
                                worksheet.Cells[row, col].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Right;

                                // Positive overtime is shown green and early leaving red, while
                                // zero keeps the default color.
                                if (plusTime > 0)
                                    worksheet.Cells[row, col].Style.Font.Color.SetColor(Color.Green);
                                else if (plusTime < 0)
                                    worksheet.Cells[row, col].Style.Font.Color.SetColor(Color.Red);
                                // The increment is separate here because this column has
                                // conditional styling after its value is set.
                                col++;

                                // Tổng giờ
                                worksheet.Cells[row, col].Value = item.Total_Time ?? 0;
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Right;

                                // Lương ca
                                worksheet.Cells[row, col].Value = item.Salary_Day ?? 0;
                                worksheet.Cells[row, col].Style.Numberformat.Format = "#,##0 \"đ\"";
                                worksheet.Cells[row, col++].Style.HorizontalAlignment =
                                    ExcelHorizontalAlignment.Right;

                                // Ghi chú
                                string note = "";
                                // An open shift takes precedence in the note over any overtime
                                // value.
                                if (item.End_Time == null)
                                {
                                    note = "⚠️ Ca chưa kết thúc";
                                    worksheet.Cells[row, col].Style.Font.Color.SetColor(Color.Orange);
                                }
                                else if (plusTime > 0)
                                {
                                    note = $"✓ Làm thêm {plusTime} phút";
                                }
                                else if (plusTime < 0)
                                {
                                    note = $"✗ Về sớm {Math.Abs(plusTime)} phút";
                                }
                                worksheet.Cells[row, col].Value = note;

                                // Border cho cả dòng
                                for (int c = 1; c <= headers.Length; c++)
                                {
                                    // Each cell gets its own thin border, so a row has inner
                                    // dividers as well as an outline.
                                    worksheet.Cells[row, c].Style.Border.BorderAround(
                                        OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                                }

                                row++;
                            }
                        }
                        else
                        {
                            // An empty list produces a single merged italic row instead of the
                            // table body.
                            worksheet.Cells[row, 1, row, headers.Length].Merge = true;
                            worksheet.Cells[row, 1].Value = "Không có dữ liệu chấm công trong khoảng thời gian này";
                            worksheet.Cells[row, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            worksheet.Cells[row, 1].Style.Font.Italic = true;
                            row++;
                        }

                        row++; // Dòng trống

                        // ===== TỔNG KẾT =====
                        int summaryRow = row;

                        // Tiêu đề tổng kết
                        worksheet.Cells[summaryRow, 1, summaryRow, headers.Length].Merge = true;
                        // The summary reads the view model's Total_* properties rather than
                        // summing the exported rows, so it shows the last totals computed by load
                        // or filter.
                        worksheet.Cells[summaryRow, 1].Value = "TỔNG KẾT";
                        worksheet.Cells[summaryRow, 1].Style.Font.Size = 13;
                        worksheet.Cells[summaryRow, 1].Style.Font.Bold = true;
                        worksheet.Cells[summaryRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        worksheet.Cells[summaryRow, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[summaryRow, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGray);
                        row++;

                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "Tổng thời gian làm việc:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3, row, 4].Merge = true;
                        // Minutes are also shown as hours to two decimals, so 450 shows as 7.50. A
                        // null total leaves both numbers blank.
                        worksheet.Cells[row, 3].Value = $"{Total_Time} phút ({Total_Time / 60.0:F2} giờ)";
                        row++;

                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "Tổng đi muộn:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3, row, 4].Merge = true;
                        worksheet.Cells[row, 3].Value = $"{Total_Late_Time} phút";
                        worksheet.Cells[row, 3].Style.Font.Color.SetColor(Color.Red);
                        row++;

                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "Tổng làm thêm/về sớm:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3, row, 4].Merge = true;
                        worksheet.Cells[row, 3].Value = $"{Total_Excess_Time} phút";
                        // The summed overtime can be negative when early leaving outweighs
                        // overtime, and it is colored by sign like the rows.
                        if (Total_Excess_Time > 0)
                            worksheet.Cells[row, 3].Style.Font.Color.SetColor(Color.Green);
                        else if (Total_Excess_Time < 0)
                            worksheet.Cells[row, 3].Style.Font.Color.SetColor(Color.Red);
                        row++;

                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "Tổng phạt:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3, row, 4].Merge = true;
                        // A null money total is written as 0, so the cell stays numeric for the
                        // number format.
                        worksheet.Cells[row, 3].Value = Total_Error_Money ?? 0;
                        worksheet.Cells[row, 3].Style.Numberformat.Format = "#,##0 \"đ\"";
                        worksheet.Cells[row, 3].Style.Font.Color.SetColor(Color.Red);
                        row++;

                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "Tổng thưởng:";
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 3, row, 4].Merge = true;
                        worksheet.Cells[row, 3].Value = Total_Bonus_Money ?? 0;
                        worksheet.Cells[row, 3].Style.Numberformat.Format = "#,##0 \"đ\"";
                        worksheet.Cells[row, 3].Style.Font.Color.SetColor(Color.Green);
                        row++;

                        row++; // Dòng trống nhỏ trước tổng lương

                        // Tổng lương thực nhận - highlight to và nổi bật
                        worksheet.Cells[row, 1, row, 2].Merge = true;
                        worksheet.Cells[row, 1].Value = "LƯƠNG THỰC NHẬN:";
                        worksheet.Cells[row, 1].Style.Font.Size = 14;
                        worksheet.Cells[row, 1].Style.Font.Bold = true;
                        worksheet.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.Yellow);

                        // The final pay is merged over columns 3 to 5, one wider than the other
                        // summary values.
                        worksheet.Cells[row, 3, row, 5].Merge = true;
                        worksheet.Cells[row, 3].Value = Total_Excess_Money ?? 0;
                        worksheet.Cells[row, 3].Style.Font.Size = 14;
                        worksheet.Cells[row, 3].Style.Font.Bold = true;
                        worksheet.Cells[row, 3].Style.Numberformat.Format = "#,##0 \"đ\"";
                        worksheet.Cells[row, 3].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        worksheet.Cells[row, 3].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                        worksheet.Cells[row, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

                        // Auto-fit columns
                        for (int i = 1; i <= headers.Length; i++)
                        {
                            // AutoFit is followed by a minimum width of 12 so that narrow columns
                            // stay readable.
                            worksheet.Column(i).AutoFit();
                            if (worksheet.Column(i).Width < 12)
                            {
                                worksheet.Column(i).Width = 12;
                            }
                        }

                        // Lưu file
                        byte[] Bin = package.GetAsByteArray();
                        // WriteAllBytes replaces any existing file at the chosen path.
                        File.WriteAllBytes(filePath, Bin);

                        MessageBox.Show(
                            $"✅ Xuất Excel thành công!\n\nĐường dẫn: {filePath}",
                            "Thành công",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                        // The saved path is passed to Process.Start after the success message is
                        // closed.
                        Process.Start(filePath);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a file locked by another program, is shown here, and
                    // nothing is opened.
                    MessageBox.Show(
                        $"❌ Lỗi xuất Excel:\n{ex.Message}",
                        "Lỗi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            });
        }
    }
}
