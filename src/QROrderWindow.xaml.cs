/*
 * The constructor sets a new QROrderViewModels as the DataContext. That happens before
 * Window_Loaded, which casts the DataContext directly and passes the window to its WindowLoaded
 * command.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using System.Data.SqlClient;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for QROrderWindow.xaml
    /// </summary>
    public partial class QROrderWindow : Window
    {
        public QROrderWindow()
        {
            InitializeComponent();
            this.DataContext = new Lorrovan.ViewModels.QROrderViewModels(); // gán ViewModel
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((QROrderViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
