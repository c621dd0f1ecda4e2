using System.Windows;
using System.Windows.Controls;


namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Detail_Order_Number_Window.xaml
    /// </summary>
    public partial class Detail_Order_Number_Window : Window
    {
        public Detail_Order_Number_Window()
        {
            InitializeComponent();
        }
    }
}
