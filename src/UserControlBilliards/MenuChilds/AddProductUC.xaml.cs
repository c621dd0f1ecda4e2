/*
 * Code-behind for the product page: it creates its own AddProductViewModels and, once loaded, runs
 * that model's WindowLoaded command with the control as parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for AddProductUC.xaml
    /// </summary>
    public partial class AddProductUC : UserControl
    {
        public AddProductUC()
        {
            InitializeComponent();
            this.DataContext = new AddProductViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddProductViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
