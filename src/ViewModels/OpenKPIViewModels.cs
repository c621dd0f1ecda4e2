/*
 * Holds the filter state and result lists for a sales report screen, and reloads the results
 * whenever a filter selection changes. The date range, the two time-of-day filters and the
 * selected category, product, staff member and area are bindable properties that raise change
 * notifications. Setting any of the four selections to a non-null value runs ApplyFilters.
 * ApplyFilters folds the time filters into the dates, then replaces List_Checkout_Product with the
 * order query result and runs the return-product query with the same range and ids. The ICommand
 * properties give the view bindings for window load, day and month navigation, clearing filters
 * and Excel export.
 */
using Lorrovan.Models;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    partial class OpenKPIViewModels : BaseViewModels
    {
        #region Attributes
        /// <summary>
        /// Start_Date and End_Date carry both a day and a time, because ApplyFilters writes the
        /// time filters into them before querying.
        /// </summary>
        private DateTime _Start_Date;
        public DateTime Start_Date { get { return _Start_Date; } set { _Start_Date = value; OnPropertyChanged(nameof(Start_Date)); } }

        private DateTime _End_Date;
        public DateTime End_Date { get { return _End_Date; } set { _End_Date = value; OnPropertyChanged(nameof(End_Date)); } }

        /// <summary>
        /// Only the TimeOfDay part of these two values is used, so whatever date part they hold is
        /// ignored.
        /// </summary>
        private DateTime _Start_Time_Filter;
        public DateTime Start_Time_Filter { get { return _Start_Time_Filter; } set { _Start_Time_Filter = value; OnPropertyChanged(nameof(Start_Time_Filter)); } }

        private DateTime _End_Time_Filter;
        public DateTime End_Time_Filter { get { return _End_Time_Filter; } set { _End_Time_Filter = value; OnPropertyChanged(nameof(End_Time_Filter)); } }

        /// <summary>
        /// These three totals are plain ints with change notification, and nothing in this class's
        /// shown members assigns them.
        /// </summary>
        private int _Total_Product_Money;
        public int Total_Product_Money
        {
            get { return _Total_Product_Money; }
            set
            {
                _Total_Product_Money = value; OnPropertyChanged(nameof(Total_Product_Money));
            }
        }
        private int _Total_Sum_Product;
        public int Total_Sum_Product
        {
            get { return _Total_Sum_Product; }
            set
            {
                _Total_Sum_Product = value; OnPropertyChanged(nameof(Total_Sum_Product));
            }
        }

        private int _Total_Discount_Product;
        public int Total_Discount_Product
        {
            get { return _Total_Discount_Product; }
            set
            {
                _Total_Discount_Product = value; OnPropertyChanged(nameof(Total_Discount_Product));
            }
        }

        /// <summary>
        /// Setting a category replaces the current results through ApplyFilters, which reads every
        /// selection, so the other active filters are applied again too.
        /// </summary>
        private Menu_Categorys _Selected_Category_Item;
        public Menu_Categorys Selected_Category_Item
        {
            get { return _Selected_Category_Item; }
            set
            {
                _Selected_Category_Item = value;
                OnPropertyChanged(nameof(Selected_Category_Item));

                // A null assignment only clears the selection and leaves the current lists
                // unchanged; results refresh on the next non-null selection.
                if (Selected_Category_Item != null)
                {
                    ApplyFilters();
                }
            }
        }

        private ObservableCollection<Menu_Categorys> _List_Category;
        public ObservableCollection<Menu_Categorys> List_Category
        {
            get { return _List_Category; }
            set
            {
                _List_Category = value;
                OnPropertyChanged(nameof(List_Category));
            }
        }

        private ObservableCollection<Product_Categorys> _List_Product;
        public ObservableCollection<Product_Categorys> List_Product
        {
            get { return _List_Product; }
            set
            {
                _List_Product = value;
                OnPropertyChanged(nameof(List_Product));
            }
        }

        private ObservableCollection<Return_Products> _List_Return_Product;
        public ObservableCollection<Return_Products> List_Return_Product
        {
            get { return _List_Return_Product; }
            set
            {
                _List_Return_Product = value;
                OnPropertyChanged(nameof(List_Return_Product));
            }
        }

        private ObservableCollection<Cus_ReturnProducts> _List_Cus_Return_Product;
        public ObservableCollection<Cus_ReturnProducts> List_Cus_Return_Product
        {
            get { return _List_Cus_Return_Product; }
            set
            {
                _List_Cus_Return_Product = value;
                OnPropertyChanged(nameof(List_Cus_Return_Product));
            }
        }


        private Product_Categorys _Selected_Product_Item;
        public Product_Categorys Selected_Product_Item
        {
            get { return _Selected_Product_Item; }
            set
            {
                _Selected_Product_Item = value;
                OnPropertyChanged(nameof(Selected_Product_Item));

                if (Selected_Product_Item != null)
                {
                    ApplyFilters();
                }
            }
        }

        private User _Selected_Order_Staff;
        public User Selected_Order_Staff
        {
            get { return _Selected_Order_Staff; }
            set { _Selected_Order_Staff = value; OnPropertyChanged(nameof(Selected_Order_Staff));

                if (Selected_Order_Staff != null)
                {
                    ApplyFilters();
                }
            }
        }
        
        /// <summary>
        /// Runs both report queries with the current date range and selections, so it must run
        /// after Start_Date, End_Date and the two time filters hold their intended values.
        /// </summary>
        private void ApplyFilters()
        {
            // Taking .Date first drops any time left from an earlier call, so repeated calls do
            // not add times together. For example, a Start_Date at 17:00 with a Start_Time_Filter
            // of 08:30 becomes the same day at 08:30, not the next day at 01:30.
            Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
            End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;

            // Handle null values by providing defaults
            int staffId = Selected_Order_Staff?.Id ?? 0;
            // A missing product or category becomes id 0, the same value used for a missing staff
            // member.
            int productId = Selected_Product_Item?.Id ?? 0;
            int categoryId = Selected_Category_Item?.Id ?? 0;
            // With no area selected, 2 is passed instead of 0, so the area filter always has a
            // non-zero value unless the selected area itself has id 0.
            int areaId = Selected_Area_Item?.Id_Area ?? 2;

            // The whole collection is replaced instead of edited in place, so the setter raises
            // one change notification for List_Checkout_Product.
            List_Checkout_Product = Get_Output_Orders_By_Date_Optimized(
                Start_Date, End_Date,
                staffId, productId, categoryId, areaId);

            // The product id is not passed to this query, so a product selection narrows the order
            // list but not the return results.
            Get_Return_Products_By_Date_Optimized(
                Start_Date, End_Date,
                staffId, categoryId, areaId);
        }
        private ObservableCollection<Cus_Ouput_Orders> _List_Checkout_Product;

        public ObservableCollection<Cus_Ouput_Orders> List_Checkout_Product
        {
            get { return _List_Checkout_Product; }
            set
            {
                _List_Checkout_Product = value;
                OnPropertyChanged(nameof(List_Checkout_Product));
            }
        }
        #endregion

        #region Command
        /// <summary>
        /// These commands start out null and work only once something assigns them.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Order_Filter_Excel { get; set; }
        public ICommand Order_Filter_Excel_Detail { get; set; }
        public ICommand Order_Filter_Today { get; set; }
        public ICommand Order_Filter { get; set; }
        public ICommand Order_Filter_Prev_Days { get; set; }
        public ICommand Order_Filter_Next_Days { get; set; }
        public ICommand Order_Filter_Next_Months { get; set; }
        public ICommand Order_Filter_Prev_Months { get; set; }
        public ICommand Order_Filter_Current_Months { get; set; } 
        public ICommand Remove_Order_Filter { get; set; }

        public ICommand Order_Filter_Excel_Area { get; set; }

        /// <summary>
        /// Works the same way as the other selections: a non-null area triggers ApplyFilters, and
        /// its Id_Area becomes the area filter.
        /// </summary>
        private Product_Area _Selected_Area_Item;
        public Product_Area Selected_Area_Item
        {
            get { return _Selected_Area_Item; }
            set
            {
                _Selected_Area_Item = value;
                OnPropertyChanged(nameof(Selected_Area_Item));

                if (Selected_Area_Item != null)
                {
                    ApplyFilters();
                }
            }
        }

        /// <summary>
        /// List_Area and List_Users are bindable sources for the area and staff choices, and their
        /// setters only raise change notifications.
        /// </summary>
        private ObservableCollection<Product_Area> _List_Area;
        public ObservableCollection<Product_Area> List_Area
        {
            get { return _List_Area; }
            set
            {
                _List_Area = value;
                OnPropertyChanged(nameof(List_Area));
            }
        }


        private ObservableCollection<User> _List_Users;
        public ObservableCollection<User> List_Users
        {
            get { return _List_Users; }
            set
            {
                _List_Users = value;
                OnPropertyChanged(nameof(List_Users));
            }
        }
        #endregion

    }
}
