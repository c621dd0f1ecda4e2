/*
 * Holds the club's profile: name, hotline, director phone, address, website and logo, opening and
 * closing times, and tax rates. Every property except Id, Club_Id and Created_Date stores its
 * value and raises a property change through BaseViewModels, so a settings form bound to it
 * refreshes on each assignment.
 */
namespace Lorrovan.Models
{
    using Lorrovan.ViewModels;
    using System;
    
    public partial class Club_Info: BaseViewModels
    {
        public int Id { get; set; }
        /// <summary>
        /// Club_Id is separate from the row key Id and may be null.
        /// </summary>
        public Nullable<int> Club_Id { get; set; }
        private string _Club_Name;
        private string _Club_Hotline;
        private string _Club_Director_Phone;
        private string _Club_Address;
        private string _Club_Website;
        private string _Club_Logo;
        public string Club_Name { get { return _Club_Name; } set { _Club_Name = value; OnPropertyChanged("Club_Name"); } }
        public string Club_Hotline { get { return _Club_Hotline; } set { _Club_Hotline = value; OnPropertyChanged("Club_Hotline"); } }
        public string Club_Director_Phone { get { return _Club_Director_Phone; } set { _Club_Director_Phone = value; OnPropertyChanged("Club_Director_Phone"); } }
        public string Club_Address { get { return _Club_Address; } set { _Club_Address = value; OnPropertyChanged("Club_Address"); } }
        public string Club_Website { get { return _Club_Website; } set { _Club_Website = value; OnPropertyChanged("Club_Website"); } }
        public Nullable<System.DateTime> Created_Date { get; set; }
        public string Club_Logo { get { return _Club_Logo; } set { _Club_Logo = value; OnPropertyChanged("Club_Logo"); } }
        /// <summary>
        /// Start_Time and End_Time are full nullable DateTime values; nothing here restricts them
        /// to a time of day or checks that the start comes before the end.
        /// </summary>
        private Nullable<System.DateTime> _Start_Time;
        private Nullable<System.DateTime> _End_Time;
        /// <summary>
        /// Tax is a nullable int, while Tax_Game and Tax_Product are nullable doubles that can hold
        /// fractional rates; nothing here links the three values.
        /// </summary>
        private Nullable<int> _Tax;
        private Nullable<double> _Tax_Game;
        private Nullable<double> _Tax_Product;

        public Nullable<System.DateTime> Start_Time { get { return _Start_Time; } set { _Start_Time = value; OnPropertyChanged("Start_Time"); } }
        public Nullable<System.DateTime> End_Time { get { return _End_Time; } set { _End_Time = value; OnPropertyChanged("End_Time"); } }
        public Nullable<int> Tax { get { return _Tax; } set { _Tax = value; OnPropertyChanged("Tax"); } }
        public Nullable<double> Tax_Game
        {
            get { return _Tax_Game; }
            set { _Tax_Game = value; OnPropertyChanged("Tax_Game"); }
        }
        public Nullable<double> Tax_Product
        {
            get { return _Tax_Product; }
            set { _Tax_Product = value; OnPropertyChanged("Tax_Product"); }
        }
    }
}
