using System.Windows;

namespace Lorrovan
{
    public partial class ChatBrowser : Window
    {
        public ChatBrowser()
        {
            InitializeComponent();
        }
    }
}
