/*
 * Holds one event's name, type, start and end times, quantity and price as a bindable object: each
 * of these setters stores the value and passes the property name to the inherited
 * OnPropertyChanged. Id and Created_Dated are plain auto-properties and issue no change notice.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class League_Tournament : BaseViewModels
    {
        private string _Event_Name;
        private int _Event_Quantity;
        private int _Event_Price;
        /// <summary>
        /// Event_Type is a byte, so it only holds 0 to 255; the codes it takes are not defined
        /// here.
        /// </summary>
        private byte _Event_Type;
        private DateTime _Start_Time;
        private DateTime _Start_End;

        public int Id { get; set; }
        public string Event_Name { 
            get 
            {
                return _Event_Name;
            }
            set 
            {
                _Event_Name = value;
                OnPropertyChanged("Event_Name");
            }
        }

        public byte Event_Type
        {
            get
            {
                return _Event_Type;
            }
            set
            {
                _Event_Type = value;
                OnPropertyChanged("Event_Type");
            }
        }
        /// <summary>
        /// Start_Time and Start_End are stored exactly as given; neither setter compares its value
        /// with the other.
        /// </summary>
        public DateTime Start_Time {
            get
            {
                return _Start_Time;
            }
            set
            {
                _Start_Time = value;
                OnPropertyChanged("Start_Time");
            }
        }
        public DateTime Start_End {
            get
            {
                return _Start_End;
            }
            set
            {
                _Start_End = value;
                OnPropertyChanged("Start_End");
            }
        }

        public int Event_Quantity
        {
            get
            {
                return _Event_Quantity;
            }
            set
            {
                _Event_Quantity = value;
                OnPropertyChanged("Event_Quantity");
            }
        }
        /// <summary>
        /// The price is a whole-number int with no unit or range check.
        /// </summary>
        public int Event_Price
        {
            get
            {
                return _Event_Price;
            }
            set
            {
                _Event_Price = value;
                OnPropertyChanged("Event_Price");
            }
        }
        public DateTime Created_Dated { get; set; }
    }
}
