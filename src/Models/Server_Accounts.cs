/*
 * Bindable account record in which every property except Id keeps a backing field and passes its
 * name to the inherited OnPropertyChanged. All account fields are plain strings, including the
 * registration start, the registration end and the active marker. Parsing, format and comparison
 * are therefore left to the code that reads them.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Server_Accounts: BaseViewModels
    {
        private string _Account_Name;
        /// <summary>
        /// Account_Password is held and returned exactly as assigned; the class applies no
        /// transformation to it.
        /// </summary>
        private string _Account_Password;
        private string _Account_Phone;
        private string _Account_Email;
        private string _Account_Address;
        /// <summary>
        /// Reg_Start and Reg_End are strings, not DateTime. Compared as text, they only follow the
        /// order of their values when both use one fixed-width format; for example, "9" sorts after
        /// "10" as text.
        /// </summary>
        private string _Reg_Start;
        private string _Reg_End;
        /// <summary>
        /// Device_Id is free text with no format check.
        /// </summary>
        private string _Device_Id;
        /// <summary>
        /// Account_Actives is a string rather than a number or flag, so its accepted values are
        /// decided by callers.
        /// </summary>
        private string _Account_Actives;

        public int Id { get; set; }
        public string Account_Name { 
            get 
            {
                return _Account_Name;
            }
            set 
            {
                _Account_Name = value;
                OnPropertyChanged("Account_Name");
            }
        }
        public string Account_Password
        {
            get
            {
                return _Account_Password;
            }
            set
            {
                _Account_Password = value;
                OnPropertyChanged("Account_Password");
            }
        }

        public string Account_Phone
        {
            get
            {
                return _Account_Phone;
            }
            set
            {
                _Account_Phone = value;
                OnPropertyChanged("Account_Phone");
            }
        }
        public string Account_Email
        {
            get
            {
                return _Account_Email;
            }
            set
            {
                _Account_Email = value;
                OnPropertyChanged("Account_Email");
            }
        }
        public string Account_Address
        {
            get
            {
                return _Account_Address;
            }
            set
            {
                _Account_Address = value;
                OnPropertyChanged("Account_Address");
            }
        }
        public string Reg_Start
        {
            get
            {
                return _Reg_Start;
            }
            set
            {
                _Reg_Start = value;
                OnPropertyChanged("Reg_Start");
            }
        }

        public string Reg_End
        {
            get
            {
                return _Reg_End;
            }
            set
            {
                _Reg_End = value;
                OnPropertyChanged("Reg_End");
            }
        }

        public string Device_Id
        {
            get
            {
                return _Device_Id;
            }
            set
            {
                _Device_Id = value;
                OnPropertyChanged("Device_Id");
            }
        }
        public string Account_Actives
        {
            get
            {
                return _Account_Actives;
            }
            set
            {
                _Account_Actives = value;
                OnPropertyChanged("Account_Actives");
            }
        }
    }
}
