/*
 * Switches one content area between several product-management forms. Current_View holds the
 * control on screen and raises a change notification so a bound presenter can swap it in. Each
 * command replaces it with a newly built control. WindowLoaded sets the unit form as the starting
 * view, the same form Open_Add_Unit opens.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class ProductViewModels : BaseViewModels
    {
        /// <summary>
        /// Each command assigns a brand-new control here, so leaving a form and returning to it
        /// discards anything typed into the earlier instance.
        /// </summary>
        private FrameworkElement _Current_View;
        public FrameworkElement Current_View { get => _Current_View; set { _Current_View = value; OnPropertyChanged("Current_View"); } }
        public ICommand Complete_Loading { get; set; }
        public ICommand WindowLoaded { get; set; }
        public ICommand Open_Add_Unit { get; set; }
        public ICommand Open_Add_Input_Order { get; set; }
        public ICommand Open_Add_Output_Products_Order { get; set; }
        public ICommand Open_Add_Suplier { get; set; }
        public ProductViewModels()
        {
            // Always executable; on window load it puts the unit form in place so the content area
            // has something to show from the start.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }
            , (p) =>
            {
                Current_View = new AddUnitUC();

            });

            Open_Add_Unit = new RelayCommand<object>((p) =>
            {
                return true;
            }
            , (p) =>
            {
                Current_View = new AddUnitUC();

            });
            Open_Add_Input_Order = new RelayCommand<object>((p) =>
            {
                return true;
            }
           , (p) =>
           {
               Current_View = new AddInputOrdersUC();

           });
            Open_Add_Output_Products_Order = new RelayCommand<object>((p) =>
            {
                return true;
            }
            , (p) =>
            {
                Current_View = new AddOutputOrdersUC();

            });
            Open_Add_Suplier = new RelayCommand<object>((p) =>
            {
                return true;
            }
            , (p) =>
            {
                Current_View = new AddSuplierUC();

            });
        }
    }
}
