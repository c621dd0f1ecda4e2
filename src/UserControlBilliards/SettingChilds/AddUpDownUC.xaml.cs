/*
 * Sets a freshly created AddUpDownPriceViewModels as DataContext in the constructor. On each
 * Loaded event, it runs that view model's WindowLoaded command with the control itself as the
 * parameter.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddUpDownUC.xaml
    /// </summary>
    public partial class AddUpDownUC : UserControl
    {
        public AddUpDownUC()
        {
            InitializeComponent();
            this.DataContext = new AddUpDownPriceViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddUpDownPriceViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
