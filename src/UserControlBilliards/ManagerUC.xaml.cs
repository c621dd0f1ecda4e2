/*
 * Hosts the manager view. Once loaded, it runs the ManagerViewModels WindowLoaded command with no
 * parameter. When the loading storyboard completes, it hides the circular progress indicator and
 * shows the content grid.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.UserControlBilliards.SettingChilds;
using Lorrovan.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for ManagerUC.xaml
    /// </summary>
    public partial class ManagerUC : UserControl
    {
        /// <summary>
        /// DataContext (ManagerViewModels) is set in the XAML.
        /// </summary>
        public ManagerUC()
        {
            InitializeComponent();
            // The as-cast with ?. skips the command when the DataContext is not a
            // ManagerViewModels.
            Loaded += (s, e) => (DataContext as ManagerViewModels)?.WindowLoaded.Execute(null);
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }
    }
}
