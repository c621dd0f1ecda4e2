/*
 * Lets the user pick a staff member and record them against the product rows selected in a
 * ListView supplied through List_Game_Orders. Auto_Search_Staff filters the user data by name or
 * phone into List_Staffs. Add_Customer_Command runs once a user is selected. It writes that user's
 * Id into each selected product order, saves, closes the window and refreshes the detail-table
 * control found in the main window.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorrovan.ViewModels
{
    class SearchStaffViewModels : BaseViewModels
    {
        private User _Selected_Customer_Item;
        private ObservableCollection<User> _List_Staffs;
        public ListView List_Game_Orders;
        public ICommand Auto_Search_Staff { get; set; }
        /// <summary>
        /// Holds the selected staff User; while it is null, Add_Customer_Command stays disabled.
        /// </summary>
        public User Selected_Customer_Item { get => _Selected_Customer_Item; set { _Selected_Customer_Item = value; OnPropertyChanged("Selected_Customer_Item"); } }
        public ICommand Add_Customer_Command { get; set; }
        public ObservableCollection<User> List_Staffs { get => _List_Staffs; set { _List_Staffs = value; OnPropertyChanged("List_Staffs"); } }

        public SearchStaffViewModels()
        {
            Auto_Search_Staff = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }
            , (p) =>
            {
                string Search_Key = (p as TextBox).Text;
                // An empty search box yields an empty list instead of every user.
                if (!string.IsNullOrEmpty(Search_Key))
                {
                    List_Staffs = new ObservableCollection<User>(DataProvider.Ins.Data.Users.Where(c => c.Real_Name.Contains(Search_Key) || c.Number_Phone.Contains(Search_Key)));

                }
                else
                    List_Staffs = new ObservableCollection<User>();

            });



            Add_Customer_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Customer_Item == null)
                    return false;
                return true;
            }
           , (p) =>
           {

               using (var Xcontext = new BilliardsDatabaseEntities())
               {
                   foreach (var item in List_Game_Orders.SelectedItems as System.Collections.IList)
                   {
                       Game_And_Product_Orders S_Item = item as Game_And_Product_Orders;
                       // Only product rows change: the user's Id is stored in the output order's
                       // Status field, and selected game rows are left untouched.
                       if (S_Item.Is_Product)
                       {
                           S_Item.Output_Order_Item.Status = Convert.ToInt32(Selected_Customer_Item.Id + "");
                           Xcontext.Entry(S_Item.Output_Order_Item).State = System.Data.Entity.EntityState.Modified;
                       }
                   }
                   // Saving, closing the window and the refresh all run inside the using block, so
                   // the context is disposed only after the main window has reloaded.
                   Xcontext.SaveChanges();
                   (p as Window).Close();
                   var Detail_Table_Instance = new DetailTableNewVersion();

                   Window Main_Window_App = (Window)Application.Current.MainWindow;
                   // Lấy UserControl từ Window chính
                   var child = FindChild<DetailTableNewVersion>(Main_Window_App);
                   // Without a detail-table control in the main window's visual tree, the save
                   // still stands but nothing is refreshed.
                   if (child != null)
                   {
                       DetailTableNewVersionViewModel viewModel = (child.DataContext as DetailTableNewVersionViewModel);
                       viewModel.Load_All_Record();
                       child.Game_Orders_Loaded(child, new RoutedEventArgs());

                   }
               }

           });
        }
        /// <summary>
        /// Each child is tested before its subtree is searched, so the first match in child order
        /// is returned; null if the parent is null or nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;

                var descendant = FindChild<T>(child);
                if (descendant != null) return descendant;
            }

            return null;
        }
    }
}
