/*
 * Edits user roles and the modules each role may open. A role's access is stored as one
 * comma-separated string of module numbers 1 to 8. Selecting a role parses that string into eight
 * integer flags, and Get_Module_Access turns the flags back into a string when a role is added or
 * edited. Every command writes through DataProvider.Ins.Data and then mirrors the change in
 * List_Role by hand. WindowLoaded fills that list, so it must run before Add_Role_Command or
 * Delete_Role_Command touch it.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class AddRoleViewModels : BaseViewModels
    {
        /// <summary>
        /// Each Manager_* flag stands for one module: zero means no access, and any other value
        /// grants it, because Get_Module_Access only tests for nonzero. When filled from a stored
        /// role, a flag holds its own module number, so Manager_Order becomes 3, not 1.
        /// </summary>
        private int _Manager_Product;
        public int Manager_Product
        {
            get { return _Manager_Product; }
            set { _Manager_Product = value; OnPropertyChanged("Manager_Product"); }
        }
        private int _Manager_Menu;
        public int Manager_Menu
        {
            get { return _Manager_Menu; }
            set { _Manager_Menu = value; OnPropertyChanged("Manager_Menu"); }
        }
        private int _Manager_Order;
        public int Manager_Order
        {
            get { return _Manager_Order; }
            set { _Manager_Order = value; OnPropertyChanged("Manager_Order"); }
        }
        private int _Manager_Customer;
        public int Manager_Customer
        {
            get { return _Manager_Customer; }
            set { _Manager_Customer = value; OnPropertyChanged("Manager_Customer"); }
        }
        private int _Manager_Setting;
        public int Manager_Setting
        {
            get { return _Manager_Setting; }
            set { _Manager_Setting = value; OnPropertyChanged("Manager_Setting"); }
        }
        private int _Manager_Sale;
        public int Manager_Sale
        {
            get { return _Manager_Sale; }
            set { _Manager_Sale = value; OnPropertyChanged("Manager_Sale"); }
        }
        private int _Manager_User;
        public int Manager_User
        {
            get { return _Manager_User; }
            set { _Manager_User = value; OnPropertyChanged("Manager_User"); }
        }
        private int _Manager_Delete;
        public int Manager_Delete
        {
            get { return _Manager_Delete; }
            set { _Manager_Delete = value; OnPropertyChanged("Manager_Delete"); }
        }

        private string _Role_Name;
        public string Role_Name
        {
            get { return _Role_Name; }
            set { _Role_Name = value; OnPropertyChanged("Role_Name"); }
        }

        /// <summary>
        /// Choosing a role copies its name and access into the editable fields. Choosing null
        /// changes nothing, so the previous role's values stay in place.
        /// </summary>
        private UserRole _Selected_Role_Item;
        public UserRole Selected_Role_Item
        {
            get { return _Selected_Role_Item; }
            set
            {
                _Selected_Role_Item = value;
                OnPropertyChanged("Selected_Role_Item");
                if (Selected_Role_Item != null)
                {
                    Role_Name = Selected_Role_Item.Role_Name;
                    if (!string.IsNullOrEmpty(Selected_Role_Item.Module_Access))
                    {
                        // A stored value such as "1,3," splits into "1", "3" and a trailing empty
                        // item. The empty item matches no case and is ignored.
                        var Module_Access = Selected_Role_Item.Module_Access.Split(',').ToList();
                        // All flags are cleared first so that any module missing from the string
                        // ends at zero.
                        Manager_Product = 0;
                        Manager_Menu = 0;
                        Manager_Order = 0;
                        Manager_Customer = 0;
                        Manager_Setting = 0;
                        Manager_Sale = 0;
                        Manager_User = 0;
                        Manager_Delete = 0;
                        // Each case sets its own flag and zeroes every higher-numbered flag, so
                        // the result depends on item order. Ascending input "1,3,8," yields
                        // Product 1, Order 3 and Delete 8, with the rest 0. Input "3,1" ends with
                        // only Product set, because case "1" clears Order afterwards.
                        // Get_Module_Access always writes numbers in ascending order, so its own
                        // output round-trips intact.
                        foreach (var item in Module_Access)
                        {
                            switch (item)
                            {
                                case "1":
                                    Manager_Product = 1;
                                    Manager_Menu = 0;
                                    Manager_Order = 0;
                                    Manager_Customer = 0;
                                    Manager_Setting = 0;
                                    Manager_Sale = 0;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                case "2":
                                    Manager_Menu = 2;
                                    Manager_Order = 0;
                                    Manager_Customer = 0;
                                    Manager_Setting = 0;
                                    Manager_Sale = 0;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                case "3":
                                    Manager_Order = 3;
                                    Manager_Customer = 0;
                                    Manager_Setting = 0;
                                    Manager_Sale = 0;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                case "4":
                                    Manager_Customer = 4;
                                    Manager_Setting = 0;
                                    Manager_Sale = 0;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                // Like its neighbours, this case zeroes every field after it,
                                // including Manager_Delete.
                                case "5":
                                    Manager_Setting = 5;
                                    Manager_Sale = 0;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                case "6":
                                    Manager_Sale = 6;
                                    Manager_User = 0;
                                    Manager_Delete = 0;
                                    break;
                                case "7":
                                    Manager_User = 7;
                                    Manager_Delete = 0;
                                    break;
                                // Module 8 is the highest, so this case has nothing after it to
                                // clear.
                                case "8":
                                    Manager_Delete = 8;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        Manager_Product = 0;
                        Manager_Menu = 0;
                        Manager_Order = 0;
                        Manager_Customer = 0;
                        Manager_Setting = 0;
                        Manager_Sale = 0;
                        Manager_User = 0;
                        Manager_Delete = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Stays null until WindowLoaded runs. The add and delete commands then keep it in step
        /// with the database themselves instead of reloading it.
        /// </summary>
        private ObservableCollection<UserRole> _List_Role;
        public ObservableCollection<UserRole> List_Role
        {
            get { return _List_Role; }
            set { _List_Role = value; OnPropertyChanged("List_Role"); }
        }


        //Command
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Role_Command { get; set; }
        public ICommand Edit_Role_Command { get; set; }
        public ICommand Delete_Role_Command { get; set; }
        public AddRoleViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                List_Role = new ObservableCollection<UserRole>(DataProvider.Ins.Data.UserRoles);
            });

            // Enabled only for a non-blank name that no stored role already uses. The duplicate
            // check queries UserRoles each time the command state is evaluated.
            Add_Role_Command = new RelayCommand<object>((p) =>
            {
                if (String.IsNullOrEmpty(Role_Name) || String.IsNullOrWhiteSpace(Role_Name))
                    return false;
                var UserRoleItem = DataProvider.Ins.Data.UserRoles.Where(c => c.Role_Name == Role_Name);
                if (UserRoleItem.Count() > 0)
                    return false;
                return true;
            }, (p) =>
            {
                // New roles get Active = 0, a value rather than null, so Delete_Role_Command will
                // later allow removing them.
                UserRole UserRoleItem = new UserRole()
                {
                    Role_Name = Role_Name,
                    Module_Access = Get_Module_Access(),
                    Active = 0
                };
                DataProvider.Ins.Data.UserRoles.Add(UserRoleItem);
                DataProvider.Ins.Data.SaveChanges();
                List_Role.Add(UserRoleItem);
                // Clearing the name also disables this command until a new name is entered.
                Role_Name = null;

            });

            Edit_Role_Command = new RelayCommand<object>((p) =>
            {
                if (String.IsNullOrEmpty(Role_Name) || String.IsNullOrWhiteSpace(Role_Name) || Selected_Role_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                UserRole UserRoleItem = DataProvider.Ins.Data.UserRoles.Where(c => c.Id == Selected_Role_Item.Id).SingleOrDefault();
                // The role with Id 1 is held fixed: the message says it is default data that
                // cannot be edited, and nothing is saved.
                if(UserRoleItem.Id == 1)
                {
                    MessageBox.Show("Đây là thông tin mặc định. Không được sửa");
                }
                else
                {
                    UserRoleItem.Role_Name = Role_Name;
                    // The access string is rebuilt from the current flags, so any module whose
                    // flag is zero is dropped from the role.
                    UserRoleItem.Module_Access = Get_Module_Access();
                    DataProvider.Ins.Data.SaveChanges();
                    Role_Name = null;
                }    
                
            });

            Delete_Role_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Role_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                UserRole UserRoleItem = DataProvider.Ins.Data.UserRoles.Where(c => c.Id == Selected_Role_Item.Id).SingleOrDefault();
                // Only roles whose Active has a value are removed. A role with null Active is
                // treated as default data, and the message refuses the deletion.
                if (UserRoleItem.Active.HasValue)
                {
                    DataProvider.Ins.Data.UserRoles.Remove(UserRoleItem);
                    DataProvider.Ins.Data.SaveChanges();
                    Role_Name = null;
                    List_Role.Remove(Selected_Role_Item);
                }
                else
                {
                    MessageBox.Show("Đây là thông tin mặc định. Không được xóa");
                }    
            });
        }

        /// <summary>
        /// Appends each granted module's number and a comma in ascending order; Product, Order and
        /// Delete granted gives "1,3,8,". The result starts as null, and C# concatenation treats
        /// null as empty, so the first append works whichever flag it is. With no flag set, the
        /// method returns null rather than an empty string.
        /// </summary>
        public string Get_Module_Access()
        {
            string Role_ModuleAccess = null;
            if (Manager_Product != 0)
                Role_ModuleAccess = "1,";
            if (Manager_Menu != 0)
                Role_ModuleAccess += "2,";
            if (Manager_Order != 0)
                Role_ModuleAccess += "3,";
            if (Manager_Customer != 0)
                Role_ModuleAccess += "4,";
            if (Manager_Setting != 0)
                Role_ModuleAccess += "5,";
            if (Manager_Sale != 0)
                Role_ModuleAccess += "6,";
            if (Manager_User != 0)
                Role_ModuleAccess += "7,";
            if (Manager_Delete != 0)
                Role_ModuleAccess += "8,";
            return Role_ModuleAccess;
        }
    }
}
