/*
 * Code-behind for a window whose only logic hands itself to the view model's WindowLoaded command
 * after loading.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Visibility = System.Windows.Visibility;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for CheckOut.xaml
    /// </summary>
    public partial class CheckOut : Window
    {
        public CheckOut()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because as is used without ?., a DataContext of another type becomes null and the call
        /// throws NullReferenceException.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as CheckOutViewModels).WindowLoaded.Execute(this);
        }
    }
}
