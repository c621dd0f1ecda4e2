/*
 * Window that, once loaded, passes itself to its view model's WindowLoaded command.
 */
using System.Windows;

namespace Lorrovan
{
    public partial class ChatBrowser : Window
    {
        public ChatBrowser()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as ViewModels.ChatBrowserViewModels).WindowLoaded.Execute(this);
        }
    }
}
