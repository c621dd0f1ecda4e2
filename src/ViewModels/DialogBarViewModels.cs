/*
 * Closes the window that hosts a given user control: the command climbs the control's logical
 * parent chain to the top element and closes it when that element is a Window. The command can run
 * only when a control is passed.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    class DialogBarViewModels
    {
        public ICommand CloseWindowCommand { get; set; }

        public DialogBarViewModels()
        {
            CloseWindowCommand = new RelayCommand<UserControl>((p) => {
                return p == null ? false : true;
            }, (p) =>
            {
                // If the top element is not a Window, the cast gives null and nothing is closed.
                var w = GetWindowParent(p) as Window;
                w?.Close();
            });
        }
        internal FrameworkElement GetWindowParent(UserControl p)
        {
            FrameworkElement parent = p;
            while (parent.Parent != null)
            {
                parent = parent.Parent as FrameworkElement;
            }
            return parent;
        }
    }
}
