using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddEventUC.xaml
    /// </summary>
    public partial class AddEventUC : UserControl
    {

        /// <summary>
        /// DataContext comes from the host because none is set here.
        /// </summary>
        public AddEventUC()
        {
            InitializeComponent();
        }
    }
}
