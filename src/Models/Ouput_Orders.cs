/*
 * Bindable order-line record covering the product, its quantity and prices, the customer, staff,
 * table and game it belongs to, and payment details. Almost every setter stores its value and
 * passes the property name to the inherited OnPropertyChanged. Id, Ouput_String, Created_Date and
 * Type are plain auto-properties and issue no notice. The class only holds values and computes no
 * totals, discounts or payments. Any relation between Price_Unit, Product_Quantity, Product_Price,
 * Discount_Percent and Payment_Money is kept by the code that fills it.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Ouput_Orders: BaseViewModels
    {
        private string _Product_Name;
        private string _Staff_Name;
        private string _Note;
        private int? _Id_Product;
        private int? _Id_Customer;
        private int? _Id_Staff;
        private int? _Id_Table;
        /// <summary>
        /// Money and count fields are int? so they can be left unset. C# lifted arithmetic turns
        /// any sum or product that involves a null into null: for example, Price_Unit 20000 times a
        /// null Product_Quantity gives null, not 0.
        /// </summary>
        private int? _Price_Unit;
        private int? _Product_Quantity;
        private int? _Product_Price;
        private int? _Id_Game;
        /// <summary>
        /// Id_Table_Transform is a second table key kept apart from Id_Table; this class does not
        /// link or compare the two.
        /// </summary>
        private int? _Id_Table_Transform;
        private int? _Active;
        private int? _Status;
        /// <summary>
        /// Discount_Percent is a double? with no range check here, so both its scale and its bounds
        /// are left to callers.
        /// </summary>
        private double? _Discount_Percent;
        /// <summary>
        /// Type_Paid is a byte?, so a set value lies between 0 and 255; its codes are not defined
        /// in this class.
        /// </summary>
        private byte? _Type_Paid;
        private DateTime? _Paid_Date;

        public int Id { get; set; }
        public string Ouput_String { get; set; }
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
        public double? Discount_Percent
        {
            get
            {
                return _Discount_Percent;
            }
            set
            {
                _Discount_Percent = value;
                OnPropertyChanged("Discount_Percent");
            }
        }
        public int? Id_Customer
        {
            get
            {
                return _Id_Customer;
            }
            set
            {
                _Id_Customer = value;
                OnPropertyChanged("Id_Customer");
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
        public int? Id_Table
        {
            get
            {
                return _Id_Table;
            }
            set
            {
                _Id_Table = value;
                OnPropertyChanged("Id_Table");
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
        public int? Price_Unit
        {
            get
            {
                return _Price_Unit;
            }
            set
            {
                _Price_Unit = value;
                OnPropertyChanged("Price_Unit");
            }
        }
        public int? Product_Quantity
        {
            get
            {
                return _Product_Quantity;
            }
            set
            {
                _Product_Quantity = value;
                OnPropertyChanged("Product_Quantity");
            }
        }
        public int? Product_Price
        {
            get
            {
                return _Product_Price;
            }
            set
            {
                _Product_Price = value;
                OnPropertyChanged("Product_Price");
            }
        }
        /// <summary>
        /// This field is declared next to its property rather than with the other backing fields;
        /// Output_Status and Price_Game follow the same layout.
        /// </summary>
        private int? _Payment_Money;
        public int? Payment_Money
        {
            get
            {
                return _Payment_Money;
            }
            set
            {
                _Payment_Money = value;
                OnPropertyChanged("Payment_Money");
            }
        }
        public DateTime? Paid_Date
        {
            get
            {
                return _Paid_Date;
            }
            set
            {
                _Paid_Date = value;
                OnPropertyChanged("Paid_Date");
            }
        }
        /// <summary>
        /// Unlike Paid_Date, Created_Date has no backing field, so setting it issues no change
        /// notice.
        /// </summary>
        public DateTime? Created_Date { get; set; }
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

        public int? Id_Game
        {
            get
            {
                return _Id_Game;
            }
            set
            {
                _Id_Game = value;
                OnPropertyChanged("Id_Game");
            }
        }
        public int? Id_Table_Transform
        {
            get
            {
                return _Id_Table_Transform;
            }
            set
            {
                _Id_Table_Transform = value;
                OnPropertyChanged("Id_Table_Transform");
            }
        }
        public byte? Type_Paid
        {
            get
            {
                return _Type_Paid;
            }
            set
            {
                _Type_Paid = value;
                OnPropertyChanged("Type_Paid");
            }
        }
        /// <summary>
        /// Active, Status and Output_Status are separate nullable ints; their value codes are not
        /// defined in this class.
        /// </summary>
        public int? Active
        {
            get
            {
                return _Active;
            }
            set
            {
                _Active = value;
                OnPropertyChanged("Active");
            }
        }
        public int? Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }
        private int? _Output_Status;
        /// <summary>
        /// Written on one line but works like the other properties: it stores the value, then
        /// notifies by name.
        /// </summary>
        public int? Output_Status { get { return _Output_Status; } set { _Output_Status = value; OnPropertyChanged("Output_Status"); } }
        private int? _Price_Game;
        public int? Price_Game { get { return _Price_Game; } set { _Price_Game = value; OnPropertyChanged("Price_Game"); } }
        public string Note
        {
            get
            {
                return _Note;
            }
            set
            {
                _Note = value;
                OnPropertyChanged("Note");
            }
        }
        /// <summary>
        /// Type is an auto-property, so changing it issues no change notice, unlike Type_Paid.
        /// </summary>
        public int? Type { get; set; }
    }
}
