/*
 * Describes a discount event: a name, a string of category ids, separate discount values for games
 * and products, a type, active and special markers, start and end dates and a staff id. It derives
 * from BaseViewModels, and every property except Id and Create_Date raises OnPropertyChanged with
 * its own name from its setter, so bound controls update when code changes a value. Setters store
 * values as given, with no range or date checks.
 */
using System;
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Event_Discounts : BaseViewModels
    {
        private string _Event_Name;
        private string _Id_Categorys;
        private int? _Discount_Game;
        private int? _Discount_Product;
        private int? _Event_Type;
        private int? _Id_Staff;
        private int? _Event_Active;
        private int? _Is_Special;
        private DateTime? _Start_Date;
        private DateTime? _End_Date;



        /// <summary>
        /// Id and Create_Date are plain auto-properties, so changing them after binding does not
        /// refresh the view.
        /// </summary>
        public int Id { get; set; }
        public DateTime? Start_Date
        {
            get { return _Start_Date; }
            set
            {
                _Start_Date = value;
                OnPropertyChanged("Start_Date");
            }
        }
        public DateTime? End_Date
        {
            get { return _End_Date; }
            set
            {
                _End_Date = value;
                OnPropertyChanged("End_Date");
            }
        }
        public int? Discount_Game
        {
            get { return _Discount_Game; }
            set
            {
                _Discount_Game = value;
                OnPropertyChanged("Discount_Game");
            }
        }
        public int? Discount_Product
        {
            get { return _Discount_Product; }
            set
            {
                _Discount_Product = value;
                OnPropertyChanged("Discount_Product");
            }
        }
        /// <summary>
        /// Is_Special and Event_Active are nullable ints rather than bools, so a bound control sees
        /// null until a value is set.
        /// </summary>
        public int? Is_Special
        {
            get { return _Is_Special; }
            set
            {
                _Is_Special = value;
                OnPropertyChanged("Is_Special");
            }
        }
        public int? Event_Active
        {
            get { return _Event_Active; }
            set
            {
                _Event_Active = value;
                OnPropertyChanged("Event_Active");
            }
        }
        public int? Event_Type
        {
            get { return _Event_Type; }
            set
            {
                _Event_Type = value;
                OnPropertyChanged("Event_Type");
            }
        }
        public DateTime? Create_Date { get; set; }
        public int? Id_Staff
        {
            get { return _Id_Staff; }
            set
            {
                _Id_Staff = value;
                OnPropertyChanged("Id_Staff");
            }
        }

        public string Event_Name
        {
            get { return _Event_Name; }
            set
            {
                _Event_Name = value;
                OnPropertyChanged("Event_Name");
            }
        }
        /// <summary>
        /// Several category ids are packed into this one string; this class does not parse or
        /// validate it.
        /// </summary>
        public string Id_Categorys
        {
            get { return _Id_Categorys; }
            set
            {
                _Id_Categorys = value;
                OnPropertyChanged("Id_Categorys");
            }
        }
        
    }
}
