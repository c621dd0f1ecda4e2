/*
 * The constructor creates a VATViewModels as DataContext. Each Loaded event casts DataContext back
 * to that type and runs its WindowLoaded command, with the control as the parameter.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for VATUC.xaml
    /// </summary>
    public partial class VATUC : UserControl
    {
        public VATUC()
        {
            InitializeComponent();
            this.DataContext = new VATViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((VATViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
