/*
 * Bindable setting record pairing a text value with a nullable int type code. Both setters report
 * changes through the inherited OnPropertyChanged, and Id is a plain auto-property. The meaning of
 * the Type_Com codes is not defined here.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Setting_Coms: BaseViewModels
    {
        private string _Setting_Com;
        private int? _Type_Com;
        public int Id { get; set; }
        public string Setting_Com
        {
            get
            {
                return _Setting_Com;
            }
            set
            {
                _Setting_Com = value;
                OnPropertyChanged("Setting_Com");
            }
        }
        public int? Type_Com
        {
            get
            {
                return _Type_Com;
            }
            set
            {
                _Type_Com = value;
                OnPropertyChanged("Type_Com");
            }
        }
    }
}
