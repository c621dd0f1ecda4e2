/*
 * Code-behind for the staff accounts and fingerprints page.
 */
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.ManagerChilds
{
    /// <summary>
    /// Staff accounts and fingerprints (ManagerViewModels.Open_Add_User): AddUserViewModels.
    /// </summary>
    public partial class AddUserUC : UserControl
    {
        public AddUserUC()
        {
            InitializeComponent();
            // DataContext is not set here; on each Loaded, WindowLoaded runs with null only when
            // it is an AddUserViewModels.
            Loaded += (s, e) => (DataContext as ViewModels.ManagerChildViewModels.AddUserViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
