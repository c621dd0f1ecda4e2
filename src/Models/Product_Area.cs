/*
 * Bindable pair of an area key and an area name whose setters report changes through the inherited
 * OnPropertyChanged. The class has no access modifier, so it is internal and visible only inside
 * its own assembly.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Product_Area: BaseViewModels
    {
        private int _Id_Area;
        private string _Name_Area;
        public int Id_Area
        {
            get
            {
                return _Id_Area;
            }
            set
            {
                _Id_Area = value;
                OnPropertyChanged("Id_Area");
            }
        }
        public string Name_Area
        {
            get
            {
                return _Name_Area;
            }
            set
            {
                _Name_Area = value;
                OnPropertyChanged("Name_Area");
            }
        }
    }
}
