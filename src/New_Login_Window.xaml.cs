using Lorrovan.LorrovanGame2026.Helper;
using Lorrovan.LorrovanGame2026.ViewModel;
using Lorrovan.FileServices;
using Lorrovan.Models;
using Lorrovan.Properties;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for New_Login_Window.xaml
    /// </summary>
    public partial class New_Login_Window : Window
    {
    

        /// <summary>
        /// Window with no code-behind logic; login handling lives in the XAML and its bindings.
        /// </summary>
        public New_Login_Window()
        {
            InitializeComponent();
        }
    }
}
