/*
 * Switches the manager screen's content among three child views. Each command builds a fresh user
 * control and assigns it to Current_View, whose setter raises PropertyChanged. Because
 * WindowLoaded and Open_Error_Bonus_Reason both show TypeErrorBonusUC, that view is the default.
 */
using System.Windows;
using System.Windows.Input;
using Lorrovan.UserControlBilliards.ManagerChilds;

namespace Lorrovan.ViewModels
{
    class ManagerViewModels : BaseViewModels
    {
        #region Hiển thị View đang hiện
        // Hiển thị View đang hiện
        private FrameworkElement _Current_View;
        /// <summary>
        /// Holds only the latest view; each command replaces it with a fresh instance.
        /// </summary>
        public FrameworkElement Current_View
        {
            get => _Current_View;
            set
            {
                _Current_View = value;
                OnPropertyChanged("Current_View");
            }
        }
        #endregion
        public ICommand WindowLoaded { get; set; }
        public ICommand Open_Error_Bonus_Reason { get; set; }
        public ICommand Open_Add_Error_Bonus { get; set; }
        public ICommand Open_Add_User { get; set; }
        
        /// <summary>
        /// Every command can always execute and ignores its parameter.
        /// </summary>
        public ManagerViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                TypeErrorBonusUC View_Child_Shelf = new TypeErrorBonusUC();
                // A new instance on each call means any input left in the previous view is
                // dropped.
                Current_View = View_Child_Shelf;
            });
            Open_Error_Bonus_Reason = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                TypeErrorBonusUC View_Child_Shelf = new TypeErrorBonusUC();
                Current_View = View_Child_Shelf;
            });
            Open_Add_User = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddUserUC View_Child_Shelf = new AddUserUC();
                Current_View = View_Child_Shelf;
            });
            Open_Add_Error_Bonus = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddErrorBonusUC View_Child_Shelf = new AddErrorBonusUC();
                Current_View = View_Child_Shelf;
            });


        }
    }
}
