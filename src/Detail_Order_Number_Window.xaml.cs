/*
 * Code-behind for a window whose only logic passes itself to its view model's WindowLoaded command
 * after loading.
 */
using System.Windows;
using System.Windows.Controls;


namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Detail_Order_Number_Window.xaml
    /// </summary>
    public partial class Detail_Order_Number_Window : Window
    {
        public Detail_Order_Number_Window()
        {
            InitializeComponent();
        }

        /// <summary>
        /// There is no ?. here, so a DataContext of another type gives null and throws
        /// NullReferenceException.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.DetailOrderNumberWindowViewModels).WindowLoaded.Execute(this);
        }
    }
}
