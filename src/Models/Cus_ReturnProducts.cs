/*
 * Row pairing a Return_Products record with a table name and row number; Table_Name and
 * ReturnProduct notify on set.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_ReturnProducts : BaseViewModels
    {
        private string _Table_Name;
        private Return_Products _ReturnProduct;

        public string Table_Name
        {
            get => _Table_Name;
            set
            {
                _Table_Name = value;
                OnPropertyChanged("Table_Name");
            }
        }

        /// <summary>
        /// Stt is a plain auto-property, so renumbering rows after display raises no
        /// OnPropertyChanged.
        /// </summary>
        public int Stt { get; set; }

        public Return_Products ReturnProduct
        {
            get => _ReturnProduct;
            set
            {
                _ReturnProduct = value;
                OnPropertyChanged("ReturnProduct");
            }
        }
    }
}
