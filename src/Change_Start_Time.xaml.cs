/*
 * Code-behind for a window that only passes itself to its view model's WindowLoaded command after
 * loading.
 */
using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Change_Start_Time.xaml
    /// </summary>
    public partial class Change_Start_Time : Window
    {
        public Change_Start_Time()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If DataContext is null or of another type, the ?. turns the call into nothing.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.ChangeStartTimeViewModels)?.WindowLoaded.Execute(this);
        }
    }
}
