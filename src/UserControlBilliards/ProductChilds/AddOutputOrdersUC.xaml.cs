/*
 * Code-behind for the stock output page: it creates its own AddOutputOrderViewModels and, once
 * loaded, runs that model's WindowLoaded command with the control as parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for AddOutputOrdersUC.xaml
    /// </summary>
    public partial class AddOutputOrdersUC : UserControl
    {
        public AddOutputOrdersUC()
        {
            InitializeComponent();
            this.DataContext = new AddOutputOrderViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddOutputOrderViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
