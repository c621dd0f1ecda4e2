using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lorrovan.ViewModels.CustomerChildViewModels;

namespace Lorrovan.UserControlBilliards.CustomerChilds
{
    /// <summary>
    /// Interaction logic for CampaignsUC.xaml
    /// </summary>
    public partial class CampaignsUC : UserControl
    {
        #region Constructor
        /// <summary>
        /// Unlike AddCustomerUC, this control sets no DataContext and wires no animation handler
        /// here.
        /// </summary>
        public CampaignsUC()
        {
            this.InitializeComponent();
        }
        #endregion
    }
}
