/*
 * Table row holding a Table object, a row number and two table type name strings. Each property
 * calls OnPropertyChanged with its own name on every set.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_Table : BaseViewModels
    {
        private int _Stt;

        public int Stt
        {
            get => _Stt;
            set
            {
                _Stt = value;
                OnPropertyChanged("Stt");
            }
        }
        private Table _Table;

        /// <summary>
        /// The public name Table_Item differs from the field _Table, and the string passed to
        /// OnPropertyChanged is Table_Item, not the field name.
        /// </summary>
        public Table Table_Item
        {
            get => _Table;
            set
            {
                _Table = value;
                OnPropertyChanged("Table_Item");
            }
        }
        /// <summary>
        /// The two type names are stored separately; nothing here derives one from the other or
        /// from Table_Item.
        /// </summary>
        private string _Vn_Table_Type_Name;

        public string Vn_Table_Type_Name
        {
            get => _Vn_Table_Type_Name;
            set
            {
                _Vn_Table_Type_Name = value;
                OnPropertyChanged("Vn_Table_Type_Name");
            }
        }
        private string _Kr_Table_Type_Name;

        public string Kr_Table_Type_Name
        {
            get => _Kr_Table_Type_Name;
            set
            {
                _Kr_Table_Type_Name = value;
                OnPropertyChanged("Kr_Table_Type_Name");
            }
        }
    }
}
