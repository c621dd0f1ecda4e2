/*
 * Code-behind for the page where errors and bonuses are given to staff.
 */
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.ManagerChilds
{
    /// <summary>
    /// Error/bonus given to staff (ManagerViewModels.Open_Add_Error_Bonus): AddErrorBonusViewModels.
    /// </summary>
    public partial class AddErrorBonusUC : UserControl
    {
        public AddErrorBonusUC()
        {
            InitializeComponent();
            // DataContext is not set here; on each Loaded, WindowLoaded runs with null only when
            // it is an AddErrorBonusViewModels.
            Loaded += (s, e) => (DataContext as ViewModels.ManagerChildViewModels.AddErrorBonusViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
