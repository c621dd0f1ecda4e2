/*
 * Customer record holding account, password, names, phone, birth date, fingerprint template and
 * quality, and an accumulate count. It also holds the byte? values Fiendly, Accumulate, Discount
 * and Discount_Product. Backed properties store the value and call OnPropertyChanged with the
 * public property name on every set. Id, the three point fields and Created_Date are
 * auto-properties that raise nothing. The class does no validation or derivation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.CustomerChildViewModels;

namespace Lorrovan.Models
{
    public class Customer : BaseViewModels
    {

		/// <summary>
		/// _Account backs the property Accounnt, and Accounnt is the string passed to
		/// OnPropertyChanged, so code that listens by name must use that spelling.
		/// </summary>
		private string _Account;
        private string _Password;
        private string _Display_Name;
        private string _Number_Phone;
        private string _Real_Name;
        /// <summary>
        /// The setter stores the array reference itself. Later writes into the same array change
        /// this template without notification, since only reassignment calls OnPropertyChanged.
        /// </summary>
        private byte[] _Fingerprint_Template;
        /// <summary>
        /// Fingerprint_Quality is int?, null when unset, and no range is enforced here.
        /// </summary>
        private int? _Fingerprint_Quality;
        private DateTime? _Date_Of_Birth;
        /// <summary>
        /// Each byte? holds 0 to 255 or null. Assigning from an int needs an explicit cast, which
        /// wraps in the default unchecked context: (byte)300 becomes 44.
        /// </summary>
        private byte? _Fiendly;
        private byte? _Accumulate;
        private byte? _Discount;
        private byte? _Discount_Product;
        /// <summary>
        /// Accumulate_Count is an int? kept apart from the byte? Accumulate, and nothing here ties
        /// one to the other.
        /// </summary>
        private int? _Accumulate_Count;

        public int? Accumulate_Count
        {
            get => _Accumulate_Count;
            set
            {
                _Accumulate_Count = value;
                OnPropertyChanged("Accumulate_Count");
            }
        }

        public byte[] Fingerprint_Template 
        { 
            get => _Fingerprint_Template;
            set 
            { 
                _Fingerprint_Template = value;
                OnPropertyChanged("Fingerprint_Template");
            }
        }
        public int? Fingerprint_Quality 
        {
            get => _Fingerprint_Quality;
            set
            {
                _Fingerprint_Quality = value;
                OnPropertyChanged("Fingerprint_Quality");
            }
        }
        public int Id { get; set; }
        /// <summary>
        /// The point fields are nullable and raise no notification. Pure_Point is stored as given:
        /// Total_Point 500 and Used_Point 120 do not set it to 380 here.
        /// </summary>
        public int? Total_Point { get; set; }
        public int? Used_Point { get; set; }
        public int? Pure_Point { get; set; }
        public string Accounnt 
        { 
            get => _Account;
            set 
            { 
                _Account = value;
                OnPropertyChanged("Accounnt");
            }
        }
        public string Password 
        { 
            get => _Password;
            set 
            { 
                _Password = value;
                OnPropertyChanged("Password");
            }
        }
        public string Real_Name 
        { 
            get => _Real_Name;
            set 
            { 
                _Real_Name = value;
                OnPropertyChanged("Real_Name");
            }
        }
        public string Display_Name 
        { 
            get => _Display_Name;
            set 
            { 
                _Display_Name = value;
                OnPropertyChanged("Display_Name");
            }
        }
        public string Number_Phone 
        { 
            get => _Number_Phone;
            set 
            { 
                _Number_Phone = value;
                OnPropertyChanged("Number_Phone");
            }
        }
        public DateTime? Date_Of_Birth 
        { 
            get => _Date_Of_Birth;
            set 
            { 
                _Date_Of_Birth = value;
                OnPropertyChanged("Date_Of_Birth");
            }
        }
        public byte? Fiendly 
        { 
            get => _Fiendly;
            set 
            { 
                _Fiendly = value;
                OnPropertyChanged("Fiendly");
            }
        }
        public byte? Accumulate 
        { 
            get => _Accumulate;
            set
            {
                _Accumulate = value;
                OnPropertyChanged("Accumulate");
            }
        }
        public byte? Discount 
        {
            get => _Discount;
            set
            {
                _Discount = value;
                OnPropertyChanged("Discount");
            }
        }
        /// <summary>
        /// Created_Date is an auto-property, so setting it after display calls no
        /// OnPropertyChanged.
        /// </summary>
        public DateTime? Created_Date { get; set; }

        public byte? Discount_Product 
        { 
            get => _Discount_Product;
            set 
            { 
                _Discount_Product = value;
                OnPropertyChanged("Discount_Product");
            }
        }
    }
}
