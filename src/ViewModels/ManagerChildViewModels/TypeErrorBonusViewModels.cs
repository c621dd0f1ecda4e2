/*
 * Backs a screen that lists Error_Users rows split into two types and lets the user add, edit and
 * delete them. Loading builds the type list and wraps every row in a Cus_Error_Bonus that carries
 * a per-type sequence label and a color. Selecting a wrapped row copies its values into the input
 * properties that the add and edit commands read. Each command pairs a check that returns whether
 * it may run with an action that writes through the shared DataProvider context, saves, updates
 * the shown list where needed and clears the inputs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using Lorrovan.Models;

namespace Lorrovan.ViewModels.ManagerChildViewModels
{
    class TypeErrorBonusViewModels : BaseViewModels
    {
        public ICommand WindowLoaded { get; set; }
        #region Db_Data

        /// <summary>
        /// Rebuilt with two entries, Id 1 and Id 2, each time the window loads.
        /// </summary>
        private ObservableCollection<Type_Error_Bonus> _List_Type_Error_Or_Bonus;

        public ObservableCollection<Type_Error_Bonus> List_Type_Error_Or_Bonus
        {
            get { return _List_Type_Error_Or_Bonus; }
            set { _List_Type_Error_Or_Bonus = value; OnPropertyChanged("List_Type_Error_Or_Bonus"); }
        }

        private ObservableCollection<Cus_Error_Bonus> _List_Cus_Error_Bonus;

        public ObservableCollection<Cus_Error_Bonus> List_Cust_Error_Bonus
        {
            get { return _List_Cus_Error_Bonus; }
            set { _List_Cus_Error_Bonus = value; OnPropertyChanged("List_Cust_Error_Bonus"); }
        }
        #endregion
        #region Value Get_Set
        private Type_Error_Bonus _Selected_Type_Error_Bonus_Item;
        public Type_Error_Bonus Selected_Type_Error_Bonus_Item
        {
            get
            {
                return _Selected_Type_Error_Bonus_Item;
            }
            set
            {
                _Selected_Type_Error_Bonus_Item = value;
                OnPropertyChanged("Selected_Type_Error_Bonus_Item");
            }
        }


        private string _Error_Name;
        public string Error_Name
        {
            get => _Error_Name;
            set
            {
                _Error_Name = value;
                OnPropertyChanged("Error_Name");
            }
        }

        private string _Error_Note;
        public string Error_Note
        {
            get => _Error_Note;
            set
            {
                _Error_Note = value;
                OnPropertyChanged("Error_Note");
            }
        }


        private int? _Error_Price;

        public int? Error_Price
        {
            get => _Error_Price;
            set
            {
                _Error_Price = value;
                OnPropertyChanged("Error_Price");
            }
        }


        private Cus_Error_Bonus _Selected_Error_Item;

        public Cus_Error_Bonus Selected_Error_Item
        {
            get
            {
                return _Selected_Error_Item;
            }
            set
            {
                _Selected_Error_Item = value;
                OnPropertyChanged("Selected_Error_Item");
                // Clearing the selection leaves the inputs as they are; ResetAllInput clears them
                // separately.
                if (Selected_Error_Item != null)
                {
                    Error_Price = Selected_Error_Item.Error_User.Error_Price.Value;
                    Error_Name = Selected_Error_Item.Error_User.Error_Name;
                    Error_Note = Selected_Error_Item.Error_User.Error_Note;
                    // The matching type is looked up by Id in the two-entry list, so the type
                    // choice follows the selected row.
                    Selected_Type_Error_Bonus_Item = List_Type_Error_Or_Bonus.Where(c => (c.Id == Selected_Error_Item.Type)).SingleOrDefault();
                }
            }
        }
        #endregion
        public ICommand Add_Error_Command { get; set; }
        public ICommand Edit_Error_Command { get; set; }

        public ICommand Delete_Error_Command { get; set; }

        public TypeErrorBonusViewModels()
        {
            // The load command can always run.
            WindowLoaded = new RelayCommand<object>((p) => 
            {
                return true;
                
            }, (p) =>
            {
                // Loading clears the inputs and replaces both lists, so the screen reflects the
                // database each time it loads.
                ResetAllInput();               
                List_Type_Error_Or_Bonus = new ObservableCollection<Type_Error_Bonus>();
                // Only the vi-VN culture gets the first pair of labels and every other culture
                // gets the second pair, while the Ids stay 1 and 2 either way.
                if (System.Threading.Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN")
                {
                    List_Type_Error_Or_Bonus.Add(new Type_Error_Bonus() { Id = 1, Type_Name = "Phạt" });
                    List_Type_Error_Or_Bonus.Add(new Type_Error_Bonus() { Id = 2, Type_Name = "Thưởng" });
                }
                else
                {
                    List_Type_Error_Or_Bonus.Add(new Type_Error_Bonus() { Id = 1, Type_Name = "벌금" });
                    List_Type_Error_Or_Bonus.Add(new Type_Error_Bonus() { Id = 2, Type_Name = "상금" });
                }



                ObservableCollection<Error_Users> Error_Users_From_DB = new ObservableCollection<Error_Users>(DataProvider.Ins.Data.Error_Users);
                List_Cust_Error_Bonus = new ObservableCollection<Cus_Error_Bonus>();

                // Separate counters number each type in load order. For example, rows of type 1,
                // 2, 1 get the labels 1-1, 2-1, 1-2.
                int count_penated = 0;
                int count_Bonus = 0;
                foreach (var item in Error_Users_From_DB)
                {
                    Cus_Error_Bonus cus_Error_Bonus = new Cus_Error_Bonus();
                    // Any Type other than 1 falls into the second group, shown in green and with
                    // Type 2.
                    if (item.Type == 1)
                    {
                        count_penated += 1;
                        cus_Error_Bonus.Stt = "1" + "-" + ( count_penated);
                        cus_Error_Bonus.Error_User = item;
                        cus_Error_Bonus.Color = System.Windows.Media.Colors.Red;
                        cus_Error_Bonus.Type = 1;

                    }
                    else
                    {
                        count_Bonus += 1;
                        cus_Error_Bonus.Stt = "2" + "-" + (count_Bonus);
                        cus_Error_Bonus.Error_User = item;
                        cus_Error_Bonus.Color = System.Windows.Media.Colors.Green;
                        cus_Error_Bonus.Type = 2;
                    }
                    List_Cust_Error_Bonus.Add(cus_Error_Bonus);
                }

                List_Cust_Error_Bonus.OrderByDescending(c => c.Type);

            });

            Add_Error_Command = new RelayCommand<object>((p) =>
            {
                // A null price compares false with "<= 0", so a missing price is checked
                // separately.
                if (String.IsNullOrEmpty(Error_Name) || Error_Price == null || Error_Price <= 0 || Selected_Type_Error_Bonus_Item == null)
                {
                    return false;
                }

                // Adding is blocked while any stored row has the same name. This check queries the
                // database each time it runs.
                var error_Users = DataProvider.Ins.Data.Error_Users.Where(c => c.Error_Name == Error_Name).SingleOrDefault();
                if (error_Users != null)
                {
                    return false;
                }

                return true;
            }, (p) =>
            {
                // Created_Date comes from PreciseClockService, and the type Id is narrowed to byte
                // for the Type column.
                Error_Users New_Error = new Error_Users() { Error_Name = Error_Name, Error_Price = Error_Price, Error_Note = Error_Note, Type = (byte)Selected_Type_Error_Bonus_Item.Id, Created_Date = PreciseClockService.Instance.CurrentTime.DateTime };
                DataProvider.Ins.Data.Error_Users.Add(New_Error);
                DataProvider.Ins.Data.SaveChanges();

                Cus_Error_Bonus cus_ErrorUsers = new Cus_Error_Bonus() { Error_User = New_Error };
                Cus_Error_Bonus cus_Error_Bonus;
                // The new label continues the count for that type. For example, with three type-2
                // rows shown, the new one becomes 2-4, and the row is appended at the end.
                cus_ErrorUsers.Stt = Selected_Type_Error_Bonus_Item.Id + "-" + (List_Cust_Error_Bonus.Where(c => c.Type == Selected_Type_Error_Bonus_Item.Id).Count() + 1).ToString();
                cus_ErrorUsers.Type = (byte)Selected_Type_Error_Bonus_Item.Id;
                cus_Error_Bonus = cus_ErrorUsers;
                List_Cust_Error_Bonus.Add(cus_Error_Bonus);
                ResetAllInput();
            });

            Edit_Error_Command = new RelayCommand<object>((p) =>
            {
                // Edit also needs a row selected in the list, because the action updates that
                // row's database entry.
                if (String.IsNullOrEmpty(Error_Name) || Error_Price == null || Error_Price <= 0 || Selected_Error_Item == null || Selected_Type_Error_Bonus_Item == null)
                {
                    return false;
                }
                int editing_Id = Selected_Error_Item.Error_User.Id;
                // The row being edited is excluded, so saving it under its own unchanged name is
                // still allowed.
                var error_Users = DataProvider.Ins.Data.Error_Users.Where(c => c.Error_Name == Error_Name && c.Id != editing_Id).SingleOrDefault();
                if (error_Users != null)
                {
                    return false;
                }

                return true;
            }, (p) =>
            {
                // The row is fetched by Id from the same context the list was loaded from, so the
                // changes land on the tracked entity that SaveChanges writes.
                var error_Users = DataProvider.Ins.Data.Error_Users.Where(c => c.Id == Selected_Error_Item.Error_User.Id).SingleOrDefault();
                error_Users.Error_Name = Error_Name;
                error_Users.Error_Price = Error_Price;
                error_Users.Error_Note = Error_Note;
                error_Users.Type = (byte)Selected_Type_Error_Bonus_Item.Id;
                DataProvider.Ins.Data.SaveChanges();
                ResetAllInput();
            });

            Delete_Error_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Error_Item == null)
                {
                    return false;
                }              

                return true;
            }, (p) =>
            {
                // The database row is removed and saved before the wrapper leaves the list.
                var error_Users = DataProvider.Ins.Data.Error_Users.Where(c => c.Id == Selected_Error_Item.Error_User.Id).SingleOrDefault();
                DataProvider.Ins.Data.Error_Users.Remove(error_Users);
                DataProvider.Ins.Data.SaveChanges();
                // The wrapper is removed before ResetAllInput clears Selected_Error_Item, because
                // the removal uses that reference.
                List_Cust_Error_Bonus.Remove(Selected_Error_Item);
                ResetAllInput();
            });
        }

        /// <summary>
        /// Clears every input and both selections. The selection is cleared last, and its setter
        /// copies nothing for null, so the inputs stay empty.
        /// </summary>
        public void ResetAllInput()
        {
            Error_Name = null;
            Error_Price = null;
            Error_Note = null;
            Selected_Type_Error_Bonus_Item = null;
            Selected_Error_Item = null;          
        }
    }
}
