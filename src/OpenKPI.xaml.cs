/*
 * When the window's Window_Loaded handler fires, the window itself is passed to the WindowLoaded
 * command of OpenKPIViewModels.
 */
using Lorrovan.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for OpenKPI.xaml
    /// </summary>
    public partial class OpenKPI : Window
    {
        public OpenKPI()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as OpenKPIViewModels).WindowLoaded.Execute(this);
        }
    }
}
