using System.Windows;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for DoubleConfirmTutorialWindow.xaml
    /// </summary>
    public partial class DoubleConfirmTutorialWindow : Window
    {
        public DoubleConfirmTutorialWindow()
        {
            InitializeComponent();
        }
    }
}
