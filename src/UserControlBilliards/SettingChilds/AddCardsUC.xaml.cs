using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddCardsUC.xaml
    /// </summary>
    public partial class AddCardsUC : UserControl
    {
        /// <summary>
        /// The DataContext is set in the XAML.
        /// </summary>
        public AddCardsUC()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddCardViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
