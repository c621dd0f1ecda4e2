/*
 * Bindable module record holding an Id and a Module_Name whose setter reports the change by name
 * through the inherited OnPropertyChanged.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Module_Access: BaseViewModels
    {
        private string _Module_Name;
        public int Id { get; set; }
        public string Module_Name {
            get 
            {
                return _Module_Name; 
            } 
            set 
            {
                _Module_Name = value;
                OnPropertyChanged("Module_Name");
            }
        }
    }
}
