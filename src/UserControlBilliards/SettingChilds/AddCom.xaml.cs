using Lorrovan.CustomMessageBox_UC;
using Lorrovan.DeviceIntegrator_Class;
using Lorrovan.Helpers;
using Lorrovan.Models;
using Lorrovan.NewUI.CustomMessageBox;
using Lorrovan.Proccessors;
using LiveCharts.Defaults;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    public partial class AddCom : UserControl
    {
        /// <summary>
        /// No DataContext is set here; bindings rely on the parent's DataContext.
        /// </summary>
        public AddCom()
        {
            InitializeComponent();
        }
    }
}
