/*
 * Maps a requested page to a view and hands that view to a callback supplied by the owner, which
 * decides where it is shown.
 */
using System;
using System.Windows;
using Lorrovan.UserControlBilliards;
using Lorrovan.UserControlBilliards.CustomerChilds;

namespace Lorrovan.ViewModels
{
    public enum PageType { AddCustomer, AddCampaign, AddVoucher, HomePage }

    public class NavigationService
    {
        /// <summary>
        /// Navigate invokes this callback once per call.
        /// </summary>
        private readonly Action<FrameworkElement> _setView;

        public NavigationService(Action<FrameworkElement> setView)
        {
            _setView = setView;
        }

        public void Navigate(PageType page)
        {
            FrameworkElement newView = null;

            switch (page)
            {
                case PageType.AddCustomer:
                    newView = new AddCustomerUC();
                    break;

                case PageType.AddCampaign:
                    newView = new CampaignsUC();
                    break;
                
                case PageType.HomePage:
                    // The home page reuses one shared instance, while the other cases build a new
                    // control on every call.
                    newView = HomePageUC.Instance;
                    break;
            }

            _setView(newView);
        }
    }
}
