using Lorrovan.Helpers;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddFixedCostUC.xaml
    /// </summary>
    public partial class AddFixedCostUC : UserControl
    {
        /// <summary>
        /// No DataContext is set here; it is inherited from the settings screen that hosts it.
        /// </summary>
        public AddFixedCostUC()
        {
            InitializeComponent();
        }
    }
}
