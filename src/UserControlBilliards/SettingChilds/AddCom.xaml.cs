/*
 * On load, runs the WindowLoaded command of its AddComViewModels DataContext with the control. A
 * DataContext of another type makes the cast throw, and a null one gives a NullReferenceException.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using Lorrovan.Helpers;
using Lorrovan.Models;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    public partial class AddCom : UserControl
    {
        /// <summary>
        /// The DataContext is set in the XAML.
        /// </summary>
        public AddCom()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddComViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
