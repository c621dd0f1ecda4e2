/*
 * View model for recording errors and bonuses against staff users and browsing those records by
 * date. WindowLoaded fills the user list and a colour-coded catalogue built from Error_Users.
 * Picking a catalogue entry copies its values into the editable fields. Add_Error_User_Command
 * then saves a User_Check_Errors row and reloads today's rows. Filter_Error_Command reloads rows
 * for a whole-day range, and Delete_Error_User_Command removes the selected row from both the
 * database and the list. All commands share the DataProvider.Ins.Data context and the selection
 * properties, and the catalogue and user lists stay null until WindowLoaded runs.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Lorrovan.ViewModels.ManagerChildViewModels
{
    class AddErrorBonusViewModels:BaseViewModels
    {
        private ObservableCollection<User> _List_Users;
        private ObservableCollection<Cus_Error_Bonus> _List_Cus_Error_Bonus;
        private Cus_Error_Bonus _Selected_Error_Item;
        private User _Selected_User_Item;
        /// <summary>
        /// The record selected in List_Users_Check_Errors, which is the only input to the delete
        /// command.
        /// </summary>
        private User_Check_Errors _Selected_Item;
        private string _Error_Note;
        private int? _Error_Price;
        private DateTime _Start_Filter_Error_Date;
        private DateTime _End_Filter_Error_Date;
        private ObservableCollection<User_Check_Errors> _List_Users_Check_Errors;


        public ObservableCollection<User> List_Users
        {
            get => _List_Users;
            set
            {
                _List_Users = value;
                OnPropertyChanged("List_Users");
            }
        }

        public User_Check_Errors Selected_Item
        {
            get => _Selected_Item;
            set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");
            }
        }

        public DateTime Start_Filter_Error_Date
        {
            get => _Start_Filter_Error_Date;
            set
            {
                _Start_Filter_Error_Date = value;
                OnPropertyChanged("Start_Filter_Error_Date");
            }
        }
        public DateTime End_Filter_Error_Date
        {
            get => _End_Filter_Error_Date;
            set
            {
                _End_Filter_Error_Date = value;
                OnPropertyChanged("End_Filter_Error_Date");
            }
        }
        /// <summary>
        /// Private and raises no change notification, so binding updates never see it; it is set
        /// only from the selected catalogue entry.
        /// </summary>
        string Error_Name { get; set; }
        public int? Error_Price { get => _Error_Price; set { _Error_Price = value; OnPropertyChanged("Error_Price"); } }
        public string Error_Note { get => _Error_Note; set { _Error_Note = value; OnPropertyChanged("Error_Note"); } }
        public ObservableCollection<User_Check_Errors> List_Users_Check_Errors
        {
            get => _List_Users_Check_Errors;
            set
            {
                _List_Users_Check_Errors = value;
                OnPropertyChanged("List_Users_Check_Errors");
            }
        }
        public ObservableCollection<Cus_Error_Bonus> List_Cust_Error_Bonus
        {
            get => _List_Cus_Error_Bonus;
            set
            {
                _List_Cus_Error_Bonus = value;
                OnPropertyChanged("List_Cust_Error_Bonus");
            }
        }

        public Cus_Error_Bonus Selected_Error_Item
        {
            get => _Selected_Error_Item;
            set
            {
                _Selected_Error_Item = value;
                OnPropertyChanged("Selected_Error_Item");
                // Clearing the selection to null skips the copy, so the editable fields keep
                // whatever values they held.
                if (Selected_Error_Item != null)
                {
                    // When the catalogue row has no price, Error_Price is left null.
                    Error_Price = Selected_Error_Item.Error_User.Error_Price;
                    Error_Name = Selected_Error_Item.Error_User.Error_Name;
                    Error_Note = Selected_Error_Item.Error_User.Error_Note;
                }
            }
        }

        public User Selected_User_Item
        {
            get => _Selected_User_Item;
            set
            {
                _Selected_User_Item = value;
                OnPropertyChanged("Selected_User_Item");
            }
        }

        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Error_User_Command { get; set; }
        public ICommand Filter_Error_Command { get; set; }
        public ICommand Delete_Error_User_Command { get; set; }
        public AddErrorBonusViewModels()
        {
            // The filter dates start at the current time with its time of day, and no records are
            // loaded here.
            WindowLoaded = new RelayCommand<object>((p => { return true; }), (p =>
            {
                Start_Filter_Error_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                End_Filter_Error_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                List_Users = new ObservableCollection<User>(DataProvider.Ins.Data.Users);
                List_Cust_Error_Bonus = new ObservableCollection<Cus_Error_Bonus>();
                var List_errors = new ObservableCollection<Error_Users>(DataProvider.Ins.Data.Error_Users);
                int Error_Count = 0;
                int Bonus_Count = 0;
                foreach (Error_Users item in List_errors)
                {
                    Cus_Error_Bonus cus = new Cus_Error_Bonus();
                    // Any Type other than 1 is shown as a green type-2 bonus. Each kind is
                    // numbered separately, so types 1, 2, 1 get Stt values 1-1, 2-1 and 1-2.
                    if (item.Type == 1)
                    {
                        Error_Count++;
                        cus.Stt = "1-" + Error_Count;
                        cus.Error_User = item;
                        cus.Color = System.Windows.Media.Colors.Red;
                        cus.Type = 1;

                    }
                    else
                    {
                        Bonus_Count++;
                        cus.Stt = "2-" + Bonus_Count;
                        cus.Error_User = item;
                        cus.Color = System.Windows.Media.Colors.Green;
                        cus.Type = 2;
                    }
                    List_Cust_Error_Bonus.Add(cus);
                }
                // The descending sort puts bonuses (2) before errors (1). OrderByDescending is
                // stable, so the order above becomes 2-1, 1-1, 1-2.
                List_Cust_Error_Bonus = new ObservableCollection<Cus_Error_Bonus>(List_Cust_Error_Bonus.OrderByDescending((Cus_Error_Bonus c) => c.Type));
            }));
            // A null Error_Price passes this check, because a lifted comparison with null is
            // false.
            Add_Error_User_Command = new RelayCommand<object>((p => { if (Selected_User_Item == null || Selected_Error_Item == null || Error_Price < 0) return false; else return true; }), (p =>
             {
                 // The manager is found by taking Id_Login from the view model of a newly created
                 // LoginWindow and looking up the user with that Id.
                 LoginWindow Login = new LoginWindow();
                 LoginWindowViewModels UserLoginVM = Login.DataContext as LoginWindowViewModels;
                 var Admin_login = DataProvider.Ins.Data.Users.Where(c => c.Id == UserLoginVM.Id_Login).SingleOrDefault();
                 int admin_id = Admin_login.Id;
                 string admin_name = Admin_login.Real_Name;
                 // Name and price come from the selected catalogue entry, not from the Error_Price
                 // property; only the note comes from the editable field.
                 User_Check_Errors us = new User_Check_Errors()
                 {
                     Id_Staff = Selected_User_Item.Id,
                     Id_Error = Selected_Error_Item.Error_User.Id,
                     Error_Name = Selected_Error_Item.Error_User.Error_Name,
                     Error_Price = Selected_Error_Item.Error_User.Error_Price,
                     Error_Note = Error_Note,
                     Id_Manager = admin_id,
                     Admin_Name = admin_name,
                     Type = Selected_Error_Item.Type,
                     Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                     Staff_Name = Selected_User_Item.Real_Name
                 };

                 DataProvider.Ins.Data.User_Check_Errors.Add(us);
                 DataProvider.Ins.Data.SaveChanges();
                 // After saving, the filter is reset to today from 00:00:00 to 23:59:59, so the
                 // list shows today's rows, including the new one.
                 Start_Filter_Error_Date = PreciseClockService.Instance.CurrentTime.DateTime.Date.AddHours(00).AddMinutes(00).AddSeconds(00);
                 End_Filter_Error_Date = PreciseClockService.Instance.CurrentTime.DateTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                 List_Users_Check_Errors = new ObservableCollection<User_Check_Errors>(DataProvider.Ins.Data.User_Check_Errors.Where(c => (c.Created_Date >= Start_Filter_Error_Date) && (c.Created_Date <= End_Filter_Error_Date)));
                 // The editable fields are cleared before the selection, because the selection
                 // setter leaves them alone when it is given null.
                 Error_Note = null;
                 Error_Price = null;
                 Selected_Error_Item = null;
                 Selected_User_Item = null;

             }));
            Delete_Error_User_Command = new RelayCommand<object>((p => { if (Selected_Item == null) return false; else return true; }), (p =>
             {
                 // The row is fetched again by Id from the context. If no row matches, nothing is
                 // removed and the selection stays.
                 var Select_Check = DataProvider.Ins.Data.User_Check_Errors.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                 if (Select_Check != null)
                 {
                     DataProvider.Ins.Data.User_Check_Errors.Remove(Select_Check);
                     DataProvider.Ins.Data.SaveChanges();
                     // The row is removed from the visible list by reference after the database
                     // delete succeeds, so the list is not reloaded.
                     List_Users_Check_Errors.Remove(Selected_Item);
                     Selected_Item = null;
                     Selected_Error_Item = null;
                     Selected_User_Item = null;
                 }


             }));
            Filter_Error_Command = new RelayCommand<object>((p => true), (p =>
             {
                 // Both bounds are widened to whole days and compared inclusively. For example, a
                 // start at 14:20 becomes 00:00:00 of that day and an end at 09:00 becomes
                 // 23:59:59. If the start day is later than the end day, the list comes back
                 // empty.
                 var Start_Date = Start_Filter_Error_Date.Date.AddHours(00).AddMinutes(00).AddSeconds(00);
                 var End_Date = End_Filter_Error_Date.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                 List_Users_Check_Errors = new ObservableCollection<User_Check_Errors>(DataProvider.Ins.Data.User_Check_Errors.Where(c => (c.Created_Date >= Start_Date) && (c.Created_Date <= End_Date)));
             }));
        }
    }
}
