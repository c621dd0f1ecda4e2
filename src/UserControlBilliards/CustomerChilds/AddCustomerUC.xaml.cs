/*
 * A user control that shows a customer list, loads more pages as the user scrolls, and hands its
 * actions to an AddCustomerVM it creates as its DataContext. When the control loads, it runs the
 * view model's Windowloaded command. When a loading storyboard completes, the progress indicator
 * is hidden and the content grid shown. Each time the list reaches its bottom, the page counter
 * goes up and Scroll_Order_Load_More runs with the new page and this control. FindChild is the
 * depth-first visual-tree search used to reach the list's inner ScrollViewer.
 */
using Lorrovan.ViewModels.CustomerChildViewModels;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lorrovan.UserControlBilliards.CustomerChilds
{
    /// <summary>
    /// Interaction logic for AddCustomerUC.xaml
    /// </summary>
    public partial class AddCustomerUC : UserControl
    {
        /// <summary>
        /// Number of the last requested page. The constructor sets it to 1 and only the scroll
        /// handler increases it; nothing here resets it.
        /// </summary>
        public int Page { get; set; }
        /// <summary>
        /// Searches depth first, visiting children in order and returning the first match. A child
        /// that is not a T is searched recursively. A T is returned when childName is null or
        /// empty, or when its Name equals childName. A T with another name is skipped without
        /// searching its children, so a match nested inside it is not found. Returns null if parent
        /// is null or nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }
        #region Constructor
        public AddCustomerUC()
        {
            this.InitializeComponent();
            Page = 1;
            this.DataContext = new AddCustomerVM();
            // The cast assumes the DataContext is still the AddCustomerVM set above; the command
            // receives null as its parameter.
            Loaded += (s, e) => ((AddCustomerVM)this.DataContext).Windowloaded.Execute(null);
        }
        #endregion

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            DeterminateCircularProgress.Visibility = Visibility.Hidden;
            Grid_Content.Visibility = Visibility.Visible;
        }

        private void Data_Order_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                var data = (AddCustomerVM)this.DataContext;
                var listView = (ListView)(sender);
                // The search starts at the ListView's children, so it finds the first ScrollViewer
                // inside the list's template.
                var scroll = FindChild<ScrollViewer>(listView, null);
                // Fires only when the list is scrolled to the very bottom and has a scroll range.
                // A list that fits without scrolling (ScrollableHeight 0) or sits at the top never
                // asks for more.
                if (scroll.VerticalOffset == scroll.ScrollableHeight && scroll.VerticalOffset != 0 && scroll.ScrollableHeight != 0)
                {
                    // Page is increased before the command runs, so the command receives the page
                    // being requested. For example, the first bottom reached sends 2.
                    this.Page += 1;
                    if (Page == 2)
                    {
                        // When page 2 is requested, the list jumps back to the top. Later pages
                        // keep the current offset instead.
                        scroll.ScrollToVerticalOffset(0);
                    }
                    // Passing data to Command

                    var scroll_cus = new Passing_Scroll_Customer()
                    {
                        Page = this.Page,
                        CustomerUC_Control = this,
                    };
                    // The command receives the control itself along with the page, so the view
                    // model can act on this control.
                    data.Scroll_Order_Load_More.Execute(scroll_cus);

                    // Continue Scroll
                    if (Page != 2)
                    {
                        scroll.ScrollToVerticalOffset(scroll.VerticalOffset);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
