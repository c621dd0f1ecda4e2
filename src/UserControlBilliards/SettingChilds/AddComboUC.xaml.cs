/*
 * Creates its own AddComboViewModels in the constructor and, on load, runs that view model's
 * WindowLoaded command with the control; the cast holds while nothing replaces the DataContext.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddComboUC.xaml
    /// </summary>
    public partial class AddComboUC : UserControl
    {
        public AddComboUC()
        {
            InitializeComponent();
            this.DataContext = new AddComboViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddComboViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
