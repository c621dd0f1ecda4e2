/*
 * Code-behind for the stock input page: it creates its own AddInputOrderViewModels and, once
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
    /// Interaction logic for AddInputOrdersUC.xaml
    /// </summary>
    public partial class AddInputOrdersUC : UserControl
    {
        public AddInputOrdersUC()
        {
            InitializeComponent();
            this.DataContext = new AddInputOrderViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddInputOrderViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
