/*
 * Code-behind for the supplier page: it creates its own AddSuplierViewModels and, once loaded,
 * runs that model's WindowLoaded command with the control as parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for AddSuplierUC.xaml
    /// </summary>
    public partial class AddSuplierUC : UserControl
    {
        public AddSuplierUC()
        {
            InitializeComponent();
            this.DataContext = new AddSuplierViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddSuplierViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
