/*
 * Backs a yes/no dialog. isOk records the answer: false on load and on Cancel, true on Ok. Both
 * buttons close the window passed as the command parameter, so the answer can be read once the
 * window has closed.
 */
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class YesNoWindowViewModels : BaseViewModels
    {
        public string _Yes_No_Note;
        public string Yes_No_Note
        {
            get { return _Yes_No_Note; }
            set
            {
                _Yes_No_Note = value;
                OnPropertyChanged("Yes_No_Note");
            }
        }

        public bool _isOk;
        public bool isOk
        {
            get { return _isOk; }
            set
            {
                _isOk = value;
                OnPropertyChanged("isOk");
            }
        }

        public YesNoWindowViewModels() // Constructor.
        {
            // Kiểm tra load Window.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                // Resets the answer on every load, so a window closed without either button reads
                // as false.
                isOk = false;
            });
            // Lệnh xác nhận.
            Ok = new RelayCommand<Window>((p) =>
            {
                // Ok and Cancel stay disabled unless the window itself is bound as the command
                // parameter, since they need it to call Close.
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                isOk = true;
                p.Close();
            });
            // Lệnh hủy xác nhận.
            Cancel = new RelayCommand<Window>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                isOk = false;
                p.Close();
            });
        }

        public ICommand Ok { get; set; }
        public ICommand Cancel { get; set; }
        public ICommand WindowLoaded { get; set; }
    }
}
