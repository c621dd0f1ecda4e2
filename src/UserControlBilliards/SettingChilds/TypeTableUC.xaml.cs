/*
 * Hosts a TypeTableViewModels that the constructor creates and sets as DataContext. Whenever the
 * control loads, it executes that view model's WindowLoaded command and passes the control itself.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for TypeTableUC.xaml
    /// </summary>
    public partial class TypeTableUC : UserControl
    {
        public TypeTableUC()
        {
            InitializeComponent();
            this.DataContext = new TypeTableViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((TypeTableViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
