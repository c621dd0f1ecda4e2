using Lorrovan.ViewModels;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Search_Customer.xaml
    /// </summary>
    public partial class Search_Customer : Window
    {
        /// <summary>
        /// Window with no code-behind logic; its behaviour comes from the XAML.
        /// </summary>
        public Search_Customer()
        {
            InitializeComponent();
        }
    }
}
