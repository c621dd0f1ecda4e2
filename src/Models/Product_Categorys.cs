/*
 * Bindable product record with two names, prices, three tax figures, a stock quantity, an activity
 * flag, a unit, an image and a category key; Inventory_Period navigates to this type through its
 * Id_Product key. Every setter except those of Id, Created_Date and Ordinal stores the value and
 * passes its name to the inherited OnPropertyChanged. The class holds figures only: it derives no
 * price from the tax fields and picks no price among Price_Input, Price_Ouput and Special_Price.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Product_Categorys: BaseViewModels
    {
        private string _Kr_Product_Name;
        private string _Vn_Product_Name;
        private string _Unit_Product;
        private string _Product_Image;
        /// <summary>
        /// Prices are int? and so hold whole amounts only; null means unset, and C# lifted
        /// arithmetic turns any calculation that involves a null price into null.
        /// </summary>
        private int? _Price_Input;
        private int? _Price_Ouput;
        /// <summary>
        /// Quantity is an int?, while Inventory_Period tracks quantities as double. Copying a
        /// figure across needs an explicit cast, which truncates: for example, 2.7 becomes 2.
        /// </summary>
        private int? _Quantity;
        private int? _Active;
        private int? _Category_Id;
        private int? _Special_Price;
        /// <summary>
        /// Tax_GTGT, Tax_TNCN and VAT_Product are double? values with no range or scale fixed here.
        /// </summary>
        private double? _Tax_GTGT;
        private double? _Tax_TNCN;
        private double? _VAT_Product;

        public int Id { get; set; }
        public string Kr_Product_Name
        {
            get
            {
                return _Kr_Product_Name;
            }
            set
            {
                _Kr_Product_Name = value;
                OnPropertyChanged("Kr_Product_Name");
            }
        }
        public string Vn_Product_Name
        {
            get
            {
                return _Vn_Product_Name;
            }
            set
            {
                _Vn_Product_Name = value;
                OnPropertyChanged("Vn_Product_Name");
            }
        }
        public int? Price_Input
        {
            get
            {
                return _Price_Input;
            }
            set
            {
                _Price_Input = value;
                OnPropertyChanged("Price_Input");
            }
        }
        public double? Tax_GTGT
        {
            get
            {
                return _Tax_GTGT;
            }
            set
            {
                _Tax_GTGT = value;
                OnPropertyChanged("Tax_GTGT");
            }
        }
        public double? Tax_TNCN
        {
            get
            {
                return _Tax_TNCN;
            }
            set
            {
                _Tax_TNCN = value;
                OnPropertyChanged("Tax_TNCN");
            }
        }
        public double? VAT_Product
        {
            get
            {
                return _VAT_Product;
            }
            set
            {
                _VAT_Product = value;
                OnPropertyChanged("VAT_Product");
            }
        }
        public int? Price_Ouput
        {
            get
            {
                return _Price_Ouput;
            }
            set
            {
                _Price_Ouput = value;
                OnPropertyChanged("Price_Ouput");
            }
        }
        public int? Special_Price
        {
            get
            {
                return _Special_Price;
            }
            set
            {
                _Special_Price = value;
                OnPropertyChanged("Special_Price");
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
        /// <summary>
        /// Created_Date has no backing field and issues no change notice when set.
        /// </summary>
        public DateTime? Created_Date { get; set; }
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
        public string Product_Image
        {
            get
            {
                return _Product_Image;
            }
            set
            {
                _Product_Image = value;
                OnPropertyChanged("Product_Image");
            }
        }

        /// <summary>
        /// Category_Id is a plain nullable int; no navigation property or check ties it to a
        /// category row here.
        /// </summary>
        public int? Category_Id
        {
            get
            {
                return _Category_Id;
            }
            set
            {
                _Category_Id = value;
                OnPropertyChanged("Category_Id");
            }
        }
        /// <summary>
        /// Ordinal is an auto-property, so reordering through it issues no change notice.
        /// </summary>
        public int? Ordinal { get; set; }
    }
}
