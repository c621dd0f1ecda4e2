/*
 * Code-behind for the unit page: it creates its own AddUnitViewModels and, once loaded, runs that
 * model's WindowLoaded command with the control as parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for AddUnitUC.xaml
    /// </summary>
    public partial class AddUnitUC : UserControl
    {
        public AddUnitUC()
        {
            InitializeComponent();
            this.DataContext = new AddUnitViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddUnitViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
