/*
 * Bindable supplier record: the name, phone, address, category, note and active flag each keep a
 * backing field and report changes through the inherited OnPropertyChanged. Id and Created_Date
 * are plain auto-properties that issue no notice.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Supplier: BaseViewModels
    {
        private string _Supplier_Name;
        /// <summary>
        /// Phone and address are free text with no format check.
        /// </summary>
        private string _Supplier_Phone;
        private string _Supplier_Address;
        /// <summary>
        /// Supplier_Category is text rather than a key, so grouping by category depends on callers
        /// spelling values the same way.
        /// </summary>
        private string _Supplier_Category;
        private string _Suppiler_Note;
        /// <summary>
        /// Active is a byte?, so it may be null as well as 0 to 255; the meaning of each value is
        /// left to callers.
        /// </summary>
        private byte? _Active;
        public int Id { get; set; }
        public string Supplier_Name
        {
            get
            {
                return _Supplier_Name;
            }
            set
            {
                _Supplier_Name = value;
                OnPropertyChanged("Supplier_Name");
            }
        }
        public string Supplier_Phone {
            get
            {
                return _Supplier_Phone;
            }
            set 
            { 
                _Supplier_Phone = value;
                OnPropertyChanged("Supplier_Phone");
            }
        }
        public string Supplier_Address
        {
            get
            {
                return _Supplier_Address;
            }
            set
            {
                _Supplier_Address = value;
                OnPropertyChanged("Supplier_Address");
            }
        }
        public string Supplier_Category
        {
            get
            {
                return _Supplier_Category;
            }
            set
            {
                _Supplier_Category = value;
                OnPropertyChanged("Supplier_Category");
            }
        }
        public byte? Active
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
        /// Created_Date is not filled in by the class; it stays null until assigned.
        /// </summary>
        public DateTime? Created_Date { get; set; }
        public string Suppiler_Note
        {
            get
            {
                return _Suppiler_Note;
            }
            set
            {
                _Suppiler_Note = value;
                OnPropertyChanged("Suppiler_Note");
            }
        }
    }
}
