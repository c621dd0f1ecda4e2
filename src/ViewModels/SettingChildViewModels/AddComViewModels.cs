/*
 * Lets the user choose two serial port names and stores each choice in Setting_Coms: slot one as
 * Type_Com 1 and slot two as Type_Com 2. WindowLoaded fills both drop-down lists with the port
 * names present on the machine and preselects any saved names. The add commands insert the slot's
 * row when none exists, or else overwrite its Setting_Com. The delete commands remove that row.
 * After every add or delete, HomePageMVVM2025.Instance.RefreshSettingCom is called. Each slot is
 * read with FirstOrDefault, so if several rows share a Type_Com only the first is used.
 */
using Lorrovan.Models;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    internal class AddComViewModels : BaseViewModels
    {
        private string[] _List_Com;
        private string[] _List_Com_2;
        /// <summary>
        /// Hold the saved or chosen port name for each slot; while one is null, that slot's add
        /// command stays disabled.
        /// </summary>
        private string _Current_Com;
        private string _Current_Com_2;

        #region " Public Fields "

        public string[] List_Com
        {
            get { return _List_Com; }
            set
            {
                _List_Com = value;
                OnPropertyChanged("List_Com");
            }
        }

        public string[] List_Com_2
        {
            get { return _List_Com_2; }
            set
            {
                _List_Com_2 = value;
                OnPropertyChanged("List_Com_2");
            }
        }

        public string Current_Com
        {
            get { return _Current_Com; }
            set
            {
                _Current_Com = value;
                OnPropertyChanged("Current_Com");
            }
        }

        public string Current_Com_2
        {
            get { return _Current_Com_2; }
            set
            {
                _Current_Com_2 = value;
                OnPropertyChanged("Current_Com_2");
            }
        }
        #endregion
        #region " Public Fields "

        public ICommand WindowLoaded { get; set; }

        public ICommand Add_Com_Command { get; set; }

        public ICommand Add_Com_Command_2 { get; set; }
        public ICommand Delete_Com_Command { get; set; }
        public ICommand Delete_Com_Command_2 { get; set; }
        #endregion

        public AddComViewModels() // Constructor.
        {


            // Load Window
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                // Both lists receive the same port names. The saved rows are read before the port
                // setup below, so their names are already applied if a later step throws.
                try
                {
                    List_Com = System.IO.Ports.SerialPort.GetPortNames();
                    List_Com_2 = System.IO.Ports.SerialPort.GetPortNames();
                    
                    SerialPort port = new SerialPort();

                    var setting_coms = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 1).FirstOrDefault<Setting_Coms>();
                    var setting_coms_2 = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 2).FirstOrDefault<Setting_Coms>();

                    if (setting_coms != null)
                    {
                        Current_Com = setting_coms.Setting_Com;
                    }
                    
                    if (setting_coms_2 != null)
                    {
                        Current_Com_2 = setting_coms_2.Setting_Com;
                    }




                    // With no serial ports present, List_Com is empty, so indexing [0] throws. The
                    // empty catch then ends the handler without any message.
                    port.PortName = List_Com[0];
                    port.BaudRate = 9600;
                    port.Handshake = Handshake.None;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.StopBits = StopBits.One;
                    port.ReadTimeout = 200;
                    port.WriteTimeout = 50;
                }
                catch
                {

                }
            });

            // Enabled once slot one has a name. Current_Com is stored exactly as held, with no
            // check against List_Com, and the save happens on both the insert path and the update
            // path.
            Add_Com_Command = new RelayCommand<object>((p) =>
            {

                if (Current_Com == null) return false;

                return true;
            }, (p) =>
            {

                var setting_coms = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 1).FirstOrDefault<Setting_Coms>();
                if (setting_coms == null)
                {
                    Setting_Coms Setting_Com = new Setting_Coms { Setting_Com = Current_Com, Type_Com = 1 };
                    DataProvider.Ins.Data.Setting_Coms.Add(Setting_Com);
                    DataProvider.Ins.Data.SaveChanges();
                }
                else
                {
                    setting_coms.Setting_Com = Current_Com;
                    DataProvider.Ins.Data.SaveChanges();
                }
                HomePageMVVM2025.Instance.RefreshSettingCom();
            });
             // Always enabled. When there is no Type_Com 1 row, nothing is removed, but
             // RefreshSettingCom is still called.
             Delete_Com_Command = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {

                var setting_coms = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 1).FirstOrDefault<Setting_Coms>(); // Lấy Setting_Com to xóa.
                if (setting_coms != null)
                {
                    DataProvider.Ins.Data.Setting_Coms.Remove(setting_coms);
                    DataProvider.Ins.Data.SaveChanges();
                }
                HomePageMVVM2025.Instance.RefreshSettingCom();
            });
            Delete_Com_Command_2 = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {

                var setting_coms = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 2).FirstOrDefault<Setting_Coms>(); // Lấy Setting_Com to xóa.
                if (setting_coms != null)
                {
                    DataProvider.Ins.Data.Setting_Coms.Remove(setting_coms);
                    DataProvider.Ins.Data.SaveChanges();
                }
                HomePageMVVM2025.Instance.RefreshSettingCom();
            });

            // Mirrors Add_Com_Command for slot two, reading Current_Com_2 and the Type_Com 2 row
            // instead.
            Add_Com_Command_2 = new RelayCommand<object>((p) =>
            {
                if (Current_Com_2 == null) return false;

                return true;
            }, (p) =>
            {
                var setting_coms = DataProvider.Ins.Data.Setting_Coms.Where(c => c.Type_Com == 2).FirstOrDefault<Setting_Coms>();

                if (setting_coms == null)
                {
                    Setting_Coms Setting_Com = new Setting_Coms { Setting_Com = Current_Com_2, Type_Com = 2 };
                    DataProvider.Ins.Data.Setting_Coms.Add(Setting_Com);
                    DataProvider.Ins.Data.SaveChanges();
                }
                else
                {
                    setting_coms.Setting_Com = Current_Com_2;
                    DataProvider.Ins.Data.SaveChanges();
                }
                HomePageMVVM2025.Instance.RefreshSettingCom();
            });








        }
    }
}
