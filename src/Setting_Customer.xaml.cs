/*
 * On Loaded, runs the WindowLoaded command of SettingCustomerViewModels with no parameter. The
 * null-conditional skips it when the DataContext is unset or of another type.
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
    /// Interaction logic for SettingCustomer.xaml
    /// </summary>
    public partial class SettingCustomer : System.Windows.Window
    {
        public SettingCustomer()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as SettingCustomerViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
