using Lorrovan.ViewModels;
using System.Windows;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Cửa sổ chọn/xóa khuyến mãi cho một game (DataContext: SelectEventForGameViewModels)
    /// </summary>
    public partial class SelectEventForGameWindow : Window
    {
        public SelectEventForGameWindow()
        {
            InitializeComponent();
        }

        // Game_Order_Id được người gọi gán sau khi tạo cửa sổ, nên danh sách nạp khi cửa sổ hiện
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectEventForGameViewModels)?.WindowLoaded.Execute(this);
        }
    }
}
