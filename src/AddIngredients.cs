using System.Data.SqlTypes;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.TextFormatting;
using Lorrovan.Models;
namespace Lorrovan
{
    public partial class AddIngredients : Window
    {
        /// <summary>
        /// Only the XAML is loaded here. Any data or DataContext has to come from elsewhere.
        /// </summary>
        public AddIngredients()
        {
            InitializeComponent();
        }
    }

}
