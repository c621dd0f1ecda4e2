/*
 * Hosts the order list and drives its paged loading. Each time the list's inner ScrollViewer
 * reaches the bottom, Page is increased and the page number and control go to the view model's
 * Scroll_Order_Load_More command. The constructor sets Page to 1, so the first bottom hit requests
 * page 2.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for OrderUC.xaml
    /// </summary>
    public partial class OrderUC : UserControl
    {

        /// <summary>
        /// Starts at 1 and goes up by one per bottom hit.
        /// </summary>
        public int Page { get; set; }

        /// <summary>
        /// Depth-first search that returns the first T whose Name matches, or the first T of any
        /// name when childName is null or empty. Children that are not T are searched recursively,
        /// but a T with a different name is not descended into. The result is null when parent is
        /// null or nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;

            T foundChild = null;
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                T childType = child as T;
                if (childType == null)
                {
                    foundChild = FindChild<T>(child, childName);
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        public OrderUC()
        {
            InitializeComponent();

            Page = 1;

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.OrderViewModels).WindowLoaded.Execute(this);
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }

        private void Data_Order_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

            try
            {
                ViewModels.OrderViewModels viewmodel_temp = (ViewModels.OrderViewModels)this.DataContext;

                var listView = (ListView)sender;

                ScrollViewer scrollViewer = FindChild<ScrollViewer>(listView, null);

                // Equal values mean the bottom. The next check excludes a list with nothing to
                // scroll, where both values are 0.
                if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight) // ScrollBar is at the end
                {
                    if (scrollViewer.VerticalOffset != 0 && scrollViewer.ScrollableHeight != 0)
                    {
                        Page++;

                        // On the first load-more (Page going from 1 to 2), the view jumps back to
                        // the top before the command runs.
                        if (Page == 2)
                        {
                            scrollViewer.ScrollToVerticalOffset(0);
                        }


                        Passing_Scroll_2 temp = new Passing_Scroll_2
                        {
                            Page = Page,
                            OrderUC_Control = this
                        };
                        viewmodel_temp.Scroll_Order_Load_More.Execute(temp);

                        // For later pages, the current offset is re-applied after the command
                        // runs.
                        if (Page != 2)
                        {
                            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
                        }
                    }

                }
            }
            catch (Exception err)
            {
            }
        }
    }
}
