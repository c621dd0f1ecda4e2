/*
 * Product row for editing and ordering. It carries two product names; input, output and special
 * prices; a VAT value; stock quantity; and unit, image, area, note and category fields. It also
 * holds an active marker and an order quantity. Each backed property stores the value and calls
 * OnPropertyChanged with the public property name, while Id and Created_Date are auto-properties
 * that raise nothing. No property is derived from another, so a caller that changes a price or
 * quantity must recompute any figure built from it.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Cus_Product_Category : BaseViewModels
    {
        private string _Kr_Product_Name;
        private string _Vn_Product_Name;
        /// <summary>
        /// Prices are nullable ints, so a missing price is null rather than zero. Lifted arithmetic
        /// carries the null through: for example, a null Price_Ouput times an Order_Quantity of 3
        /// gives null, not 0.
        /// </summary>
        private int? _Price_Input;
        private string _Unit_Product;
        private string _Product_Image;
        private string _Name_Area;
        private string _Note;
        private int? _Special_Price;
        /// <summary>
        /// This field backs Price_Ouput. The string passed to OnPropertyChanged is Price_Ouput,
        /// matching the property name rather than this field's name.
        /// </summary>
        private int? _Price_Output;
        private int? _Quantity;
        private string _Category_Name;
        private int? _Category_Id;
        /// <summary>
        /// VAT_Product is the only floating value here. Combining it with the int prices and
        /// casting back to int truncates: (int)(999 * 1.1) is 1098, although the product is 1098.9.
        /// </summary>
        private double? _VAT_Product;
        /// <summary>
        /// Order_Quantity is a non-null int starting at 0, separate from the nullable stock
        /// Quantity; setting one never changes the other.
        /// </summary>
        private int _Order_Quantity;
        /// <summary>
        /// Active is a nullable int, and a null Active compares unequal to every int, so a test
        /// such as Active == 1 is false for null.
        /// </summary>
        private int? _Active;

        public int Id { get; set; }

        public int Order_Quantity
        {
            get => _Order_Quantity;
            set
            {
                _Order_Quantity = value;
                OnPropertyChanged("Order_Quantity");
            }
        }
        public string Kr_Product_Name
        {
            get => _Kr_Product_Name;
            set
            {
                _Kr_Product_Name = value;
                OnPropertyChanged("Kr_Product_Name");
            }
        }
        public string Vn_Product_Name
        {
            get => _Vn_Product_Name;
            set
            {
                _Vn_Product_Name = value;
                OnPropertyChanged("Vn_Product_Name");
            }
        }
        public int? Price_Input
        {
            get => _Price_Input;
            set
            {
                _Price_Input = value;
                OnPropertyChanged("Price_Input");
            }
        }
        public int? Special_Price
        {
            get => _Special_Price;
            set
            {
                _Special_Price = value;
                OnPropertyChanged("Special_Price");
            }
        }
        public double? VAT_Product
        {
            get => _VAT_Product;
            set
            {
                _VAT_Product = value;
                OnPropertyChanged("VAT_Product");
            }
        }
        public int? Price_Ouput
        {
            get => _Price_Output;
            set
            {
                _Price_Output = value;
                OnPropertyChanged("Price_Ouput");
            }
        }
        public int? Quantity
        {
            get => _Quantity;
            set
            {
                _Quantity = value;
                OnPropertyChanged("Quantity");
            }
        }
        public int? Active
        {
            get => _Active;
            set
            {
                _Active = value;
                OnPropertyChanged("Active");
            }
        }
        public DateTime? Created_Date { get; set; }
        public string Unit_Product
        {
            get => _Unit_Product;
            set
            {
                _Unit_Product = value;
                OnPropertyChanged("Unit_Product");
            }
        }
        public string Product_Image
        {
            get => _Product_Image;
            set
            {
                _Product_Image = value;
                OnPropertyChanged("Product_Image");
            }
        }
        public string Category_Name
        {
            get => _Category_Name;
            set
            {
                _Category_Name = value;
                OnPropertyChanged("Category_Name");
            }
        }
        public string Name_Area
        {
            get => _Name_Area;
            set
            {
                _Name_Area = value;
                OnPropertyChanged("Name_Area");
            }
        }
        public string Note
        {
            get => _Note;
            set
            {
                _Note = value;
                OnPropertyChanged("Note");
            }
        }
        public int? Category_Id
        {
            get => _Category_Id;
            set
            {
                _Category_Id = value;
                OnPropertyChanged("Category_Id");
            }
        }
    }
}
