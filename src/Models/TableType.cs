/*
 * Bindable table-type record whose two names and active flag report changes through the inherited
 * OnPropertyChanged, while Id is a plain auto-property. The name properties reuse the
 * Vn_Table_Name and Kr_Table_Name names found on Table, but this class does not link or copy
 * values between the two types.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class TableType: BaseViewModels
    {
        private string _Vn_Table_Name;
        private string _Kr_Table_Name;
        private byte? _Active;

        public int Id { get; set; }

        public string Vn_Table_Name
        {
            get
            {
                return _Vn_Table_Name;
            }
            set
            {
                _Vn_Table_Name = value;
                OnPropertyChanged("Vn_Table_Name");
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
        public string Kr_Table_Name
        {
            get
            {
                return _Kr_Table_Name;
            }
            set
            {
                _Kr_Table_Name = value;
                OnPropertyChanged("Kr_Table_Name");
            }
        }
    }
}
