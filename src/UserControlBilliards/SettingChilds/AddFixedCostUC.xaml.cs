using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using Lorrovan.Helpers;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddFixedCostUC.xaml
    /// </summary>
    public partial class AddFixedCostUC : UserControl
    {
        /// <summary>
        /// The DataContext is set in the XAML.
        /// </summary>
        public AddFixedCostUC()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddFixedCostViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
