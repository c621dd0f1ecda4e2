using Lorrovan.LorrovanGame2026.Helper;
using Lorrovan.LorrovanGame2026.ViewModel;
using Lorrovan.FileServices;
using Lorrovan.Models;
using Lorrovan.Properties;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
     

        /// <summary>
        /// Window with no code-behind logic; login handling lives in the XAML and its bindings.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
        }
    }
}
