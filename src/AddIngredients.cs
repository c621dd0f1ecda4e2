using System.Data.SqlTypes;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.TextFormatting;
using Lorrovan.Models;
namespace Lorrovan
{
    public partial class AddIngredients : Window
    {
        /// <summary>
        /// The caller sets Id_Product on the view model before ShowDialog; the recipe is loaded
        /// when the window has loaded.
        /// </summary>
        public AddIngredients()
        {
            InitializeComponent();
            this.DataContext = new ViewModels.AddIngredientsViewModels();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.AddIngredientsViewModels)?.WindowLoaded?.Execute(this);
        }
    }

}
