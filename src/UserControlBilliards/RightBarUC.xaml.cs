using Lorrovan.CustomMessageBox_UC;
using Lorrovan.DeviceIntegrator_Class;
using Lorrovan.Functions;
using Lorrovan.Helpers;
using Lorrovan.Helpers.API;
using Lorrovan.Proccessors.FrontendProcessors;
using Lorrovan.State;
using Lorrovan.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for RightBarUC.xaml
    /// </summary>
    public partial class RightBarUC : UserControl
    {
        /// <summary>
        /// No DataContext is set here, so bindings use the one inherited from the hosting element.
        /// </summary>
        public RightBarUC()
        {
            InitializeComponent();
        }
    }
}
