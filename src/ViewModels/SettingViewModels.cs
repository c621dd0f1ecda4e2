/*
 * Drives the settings area. Current_View holds the page to show, and each command swaps in a
 * different settings user control by assigning to it. The setter raises a change notification
 * under the name "Current_View", so a view bound to that property re-renders whenever a command
 * runs. Both WindowLoaded and Open_Type_Table show TypeTableUC, which makes it the page seen
 * first.
 */
using Lorrovan.UserControlBilliards.SettingChilds;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class SettingViewModels : BaseViewModels
    {
        private FrameworkElement _Current_View;
        public FrameworkElement Current_View
        {
            get => _Current_View;
            set { _Current_View = value; OnPropertyChanged("Current_View"); }
        }
        /// <summary>
        /// Runs the same body as Open_Type_Table, so loading the window and picking the table-type
        /// entry produce the same page.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Open_Type_Table { get; set; }
        public ICommand Open_Add_Table { get; set; }
        public ICommand Open_VAT_Setting { get; set; }
        public ICommand Open_Add_Training_Card { get; set; }
        public ICommand Open_Add_Fixed_Cost_Table { get; set; }
        public ICommand Open_Add_Role { get; set; }        
        public ICommand Open_Setting_Com { get; set; }
        public ICommand Open_Setting_Discount { get; set; }
        public ICommand Open_Up_Or_Down_Price { get; set; }
        public ICommand Open_Add_Customer_Card { get; set; }
        public ICommand Open_Setting_Combo { get; set; }
        /// <summary>
        /// Every command's CanExecute lambda returns true, so no command is ever disabled by its
        /// own condition. Each Execute builds a brand-new control rather than reusing one, so
        /// leaving a page and coming back discards whatever the earlier instance held.
        /// </summary>
        public SettingViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                TypeTableUC tableUC = new TypeTableUC();
                Current_View = tableUC;
            });
            Open_Type_Table = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                TypeTableUC tableUC = new TypeTableUC();
                Current_View = tableUC;
            });
            Open_Setting_Com = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddCom addCom = new AddCom();
                Current_View = addCom;
            });
            Open_Setting_Discount = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddEventUC eventUC = new AddEventUC();
                Current_View = eventUC;
            });
            Open_Setting_Combo = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddComboUC comboUC = new AddComboUC();
                Current_View = comboUC;
            });
            Open_Add_Table = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddTableUC tableUC = new AddTableUC();
                Current_View = tableUC;
            });
            Open_Add_Fixed_Cost_Table = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddFixedCostUC tableUC = new AddFixedCostUC();
                Current_View = tableUC;
            });
            Open_Add_Role = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddRoleUC addRoleUC = new AddRoleUC();
                Current_View = addRoleUC;
            });
            Open_Add_Customer_Card = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddCardsUC addCardsUC = new AddCardsUC();
                Current_View = addCardsUC;
            });
            Open_Add_Training_Card = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                AddTrainingCardUC addTrainingCardUC = new AddTrainingCardUC();
                Current_View = addTrainingCardUC;
            });
            Open_VAT_Setting = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                VATUC vATUC = new VATUC();
                Current_View = vATUC;
            });
            Open_Up_Or_Down_Price = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // This is the only command that catches exceptions from creating its control. On
                // failure the message is shown, the assignment is skipped, and Current_View keeps
                // the page that was showing before.
                try
                {
                    AddUpDownUC comboUC = new AddUpDownUC();
                    Current_View = comboUC;
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
        }
    }
}
