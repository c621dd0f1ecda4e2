/*
 * View model for the window's control bar: a language picker, window buttons (minimize, maximize,
 * drag, close) and navigation buttons. The language list is filled when WindowLoaded runs, and
 * choosing an item switches the current thread's culture before asking App to reload its language
 * dictionary. Most navigation commands share one pattern: build a New_Login_Window, set a module
 * number and the element to open on its LoginWindowViewModels, then show the login modally; only
 * the home page command switches the main view directly. Window commands find their Window by
 * walking the logical tree up from the UserControl passed as the command parameter.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;

namespace Lorrovan.ViewModels
{
    public class Language_Item
    {
        public string? Language_Name { get; set; }
    }
    public class ControlBarViewModels : BaseViewModels
    {
        System.IO.Ports.SerialPort serial = new System.IO.Ports.SerialPort();
        public ICommand ClickProductMenu { get; set; }
        private string _Language_Content;

        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool Language_Checked
        {
            get { return _Language_Checked; }
            set
            {
                _Language_Checked = value;
                OnPropertyChanged(nameof(Language_Checked));
            }
        }
        private bool _Language_Checked;

        /// <summary>
        /// Set by WindowLoaded from the culture active when it runs; it is display text only and
        /// does not change the culture itself.
        /// </summary>
        public string Language_Content
        {
            get { return _Language_Content; }
            set
            {
                _Language_Content= value;
                OnPropertyChanged(nameof(Language_Content));
            }
        }

        public ICommand Open_Product_UC { get; set; }
        public ICommand Open_HomePage_UC { get; set; }
        public ICommand Click_Change_Language { get; set; }
        public ICommand Click_Minimize { get; set; }
        public ICommand Click_Close { get; set; }
        public ICommand Open_Setting_UC { get; set; }
        public ICommand Open_Menu_UC { get; set; }
        public ICommand Open_Doanh_Thu_UC { get; set; }
        public ICommand Open_Order_UC { get; set; }
        public ICommand Open_Customer_UC { get; set; }
        public ICommand Reconnect_Light { get; set; }
        public ICommand Mouse_Move_Window_Command { get; set; }
        public ICommand Click_Maximize { get; set; }
        public ICommand Open_Manager_UC { get; set; }
        public ICommand Open_Employer_UC { get; set; }
        public ICommand Open_Check_Out { get; set; }
        public ICommand Open_Check_List_Output { get; set; }
        public ICommand WindowLoaded { get; set; }



        /// <summary>
        /// Null until WindowLoaded runs; each run replaces it with a new three-item collection
        /// through the property, so bindings receive a fresh list rather than added items.
        /// </summary>
        private ObservableCollection<Language_Item> _Language_Items;
        public ObservableCollection<Language_Item> Language_Items
        {
            get { return _Language_Items; }
            set
            {
                _Language_Items = value;
                OnPropertyChanged(nameof(Language_Items));
            }
        }

        private Language_Item _Selected_Language_Item;
        public Language_Item Selected_Language_Item
        {
            get { return _Selected_Language_Item; }
            set
            {
                _Selected_Language_Item = value;
                OnPropertyChanged(nameof(Selected_Language_Item));
                // Maps the chosen name to a culture by exact string match: "Tiếng Việt" gives
                // vi-VN, "한국어" gives ko-KR, and anything else, including "English", gives en-US.
                // The value must be non-null because its name is read right after the
                // notification.
                if (Selected_Language_Item.Language_Name == "Tiếng Việt")
                {
                    // Only the calling thread's CurrentCulture is replaced; CurrentUICulture and
                    // other threads keep their settings.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("vi-VN");
                }
                else if (Selected_Language_Item.Language_Name == "한국어")
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ko-KR");
                }
                else
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                }
                // Called on every selection, even when the same language is picked again.
                App.SetLanguageDictionary();
            }
        }

        /// <summary>
        /// Follows the logical Parent chain to its top and returns that element, e.g. UserControl →
        /// Grid → Window returns the Window. If the control is not yet placed in a window, the root
        /// is some other element, the callers' "as Window" casts yield null, and they do nothing.
        /// </summary>
        internal FrameworkElement GetWindowParent(UserControl p)
        {
            FrameworkElement parent = p;
            while (parent.Parent != null)
            {
                parent = parent.Parent as FrameworkElement;
            }
            return parent;
        }

        public ControlBarViewModels()
        {
            // CanExecute is always true, so every execution rebuilds the list and recomputes
            // Language_Content.
            WindowLoaded = new RelayCommand<object>(p => true, p =>
            {
                Language_Items = new ObservableCollection<Language_Item>();
                Language_Items.Add(new Language_Item { Language_Name = "Tiếng Việt" });
                Language_Items.Add(new Language_Item { Language_Name = "한국어" });
                Language_Items.Add(new Language_Item { Language_Name = "English" });

                // Compares the culture's name string: en-US or vi-VN shows "Tiếng Việt", and any
                // other culture, such as ko-KR or fr-FR, shows "한국어". Selected_Language_Item is
                // not set here, so the culture itself is not changed.
                if (System.Globalization.CultureInfo.CurrentCulture.ToString() == "en-US" || System.Globalization.CultureInfo.CurrentCulture.ToString() == "vi-VN")
                {
                    Language_Content = "Tiếng Việt";
                }
                else
                {
                    Language_Content = "한국어";
                }


            });

            // The light ports are reread from the settings and whichever is closed is reopened
            // first, as the port settings screen does after a change. Writing HKEY_LOCAL_MACHINE
            // needs elevated rights; without them SetValue throws and the message is shown.
            Reconnect_Light = new RelayCommand<object>(p => { return true; }, p =>
            {
                // RefreshSettingCom runs inside the same try, so if it throws, the registry writes
                // are skipped and only the message box appears.
                try
                {
                    HomePageMVVM2025.Instance.RefreshSettingCom();
                    // Disable and enable USB storage devices (this might help in some cases)
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\USBSTOR", "Start", 4); // Disable
                    // The two writes run back to back, so the value ends at 3 whenever both
                    // succeed; if the first one throws, the second is not attempted.
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\USBSTOR", "Start", 3); // Enable
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // Opening the UC
            Open_Product_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                // Each click builds a new login window whose DataContext must be a
                // LoginWindowViewModels; the element to open is created before login and handed
                // over through Open_Element_Affter_Login_Success.
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                // The login view model gets module number 1 for this product screen; across these
                // commands the numbers run from 0 to 7, with 3 and 6 each used twice.
                loginVM.Module_Access = 1;
                UserControlBilliards.ProductUC productUC = new UserControlBilliards.ProductUC();
                loginVM.isWindow = false;
                loginVM.Open_Element_Affter_Login_Success = productUC;
                // ShowDialog blocks until the login window closes, so the command returns only
                // after the login attempt ends.
                window.ShowDialog();
            });
            Open_Check_Out = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                loginVM.Module_Access = 6;
                loginVM.isPrint = false;   // a print login closed unused leaves it set on the shared view model
                // Only this command wraps the element creation and dialog in a try, so an
                // exception from the CheckOut constructor or the dialog shows its message instead
                // of propagating.
                try
                {
                    CheckOut NewOrderUC = new CheckOut();
                    // isWindow is true only here, where the element is a CheckOut rather than a
                    // control from UserControlBilliards.
                    loginVM.isWindow = true;
                    loginVM.Open_Element_Affter_Login_Success = NewOrderUC;
                    window.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
            Open_Check_List_Output = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                // Uses the same module number and isPrint reset as the checkout command but opens
                // the order check list control, with isWindow false.
                loginVM.Module_Access = 6;
                loginVM.isPrint = false;   // a print login closed unused leaves it set on the shared view model
                UserControlBilliards.CheckListOrdersUC NewOrderUC = new UserControlBilliards.CheckListOrdersUC();
                loginVM.isWindow = false;
                loginVM.Open_Element_Affter_Login_Success = NewOrderUC;
                window.ShowDialog();
            });
            Open_Employer_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                UserControlBilliards.EmployerUC employerUC = new UserControlBilliards.EmployerUC();
                loginVM.isWindow = false;
                loginVM.Module_Access = 0;
                loginVM.Open_Element_Affter_Login_Success = employerUC;
                window.ShowDialog();
            });
            Open_Order_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                // Shares module number 3 with Open_Doanh_Thu_UC, which opens a NewOrderUC instead
                // of an OrderUC.
                loginVM.Module_Access = 3;
                UserControlBilliards.OrderUC orderUC = new UserControlBilliards.OrderUC();
                loginVM.isWindow = false;
                loginVM.Open_Element_Affter_Login_Success = orderUC;
                window.ShowDialog();
            });
            Open_Doanh_Thu_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                loginVM.Module_Access = 3;
                UserControlBilliards.NewOrderUC orderUC = new UserControlBilliards.NewOrderUC();
                loginVM.isWindow = false;
                loginVM.Open_Element_Affter_Login_Success = orderUC;
                window.ShowDialog();
            });
            Open_HomePage_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                // Needs no login: the main window's MainViewModels gets whatever
                // HomePageUC.Instance holds, rather than a newly built control.
                MainWindow window = Application.Current.MainWindow as MainWindow;
                MainViewModels mainVM = window.DataContext as MainViewModels;
                mainVM.Current_View = UserControlBilliards.HomePageUC.Instance;
            });
            Open_Manager_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                UserControlBilliards.ManagerUC managerUC = new UserControlBilliards.ManagerUC();
                loginVM.isWindow = false;
                loginVM.Module_Access = 7;
                loginVM.Open_Element_Affter_Login_Success = managerUC;
                window.ShowDialog();
            });
            Open_Menu_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                loginVM.Module_Access = 2;
                loginVM.isWindow = false;
                UserControlBilliards.MenuUC menuUC = new UserControlBilliards.MenuUC();
                loginVM.Open_Element_Affter_Login_Success = menuUC;
                window.ShowDialog();
            });
            Open_Setting_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                UserControlBilliards.SettingUC settingUC = new UserControlBilliards.SettingUC();
                loginVM.isWindow = false;
                loginVM.Module_Access = 5;
                loginVM.Open_Element_Affter_Login_Success = settingUC;
                window.ShowDialog();
            });
            Open_Customer_UC = new RelayCommand<object>(p => { return true; }, p =>
            {
                New_Login_Window window = new New_Login_Window();
                LoginWindowViewModels loginVM = window.DataContext as LoginWindowViewModels;
                UserControlBilliards.SettingUC settingUC = new UserControlBilliards.SettingUC();
                UserControlBilliards.CustomerUC CustomerUC = new UserControlBilliards.CustomerUC();
                loginVM.isWindow = false;
                loginVM.Module_Access = 4;
                loginVM.Open_Element_Affter_Login_Success = CustomerUC;
                window.ShowDialog();
            });

            // CanExecute is false for a null parameter, so the button must pass its UserControl as
            // CommandParameter for these window commands to run.
            Click_Minimize = new RelayCommand<UserControl>(p => { return p == null ? false : true; }, p =>
            {
                var window = GetWindowParent(p) as Window;
                if (window != null)
                {
                    window.WindowState = WindowState.Minimized;
                }
            });
            Click_Maximize = new RelayCommand<UserControl>(p => { return p == null ? false : true; }, p =>
            {
                var window = GetWindowParent(p) as Window;
                if (window != null)
                {
                    // Toggles between Normal and Maximized; any state other than Normal, including
                    // Minimized, goes back to Normal.
                    if (window.WindowState == WindowState.Normal)
                    {
                        window.WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        window.WindowState = WindowState.Normal;
                    }
                }
            });
            Mouse_Move_Window_Command = new RelayCommand<UserControl>(p => { return p == null ? false : true; }, p =>
            {
                var window = GetWindowParent(p) as Window;
                if (window != null)
                {
                    // WPF's DragMove throws unless the primary mouse button is down, so this must
                    // be triggered while it is pressed.
                    window.DragMove();
                }
            });
            Click_Close = new RelayCommand<UserControl>(p => { return p == null ? false : true; }, p =>
            {
                // Shuts the whole application down rather than closing the parent window; the
                // UserControl parameter only gates CanExecute.
                System.Windows.Application.Current.Shutdown();
            });
        }
    }
}
