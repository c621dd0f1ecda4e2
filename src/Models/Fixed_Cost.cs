/*
 * Holds one fixed cost entry with a reason, a price and a copy count; those three notify bindings
 * through OnPropertyChanged from BaseViewModels, while Id and Created_Date are plain
 * auto-properties.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Fixed_Cost : BaseViewModels
    {
        private string _Reason_Name;
        private int? _Reason_Price;
        private int? _Copy_Number;

        public int Id { get; set; }
        public string Reason_Name
        {
            get { return _Reason_Name; }
            set
            {
                _Reason_Name = value;
                OnPropertyChanged("Reason_Name");
            }
        }
        public int? Reason_Price
        {
            get { return _Reason_Price; }
            set
            {
                _Reason_Price = value;
                OnPropertyChanged("Reason_Price");
            }
        }
        public int? Copy_Number
        {
            get { return _Copy_Number; }
            set
            {
                _Copy_Number = value;
                OnPropertyChanged("Copy_Number");
            }
        }
        /// <summary>
        /// Raises no change notification, so it should be set before the object is bound.
        /// </summary>
        public DateTime? Created_Date { get; set; }
    }
}
