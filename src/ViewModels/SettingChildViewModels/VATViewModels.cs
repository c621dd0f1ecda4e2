/*
 * Loads the EasyInvoice and tax settings from ConfigManager into bindable properties when the
 * window loads, and writes them back on save. WindowLoaded reads an AppConfig into the config
 * field, and SaveVATInfo changes that same object and passes it to ConfigManager.SaveConfig. The
 * window must therefore be loaded before saving. Saving is disabled while both isSignAndPublic and
 * isDrafAndNoSign are set.
 */
using Lorrovan.Models;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class VATViewModels : BaseViewModels
    {
        /// <summary>
        /// Assigned only by WindowLoaded and reused by SaveVATInfo. Until the window has loaded it
        /// is null, and the save action would fail on its first assignment.
        /// </summary>
        AppConfig config;

        private int _invoiceType;
        public int invoiceType
        {
            get => _invoiceType;
            set
            {
                _invoiceType = value;
                OnPropertyChanged("invoiceType");
            }
        }

        private string _invoiceYear;
        public string invoiceYear
        {
            get => _invoiceYear;
            set
            {
                _invoiceYear = value;
                OnPropertyChanged("invoiceYear");
            }
        }
        private string _taxAuthorityCode;
        public string taxAuthorityCode
        {
            get => _taxAuthorityCode;
            set
            {
                _taxAuthorityCode = value;
                OnPropertyChanged("taxAuthorityCode");
            }
        }
        private string _URL_API;
        public string URL_API
        {
            get => _URL_API;
            set
            {
                _URL_API = value;
                OnPropertyChanged("URL_API");
            }
        }
        private string _TaxCode;
        public string TaxCode
        {
            get => _TaxCode;
            set
            {
                _TaxCode = value;
                OnPropertyChanged("TaxCode");
            }
        }
        private string _TaxAccount;
        public string TaxAccount
        {
            get => _TaxAccount;
            set
            {
                _TaxAccount = value;
                OnPropertyChanged("TaxAccount");
            }
        }
        private string _TaxPassowrd;
        public string TaxPassword
        {
            get => _TaxPassowrd;
            set
            {
                _TaxPassowrd = value;
                OnPropertyChanged("TaxPassword");
            }
        }
        private string _TaxPattern;
        public string TaxPattern
        {
            get => _TaxPattern;
            set
            {
                _TaxPattern = value;
                OnPropertyChanged("TaxPattern");
            }
        }
        private string _TaxSerial;
        public string TaxSerial
        {
            get => _TaxSerial;
            set
            {
                _TaxSerial = value;
                OnPropertyChanged("TaxSerial");
            }
        }
        private bool _isSignAndPublic;
        public bool isSignAndPublic
        {
            get => _isSignAndPublic;
            set
            {
                _isSignAndPublic = value;
                OnPropertyChanged("isSignAndPublic");
            }
        }
        private bool _EasyInvoice_IsEnabled;
        public bool EasyInvoice_IsEnabled
        {
            get => _EasyInvoice_IsEnabled;
            set
            {
                _EasyInvoice_IsEnabled = value;
                OnPropertyChanged("EasyInvoice_IsEnabled");
            }
        }
        private bool _isDrafAndNoSign;
        public bool isDrafAndNoSign
        {
            get => _isDrafAndNoSign;
            set
            {
                _isDrafAndNoSign = value;
                OnPropertyChanged("isDrafAndNoSign");
            }
        }

        public ICommand WindowLoaded { get; set; }
        public ICommand SaveVATInfo {  get; set; } 
        public VATViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Reloads the configuration each time the window loads. Twelve values are copied
                // into the properties, which replaces any unsaved edits from earlier.
                config = ConfigManager.LoadConfig();
                TaxCode = config.EasyInvoice_TaxCode;
                URL_API= config.EasyInvoice_ApiUrl;
                TaxAccount = config.EasyInvoice_Username;
                TaxPassword = config.EasyInvoice_Password;
                TaxPattern= config.EasyInvoice_Pattern;
                TaxSerial = config.EasyInvoice_Serial;
                isSignAndPublic = config.isSignAndPublic;
                isDrafAndNoSign = config.isDrafAndNoSign;
                EasyInvoice_IsEnabled = config.EasyInvoice_IsEnabled;
                invoiceYear = config.invoiceYear ;
                invoiceType = config.invoiceType;
                taxAuthorityCode = config.taxAuthorityCode;

            });


            SaveVATInfo=new RelayCommand<object>((p) =>
            {
                // The two publishing modes exclude each other. With both ticked the Save command
                // stays disabled, and either one alone, or neither, is allowed.
                if (isSignAndPublic&&isDrafAndNoSign)
                    return false;


                return true;
            }, (p) =>
            {
                // Each property is copied back into the same twelve config members that
                // WindowLoaded read.
                config.EasyInvoice_TaxCode= TaxCode;
                config.EasyInvoice_Username =TaxAccount;
                config.EasyInvoice_Password =TaxPassword;
                config.EasyInvoice_ApiUrl  =URL_API;
                config.EasyInvoice_Pattern =TaxPattern;
                config.EasyInvoice_Serial  =TaxSerial;
                config.isDrafAndNoSign   =isDrafAndNoSign;
                config.isSignAndPublic = isSignAndPublic;
                config.EasyInvoice_IsEnabled=EasyInvoice_IsEnabled;
                config.invoiceYear = invoiceYear;
                config.invoiceType = invoiceType;
                config.taxAuthorityCode = taxAuthorityCode;
                // The whole object loaded at window load is passed to SaveConfig. Any values it
                // holds besides these twelve are written back as they were loaded.
                ConfigManager.SaveConfig(config);

            });
        }
    }
}
