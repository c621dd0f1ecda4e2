/*
 * Hosts the customer area's pages: a NavigationService is given a callback that stores each page
 * in Current_View, which raises change notification for the bound view. The constructor shows the
 * AddCustomer page at once, and commands switch between the customer and campaign pages or open
 * the vouchers dialog.
 */
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
     class CustomerViewModels : BaseViewModels
     {

        private readonly NavigationService _navigation;
        private FrameworkElement _Current_View;

        public FrameworkElement Current_View
        {
            get { return _Current_View; }
            set
            {
                _Current_View = value;
                OnPropertyChanged(nameof(Current_View));
            }
        }

        public ICommand Windowloaded { get; }
        public ICommand Open_Customer { get; }
        public ICommand Open_Campaign { get; }
        public ICommand Open_Vouchers { get; }

        public CustomerViewModels()
        {
            // The navigation service must exist before the first Navigate call, which already sets
            // Current_View inside the constructor.
            _navigation = new NavigationService(view => Current_View = view);
            _navigation.Navigate(PageType.AddCustomer);
            Open_Customer = new RelayCommand<object>(p => true, p => _navigation.Navigate(PageType.AddCustomer));
            Open_Campaign = new RelayCommand<object>(p => true, p => _navigation.Navigate(PageType.AddCampaign));
            // Vouchers belong to a campaign: the Vouchers window opens for the campaign selected on the campaigns page, as its row's voucher button does.
            Open_Vouchers = new RelayCommand<object>(p => (Current_View?.DataContext as CustomerChildViewModels.CampaignViewModels)?.Selected_Campaign_Item != null, p =>
            {
                // The new dialog's Id_Campaign is set from the selected campaign before
                // ShowDialog, so its view model holds the id when the window opens.
                Vouchers x = new Vouchers();
                (x.DataContext as CustomerChildViewModels.VouchersViewModels).Id_Campaign = ((CustomerChildViewModels.CampaignViewModels)Current_View.DataContext).Selected_Campaign_Item.Id;
                x.ShowDialog();
            });
        }
    }
}
