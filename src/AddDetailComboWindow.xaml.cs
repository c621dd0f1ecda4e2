/*
 * WPF window code-behind that creates its own view model and hands the window to it on load.
 */
using System.Windows;
using Lorrovan.ViewModels.SettingChildViewModels;
namespace Lorrovan
{
    /// <summary>
    /// Cửa sổ thêm combo chi tiết
    /// </summary>
    public partial class AddDetailComboWindow : Window
    {
        public AddDetailComboWindow()
        {
            InitializeComponent();
            this.DataContext = new AddDetailComboViewModels();
        }
        /// <summary>
        /// The cast assumes DataContext still holds the view model set in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddDetailComboViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
