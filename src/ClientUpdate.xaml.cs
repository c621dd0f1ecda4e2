using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
            UpdateWebBrowser.Navigate(ServerEndpoints.Ftp("Billiards_Manage_Software/release/"));
        }
    }
}
