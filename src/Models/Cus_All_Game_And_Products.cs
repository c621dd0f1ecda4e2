/*
 * One row type carries both game orders and product orders, so both kinds can sit in a single
 * list. Each row holds display fields for customer, staff, times, minutes and prices, plus
 * references to a Game_Orders and an Ouput_Orders record. Properties backed by a private field
 * store the value and call OnPropertyChanged with their own name on every set, even when the value
 * is unchanged. The auto-properties raise nothing when assigned: Stt, the dates,
 * Id_Table_Transform, Price_Unit, Id_Game and Product_Name.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Cus_All_Game_And_Products : BaseViewModels
    {
        private string _Customer_Name;
        private string _Staff_Name;
        /// <summary>
        /// Count_Minutes and Price_Game are nullable ints, so an unset value is null rather than
        /// zero; lifted arithmetic such as null * 2 also gives null.
        /// </summary>
        private int? _Count_Minutes;
        private int? _Price_Game;
        private bool _Is_Game_Or_Product;
        private bool _Is_Visible;
        private int _Id_This;
        private Game_Orders _This_Game_Orders;
        private Ouput_Orders _This_Output_Orders;

        public int Stt { get; set; }
        public string Customer_Name
        {
            get => _Customer_Name;
            set
            {
                _Customer_Name = value;
                OnPropertyChanged("Customer_Name");
            }
        }
        /// <summary>
        /// Created_Date, Start_Time, End_Time and Paid_Date are nullable auto-properties, so
        /// assigning them after a list is shown calls no OnPropertyChanged.
        /// </summary>
        public DateTime? Created_Date { get; set; }
        public int? Id_Table_Transform { get; set; }
        public string Staff_Name
        {
            get => _Staff_Name;
            set
            {
                _Staff_Name = value;
                OnPropertyChanged("Staff_Name");
            }
        }
        public DateTime? Start_Time { get; set; }
        public DateTime? End_Time { get; set; }
        public int? Count_Minutes
        {
            get => _Count_Minutes;
            set
            {
                _Count_Minutes = value;
                OnPropertyChanged("Count_Minutes");
            }
        }
        public int? Price_Unit { get; set; }
        public int? Price_Game
        {
            get => _Price_Game;
            set
            {
                _Price_Game = value;
                OnPropertyChanged("Price_Game");
            }
        }
        public bool Is_Game_Or_Product
        {
            get => _Is_Game_Or_Product;
            set
            {
                _Is_Game_Or_Product = value;
                OnPropertyChanged("Is_Game_Or_Product");
            }
        }
        public bool Is_Visible
        {
            get => _Is_Visible;
            set
            {
                _Is_Visible = value;
                OnPropertyChanged("Is_Visible");
            }
        }
        public int Id_This
        {
            get => _Id_This;
            set
            {
                _Id_This = value;
                OnPropertyChanged("Id_This");
            }
        }
        public int? Id_Game { get; set; }
        public DateTime? Paid_Date { get; set; }
        public string Product_Name { get; set; }
        /// <summary>
        /// Assigning a different record raises This_Game_Orders. Changes made inside the record
        /// already held call nothing on this row.
        /// </summary>
        public Game_Orders This_Game_Orders
        {
            get => _This_Game_Orders;
            set
            {
                _This_Game_Orders = value;
                OnPropertyChanged("This_Game_Orders");
            }
        }
        public Ouput_Orders This_Output_Orders
        {
            get => _This_Output_Orders;
            set
            {
                _This_Output_Orders = value;
                OnPropertyChanged("This_Output_Orders");
            }
        }
    }
}
