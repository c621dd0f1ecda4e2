/*
 * State for one table entry: identity, name and type, money totals and timer text. It also holds
 * start and end strings, WPF brushes, opacity and disabled values, order status fields and a
 * reference to the Table record. The class has no logic of its own: every property stores its
 * value in a private field and calls OnPropertyChanged with its own name on each assignment, even
 * when the value is unchanged. It also keeps a DispatcherTimer in Blink and a TableTimer in Timer,
 * but it neither creates, starts nor stops them.
 */
using System;
using Lorrovan.ViewModels;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrovan.Models
{
    public class Cus_Table_Home : BaseViewModels
    {
        /// <summary>
        /// _Id and Order_Id are plain ints with no link to Current_Table, so setting Current_Table
        /// does not update them.
        /// </summary>
        private int _Id;
        /// <summary>
        /// Product and game money are separate non-null ints starting at 0, and any combined figure
        /// is the caller's sum. For example, 30000 plus 45000 gives 75000, and in the default
        /// unchecked context an int sum wraps silently past 2147483647.
        /// </summary>
        private int _Table_Product_Money;
        private int _Table_Game_Money;
        private string _Table_Name;
        /// <summary>
        /// Table_Timer, Time_Start and Time_End are strings, so any time formatting happens before
        /// they are set. Start_Time keeps a separate DateTime? and nothing here keeps the two forms
        /// in step.
        /// </summary>
        private string _Table_Timer;
        /// <summary>
        /// Brushes are reference objects, so assigning the same Brush to several entries shares it.
        /// Changing an unfrozen shared brush alters every entry that uses it.
        /// </summary>
        private Brush _Backgorund_Color;
        private Brush _Text_Foreground;
        private Brush _Text_Foreground_Money;
        private Brush _IsFree_Background;
        /// <summary>
        /// These five values are floats with no range check, so any float is stored as given,
        /// including values outside 0 to 1.
        /// </summary>
        private float _Cart_Foreground;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it. Assigning
        /// a new one here only replaces the reference and does not stop the previous timer.
        /// </summary>
        private DispatcherTimer _Blink;
        /// <summary>
        /// Setting Timer raises the Timer notification, but nothing in this class reads or
        /// subscribes to the TableTimer it holds.
        /// </summary>
        private TableTimer _Timer;
        private float _Start_Opacity;
        private float _Stop_Opacity;
        private float _Pause_Opacity;
        private float _IsFree_Foreground;
        /// <summary>
        /// The three disabled flags are independent bools that default to false. No setter adjusts
        /// another, so callers keep start, stop and pause consistent themselves.
        /// </summary>
        private bool _Start_Disabled;
        private bool _Stop_Disabled;
        private bool _Pause_Disabled;
        /// <summary>
        /// Cus_Background is a string kept apart from the Brush properties, and nothing here
        /// converts between them.
        /// </summary>
        private string _Cus_Background;
        private bool _Show_Combo;

        /// <summary>
        /// Table_Game_Money_Display is set independently of Table_Game_Money. Its backing field is
        /// declared further down, which C# allows anywhere in the class.
        /// </summary>
        public int Table_Game_Money_Display
        {
            get => _Table_Game_Money_Display;
            set
            {
                _Table_Game_Money_Display = value;
                OnPropertyChanged("Table_Game_Money_Display");
            }
        }

        public int Id
        {
            get => _Id;
            set
            {
                _Id = value;
                OnPropertyChanged("Id");
            }
        }
        /// <summary>
        /// Counter has no increment logic here: whatever advances it must assign the new value, and
        /// each assignment notifies.
        /// </summary>
        private int _Counter;
        public int Counter
        {
            get => _Counter;
            set
            {
                _Counter = value;
                OnPropertyChanged("Counter");
            }
        }
        /// <summary>
        /// Show_Combo is a plain bool defaulting to false, stored and notified like the other
        /// flags.
        /// </summary>
        public bool Show_Combo
        {
            get => _Show_Combo;
            set
            {
                _Show_Combo = value;
                OnPropertyChanged("Show_Combo");
            }
        }
        public int Table_Product_Money
        {
            get => _Table_Product_Money;
            set
            {
                _Table_Product_Money = value;
                OnPropertyChanged("Table_Product_Money");
            }
        }
        public int Table_Game_Money
        {
            get => _Table_Game_Money;
            set
            {
                _Table_Game_Money = value;
                OnPropertyChanged("Table_Game_Money");
            }
        }
        public string Table_Name
        {
            get => _Table_Name;
            set
            {
                _Table_Name = value;
                OnPropertyChanged("Table_Name");
            }
        }
        public string Cus_Background
        {
            get => _Cus_Background;
            set
            {
                _Cus_Background = value;
                OnPropertyChanged("Cus_Background");
            }
        }
        public string Table_Timer
        {
            get => _Table_Timer;
            set
            {
                _Table_Timer = value;
                OnPropertyChanged("Table_Timer");
            }
        }
        public Brush Backgorund_Color
        {
            get => _Backgorund_Color;
            set
            {
                _Backgorund_Color = value;
                OnPropertyChanged("Backgorund_Color");
            }
        }
        public Brush Text_Foreground
        {
            get => _Text_Foreground;
            set
            {
                _Text_Foreground = value;
                OnPropertyChanged("Text_Foreground");
            }
        }
        public Brush Text_Foreground_Money
        {
            get => _Text_Foreground_Money;
            set
            {
                _Text_Foreground_Money = value;
                OnPropertyChanged("Text_Foreground_Money");
            }
        }
        public Brush IsFree_Background
        {
            get => _IsFree_Background;
            set
            {
                _IsFree_Background = value;
                OnPropertyChanged("IsFree_Background");
            }
        }
        public float Cart_Foreground
        {
            get => _Cart_Foreground;
            set
            {
                _Cart_Foreground = value;
                OnPropertyChanged("Cart_Foreground");
            }
        }
        public TableTimer Timer
        {
            get => _Timer;
            set
            {
                _Timer = value;
                OnPropertyChanged("Timer");
            }
        }
        public DispatcherTimer Blink
        {
            get => _Blink;
            set
            {
                _Blink = value;
                OnPropertyChanged("Blink");
            }
        }
        public float Start_Opacity
        {
            get => _Start_Opacity;
            set
            {
                _Start_Opacity = value;
                OnPropertyChanged("Start_Opacity");
            }
        }
        public float IsFree_Foreground
        {
            get => _IsFree_Foreground;
            set
            {
                _IsFree_Foreground = value;
                OnPropertyChanged("IsFree_Foreground");
            }
        }
        public float Stop_Opacity
        {
            get => _Stop_Opacity;
            set
            {
                _Stop_Opacity = value;
                OnPropertyChanged("Stop_Opacity");
            }
        }
        public float Pause_Opacity
        {
            get => _Pause_Opacity;
            set
            {
                _Pause_Opacity = value;
                OnPropertyChanged("Pause_Opacity");
            }
        }
        public bool Start_Disabled
        {
            get => _Start_Disabled;
            set
            {
                _Start_Disabled = value;
                OnPropertyChanged("Start_Disabled");
            }
        }
        public bool Stop_Disabled
        {
            get => _Stop_Disabled;
            set
            {
                _Stop_Disabled = value;
                OnPropertyChanged("Stop_Disabled");
            }
        }
        public bool Pause_Disabled
        {
            get => _Pause_Disabled;
            set
            {
                _Pause_Disabled = value;
                OnPropertyChanged("Pause_Disabled");
            }
        }
        /// <summary>
        /// Active is byte?, so null is distinct from 0. Its field sits after the property, which
        /// makes no difference because neither has an initializer.
        /// </summary>
        public byte? Active
        {
            get => _Active;
            set
            {
                _Active = value;
                OnPropertyChanged("Active");
            }
        }
        private byte? _Active;
        private int _Type;
        /// <summary>
        /// Type is a plain int with no mapping or validation here; every assigned value is stored
        /// as is.
        /// </summary>
        public int Type
        {
            get => _Type;
            set
            {
                _Type = value;
                OnPropertyChanged("Type");
            }
        }

        private int _Table_Game_Money_Display;
        private Table _Current_Table;

        /// <summary>
        /// Replacing Current_Table notifies only Current_Table. Table_Name, Type, Active and Id are
        /// not refreshed from the new Table here.
        /// </summary>
        public Table Current_Table
        {
            get => _Current_Table;
            set
            {
                _Current_Table = value;
                OnPropertyChanged("Current_Table");
            }
        }
        private string _Status;
        /// <summary>
        /// Status is free text with no fixed set of values enforced by this class.
        /// </summary>
        public string Status
        {
            get => _Status;
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }
        private string _Time_Start;
        public string Time_Start
        {
            get => _Time_Start;
            set
            {
                _Time_Start = value;
                OnPropertyChanged("Time_Start");
            }
        }
        private string _Time_End;
        public string Time_End
        {
            get => _Time_End;
            set
            {
                _Time_End = value;
                OnPropertyChanged("Time_End");
            }
        }
        /// <summary>
        /// IsCheckin and Is_Working are independent bools, and setting one never changes the other
        /// or the disabled flags.
        /// </summary>
        private bool _IsCheckin;
        public bool IsCheckin
        {
            get => _IsCheckin;
            set
            {
                _IsCheckin = value;
                OnPropertyChanged("IsCheckin");
            }
        }
        private bool _Is_Working;
        public bool Is_Working
        {
            get => _Is_Working;
            set
            {
                _Is_Working = value;
                OnPropertyChanged("Is_Working");
            }
        }
        private DateTime? _Start_Time;
        public DateTime? Start_Time
        {
            get => _Start_Time;
            set
            {
                _Start_Time = value;
                OnPropertyChanged("Start_Time");
            }
        }
        private int _Order_Id;
        public int Order_Id
        {
            get => _Order_Id;
            set
            {
                _Order_Id = value;
                OnPropertyChanged("Order_Id");
            }
        }
        /// <summary>
        /// Order_Success is a bool while order_Success_Request is an int. They are stored
        /// separately, and neither setter touches the other or isOpenDong.
        /// </summary>
        private bool _Order_Success;
        public bool Order_Success
        {
            get => _Order_Success;
            set
            {
                _Order_Success = value;
                OnPropertyChanged("Order_Success");
            }
        }
        private bool _isOpenDong;
        public bool isOpenDong
        {
            get => _isOpenDong;
            set
            {
                _isOpenDong = value;
                OnPropertyChanged("isOpenDong");
            }
        }
        private int _order_Success_Request;
        public int order_Success_Request
        {
            get => _order_Success_Request;
            set
            {
                _order_Success_Request = value;
                OnPropertyChanged("order_Success_Request");
            }
        }
    }
}
