using Lorrovan.Models;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for First_Login.xaml
    /// </summary>
    public partial class First_Login : Window
    {
        /// <summary>
        /// Window with no code-behind logic; its behaviour comes from the XAML.
        /// </summary>
        public First_Login()
        {
            InitializeComponent();
        }
    }
}
