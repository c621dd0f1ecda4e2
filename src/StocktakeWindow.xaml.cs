using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    public partial class StocktakeWindow : Window
    {
        public StocktakeWindow()
        {
            InitializeComponent();
            this.DataContext = new StocktakeViewModels();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as StocktakeViewModels)?.WindowLoaded?.Execute(this);
        }
    }
}
