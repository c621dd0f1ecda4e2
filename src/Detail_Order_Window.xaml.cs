/*
 * Code-behind for an order window that, once loaded, hands itself to its view model's WindowLoaded
 * command; everything else lives in the view model.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Detail_Order_Window.xaml
    /// </summary>
    public partial class Detail_Order_Window : Window
    {
        public Detail_Order_Window()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With as and no null check, a mismatched DataContext throws NullReferenceException here.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as DetailOrderWindowViewModels).WindowLoaded.Execute(this);
        }
    }
}
