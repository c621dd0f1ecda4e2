/*
 * Bindable row with an Id, a Name and an IsChecked flag; only IsChecked raises a change
 * notification when set.
 */
namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class EmpCategoryItem : BaseViewModels
    {
        private bool _IsChecked;

        public int Id { get; set; }
        public string Name { get; set; }

        public bool IsChecked
        {
            get { return _IsChecked; }
            set { _IsChecked = value; OnPropertyChanged("IsChecked"); }

        }
    }
}
