using Lorrovan.Models;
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
            Loaded += (s, e) => (DataContext as ViewModels.LoginWindowViewModels).WindowLoaded.Execute(null);
            passwordBox.PasswordChanged += (s, e) => (DataContext as ViewModels.LoginWindowViewModels).PasswordBox_Changed.Execute(passwordBox);
            // The view model is shared (App.xaml): what a caller asked to open after this login is
            // not left for the next one.
            Closed += (s, e) => (DataContext as ViewModels.LoginWindowViewModels).Open_Element_Affter_Login_Success = null;
        }
    }
}
