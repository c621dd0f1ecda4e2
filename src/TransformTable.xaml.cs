using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Transform_Table.xaml
    /// </summary>
    public partial class Transform_Table : Window
    {
        public Transform_Table()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.TransformTableViewModels)?.WindowLoaded.Execute(this);
        }
    }
}
