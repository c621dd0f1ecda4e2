/*
 * Code-behind for the ingredient list page: it creates its own AddIngredientListViewModels and,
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
    /// Interaction logic for AddIngredientsUC.xaml
    /// </summary>
    public partial class AddIngredientsUC : UserControl
    {
        public AddIngredientsUC()
        {
            InitializeComponent();
            this.DataContext = new AddIngredientListViewModels();
        }

        /// <summary>
        /// Does nothing if DataContext was replaced by another type or WindowLoaded is null.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddIngredientListViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
