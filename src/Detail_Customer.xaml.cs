/*
 * Code-behind for a window that runs the customer detail view model's WindowLoaded command once
 * loaded, passing null rather than the window itself, so the view model gets no reference to it.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using Lorrovan.ViewModels;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DataFormats = System.Windows.DataFormats;
using Visibility = System.Windows.Visibility;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Detail_Customer.xaml
    /// </summary>
    public partial class Detail_Customer : Window
    {
        public Detail_Customer()
        {
            InitializeComponent();
            // The ?. makes a missing or differently typed DataContext a silent no-op.
            Loaded += (s, e) => (DataContext as ViewModels.CustomerChildViewModels.DetailCustomerViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
