/*
 * Holds one billing entry: table, game and product ids, customer details, accumulate amounts,
 * discounts, taxes, surcharges and totals. It is the entity type behind the Accumulates set of
 * BilliardsDatabaseEntities. Properties with a private backing field raise a property change
 * through BaseViewModels when set, so a view bound to them refreshes; the plain auto-properties do
 * not. Every money and id figure is a nullable int, so an unset value stays null rather than 0.
 * Code that needs zero for a missing figure must convert it itself, as
 * CheckoutOrderNumbers.ApplyRevenueFigures does for the totals, taxes, surcharges and discounts it
 * receives.
 */
using Lorrovan.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;

namespace Lorrovan.Models
{
    public class Accumulate:BaseViewModels
    {
        /// <summary>
        /// Backing fields for the notifying properties. Each setter stores the value and then calls
        /// OnPropertyChanged with its own property name. No setter compares the old and new value,
        /// so assigning the same value again still raises the event.
        /// </summary>
        private Nullable<int> _A_Start;
        private Nullable<int> _A_Plus;
        private Nullable<int> _A_Minus;
        private Nullable<int> _A_Current;
        private Nullable<int> _Discount;
        private Nullable<int> _Discount_Product;
        private Nullable<int> _Id_Table;
        private Nullable<int> _Total_Price;
        private Nullable<int> _Id_Event;
        private Nullable<int> _Total_Game;
        private Nullable<int> _Total_Product;
        private Nullable<int> _Campaign_Id;
        private Nullable<int> _Tax_Product;
        private Nullable<int> _Tax_Game;
        private Nullable<int> _Customer_Status;
        private Nullable<int> _Up_Price_Game;
        private Nullable<int> _Up_Price_Product;
        private string _Note;
        private string _Customer_Name;
        private string _Customer_TaxCode;
        private string _Customer_Phone;
        private string _Customer_Address;
        private string _Customer_Email;
        /// <summary>
        /// Id and the other auto-properties raise no change notification, so a bound view shows a
        /// new value only after it reads the object again.
        /// </summary>
        public int Id { get; set; }
        public Nullable<int> Id_Table { get {return _Id_Table; }
            set { _Id_Table = value; OnPropertyChanged("Id_Table"); }
        }
        /// <summary>
        /// Id_Game, Id_Product, Game_Ids, Output_Ids and the other string fields are stored as
        /// given; nothing here parses or checks their content.
        /// </summary>
        public string Id_Game { get; set; }
        public string Id_Product { get; set; }
        public Nullable<int> Id_Customer { get; set; }
        public string Checkout_String { get; set; }
        public string Game_Ids { get; set; }
        public string Ouput_String { get; set; }
        public string Output_Ids { get; set; }
        public Nullable<int> Id_Emp_Discount { get; set; }
        public Nullable<System.DateTime> Play_Date { get; set; }
        public Nullable<System.DateTime> Play_Paid { get; set; }
        /// <summary>
        /// A_Start, A_Plus, A_Minus and A_Current are independent stored values; nothing here
        /// computes A_Current from the other three, so each must be set on its own.
        /// </summary>
        public Nullable<int> A_Start { get { return _A_Start; }
            set { _A_Start = value; OnPropertyChanged("A_Start"); }
        }
        public Nullable<int> Up_Price_Game { get { return _Up_Price_Game; }
            set { _Up_Price_Game = value; OnPropertyChanged("Up_Price_Game"); }
        }
        public Nullable<int> Up_Price_Product { get { return _Up_Price_Product; }
            set { _Up_Price_Product = value; OnPropertyChanged("Up_Price_Product"); }
        }
        public Nullable<int> Customer_Status { get { return _Customer_Status; }
            set { _Customer_Status = value; OnPropertyChanged("Customer_Status"); }
        }
        public string Note { get { return _Note; }
            set { _Note=value; OnPropertyChanged("Note"); }
        }
        public string Customer_Name { get { return _Customer_Name; }
            set { _Customer_Name=value; OnPropertyChanged("Customer_Name"); }
        }
        public string Customer_TaxCode { get { return _Customer_TaxCode;  }
            set { _Customer_TaxCode = value;OnPropertyChanged("Customer_TaxCode"); } }
        public string Customer_Phone {get { return _Customer_Phone; }
            set { _Customer_Phone = value; OnPropertyChanged("Customer_Phone"); }
        }
        public string Customer_Address {get { return _Customer_Address; }
            set { _Customer_Address = value; OnPropertyChanged("Customer_Address"); }
        }
        public string Customer_Email { get { return _Customer_Email; }
            set { _Customer_Email = value; OnPropertyChanged("Customer_Email"); }
        }

        public Nullable<int> A_Plus { get { return _A_Plus; }
            set { _A_Plus = value; OnPropertyChanged("A_Plus"); }
        }
        public Nullable<int> A_Minus {get { return _A_Minus; }
            set { _A_Minus = value; OnPropertyChanged("A_Minus"); }
        }
        public Nullable<int> A_Current { get { return _A_Current; }
            set { _A_Current = value; OnPropertyChanged("A_Current"); }
        }
        public Nullable<int> Discount { get { return _Discount; }
            set { _Discount = value; OnPropertyChanged("Discount"); }
        }
        public Nullable<int> Id_Staff { get; set; }
        public Nullable<System.DateTime> Created_Date { get; set; }
        public Nullable<int> Discount_Product { get { return _Discount_Product; }
            set { _Discount_Product = value; OnPropertyChanged("Discount_Product"); }
        }
        public Nullable<int> Total_Price { get { return _Total_Price; }
            set { _Total_Price = value; OnPropertyChanged("Total_Price"); }
        }
        public Nullable<int> Id_Event { get { return _Id_Event ; }
            set { _Id_Event = value; OnPropertyChanged("Id_Event"); }
        }
        public Nullable<int> Total_Game { get { return _Total_Game; }
            set { _Total_Game = value; OnPropertyChanged("Total_Game"); }
        }
        public Nullable<int> Total_Product { get { return _Total_Product; }
            set { _Total_Product = value; OnPropertyChanged("Total_Product"); }
        }
        public Nullable<int> Campaign_Id { get { return _Campaign_Id; }
            set { _Campaign_Id = value; OnPropertyChanged("Campaign_Id"); }
        }
        /// <summary>
        /// Taxt_Game reads and writes _Tax_Game and raises the name "Taxt_Game", so bindings and
        /// change listeners must use that spelling, not Tax_Game.
        /// </summary>
        public Nullable<int> Taxt_Game { get { return _Tax_Game; }
            set { _Tax_Game = value; OnPropertyChanged("Taxt_Game"); }
        }
        /// <summary>
        /// Taxt_Product works like Taxt_Game: it is backed by _Tax_Product and raises the name
        /// "Taxt_Product".
        /// </summary>
        public Nullable<int> Taxt_Product { get { return _Tax_Product; }
            set { _Tax_Product = value; OnPropertyChanged("Taxt_Product"); }
        }
    }
}
