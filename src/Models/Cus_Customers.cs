/*
 * Wrapper around a Customer that adds money and product totals, an accumulate value and a profile
 * image string. Each setter calls OnPropertyChanged with its own property name.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Cus_Customers : BaseViewModels
    {
        /// <summary>
        /// This Accumulate is a non-null int, separate from the Customer's own byte? Accumulate;
        /// nothing here keeps the two equal.
        /// </summary>
        private int _Accumulate;
        private string _Image_Profile;
        /// <summary>
        /// Both totals are nullable, so null is distinct from zero.
        /// </summary>
        private int? _Total_Money;
        private int? _Total_Product;
        private Customer _Customer;
        public int? Total_Money
        {
            get => _Total_Money;
            set
            {
                _Total_Money = value;
                OnPropertyChanged("Total_Money");
            }
        }
        public int? Total_Product
        {
            get => _Total_Product;
            set
            {
                _Total_Product = value;
                OnPropertyChanged("Total_Product");
            }
        }
        /// <summary>
        /// Replacing Customer notifies on this wrapper. Editing properties of the Customer already
        /// held raises notifications on that Customer object, not on this wrapper.
        /// </summary>
        public Customer Customer
        {
            get => _Customer;
            set
            {
                _Customer = value;
                OnPropertyChanged("Customer");
            }
        }
        public int Accumulate
        {
            get => _Accumulate;
            set
            {
                _Accumulate = value;
                OnPropertyChanged("Accumulate");
            }
        }
        public string Image_Profile
        {
            get => _Image_Profile;
            set
            {
                _Image_Profile = value;
                OnPropertyChanged("Image_Profile");
            }
        }
    }
}
