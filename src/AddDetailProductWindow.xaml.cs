using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Cửa sổ thêm sản phẩm chi tiết
    /// </summary>
    public partial class AddDetailProductWindow : Window
    {
        /// <summary>
        /// No DataContext is set here, so bindings depend on whatever the XAML or the caller
        /// provides.
        /// </summary>
        public AddDetailProductWindow()
        {
            InitializeComponent();
        }
    }
}
