/*
 * Code-behind for a window whose only logic hands itself to its view model's WindowLoaded command
 * when loading ends.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Add_Quantity.xaml
    /// </summary>
    public partial class Add_Quantity : Window
    {
        public Add_Quantity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The ?. skips the call when DataContext is not that view model.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.AddQuantityViewModels)?.WindowLoaded.Execute(this);
        }
    }
}
