using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Customer module page (ControlBarViewModels.Open_Customer_UC, access 4): its CustomerViewModels
    /// shows the customer list or the campaigns in Current_View.
    /// </summary>
    public partial class CustomerUC : UserControl
    {
        public CustomerUC()
        {
            InitializeComponent();
        }
    }
}
