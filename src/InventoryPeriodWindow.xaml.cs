using Lorrovan.ViewModels;
using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for InventoryPeriodWindow.xaml
    /// </summary>
    public partial class InventoryPeriodWindow : Window
    {
        /// <summary>
        /// Window with no code-behind logic; its behaviour comes from the XAML.
        /// </summary>
        public InventoryPeriodWindow()
        {
            InitializeComponent();
        }

    }
}
