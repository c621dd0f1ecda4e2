/*
 * Holds the title text shown by a title bar control, filled from the control's Tag once it loads.
 */
using System.Windows.Input;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    public class TitleBarViewModels : BaseViewModels
    {
        private string _Title_Content;
        public string Title_Content { get => _Title_Content; set { _Title_Content = value; OnPropertyChanged(); } }
        public ICommand WinndowLoaded { get; set; }
        public TitleBarViewModels()
        {
            // The command runs only with a non-null control, and a Tag that fails to convert, such
            // as null, leaves the title empty.
            WinndowLoaded = new RelayCommand<UserControl>((p) =>
            {
                if (p == null) return false;
                else return true;
            }, (p) =>
            {
                try
                {
                    Title_Content = p.Tag.ToString();
                }
                catch
                {
                    Title_Content = "";
                }
            });
        }
    }
}
