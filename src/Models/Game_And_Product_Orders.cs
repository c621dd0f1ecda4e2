/*
 * Holds one display row built from order data: a sequence number, item, customer and staff names,
 * a quantity, unit and total prices, start and end times, Is_Product and Is_Payment flags, and
 * references to a Game_Orders and an Ouput_Orders object. It derives from BaseViewModels, and
 * every property except Id raises OnPropertyChanged with its own name when set, so a bound row
 * refreshes as soon as a value is assigned. No property computes another; totals and times are
 * stored exactly as callers assign them.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Game_And_Product_Orders : BaseViewModels
    {
        private Game_Orders _Game_Order_Item;
        private Ouput_Orders _Output_Order_Item;
        private int? _Stt;
        private int? _Id_Game;
        private int? _Id_Table_Transform;
        private int? _Quantity;
        private int? _Id_Staff;
        private int? _Price_Per_Unit;
        private int? _Total_Price;
        private int? _Total_Price_All_Record;
        /// <summary>
        /// Both flags start false, so a new row reports false for each until a setter changes it.
        /// </summary>
        private bool _Is_Product = false;
        private bool _Is_Payment = false;
        private DateTime? _Created_Date;
        private DateTime? _Start_Time;
        private DateTime? _End_Time;
        private string _Item_Name;
        private string _Customer_Name;
        /// <summary>
        /// Held as a string, unlike the int? ids beside it; Game_Orders.Id_Customer is also a
        /// string, so values move between them without conversion.
        /// </summary>
        private string _Id_Customer;
        private string _Staff_Call_Name;
        private string _Name_Table_Transform;

        public int? Stt
        {
            get { return _Stt; }
            set
            {
                _Stt = value;
                OnPropertyChanged("Stt");
            }
        }
        public string Item_Name
        {
            get { return _Item_Name; }
            set
            {
                _Item_Name = value;
                OnPropertyChanged("Item_Name");
            }
        }
        public string Customer_Name
        {
            get { return _Customer_Name; }
            set
            {
                _Customer_Name = value;
                OnPropertyChanged("Customer_Name");
            }
        }
        public string Staff_Call_Name
        {
            get { return _Staff_Call_Name; }
            set
            {
                _Staff_Call_Name = value;
                OnPropertyChanged("Staff_Call_Name");
            }
        }
        /// <summary>
        /// The only plain auto-property in this class, so changing it notifies nothing.
        /// </summary>
        public int Id { get; set; }
        public int? Quantity
        {
            get { return _Quantity; }
            set
            {
                _Quantity = value;
                OnPropertyChanged("Quantity");
            }
        }

        public int? Id_Game
        {
            get { return _Id_Game; }
            set
            {
                _Id_Game = value;
                OnPropertyChanged("Id_Game");
            }
        }
        public DateTime? Created_Date
        {
            get { return _Created_Date; }
            set
            {
                _Created_Date = value;
                OnPropertyChanged("Created_Date");
            }
        }
        public int? Id_Table_Transform
        {
            get { return _Id_Table_Transform; }
            set
            {
                _Id_Table_Transform = value;
                OnPropertyChanged("Id_Table_Transform");
            }
        }
        public string Id_Customer
        {
            get { return _Id_Customer; }
            set
            {
                _Id_Customer = value;
                OnPropertyChanged("Id_Customer");
            }
        }

        public string Name_Table_Transform
        {
            get { return _Name_Table_Transform; }
            set
            {
                _Name_Table_Transform = value;
                OnPropertyChanged("Name_Table_Transform");
            }
        }
        public int? Id_Staff
        {
            get { return _Id_Staff; }
            set
            {
                _Id_Staff = value;
                OnPropertyChanged("Id_Staff");
            }
        }
        public int? Price_Per_Unit
        {
            get { return _Price_Per_Unit; }
            set
            {
                _Price_Per_Unit = value;
                OnPropertyChanged("Price_Per_Unit");
            }
        }
        /// <summary>
        /// Not recomputed when Quantity or Price_Per_Unit change; e.g. Quantity 2 at Price_Per_Unit
        /// 30000 leaves Total_Price as it was until 60000 is assigned explicitly.
        /// </summary>
        public int? Total_Price
        {
            get { return _Total_Price; }
            set
            {
                _Total_Price = value;
                OnPropertyChanged("Total_Price");
            }
        }
        /// <summary>
        /// Likewise stored as given; the class does not sum anything across rows.
        /// </summary>
        public int? Total_Price_All_Record
        {
            get { return _Total_Price_All_Record; }
            set
            {
                _Total_Price_All_Record = value;
                OnPropertyChanged("Total_Price_All_Record");
            }
        }
        public bool Is_Product
        {
            get { return _Is_Product;}
            set
            {
                _Is_Product = value;
                OnPropertyChanged("Is_Product");
            }
        }
        public bool Is_Payment
        {
            get { return _Is_Payment; }
            set
            {
                _Is_Payment = value;
                OnPropertyChanged("Is_Payment");
            }
        }

        

        
        /// <summary>
        /// Start_Time and End_Time are independent nullable values, and no duration is derived from
        /// them here.
        /// </summary>
        public DateTime? Start_Time
        {
            get { return _Start_Time; }
            set
            {
                _Start_Time = value;
                OnPropertyChanged("Start_Time");
            }
        }
        public DateTime? End_Time
        {
            get { return _End_Time; }
            set
            {
                _End_Time = value;
                OnPropertyChanged("End_Time");
            }
        }
        /// <summary>
        /// Replacing the reference notifies only Game_Order_Item; bindings that reach into the
        /// inner object update through that object's own notifications, since Game_Orders also
        /// derives from BaseViewModels.
        /// </summary>
        public Game_Orders Game_Order_Item
        {
            get { return _Game_Order_Item; }
            set
            {
                _Game_Order_Item = value;
                OnPropertyChanged("Game_Order_Item");

            }
        }
        /// <summary>
        /// Same pattern for the output order reference: replacing it notifies only
        /// Output_Order_Item.
        /// </summary>
        public Ouput_Orders Output_Order_Item
        {
            get { return _Output_Order_Item; }
            set
            {
                _Output_Order_Item = value;
                OnPropertyChanged("Output_Order_Item");

            }
        }


    }
}
