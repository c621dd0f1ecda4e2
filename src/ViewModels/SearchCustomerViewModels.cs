/*
 * Lets the user pick a customer and assign them to the order rows selected in a ListView supplied
 * through List_Game_Orders. Auto_Search_Customer refills List_Customers from the customer data,
 * filtered by the text of the TextBox passed in. Add_Customer_Command writes the chosen customer's
 * Id onto each selected row and saves. It then closes the window passed as its parameter and makes
 * the detail-table control in the main window reload.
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
    class SearchCustomerViewModels : BaseViewModels
    {
        private Customer _Selected_Customer_Item;
        private ObservableCollection<Customer> _List_Customers;
        /// <summary>
        /// Must be assigned before Add_Customer_Command runs, because the command reads its
        /// SelectedItems.
        /// </summary>
        public ListView List_Game_Orders;
        public ICommand Auto_Search_Customer { get; set; }
        public Customer Selected_Customer_Item { get => _Selected_Customer_Item; set { _Selected_Customer_Item = value; OnPropertyChanged("Selected_Customer_Item"); } }
        public ICommand Add_Customer_Command { get; set; }
        public ObservableCollection<Customer> List_Customers { get => _List_Customers; set { _List_Customers = value; OnPropertyChanged("List_Customers"); } }

        public SearchCustomerViewModels()
        {
            Auto_Search_Customer = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }
            , (p) =>
            {
                // A customer matches when the real name or phone number contains the text; an
                // empty box clears the results instead of listing everyone.
                string Search_Key = (p as TextBox).Text;
                if (!string.IsNullOrEmpty(Search_Key))
                {
                    List_Customers = new ObservableCollection<Customer>(DataProvider.Ins.Data.Customers.Where(c => c.Real_Name.Contains(Search_Key) || c.Number_Phone.Contains(Search_Key)));

                }
                else
                    List_Customers = new ObservableCollection<Customer>();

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
                   // Game rows and product rows store the customer differently: game orders take
                   // the Id as text, while product output orders take it as an integer.
                   foreach (var item in List_Game_Orders.SelectedItems as System.Collections.IList)
                   {
                       Game_And_Product_Orders S_Item = item as Game_And_Product_Orders;
                       if (!S_Item.Is_Product)
                       {
                           S_Item.Game_Order_Item.Id_Customer = Selected_Customer_Item.Id + "";
                           // Marking the entity Modified attaches it to this short-lived context,
                           // so SaveChanges writes it as an update.
                           Xcontext.Entry(S_Item.Game_Order_Item).State = System.Data.Entity.EntityState.Modified;

                       }
                       else
                       {
                           S_Item.Output_Order_Item.Id_Customer = Convert.ToInt32(Selected_Customer_Item.Id + "");

                           Xcontext.Entry(S_Item.Output_Order_Item).State = System.Data.Entity.EntityState.Modified;

                       }
                   }
                   Xcontext.SaveChanges();
               }
               (p as Window).Close();
               var Detail_Table_Instance = new DetailTableNewVersion();

               Window Main_Window_App = (Window)Application.Current.MainWindow;
               // Lấy UserControl từ Window chính
               var child = FindChild<DetailTableNewVersion>(Main_Window_App);
               // When the detail control is found, its view model reloads records and its
               // Game_Orders_Loaded handler reruns to show the new assignment. If it is not in the
               // visual tree, nothing is refreshed.
               if (child != null)
               {
                   DetailTableNewVersionViewModel viewModel = (child.DataContext as DetailTableNewVersionViewModel);
                   viewModel.Load_All_Record();
                   child.Game_Orders_Loaded(child, new RoutedEventArgs());

               }

           });
        }
        /// <summary>
        /// Depth-first search that tests each child before descending into it, so the first match
        /// in child order wins; returns null for a null parent or no match.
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
