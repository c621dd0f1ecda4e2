/*
 * The entity for one checkout record in the CheckOut_Historys set. It stores the staff member
 * closing out and the one taking over, by id and by name, along with the money counted by staff
 * and the amounts recorded by the computer. Lost and excess money and a note are kept too. The
 * name, money and note properties raise property changes through BaseViewModels, so a bound form
 * updates as they are set. The ids, Checkout_String and Created_Date are plain auto-properties.
 */
namespace Lorrovan.Models
{
    using Lorrovan.ViewModels;
    using System;
    
    public partial class CheckOut_Historys : BaseViewModels
    {
        public int Id { get; set; }
        public string Checkout_String { get; set; }
        private string _Staff_Name;
        private string _Checkout_Note;
        private string _Name_Staff_Transform;
        private Nullable<int> _Staff_Current_Money;
        private Nullable<int> _Computer_Current_Money;
        private Nullable<int> _Computer_Wallet_Money;
        /// <summary>
        /// Id_Staff and Id_Staff_Transform are not kept in step with Staff_Name and
        /// Name_Staff_Transform; changing an id leaves the shown name unchanged.
        /// </summary>
        public Nullable<int> Id_Staff { get; set; }
        public string Staff_Name { get { return _Staff_Name; } set { _Staff_Name = value; OnPropertyChanged("Staff_Name"); } }
        public Nullable<int> Id_Staff_Transform { get; set; }
        public string Name_Staff_Transform { get { return _Name_Staff_Transform; } set { _Name_Staff_Transform = value; OnPropertyChanged("Name_Staff_Transform"); } }
        public Nullable<int> Staff_Current_Money { get { return _Staff_Current_Money; } set { _Staff_Current_Money = value; OnPropertyChanged("Staff_Current_Money"); } }
        public Nullable<int> Computer_Current_Money { get { return _Computer_Current_Money; } set { _Computer_Current_Money = value; OnPropertyChanged("Computer_Current_Money"); } }
        public Nullable<System.DateTime> Created_Date { get; set; }
        public string Checkout_Note { get { return _Checkout_Note; } set { _Checkout_Note = value; OnPropertyChanged("Checkout_Note"); } }
        public Nullable<int> Computer_Wallet_Money { get { return _Computer_Wallet_Money; } set { _Computer_Wallet_Money = value; OnPropertyChanged("Computer_Wallet_Money"); } }
        /// <summary>
        /// Lost_Money and Excess_Money are stored values. Nothing here derives them from
        /// Staff_Current_Money and Computer_Current_Money, so changing either of those does not
        /// update them.
        /// </summary>
        private Nullable<int> _Lost_Money;
        private Nullable<int> _Excess_Money;
        public Nullable<int> Lost_Money { get { return _Lost_Money; } set { _Lost_Money = value; OnPropertyChanged("Lost_Money"); } }
        public Nullable<int> Excess_Money { get { return _Excess_Money; } set { _Excess_Money = value; OnPropertyChanged("Excess_Money"); } }
    }
}
