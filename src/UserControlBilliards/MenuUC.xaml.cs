/*
 * Hosts the menu view, which gets its own new MenuViewModels. On load it runs that view model's
 * WindowLoaded command with the control, and it swaps the progress indicator for the content grid
 * when the storyboard ends. Passing_Scroll_2 carries OrderUC's page number and the control itself
 * to a load-more command.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.UserControlBilliards.SettingChilds;
using Lorrovan.ViewModels.SettingChildViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for MenuUC.xaml
    /// </summary>
    public partial class MenuUC : UserControl
    {
        public MenuUC()
        {
            InitializeComponent();
            this.DataContext = new ViewModels.MenuViewModels();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.MenuViewModels)?.WindowLoaded?.Execute(this);
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }

    }

    public class Passing_Scroll_2
    {
        public int Page { get; set; }
        public OrderUC OrderUC_Control { get; set; }
    }

    public static class UIHelper_2
    {
        /// <summary>
        /// Climbs one parent at a time and returns the nearest ancestor of type T. It returns null
        /// once the root is passed without a match, and the child itself is never tested.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);

            if (parent == null) return null;
            if (parent is T typedParent)
                return typedParent;

            return FindVisualParent<T>(parent); // Recursive search
        }
    }
}
