/*
 * Creates an AddTableViewModels in the constructor and sets it as DataContext. Each time the
 * control fires Loaded, it executes that view model's WindowLoaded command with the control itself
 * as the parameter.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddTableUC.xaml
    /// </summary>
    public partial class AddTableUC : UserControl
    {
        public AddTableUC()
        {
            InitializeComponent();
            this.DataContext = new AddTableViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddTableViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
