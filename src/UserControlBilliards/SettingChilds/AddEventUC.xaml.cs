using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddEventUC.xaml
    /// </summary>
    public partial class AddEventUC : UserControl
    {

        /// <summary>
        /// The DataContext is set in the XAML.
        /// </summary>
        public AddEventUC()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddEventViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
