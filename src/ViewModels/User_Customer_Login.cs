/*
 * View model for a login screen that holds a User, notifying bound views when it is replaced, and
 * exposes a settable login command.
 */
using Lorrovan.Models;
using Newtonsoft.Json;

using System.Windows.Threading;
using System.Net.Http;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    public class User_Customer_Login : BaseViewModels
    {

        private User _User;
        public User User
        {
            get => _User;
            set { _User = value; OnPropertyChanged("User"); }
        }

        public ICommand Login_Command { get; set; }

    }
}
