/*
 * The constructor makes a new AddTrainingCardViewModels the DataContext. Every Loaded event then
 * casts DataContext back to that type and runs its WindowLoaded command, passing the control as
 * the command parameter.
 */
using Lorrovan.ViewModels.SettingChildViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddTrainingCardUC.xaml
    /// </summary>
    public partial class AddTrainingCardUC : UserControl
    {
        public AddTrainingCardUC()
        {
            InitializeComponent();
            this.DataContext = new AddTrainingCardViewModels();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddTrainingCardViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
