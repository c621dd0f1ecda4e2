/*
 * Holds one game order: Id_Table and Id_Table_Transform, start, end and paid times, a minute
 * count, unit and game prices, customer, staff and event ids, IsFree and isMC markers, a note, a
 * payment type and several point and remaining values. As a BaseViewModels subclass, most
 * properties raise OnPropertyChanged with their own name on set. Id, Checkout_String,
 * Discount_Point, Discount_Remaining, Total_Point, Remaining and Created_Date are plain
 * auto-properties and notify nothing. Count_Minutes and Price_Game are stored values, not computed
 * from the times or from Price_Unit.
 */
using Lorrovan.ViewModels;
using System;
namespace Lorrovan.Models
{
    public class Game_Orders : BaseViewModels
    {
        private string _Note;
        private string _Id_Customer;
        private int? _Id_Table;
        private int? _Id_Table_Transform;
        private int? _Count_Minutes;
        private int? _Price_Unit;
        private int? _Price_Game;
        private int? _Id_Staff;
        private int? _Id_Game;
        private int? _IsFree;
        private int? _Id_Event;
        private byte? _Type_Paid;
        private DateTime? _Start_Time;
        private DateTime? _End_Time;
        private DateTime? _Paid_Date;



        public int Id { get; set; }
        /// <summary>
        /// These five change without notification, so a view bound to them keeps the old value
        /// until it reads the object again.
        /// </summary>
        public string Checkout_String { get; set; }
        public int? Discount_Point { get; set; }
        public int? Discount_Remaining { get; set; }
        public int? Total_Point { get; set; }
        public int? Remaining { get; set; }
        /// <summary>
        /// Id_Table and Id_Table_Transform are separate fields; assigning one leaves the other
        /// unchanged.
        /// </summary>
        public int? Id_Table
        {
            get { return _Id_Table; }
            set
            {
                _Id_Table = value;
                OnPropertyChanged("Id_Table");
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
        /// Not derived from Start_Time and End_Time; a 90-minute span leaves this null until code
        /// assigns 90.
        /// </summary>
        public int? Count_Minutes
        {
            get { return _Count_Minutes; }
            set
            {
                _Count_Minutes = value;
                OnPropertyChanged("Count_Minutes");
            }
        }
        public int? Price_Unit
        {
            get { return _Price_Unit; }
            set
            {
                _Price_Unit = value;
                OnPropertyChanged("Price_Unit");
            }
        }
        /// <summary>
        /// Stored as given and not recalculated from Price_Unit or Count_Minutes.
        /// </summary>
        public int? Price_Game
        {
            get { return _Price_Game; }
            set
            {
                _Price_Game = value;
                OnPropertyChanged("Price_Game");
            }
        }
        /// <summary>
        /// A string, matching Game_And_Product_Orders.Id_Customer.
        /// </summary>
        public string Id_Customer
        {
            get { return _Id_Customer; }
            set
            {
                _Id_Customer = value;
                OnPropertyChanged("Id_Customer");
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
        public DateTime? Paid_Date
        {
            get { return _Paid_Date; }
            set
            {
                _Paid_Date = value;
                OnPropertyChanged("Paid_Date");
            }
        }
        public DateTime? Created_Date { get; set; }

        public int? Id_Game
        {
            get { return _Id_Game; }
            set
            {
                _Id_Game = value;
                OnPropertyChanged("Id_Game");
            }
        }
        public int? Id_Event
        {
            get { return _Id_Event; }
            set
            {
                _Id_Event = value;
                OnPropertyChanged("Id_Event");
            }
        }
        public string Note
        {
            get { return _Note; }
            set
            {
                _Note = value;
                OnPropertyChanged("Note");
            }
        }
        /// <summary>
        /// IsFree and isMC are nullable ints, not bools, so a bound view can see null, 0 or any
        /// other number; this class gives them no meaning.
        /// </summary>
        public int? IsFree
        {
            get { return _IsFree; }
            set
            {
                _IsFree = value;
                OnPropertyChanged("IsFree");
            }
        }
        /// <summary>
        /// These compact one-line accessors behave like the others: store the value, then notify.
        /// Step_Game is a non-nullable int and starts at 0.
        /// </summary>
        private int _Step_Game;
        public int Step_Game { get { return _Step_Game; } set { _Step_Game = value; OnPropertyChanged("Step_Game"); } }
        private int? _Table_Last_Price;
        public int? Table_Last_Price { get { return _Table_Last_Price; } set { _Table_Last_Price = value; OnPropertyChanged("Table_Last_Price"); } }
        /// <summary>
        /// A nullable byte code stored without a range check.
        /// </summary>
        public byte? Type_Paid
        {
            get { return _Type_Paid; }
            set
            {
                _Type_Paid = value;
                OnPropertyChanged("Type_Paid");
            }
        }
        private int? _isMC;
        public int? isMC
        {
            get { return _isMC; }
            set
            {
                _isMC = value;
                OnPropertyChanged("isMC");
            }
        }
        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }
        /// <summary>
        /// Exists alongside Id_Staff as a separate field; setting one does not change the other.
        /// </summary>
        private int? _Staff_Id;
        public int? Staff_Id
        {
            get { return _Staff_Id; }
            set
            {
                _Staff_Id = value;
                OnPropertyChanged("Staff_Id");
            }
        }
        /// <summary>
        /// Three states: null until set, then true or false.
        /// </summary>
        private bool? _Type_Order_Success;
        public bool? Type_Order_Success
        {
            get { return _Type_Order_Success; }
            set
            {
                _Type_Order_Success = value;
                OnPropertyChanged("Type_Order_Success");
            }
        }
    }
}
