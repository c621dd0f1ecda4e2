/*
 * Bindable record of a quantity of a product or ingredient, with its unit, a reason, a warehouse
 * type, the staff member, and created and updated dates. Every property except Id stores its value
 * in a backing field and passes its name to the inherited OnPropertyChanged. Unlike
 * Product_Categorys, even the dates here report changes. Nothing in the class ties these values to
 * stock levels; it only carries them.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Output_Product_Orders: BaseViewModels
    {
        /// <summary>
        /// Id_Product and Id_Ingredients are both nullable and unchecked, so a row may carry either
        /// key, both or neither.
        /// </summary>
        private int? _Id_Product;
        private int? _Id_Ingredients;
        /// <summary>
        /// Quantity is an int?, so it holds whole units only and cannot store fractional amounts,
        /// whereas Inventory_Period keeps its quantities as double.
        /// </summary>
        private int? _Quantity;
        private int? _Id_Staff;
        private string _Product_Name;
        private string _Staff_Name;
        /// <summary>
        /// Unit_Product is free text rather than a key, so unit names are not checked against any
        /// list.
        /// </summary>
        private string _Unit_Product;
        private string _Reason;
        private DateTime? _Created_Date;
        /// <summary>
        /// Updated_Date is not set automatically when other properties change; callers must assign
        /// it.
        /// </summary>
        private DateTime? _Updated_Date;
        /// <summary>
        /// Warehouse_Type is a byte? with no codes defined here; null leaves it unset.
        /// </summary>
        private byte? _Warehouse_Type;
        public int Id { get; set; }
        public int? Id_Product
        {
            get
            {
                return _Id_Product;
            }
            set
            {
                _Id_Product = value;
                OnPropertyChanged("Id_Product");
            }
        }
        public int? Id_Ingredients
        {
            get
            {
                return _Id_Ingredients;
            }
            set
            {
                _Id_Ingredients = value;
                OnPropertyChanged("Id_Ingredients");
            }
        }
        public string Product_Name
        {
            get
            {
                return _Product_Name;
            }
            set
            {
                _Product_Name = value;
                OnPropertyChanged("Product_Name");
            }
        }
        public int? Quantity
        {
            get
            {
                return _Quantity;
            }
            set
            {
                _Quantity = value;
                OnPropertyChanged("Quantity");
            }
        }
        public int? Id_Staff
        {
            get
            {
                return _Id_Staff;
            }
            set
            {
                _Id_Staff = value;
                OnPropertyChanged("Id_Staff");
            }
        }
        public string Staff_Name
        {
            get
            {
                return _Staff_Name;
            }
            set
            {
                _Staff_Name = value;
                OnPropertyChanged("Staff_Name");
            }
        }
        public byte? Warehouse_Type
        {
            get
            {
                return _Warehouse_Type;
            }
            set
            {
                _Warehouse_Type = value;
                OnPropertyChanged("Warehouse_Type");
            }
        }
        public DateTime? Created_Date
        {
            get
            {
                return _Created_Date;
            }
            set
            {
                _Created_Date = value;
                OnPropertyChanged("Created_Date");
            }
        }
        public string Unit_Product
        {
            get
            {
                return _Unit_Product;
            }
            set
            {
                _Unit_Product = value;
                OnPropertyChanged("Unit_Product");
            }
        }
        public string Reason
        {
            get
            {
                return _Reason;
            }
            set
            {
                _Reason = value;
                OnPropertyChanged("Reason");
            }
        }
        public DateTime? Updated_Date
        {
            get
            {
                return _Updated_Date;
            }
            set
            {
                _Updated_Date = value;
                OnPropertyChanged("Updated_Date");
            }
        }
    }
}
