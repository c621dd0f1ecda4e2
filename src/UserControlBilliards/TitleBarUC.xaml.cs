/*
 * Creates a TitleBarViewModels and stores it both in Title_Bar_VM and as DataContext, then runs
 * its WinndowLoaded command with the control on Loaded. The handler reads Title_Bar_VM at that
 * moment, so replacing it changes which model is used.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for TitleBarUC.xaml
    /// </summary>
    public partial class TitleBarUC : UserControl
    {
        public ViewModels.TitleBarViewModels Title_Bar_VM { get; set; }

        public TitleBarUC()
        {
            InitializeComponent();
            this.DataContext = Title_Bar_VM = new ViewModels.TitleBarViewModels();
            Loaded += (s, e) => Title_Bar_VM.WinndowLoaded.Execute(this);
        }
    }
}
