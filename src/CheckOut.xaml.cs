using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
using Visibility = System.Windows.Visibility;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for CheckOut.xaml
    /// </summary>
    public partial class CheckOut : Window
    {
        public CheckOut()
        {
            InitializeComponent();
        }
    }
}
