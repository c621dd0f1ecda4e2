/*
 * Forwards each of the three PasswordBox changes to its matching command on the
 * FirstLoginViewModels DataContext. The box itself is passed, because PasswordBox.Password is not
 * a dependency property and cannot be bound.
 */
using Lorrovan.Models;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for First_Login.xaml
    /// </summary>
    public partial class First_Login : Window
    {
        public First_Login()
        {
            InitializeComponent();
            passwordBox.PasswordChanged += (s, e) => (DataContext as ViewModels.FirstLoginViewModels).PasswordBox_Changed.Execute(passwordBox);
            regPasswordBox.PasswordChanged += (s, e) => (DataContext as ViewModels.FirstLoginViewModels).Reg_PasswordBox_Changed.Execute(regPasswordBox);
            reRegPasswordBox.PasswordChanged += (s, e) => (DataContext as ViewModels.FirstLoginViewModels).Re_Reg_PasswordBox_Changed.Execute(reRegPasswordBox);
        }
    }
}
