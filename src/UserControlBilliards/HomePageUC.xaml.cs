/*
 * Gives one lazily created home page control bound to the shared home page view model. The
 * UserControl_Loaded handler runs that view model's WindowLoaded command and passes the control
 * itself as the parameter.
 */
using Lorrovan.Models;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for HomePageUC.xaml
    /// </summary>
    public partial class HomePageUC : UserControl
    {
        private static HomePageUC _instance = null;
        public static HomePageUC Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new HomePageUC
                    {
                        DataContext = ViewModels.HomePageMVVM2025.Instance
                    };
                }
                return _instance;
            }
        }
        /// <summary>
        /// Private, so instances come only from Instance.
        /// </summary>
        private HomePageUC()
        {
            InitializeComponent();
            this.DataContext = ViewModels.HomePageMVVM2025.Instance;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModels.HomePageMVVM2025.Instance.WindowLoaded.Execute(this);
        }
    }
}
