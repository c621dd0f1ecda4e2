/*
 * Loads the right-bar XAML and nothing more; no DataContext is set here, so its bindings use one
 * set in XAML or inherited.
 */
using Lorrovan.Helpers;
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
        public RightBarUC()
        {
            InitializeComponent();
        }
    }
}
