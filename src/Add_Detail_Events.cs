/*
 * WPF window code-behind that, once loaded, passes itself to the WindowLoaded command of the
 * AddDetailEventViewModles held in DataContext.
 */
using System.Windows;
using System.Runtime.CompilerServices;
using System.Media;
using Newtonsoft.Json;

using Lorrovan.Models;
using Lorrovan.ViewModels;
namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Add_Detail_Events.xaml
    /// </summary>
    public partial class Add_Detail_Events : Window
    {

        public Add_Detail_Events()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The constructor never assigns DataContext, so it must already hold that type when Loaded
        /// fires, or this cast throws.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((AddDetailEventViewModles)DataContext).WindowLoaded.Execute(this);
        }
    }
}
