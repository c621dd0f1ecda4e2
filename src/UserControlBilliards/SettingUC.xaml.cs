/*
 * Hosts the settings view; this code does not assign its DataContext. The Loaded handler casts
 * that DataContext to SettingViewModels and runs its WindowLoaded command with the control. When
 * the loading storyboard completes, it hides the progress indicator and shows the content grid.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.UserControlBilliards.SettingChilds;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for SettingUC.xaml
    /// </summary>
    public partial class SettingUC : UserControl
    {
        public SettingUC()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((Lorrovan.ViewModels.SettingViewModels)DataContext).WindowLoaded.Execute(this);
        }
        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }
    }
}
