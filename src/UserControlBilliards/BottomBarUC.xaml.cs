using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Bottom bar of the main window: staff, light-board and phone-server status, licence date,
    /// version, and the cleaning lights of an area (BottomBarViewModels, one shared instance).
    /// </summary>
    public partial class BottomBarUC : UserControl
    {
        public BottomBarUC()
        {
            InitializeComponent();
            DataContext = ViewModels.BottomBarViewModels.Instance;
            Loaded += (s, e) => ViewModels.BottomBarViewModels.Instance.Windowloaded.Execute(null);
        }
    }
}
