/*
 * Keeps one lazily created product window, bound to a shared view model and docked against the
 * right edge of the work area. ShowWindow loads the caller's table objects, game id and detail
 * view model into that view model, then either shows the window or brings it back to the front.
 * Closing is cancelled and the window is hidden instead, so the same instance and its state
 * survive between calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Lorrovan.ViewModels;
using Lorrovan.Models;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Add_Product_To_Game.xaml
    /// </summary>
    public partial class Add_Product_To_Game : Window
    {

        // 1. Định nghĩa biến Singleton
        private static Add_Product_To_Game? _instance;

        public static Add_Product_To_Game Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The constructor is private, so this getter is the only place the window is
                    // ever created.
                    _instance = new Add_Product_To_Game() { };
                }
                return _instance;
            }
        }

        private Add_Product_To_Game()
        {
            InitializeComponent();
            this.DataContext = AddProductToGameViewModels.Instance;

            double screenHeight = SystemParameters.PrimaryScreenHeight;  // Chiều cao màn hình
            // The window is the full primary screen height less 40 pixels. For example, 1080 gives
            // 1040.
            this.Height = screenHeight-40;   // Chỉnh cho cửa sổ cao toàn màn
            this.Width = 1000;
            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            // The right edge lines up with the work area's right edge. For example, a right edge
            // of 1920 and a width of 1000 gives Left 920.
            this.Left = workingArea.Right - this.Width;
            this.Top = 0;
            // 2. Xử lý khi người dùng nhấn nút X đóng cửa sổ
            this.Closing += (s, e) => {
                // Cancelling keeps the window usable. A real close would leave Instance holding a
                // window that WPF refuses to show again.
                e.Cancel = true; // Hủy lệnh đóng
                this.Hide();     // Ẩn cửa sổ đi
            };
        }
        public static void ShowWindow(Cus_Table_Home? table = null, Models.Table _table = null, int? Id_Game =null,DetailTableNewVersionViewModel dvm=null)
        {
            var window = Instance; // Gọi qua property 'Instance'
            var vm = window.DataContext as AddProductToGameViewModels;
            // All four values are overwritten on every call, so any argument left out resets its
            // property to null. They are set before Show so the Loaded command sees them.
            if(vm != null)
            {
                vm.Current_Table_Home = table;
                vm.Current_Table_Database = _table;
                vm.Id_Game = Id_Game;
                vm.Detail_Table_New_VM = dvm;
            }
            if (!window.IsVisible)
            {
                window.Show();
            }
            else
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                window.Focus();
            }

        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AddProductToGameViewModels)?.Windowloaded.Execute(this);
        }
    }
}
