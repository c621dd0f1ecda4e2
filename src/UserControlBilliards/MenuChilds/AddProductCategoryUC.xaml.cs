/*
 * Code-behind for the product category page: it creates its own AddProductCategoryViewModels and,
 * once loaded, runs that model's WindowLoaded command with the control as parameter.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.MenuChildViewModels;
using Lorrovan.ViewModels.ProductChildViewModels;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for AddProductCategoryUC.xaml
    /// </summary>
    public partial class AddProductCategoryUC : UserControl
    {
        public AddProductCategoryUC()
        {
            InitializeComponent();
            this.DataContext = new AddProductCategoryViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddProductCategoryViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
