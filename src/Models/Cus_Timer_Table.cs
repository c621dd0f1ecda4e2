/*
 * Holder for one timer text string, Timer_Table_Count, which calls OnPropertyChanged on every set;
 * any formatting happens before assignment.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_Timer_Table : BaseViewModels
    {
        private string _Timer_Table_Count;

        public string Timer_Table_Count
        {
            get => _Timer_Table_Count;
            set
            {
                _Timer_Table_Count = value;
                OnPropertyChanged("Timer_Table_Count");
            }
        }
    }
}
