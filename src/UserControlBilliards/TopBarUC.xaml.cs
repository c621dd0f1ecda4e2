/*
 * On Loaded, runs the WindowLoaded command of a ControlBarViewModels DataContext with a null
 * parameter. Any other or missing DataContext makes the handler do nothing.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for TopBarUC.xaml
    /// </summary>
    public partial class TopBarUC : UserControl
    {
        public TopBarUC()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as ViewModels.ControlBarViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
