/*
 * Hosts the product view with its own new ProductViewModels, created in the constructor so it
 * exists before Loaded. On load it runs WindowLoaded with the control, which is skipped if either
 * is null. When the storyboard completes, it hides the progress indicator and shows the content
 * grid.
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
    /// Interaction logic for ProductUC.xaml
    /// </summary>
    public partial class ProductUC : UserControl
    {
        public ProductUC()
        {
            InitializeComponent();
            this.DataContext = new ViewModels.ProductViewModels();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.ProductViewModels)?.WindowLoaded?.Execute(this);
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }
    }
}
