/*
 * Bindable category model: the two name properties and Parent_Id report changes by name through
 * the inherited OnPropertyChanged, while Id, Image and Actived are plain auto-properties.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Menu_Categorys: BaseViewModels
    {
        private string _Vn_Category_Name;
        private string _Kr_Category_Name;
        /// <summary>
        /// Nullable, so a category may have no parent; the class does not validate what the value
        /// points to.
        /// </summary>
        private int? _Parent_Id;
        public int Id { get; set; }
        public string Vn_Category_Name 
        {
            get
            {
                return _Vn_Category_Name;
            }
            set
            {
                _Vn_Category_Name = value;
                OnPropertyChanged("Vn_Category_Name");
            }
        }
        public string Kr_Category_Name
        {
            get
            {
                return _Kr_Category_Name;
            }
            set
            {
                _Kr_Category_Name = value;
                OnPropertyChanged("Kr_Category_Name");
            }
        }
        public int? Parent_Id
        {
            get
            {
                return _Parent_Id;
            }
            set
            {
                _Parent_Id = value;
                OnPropertyChanged("Parent_Id");
            }
        }
        public string Image { get; set; }
        /// <summary>
        /// Actived is an int? rather than a bool, so its allowed values are decided by callers.
        /// </summary>
        public int? Actived { get; set; }
    }
}
