using Lorrovan.Models;
using System;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// View model for customer class settings; its commands are declared but only WindowLoaded is
    /// assigned, with an empty action.
    /// </summary>
    class SettingCustomerViewModels : BaseViewModels
    {
        #region Method
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Class_Customer { get; set; }
        public ICommand Edit_Class_Customer { get; set; }
        public ICommand Delete_Class_Customer { get; set; }

        #endregion
        public SettingCustomerViewModels()
        {
            WindowLoaded = new RelayCommand<Object>((p) => { return true; }, (p) =>
            {
            });
        }
    }
}
