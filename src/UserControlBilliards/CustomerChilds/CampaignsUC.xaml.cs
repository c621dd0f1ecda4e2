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
        /// Its DataContext (CampaignViewModels) is set in the XAML; unlike AddCustomerUC it wires no
        /// animation handler.
        /// </summary>
        public CampaignsUC()
        {
            this.InitializeComponent();
            Loaded += (s, e) => (DataContext as CampaignViewModels)?.WindowLoaded.Execute(null);
        }
        #endregion
    }
}
