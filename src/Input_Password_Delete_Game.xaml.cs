using Lorrovan.Models;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Input_Password_Delete_Game.xaml
    /// </summary>
    public partial class Input_Password_Delete_Game : Window
    {

        /// <summary>
        /// Window with no code-behind logic; any password handling lives in the XAML and its
        /// bindings.
        /// </summary>
        public Input_Password_Delete_Game()
        {
            InitializeComponent();
        }

        // PasswordBox.Password cannot be bound: each change hands the box to the view model.
        private void Password_Box_PasswordChanged(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.InputPasswordWindowVM)?.PasswordBox_Changed.Execute(sender);
        }
    }
}
