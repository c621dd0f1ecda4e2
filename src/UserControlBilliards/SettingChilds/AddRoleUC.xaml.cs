/*
 * Hosts an AddRoleViewModels that the constructor creates and sets as DataContext. Each time the
 * control loads, it runs that view model's WindowLoaded command and passes the control itself.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddRoleUC.xaml
    /// </summary>
    public partial class AddRoleUC : UserControl
    {
        public AddRoleUC()
        {
            InitializeComponent();
            this.DataContext = new AddRoleViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddRoleViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
