/*
 * Code-behind for a window whose only logic is to pass itself to its view model's WindowLoaded
 * command once loading ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Add_Detail_Table_Price.xaml
    /// </summary>
    public partial class Add_Detail_Table_Price : Window
    {
        public Add_Detail_Table_Price()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This is a hard cast, so a DataContext of another type throws InvalidCastException.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddDetailTablePriceWinDowViewModels)DataContext).WindowLoaded.Execute(this);
        }


    }
}
