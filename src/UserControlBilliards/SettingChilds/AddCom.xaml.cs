using Lorrovan.Helpers;
using Lorrovan.Models;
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
