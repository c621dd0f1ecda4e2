/*
 * Code-behind for the order check-list page: it creates its own CheckListOrdersViewModels and,
 * once loaded, runs that model's WindowLoaded command with the control as its parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for CheckListOrdersUC.xaml
    /// </summary>
    public partial class CheckListOrdersUC : UserControl
    {
        public CheckListOrdersUC()
        {
            InitializeComponent();
            this.DataContext = new CheckListOrdersViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as CheckListOrdersViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
