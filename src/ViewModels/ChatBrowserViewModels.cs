/*
 * Gives the chat browser window its list of chat messages. On load it points List_Message at the
 * main window view model's message collection. It does not build a list of its own. Setting the
 * property raises the change notification so that bindings refresh. The close command closes
 * whichever window is passed to it.
 */
namespace Lorrovan.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Windows;
    using Lorrovan.Models;
    using System.Windows.Input;

    internal class ChatBrowserViewModels : BaseViewModels
    {

        private ObservableCollection<ChatMessages> _List_Message;

        public ICommand WindowLoaded { get; set; }
        public ICommand CloseWindowCommand { get; set; }

        public ObservableCollection<ChatMessages> List_Message
        {
            get
            {
                return _List_Message;
            }

            set
            {
                _List_Message = value;
                // The name passed here must match the property name, or bound views will not
                // update.
                OnPropertyChanged("List_Message");
            }
        }

        public ChatBrowserViewModels()
        {
            // The command is disabled when no window is supplied.
            CloseWindowCommand = new RelayCommand<Window>((Window p) => { if (p == null) return false; else return true; }, (Window p) => { p.Close(); });
            // The chat messages are the ones the main window's view model holds (MainViewModels.List_Message).
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) => { List_Message = (Application.Current.MainWindow?.DataContext as MainViewModels)?.List_Message; });
        }
    }
}
