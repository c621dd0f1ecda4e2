using Lorrovan.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Chi tiết bàn (DataContext: DetailTableNewVersionViewModel). Người gọi gán Id_Table và cổng COM
    /// trước khi control được hiển thị.
    /// </summary>
    public partial class DetailTableNewVersion : UserControl
    {
        public DetailTableNewVersion()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as DetailTableNewVersionViewModel).WindowLoaded.Execute(null);
            Game_Orders_Loaded(this, e);
        }

        /// <summary>
        /// Chọn toàn bộ dòng của bàn rồi tính lại tiền theo lựa chọn (gọi lại sau mỗi lần nạp dữ liệu)
        /// </summary>
        public void Game_Orders_Loaded(object sender, RoutedEventArgs e)
        {
            DetailTableNewVersionViewModel viewModel = DataContext as DetailTableNewVersionViewModel;
            viewModel.ListView_Game_Orders = List_Game_Orders;
            List_Game_Orders.SelectAll();
            if (viewModel.Game_Orders_Selection_Changed.CanExecute(List_Game_Orders))
                viewModel.Game_Orders_Selection_Changed.Execute(List_Game_Orders);
        }

        private void Game_Orders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetailTableNewVersionViewModel viewModel = DataContext as DetailTableNewVersionViewModel;
            if (viewModel.Game_Orders_Selection_Changed.CanExecute(List_Game_Orders))
                viewModel.Game_Orders_Selection_Changed.Execute(List_Game_Orders);
        }
    }
}
