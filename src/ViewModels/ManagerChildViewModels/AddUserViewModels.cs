/*
 * Drives a user-management screen. WindowLoaded fills the salary-type, role and user lists.
 * Choosing a user copies its fields into the bindable form properties. The add, edit and delete
 * commands check those properties in CanExecute, write through the DataProvider.Ins.Data context,
 * call SaveChanges and then clear the form with ResetAllInput. Two fingerprint commands call
 * ZKFingerManager to enroll or remove a template on the selected row's User, reporting through a
 * progress dialog and message boxes. WindowLoaded must run before any selection, because the
 * Selected_User_Item setter looks items up in List_Role and List_Salary_Type.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using System.Collections.ObjectModel;

namespace Lorrovan.ViewModels.ManagerChildViewModels

{
    class AddUserViewModels : BaseViewModels
    {
        public ICommand Update_Get_Finger_Printer { get; set; }
        public ICommand DeleteFingerprintCommand { get; set; }
        private ObservableCollection<UserRole> _List_Role;
        private ObservableCollection<Type_Salary> _List_Salary_Type;
        private ObservableCollection<User> _List_Users;
        private User _Selected_User_Item;
        private Type_Salary _Selected_Type_Salary_Item;
        private UserRole _Selected_Role_Item;
        /// <summary>
        /// Only Edit_User_Command's CanExecute assigns this, from its command parameter.
        /// ResetAllInput uses it to blank the box, because the password is only read out of the box
        /// and never written back to it.
        /// </summary>
        private PasswordBox _PasswordBox;
        private string _Account;
        private string _Password;
        private string _Real_Name;
        private string _Number_Phone;
        private string _Address;

        private int? _Salary;
        private int? _Non_Working_Day;


        private DateTime _Date_Of_Birth;
        private DateTime _Start_Time;
        private DateTime _End_Time;
        /// <summary>
        /// Captured when the view model is built and used to parse the short date string produced
        /// in the Selected_User_Item setter. The round trip matches as long as the thread culture
        /// has not changed since then.
        /// </summary>
        private System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// Setting a user pushes its stored values into the form properties, so the same fields
        /// serve both for adding and for editing.
        /// </summary>
        public User Selected_User_Item
        {
            get => _Selected_User_Item; set
            {
                _Selected_User_Item = value;
                OnPropertyChanged(nameof(Selected_User_Item));
                // A null selection leaves the form as it was; only ResetAllInput clears it.
                if (Selected_User_Item != null)
                {
                    // SingleOrDefault gives null when no role has this Id, which leaves the role
                    // picker empty.
                    this.Selected_Role_Item = List_Role.Where(c => c.Id == Selected_User_Item.Role).SingleOrDefault();
                    Account = Selected_User_Item.Account;
                    Real_Name = Selected_User_Item.Real_Name;
                    Number_Phone = Selected_User_Item.Number_Phone;
                    Password = Selected_User_Item.Password;
                    // This assumes Date_Of_Birth, Start_Time and End_Time on the stored user all
                    // have values; reading .Value on an empty nullable throws
                    // InvalidOperationException.
                    Date_Of_Birth = Selected_User_Item.Date_Of_Birth.Value;
                    Address = Selected_User_Item.Address;
                    if (Selected_User_Item.Salary != null)
                    {
                        Salary = Selected_User_Item.Salary;
                    }
                    else
                    {
                        Salary = null;
                    }

                    // Keeps only the time of day from the stored value and puts it on the current
                    // clock's date. For example, a stored start of 08:30 becomes 08:30 today. The
                    // date is built by formatting as a short date string and parsing back with
                    // Current_Culture.
                    Start_Time = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), Current_Culture.DateTimeFormat) + Selected_User_Item.Start_Time.Value.TimeOfDay;
                    End_Time = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), Current_Culture.DateTimeFormat) + Selected_User_Item.End_Time.Value.TimeOfDay;
                    if (Selected_User_Item.Non_Working_Day != null)
                    {
                        Non_Working_Day = Selected_User_Item.Non_Working_Day;
                    }
                    else
                    {
                        Non_Working_Day = null;
                    }

                    // Type_Salary holds the Id 1 or 2 from the list built in WindowLoaded; any
                    // other Id leaves the picker at null.
                    if (Selected_User_Item.Type_Salary != null)
                        Selected_Type_Salary_Item = List_Salary_Type.Where(c => c.Id == Selected_User_Item.Type_Salary.Value).SingleOrDefault();
                    else Selected_Type_Salary_Item = null;
                }
            }
        }


        public ObservableCollection<User> List_Users { get => _List_Users; set { _List_Users = value; OnPropertyChanged(nameof(List_Users)); } }
        public Type_Salary Selected_Type_Salary_Item { get => _Selected_Type_Salary_Item; set { _Selected_Type_Salary_Item = value; OnPropertyChanged(nameof(Selected_Type_Salary_Item)); } }
        public UserRole Selected_Role_Item { get => _Selected_Role_Item; set { _Selected_Role_Item = value; OnPropertyChanged(nameof(Selected_Role_Item)); } }
        public string Account { get => _Account; set { _Account = value; OnPropertyChanged(nameof(Account)); } }
        public string Password { get => _Password; set { _Password = value; OnPropertyChanged(nameof(Password)); } }
        public string Real_Name { get => _Real_Name; set { _Real_Name = value; OnPropertyChanged(nameof(Real_Name)); } }
        public string Number_Phone { get => _Number_Phone; set { _Number_Phone = value; OnPropertyChanged(nameof(Number_Phone)); } }
        public string Address { get => _Address; set { _Address = value; OnPropertyChanged(nameof(Address)); } }
        public int? Salary { get => _Salary; set { _Salary = value; OnPropertyChanged(nameof(Salary)); } }

        public int? Non_Working_Day { get => _Non_Working_Day; set { _Non_Working_Day = value; OnPropertyChanged(nameof(Non_Working_Day)); } }

        public DateTime Date_Of_Birth { get => _Date_Of_Birth; set { _Date_Of_Birth = value; OnPropertyChanged(nameof(Date_Of_Birth)); } }
        public DateTime Start_Time { get => _Start_Time; set { _Start_Time = value; OnPropertyChanged(nameof(Start_Time)); } }
        public DateTime End_Time { get => _End_Time; set { _End_Time = value; OnPropertyChanged(nameof(End_Time)); } }
        public ObservableCollection<Type_Salary> List_Salary_Type { get => _List_Salary_Type; set { _List_Salary_Type = value; OnPropertyChanged(nameof(List_Salary_Type)); } }
        public ObservableCollection<UserRole> List_Role { get => _List_Role; set { _List_Role = value; OnPropertyChanged(nameof(List_Role)); } }
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_User_Command { get; set; }
        public ICommand Edit_User_Command { get; set; }
        public ICommand Delete_User_Command { get; set; }

        /// <summary>
        /// Only builds the commands; no data is loaded until WindowLoaded executes.
        /// </summary>
        public AddUserViewModels()
        {
            // Xóa vân tay
            DeleteFingerprintCommand = new RelayCommand<User>(
                (p) =>
                {
                    // Enabled only for users that have a template, which is the exact opposite of
                    // Update_Get_Finger_Printer's check, so at most one of the two is enabled for
                    // a given user.
                    if (p == null)
                        return false;

                    if (p.Fingerprint_Template == null)
                        return false;

                    return true;
                },
                async (p) =>
                {
                    var confirm = System.Windows.Forms.MessageBox.Show(
                        $"Xóa vân tay của nhân viên {p.Real_Name}?",
                        "Xác nhận xóa",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning
                    );

                    if (confirm == DialogResult.Yes)
                    {
                        // The device manager does the removal and returns true on success; on No,
                        // or on failure, the User object is left unchanged.
                        bool success = await ZKFingerManager.Instance.DeleteFingerprintUserAsync(p.Id);

                        if (success)
                        {
                            // Clearing these on the in-memory User flips both CanExecute checks,
                            // so delete becomes disabled and enroll enabled for this row.
                            p.Fingerprint_Template = null;
                            p.Fingerprint_Quality = null;
                            // Raises a change for the whole list so bindings re-read the rows; the
                            // collection itself is not replaced.
                            OnPropertyChanged(nameof(List_Users));

                            System.Windows.Forms.MessageBox.Show(
                                $"✅ Đã xóa vân tay!",
                                "Thành công"
                            );
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show(
                                $"❌ Không thể xóa vân tay!",
                                "Lỗi"
                            );
                        }
                    }
                }
            );

            // Enrolls a fingerprint for the user passed as the parameter, but only when that user
            // has no template yet.
            Update_Get_Finger_Printer = new RelayCommand<User>(
                (p) =>
                {
                    if (p == null)
                        return false;

                    if (p.Fingerprint_Template != null)
                        return false;

                    return true;
                },
                async (p) =>
                {
                    try
                    {
                        int customerId = p.Id;

                        FingerprintProgressDialog progressDialog = null;
                        System.Threading.CancellationTokenSource cts = null;

                        // The dialog window is created inside Dispatcher.Invoke so that it belongs
                        // to the UI thread. The token source is handed to the dialog so that its
                        // cancel action can cancel the enrollment below.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressDialog = new FingerprintProgressDialog();
                            progressDialog.Owner = System.Windows.Application.Current.MainWindow;

                            cts = new System.Threading.CancellationTokenSource();
                            progressDialog.SetCancellationTokenSource(cts);

                            progressDialog.Show();
                        });

                        // Progress<T> captures the synchronization context current when it is
                        // constructed and posts each report there, so UpdateProgress runs on the
                        // thread that started the command.
                        var progress = new Progress<EnrollProgress>(progressInfo =>
                        {
                            progressDialog?.UpdateProgress(progressInfo.Step, progressInfo.Message);
                            System.Diagnostics.Debug.WriteLine($"Progress: Step {progressInfo.Step} - {progressInfo.Message}");
                        });

                        // Passing cts.Token lets a cancel from the dialog end the call with
                        // OperationCanceledException, which is handled by the first catch.
                        var result = await ZKFingerManager.Instance.EnrollFingerprintUserAsync(
                            customerId,
                            progress,
                            cts.Token
                        );

                        // The result is handled inside a second Invoke, so the dialog, the message
                        // boxes and the User fields are all touched on the UI thread.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressDialog?.Complete(result.Success);

                            System.Threading.Thread.Sleep(100);

                            if (result.Success)
                            {
                                System.Windows.Forms.MessageBox.Show(
                                    $"✅ Đăng ký vân tay thành công!\n\n" +
                                    $"Khách hàng: {p.Real_Name}\n" +
                                    $"Chất lượng: {result.Quality}%",
                                    "Thành công",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information
                                );

                                // Storing the template and quality on the row's User makes enroll
                                // disabled and delete enabled for it from now on.
                                p.Fingerprint_Template = result.Template;
                                p.Fingerprint_Quality = result.Quality;
                              

                                OnPropertyChanged(nameof(p));

                                // The null-conditional skips the notification when no global
                                // message queue exists.
                                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Đã đăng ký vân tay cho {p.Real_Name}");
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(
                                    $"❌ Đăng ký vân tay thất bại!\n\n" +
                                    $"Lý do: {result.Message}",
                                    "Lỗi",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error
                                );
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when the dialog's token source is cancelled.
                        // TaskCanceledException derives from OperationCanceledException, so it
                        // lands here too.
                        System.Windows.Forms.MessageBox.Show(
                            $"⏱️ Đã hủy đăng ký vân tay!",
                            "Thông báo"
                        );
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            $"❌ Lỗi: {ex.Message}",
                            "Lỗi"
                        );
                        // The user sees only ex.Message, while the full exception, including its
                        // stack trace, goes to the debug output.
                        System.Diagnostics.Debug.WriteLine($"[ERROR] Enroll failed: {ex}");
                    }
                }
            );
            #region Window EventHander
            // Runs the full setup: clears the form, rebuilds the salary-type list and takes fresh
            // snapshots of roles and users from the context.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                ResetAllInput();
                Date_Of_Birth = PreciseClockService.Instance.CurrentTime.DateTime;
                List_Salary_Type = new ObservableCollection<Type_Salary>();
                String cultureName = Thread.CurrentThread.CurrentCulture.ToString();
                // Exact string match on the culture name. "vi-VN" gets the first pair of labels
                // and every other culture gets the second pair. Ids 1 and 2 are the same in both,
                // so stored Type_Salary values still match.
                if (cultureName == "vi-VN")
                {
                    List_Salary_Type.Add(new Type_Salary { Id = 1, Type_Salary_Name = "Tính lươnng theo tháng" });
                    List_Salary_Type.Add(new Type_Salary { Id = 2, Type_Salary_Name = "Tính lương theo giờ" });
                }
                else
                {
                    List_Salary_Type.Add(new Type_Salary { Id = 1, Type_Salary_Name = "월급 기준" });
                    List_Salary_Type.Add(new Type_Salary { Id = 2, Type_Salary_Name = "시급 기준" });
                }

                // These collections are copies of the context's sets at this moment. Later changes
                // reach them only through the explicit rebuild in delete and the append in add.
                List_Role = new ObservableCollection<UserRole>(DataProvider.Ins.Data.UserRoles);
                List_Users = new ObservableCollection<User>(DataProvider.Ins.Data.Users);
            });
            #endregion  
            #region Delete user Events
            // The PasswordBox parameter is not used; the command depends only on there being a
            // selection.
            Delete_User_Command = new RelayCommand<PasswordBox>((p) =>
            {
                if (Selected_User_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // Users with Role 1 are refused. Clearing the selection also disables this
                    // command until another user is chosen.
                    if (Selected_User_Item.Role == 1)
                    {
                        System.Windows.Forms.MessageBox.Show("Không được xóa tài khoản Giám Đốc");
                        Selected_User_Item = null;
                    }
                    else
                    {
                        // The entity is fetched again from the context by Id before removal.
                        // Afterwards the list is rebuilt from the context, so the deleted row
                        // disappears from the grid.
                        var userDeleted = DataProvider.Ins.Data.Users.Where(c => c.Id == Selected_User_Item.Id).SingleOrDefault();
                        DataProvider.Ins.Data.Users.Remove(userDeleted);
                        DataProvider.Ins.Data.SaveChanges();
                        List_Users = new ObservableCollection<User>(DataProvider.Ins.Data.Users);
                        ResetAllInput();
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Add user Events
            // Each time CanExecute is evaluated, it copies the box's password into Password before
            // validating, so Execute sees the latest typed value.
            Add_User_Command = new RelayCommand<PasswordBox>((p) =>
            {
                if (p == null)
                    return false;
                Password = p.Password.ToString();

                if (Selected_Role_Item == null || String.IsNullOrEmpty(Account) || String.IsNullOrEmpty(Number_Phone) || String.IsNullOrEmpty(Address) || Start_Time == null || End_Time == null || Date_Of_Birth == null || String.IsNullOrEmpty(Password) || String.IsNullOrEmpty(Real_Name))
                    return false;
                // An Account must not already exist. This queries the context on every CanExecute
                // evaluation, and SingleOrDefault throws if more than one stored user shares the
                // name.
                var check_Account = DataProvider.Ins.Data.Users.Where(c => c.Account == Account).SingleOrDefault();
                if (check_Account != null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // A missing salary-type selection is stored as null rather than as an Id.
                    int? Type_Salary_Item;
                    if (Selected_Type_Salary_Item == null)
                        Type_Salary_Item = null;
                    else Type_Salary_Item = Selected_Type_Salary_Item.Id;

                    // New users start with Active 0 and a Created_Date from PreciseClockService.
                    // The role Id is narrowed to byte? to fit the Role column.
                    var user = new User
                    {
                        Account = Account,
                        Password = Password,
                        Real_Name = Real_Name,
                        Date_Of_Birth = Date_Of_Birth,
                        Number_Phone = Number_Phone,
                        Active = 0,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Role = (byte?)Selected_Role_Item.Id,
                        Salary = Salary,
                        Start_Time = Start_Time,
                        End_Time = End_Time,
                        Address = Address,
                        Type_Salary = Type_Salary_Item,
                        Non_Working_Day = Non_Working_Day,
                        
                    };
                    DataProvider.Ins.Data.Users.Add(user);
                    DataProvider.Ins.Data.SaveChanges();
                    // The list is appended to rather than rebuilt, so the grid shows the saved
                    // entity that now carries its Id.
                    List_Users.Add(user);
                    ResetAllInput();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Edit user Events
            // Validates the same fields as add, without the duplicate-account check. It also
            // remembers the box so that ResetAllInput can clear it later.
            Edit_User_Command = new RelayCommand<PasswordBox>((p) =>
            {
                if (p == null)
                    return false;
                this.Password = p.Password.ToString();
                this._PasswordBox = p;
                if (this.Selected_Role_Item == null || String.IsNullOrEmpty(this.Account) || String.IsNullOrEmpty(this.Number_Phone) || String.IsNullOrEmpty(this.Address) || this.Start_Time == null || this.End_Time == null || this.Date_Of_Birth == null || String.IsNullOrEmpty(this.Password) || String.IsNullOrEmpty(this.Real_Name))
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    int? Type_Salary_Item;
                    if (this.Selected_Type_Salary_Item == null)
                        Type_Salary_Item = null;
                    else Type_Salary_Item = this.Selected_Type_Salary_Item.Id;
                    // Updates the tracked entity for the current selection in place. With no user
                    // selected, reading Selected_User_Item.Id throws and the catch below shows the
                    // message.
                    var user = DataProvider.Ins.Data.Users.Where(c => c.Id == Selected_User_Item.Id).SingleOrDefault();
                    user.Account = Account;
                    if (!String.IsNullOrEmpty(Password))
                        user.Password = Password;
                    user.Real_Name = Real_Name;
                    user.Date_Of_Birth = Date_Of_Birth;
                    user.Number_Phone = Number_Phone;
                    // Every edit sets Active back to 0, just as add does.
                    user.Active = 0;
                    user.Role = (byte?)Selected_Role_Item.Id;
                    user.Salary = Salary;
                    user.Non_Working_Day = Non_Working_Day;
                    user.Type_Salary = Type_Salary_Item;
                    user.Start_Time = Start_Time;
                    user.End_Time = End_Time;
                    user.Address = Address;
                    // Only SaveChanges runs here, and List_Users is not rebuilt after an edit.
                    DataProvider.Ins.Data.SaveChanges();
                    ResetAllInput();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            });
            #endregion
        }

        /// <summary>
        /// Returns the form to its blank state after load, add, edit and delete. Date_Of_Birth and
        /// the work times reset to the current clock time instead of null.
        /// </summary>
        public void ResetAllInput()
        {
            // The try/catch covers the case where _PasswordBox is still null because
            // Edit_User_Command's CanExecute has never run, for example on the first WindowLoaded.
            try { _PasswordBox.Password = null; } catch (Exception) { };
            Account = null;
            Password = null;
            Real_Name = null;
            Date_Of_Birth = PreciseClockService.Instance.CurrentTime.DateTime;
            Number_Phone = null;
            Selected_Role_Item = null;
            Selected_Type_Salary_Item = null;
            // The zero offsets leave the value unchanged, so both the start and the end time
            // become the current clock time.
            Start_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddHours(0).AddMinutes(0).AddSeconds(0);
            End_Time = PreciseClockService.Instance.CurrentTime.DateTime.AddHours(0).AddMinutes(0).AddSeconds(0);
            Address = null;
            Salary = null;

        }

    }



}
