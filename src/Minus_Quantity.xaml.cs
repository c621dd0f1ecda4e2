/*
 * Once the window has loaded, hands it to the WindowLoaded command of MinusQuantityViewModels. The
 * null-conditional makes this a no-op when the DataContext is unset or of another type.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Google.Apis.Auth.OAuth2;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Minus_Quantity.xaml
    /// </summary>
    public partial class Minus_Quantity : Window
    {
       
        public Minus_Quantity()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.MinusQuantityViewModels)?.WindowLoaded.Execute(this);
        }
    }
}
