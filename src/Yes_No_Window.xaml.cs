using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Yes_No_Window.xaml
    /// </summary>
    public partial class Yes_No_Window : Window
    {
        public Yes_No_Window()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as ViewModels.YesNoWindowViewModels).WindowLoaded.Execute(null);
        }
    }
}
