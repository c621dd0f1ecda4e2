using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    /// <summary>
    /// Interaction logic for AddCardsUC.xaml
    /// </summary>
    public partial class AddCardsUC : UserControl
    {
        /// <summary>
        /// No DataContext is set here; bindings rely on the parent's DataContext.
        /// </summary>
        public AddCardsUC()
        {
            InitializeComponent();
        }
    }
}
