/*
 * Edits the time windows of one training card, each with start and end times, a discount value and
 * a set of weekdays. Current_Training_Card must be assigned before WindowLoaded runs, because the
 * title and every list query read it. Each command opens its own BilliardsDatabaseEntities, saves,
 * reloads the card's windows ordered by Updated_Date descending and then calls ResetAfterInput.
 * Seven DayItem entries numbered 2 to 8 are kept in step with IsAllChecked through
 * Day_PropertyChanged, and the _isUpdatingFromAllCheck flag keeps bulk updates from reacting to
 * themselves. Checked days are stored as a comma-separated ascending list of those numbers.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace Lorrovan.ViewModels
{
    internal class AddDetailTimeTrainingCardViewModels : BaseViewModels
    {
        private Training_Cards _Current_Training_Card; 
        private string _Title;
        private ObservableCollection<Training_Card_Times> _List_Training_Card_Times;
        private Training_Card_Times _Selected_Training_Card_Time_Item;
        public ObservableCollection<Lorrovan.ViewModels.SettingChildViewModels.DayItem> _Days;
        private DateTime _Start_Time;
        private DateTime _End_Time;
        private int _Discount_Game;
        /// <summary>
        /// Day_PropertyChanged and LoadCheckedDaysFromDatabase write this field directly, so
        /// changing it there does not run UpdateAllDays.
        /// </summary>
        private bool _isAllChecked;

        public Training_Cards Current_Training_Card
        {
            get => _Current_Training_Card;
            set
            {
                _Current_Training_Card = value;
                OnPropertyChanged(nameof(Current_Training_Card));
            }
        }

        public ObservableCollection<Training_Card_Times> List_Training_Card_Times
        {
            get => _List_Training_Card_Times;
            set
            {
                _List_Training_Card_Times = value;
                OnPropertyChanged(nameof(List_Training_Card_Times));
            }
        }

        public Training_Card_Times Selected_Training_Card_Time_Item
        {
            get => _Selected_Training_Card_Time_Item;
            set
            {
                _Selected_Training_Card_Time_Item = value;
                OnPropertyChanged(nameof(Selected_Training_Card_Time_Item));
                // Setting the selection to null, as ResetAfterInput does, skips this block, so the
                // editable fields are not copied from anything.
                if (_Selected_Training_Card_Time_Item != null)
                {
                    // Any exception while copying the row is shown in a message box instead of
                    // leaving the setter.
                    try
                    {
                        Start_Time = Selected_Training_Card_Time_Item.Start_Time;
                        End_Time = Selected_Training_Card_Time_Item.End_Time;
                        Discount_Game = Selected_Training_Card_Time_Item.Discount_Game;
                        LoadCheckedDaysFromDatabase(Selected_Training_Card_Time_Item.Apply_Days);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Lỗi tải dữ liệu: " + ex.Message,"Lỗi",MessageBoxButton.OK,MessageBoxImage.Error);
                    }
                }
            }
        }

        public string Title { get => _Title; set { _Title = value; OnPropertyChanged("Title"); } }
        public ObservableCollection<Lorrovan.ViewModels.SettingChildViewModels.DayItem> Days
        {
            get => _Days;
            set 
            { 
                _Days = value; 
                OnPropertyChanged("Days"); 
            }
        }
        public int Discount_Game { get => _Discount_Game; set { _Discount_Game = value; OnPropertyChanged("Discount_Game"); } }
        public DateTime Start_Time { get => _Start_Time; set { _Start_Time = value; OnPropertyChanged("Start_Time"); } }
        public DateTime End_Time { get => _End_Time; set { _End_Time = value; OnPropertyChanged("End_Time"); } }
        public bool IsAllChecked
        {
            get { return _isAllChecked; }
            set
            {
                // UpdateAllDays runs only on a real change, so setting true while it is already
                // true leaves the individual day ticks untouched.
                if (_isAllChecked != value)
                {
                    _isAllChecked = value;
                    OnPropertyChanged(nameof(IsAllChecked));
                    UpdateAllDays(value);
                }
            }
        }
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Training_Card_Time { get; set; }
        public ICommand Edit_Training_Card_Time { get; set; }
        public ICommand Delete_Training_Card_Time { get; set; }

        /// <summary>
        /// While true, Day_PropertyChanged ignores IsChecked changes, so loops that set every day
        /// do not feed back into IsAllChecked.
        /// </summary>
        private bool _isUpdatingFromAllCheck = false;
        public AddDetailTimeTrainingCardViewModels()
        {
            // The numbers run 2 to 8 in list order, and these numbers are what Apply_Days stores
            // and LoadCheckedDaysFromDatabase matches against.
            Days = new ObservableCollection<Lorrovan.ViewModels.SettingChildViewModels.DayItem>
            {
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Hai", 2),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Ba", 3),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Tư", 4),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Năm", 5),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Sáu", 6),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Thứ Bảy", 7),
                new Lorrovan.ViewModels.SettingChildViewModels.DayItem("Chủ Nhật", 8)
            };

            // Đăng ký sự kiện cho từng ngày
            foreach (var day in Days)
            {
                // Only the items created here get this handler; a collection later assigned
                // through Days would not be wired to it.
                day.PropertyChanged += Day_PropertyChanged;
            }
            WindowLoaded = new RelayCommand<Object>((p) => {
                return true;

            }, (p) => {
                try
                {
                    // If Current_Training_Card is null this line throws, and the empty catch below
                    // leaves the title and the list unset.
                    Title = "Chi Tiết : " + Current_Training_Card.Name_Card;
                    using (var _context = new BilliardsDatabaseEntities())
                    {
                        // Both times start at midnight of today, taken from the system clock.
                        Start_Time = DateTime.Now.Date;
                        End_Time = DateTime.Now.Date;
                        // The query is read into the collection while the context is still open,
                        // before the using block disposes it.
                        List_Training_Card_Times = new ObservableCollection<Training_Card_Times>(
                            _context.Training_Card_Times
                            .Where(c => c.Card_Id == Current_Training_Card.Id)
                            .OrderByDescending(c => c.Updated_Date));
                    }
                }
                catch (Exception)
                {
                }
            });

            Add_Training_Card_Time = new RelayCommand<Object>((p) => {
                if (Discount_Game.ToString() == null || Discount_Game.ToString().Trim() == "")
                    return false;
                // Adding is allowed only when at least one day is ticked.
                if (IsNoDayChecked())
                    return false;
                return true;

            }, (p) => {

                try
                {
                    // The window is created only to read its view model. The staff name and id
                    // come from the sale fields when Id_Sale is set and from the login fields
                    // otherwise.
                    LoginWindow loginWindow = new LoginWindow();
                    LoginWindowViewModels viewmodel = loginWindow.DataContext as LoginWindowViewModels;  
                    string staffname = viewmodel.Id_Sale == null
                    ? viewmodel.Name_Login
                    : viewmodel.Name_Sale;

                    int? staffid = viewmodel.Id_Sale == null
                        ? viewmodel.Id_Login
                        : viewmodel.Id_Sale;

                    // For example, ticking the days numbered 2, 4 and 8 gives "2,4,8".
                    string dayscheck = GetSelectedDaysString();

                    using (var _context = new BilliardsDatabaseEntities())
                    {
                        // Emp_Created_Id is stored as 0 when the chosen staff id is null.
                        Training_Card_Times training_Card_Time = new Training_Card_Times
                        {
                            Start_Time = Start_Time,
                            End_Time = End_Time,
                            Discount_Game = Discount_Game,
                            Apply_Days = dayscheck,
                            Emp_Name = staffname,
                            Emp_Created_Id = staffid == null ? 0 : staffid.Value,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Card_Id = Current_Training_Card.Id
                        };
                        _context.Training_Card_Times.Add(training_Card_Time);
                        _context.SaveChanges();

                        // Cập nhật lại ObservableCollection
                        List_Training_Card_Times = new ObservableCollection<Training_Card_Times>(
                            _context.Training_Card_Times
                            .Where(c => c.Card_Id == Current_Training_Card.Id)
                            .OrderByDescending(c => c.Updated_Date));
                        // After a successful save the selection, times, discount and day ticks are
                        // cleared for the next entry.
                        ResetAfterInput();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi lưu dữ liệu: " + ex.Message,"Lỗi",MessageBoxButton.OK,MessageBoxImage.Error);
                }
            });

            Edit_Training_Card_Time = new RelayCommand<Object>((p) => {
                if (Discount_Game.ToString() == null || Discount_Game.ToString().Trim() == "")
                    return false;
                if (IsNoDayChecked())
                    return false;
                if (Selected_Training_Card_Time_Item == null)
                    return false;
                return true;

            }, (p) => {
                try
                {
                    LoginWindow loginWindow = new LoginWindow();
                    LoginWindowViewModels viewmodel = loginWindow.DataContext as LoginWindowViewModels;
                    string staffname = viewmodel.Id_Sale == null
                    ? viewmodel.Name_Login
                    : viewmodel.Name_Sale;

                    int? staffid = viewmodel.Id_Sale == null
                        ? viewmodel.Id_Login
                        : viewmodel.Id_Sale;

                    string dayscheck = GetSelectedDaysString();
                    using (var _context = new BilliardsDatabaseEntities())
                    {
                        // If no row matches, nothing is changed, but SaveChanges still runs and
                        // the list is still reloaded and the inputs reset.
                        var training_Card_Time = _context.Training_Card_Times.Where(c => c.Id == Selected_Training_Card_Time_Item.Id).FirstOrDefault();
                        if (training_Card_Time != null)
                        {
                            training_Card_Time.Start_Time = Start_Time;
                            training_Card_Time.End_Time = End_Time;
                            training_Card_Time.Discount_Game = Discount_Game;
                            training_Card_Time.Apply_Days = dayscheck;
                            // Updated_Date is refreshed and the current staff overwrites
                            // Emp_Created_Id and Emp_Name, so the edited row moves to the top of
                            // the reloaded list.
                            training_Card_Time.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                            training_Card_Time.Emp_Created_Id = staffid == null ? 0 : staffid.Value;
                            training_Card_Time.Emp_Name = staffname;
                        }
                        _context.SaveChanges();

                        // Cập nhật lại ObservableCollection
                        List_Training_Card_Times = new ObservableCollection<Training_Card_Times>(
                            _context.Training_Card_Times
                            .Where(c => c.Card_Id == Current_Training_Card.Id)
                            .OrderByDescending(c => c.Updated_Date));

                        ResetAfterInput();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi lưu dữ liệu: " + ex.Message,"Lỗi",MessageBoxButton.OK,MessageBoxImage.Error);
                }
            });

            // Delete works on the row passed as the command parameter, not on
            // Selected_Training_Card_Time_Item, and can always execute. Any exception in the
            // handler ends in the empty catch and leaves the list as it was.
            Delete_Training_Card_Time = new RelayCommand<Training_Card_Times>((p) => true, (p) => {
                try
                {
                    using (var _context = new BilliardsDatabaseEntities())
                    {
                        var training_Card_Time = _context.Training_Card_Times.Where(c => c.Id == p.Id).FirstOrDefault();
                        _context.Training_Card_Times.Remove(training_Card_Time);
                        _context.SaveChanges();
                        // Cập nhật lại ObservableCollection
                        List_Training_Card_Times = new ObservableCollection<Training_Card_Times>(
                            _context.Training_Card_Times
                            .Where(c => c.Card_Id == Current_Training_Card.Id)
                            .OrderByDescending(c => c.Updated_Date));
                        ResetAfterInput();
                    }
                }
                catch (Exception)
                {
                }
            });      
        }

        // Xử lý khi check/uncheck "Tất cả"
        private void UpdateAllDays(bool value)
        {
            // Without the flag, ticking all days would go wrong. After the first day is ticked
            // while the other six are still clear, Day_PropertyChanged would see _isAllChecked
            // true but not every day ticked, and would clear IsAllChecked again.
            _isUpdatingFromAllCheck = true;   // Bắt đầu cập nhật từ All
            foreach (var day in Days)
                day.IsChecked = value;
            _isUpdatingFromAllCheck = false;  // Kết thúc
        }

        /// <summary>
        /// Both the add and the edit command use this to refuse execution when no day is ticked.
        /// </summary>
        private bool IsNoDayChecked()
        {
            return !Days.Any(d => d.IsChecked);
        }
        /// <summary>
        /// The handler can only clear IsAllChecked. Ticking all seven days by hand leaves it false.
        /// </summary>
        private void Day_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Lorrovan.ViewModels.SettingChildViewModels.DayItem.IsChecked))
            {
                // Nếu đang cập nhật từ "Tất cả" thì không xử lý gì thêm
                if (_isUpdatingFromAllCheck)
                    return;

                // Nếu All đang check mà có ngày bị uncheck thì bỏ check All
                if (_isAllChecked && !Days.All(d => d.IsChecked))
                {
                    // The field is written directly rather than through IsAllChecked, because the
                    // setter would call UpdateAllDays(false) and untick every day.
                    _isAllChecked = false;
                    OnPropertyChanged(nameof(IsAllChecked));
                }
            }
        }
        /// <summary>
        /// The numbers come out in ascending order whatever order the days were ticked in, and no
        /// ticks gives an empty string.
        /// </summary>
        public string GetSelectedDaysString()
        {
            var selectedDays = Days
                .Where(d => d.IsChecked)
                .Select(d => d.DayNumber)
                .OrderBy(n => n);

            return string.Join(",", selectedDays);
        }

        public void ResetAfterInput()
        {
            // Reset các ngày
            Start_Time = DateTime.Today;
            End_Time = DateTime.Today;
            // Clearing the selection here does not copy anything back, so the resets around it
            // stay in effect.
            Selected_Training_Card_Time_Item = null;
            Discount_Game = 0;

            // Reset các ngày và cờ "Tất cả" mà không gây vòng lặp
            _isUpdatingFromAllCheck = true; // Chặn sự kiện lặp lại
            foreach (var day in Days)
            {
                day.IsChecked = false;
            }
            _isUpdatingFromAllCheck = false;

            // This runs UpdateAllDays only if IsAllChecked was true, and that pass unticks days
            // that are already clear.
            IsAllChecked = false;
        }
        /// <summary>
        /// Parses a stored list such as "2,4,8" and ticks those days. Spaces around numbers are
        /// trimmed and empty entries dropped, so "2,,4" ticks 2 and 4. One non-number token makes
        /// the whole list empty, and numbers outside 2 to 8 match no day.
        /// </summary>
        public void LoadCheckedDaysFromDatabase(string savedDaysString)
        {
            List<int> savedDays;

            if (string.IsNullOrWhiteSpace(savedDaysString))
            {
                // Trường hợp null hoặc rỗng => không tick ngày nào
                savedDays = new List<int>();
            }
            else
            {
                try
                {
                    savedDays = savedDaysString
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.Parse(s.Trim()))
                        .ToList();
                }
                catch
                {
                    // Trường hợp chuỗi lỗi => cũng không tick gì
                    savedDays = new List<int>();
                }
            }

            // Tránh vòng lặp vô hạn khi set IsChecked
            _isUpdatingFromAllCheck = true;
            foreach (var day in Days)
            {
                day.IsChecked = savedDays.Contains(day.DayNumber);
            }
            _isUpdatingFromAllCheck = false;

            // All seven numbers, as in "2,3,4,5,6,7,8", give true. The field is set directly so
            // that UpdateAllDays does not run.
            _isAllChecked = Days.All(d => d.IsChecked);
            OnPropertyChanged(nameof(IsAllChecked));
        }
    }
}
