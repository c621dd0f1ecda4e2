using System.Windows;
using System.Windows.Controls;
using Lorrovan.ViewModels;
namespace Lorrovan
{
    /// <summary>
    /// Cửa sổ thêm thẻ tập theo thời gian chi tiết
    /// </summary>
    public partial class AddDetailTimeTrainingCardWindow : Window
    {
        public AddDetailTimeTrainingCardWindow()
        {
            InitializeComponent();
            // Each window gets a new view model, and nothing is shared with other open windows.
            this.DataContext = new AddDetailTimeTrainingCardViewModels();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddDetailTimeTrainingCardViewModels)DataContext).WindowLoaded.Execute(this);
        }
    }
}
