/*
 * Bindable pair of an integer Id and a Printer_Name string. Both setters store the value and then
 * raise OnPropertyChanged with the property's name, so bound views refresh on every assignment,
 * even to the same value.
 */
using System;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class Printer_Type : BaseViewModels
    {
        private int _Id;
        private String _Printer_Name;
        public int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
                OnPropertyChanged("Id");
            }
        }
        public String Printer_Name
        {
            get
            {
                return _Printer_Name;
            }
            set
            {
                _Printer_Name = value;
                OnPropertyChanged("Printer_Name");
            }
        }
    }
}
