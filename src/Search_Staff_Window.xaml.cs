/*
 * Window with no logic of its own beyond loading its XAML layout in the constructor.
 */
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Interaction logic for Search_Staff_Window.xaml
    /// </summary>
    public partial class Search_Staff_Window : Window
    {
        public Search_Staff_Window()
        {
            InitializeComponent();
        }
    }
}
