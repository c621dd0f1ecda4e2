using Lorrovan.Models;
using System;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// View model for customer class settings. A class is a Customer_Cards row (Class_Money_Card,
    /// discounts) kept by AddCardViewModels (Thẻ / Hạng Khách Hàng); its form and commands serve here.
    /// </summary>
    class SettingCustomerViewModels : BaseViewModels
    {
        #region Method
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Class_Customer { get; set; }
        public ICommand Edit_Class_Customer { get; set; }
        public ICommand Delete_Class_Customer { get; set; }

        #endregion
        public SettingChildViewModels.AddCardViewModels Class_Card { get; } = new SettingChildViewModels.AddCardViewModels();
        public SettingCustomerViewModels()
        {
            WindowLoaded = new RelayCommand<Object>((p) => { return true; }, (p) =>
            {
                Class_Card.WindowLoaded.Execute(p);
            });
            Add_Class_Customer = new RelayCommand<object>((p) => Class_Card.Add_Cards_Command.CanExecute(p), (p) => { Class_Card.Add_Cards_Command.Execute(p); });
            Edit_Class_Customer = new RelayCommand<object>((p) => Class_Card.Edit_Cards_Command.CanExecute(p), (p) => { Class_Card.Edit_Cards_Command.Execute(p); });
            Delete_Class_Customer = new RelayCommand<object>((p) => Class_Card.Delete_Cards_Command.CanExecute(p), (p) => { Class_Card.Delete_Cards_Command.Execute(p); });
        }
    }
}
