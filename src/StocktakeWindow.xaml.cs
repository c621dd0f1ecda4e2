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
        }
    }
}
