namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    /// <summary>
    /// Parameter AddCustomerUC hands to AddCustomerVM.Scroll_Order_Load_More: the page asked for and
    /// the control that asked.
    /// </summary>
    public class Passing_Scroll_Customer
    {
        public int Page { get; set; }
        public UserControlBilliards.CustomerChilds.AddCustomerUC CustomerUC_Control { get; set; }
    }
}
