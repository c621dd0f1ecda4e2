/*
 * Holds one input order line: product id and name, an ingredient id, supplier id and name, unit
 * text, staff id and name, unit price, quantity, order price, a paid marker and a creation time.
 * Derived from BaseViewModels, every property except Id and Created_Date raises OnPropertyChanged
 * with its own name on set, so bound views refresh on edit. Price_Order is stored as given and is
 * not computed from Price_Unit and Product_Quantity.
 */
using System;
using Lorrovan.ViewModels;
namespace Lorrovan.Models
{
    public class Input_Orders : BaseViewModels
    {
        private string _Product_Name;
        private string _Suppier_Name;
        private string _Unit_Product;
        private string _Staff_Name;
        /// <summary>
        /// All numeric fields here are nullable, so a fresh order reports null rather than 0 for
        /// ids, prices and quantity until they are assigned.
        /// </summary>
        private int? _Id_Product;
        private int? _Price_Unit;
        private int? _Product_Quantity;
        private int? _Price_Order;
        private int? _Id_Supplier;
        private int? _Id_Staff;
        private int? _Id_Ingredients;
        private byte? _Paid_Or_No;


        public int Id { get; set; }
        public int? Id_Product {
            get { return _Id_Product; }
            set
            {
                _Id_Product = value;
                OnPropertyChanged("Id_Product");
            }
        }
        public string Product_Name
        {
            get { return _Product_Name; }
            set
            {
                _Product_Name = value;
                OnPropertyChanged("Product_Name");
            }
        }
        public int? Price_Unit
        {
            get { return _Price_Unit; }
            set
            {
                _Price_Unit = value;
                OnPropertyChanged("Price_Unit");
            }
        }
        /// <summary>
        /// Stored independently of Id_Product; this class requires neither one.
        /// </summary>
        public int? Id_Ingredients
        {
            get { return _Id_Ingredients; }
            set
            {
                _Id_Ingredients = value;
                OnPropertyChanged("Id_Ingredients");
            }
        }
        public int? Product_Quantity
        {
            get { return _Product_Quantity; }
            set
            {
                _Product_Quantity = value;
                OnPropertyChanged("Product_Quantity");
            }
        }
        /// <summary>
        /// Not kept in step with its factors; 5 units at 20000 leave this unchanged until the
        /// caller assigns 100000, and with either factor null there is nothing to compute from.
        /// </summary>
        public int? Price_Order
        {
            get { return _Price_Order; }
            set
            {
                _Price_Order = value;
                OnPropertyChanged("Price_Order");
            }
        }
        public int? Id_Supplier
        {
            get { return _Id_Supplier; }
            set
            {
                _Id_Supplier = value;
                OnPropertyChanged("Id_Supplier");
            }
        }
        /// <summary>
        /// The property name is spelled the same way in its OnPropertyChanged string, so bindings
        /// have to use that exact spelling.
        /// </summary>
        public string Suppier_Name
        {
            get { return _Suppier_Name; }
            set
            {
                _Suppier_Name = value;
                OnPropertyChanged("Suppier_Name");
            }
        }
        public int? Id_Staff
        {
            get { return _Id_Staff; }
            set
            {
                _Id_Staff = value;
                OnPropertyChanged("Id_Staff");
            }
        }
        /// <summary>
        /// A nullable byte, as in Event_Register; values are stored unchecked.
        /// </summary>
        public byte? Paid_Or_No
        {
            get { return _Paid_Or_No; }
            set
            {
                _Paid_Or_No = value;
                OnPropertyChanged("Paid_Or_No");
            }
        }
        /// <summary>
        /// Notifies nothing, so it should be set before the object is bound.
        /// </summary>
        public DateTime? Created_Date { get; set; }

        public string Unit_Product
        {
            get { return _Unit_Product; }
            set
            {
                _Unit_Product = value;
                OnPropertyChanged("Unit_Product");
            }
        }
        public string Staff_Name
        {
            get { return _Staff_Name; }
            set
            {
                _Staff_Name = value;
                OnPropertyChanged("Staff_Name");
            }
        }
    }
}
