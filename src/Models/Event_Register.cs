/*
 * Records a customer's registration for an event, with the event name and price, a staff id and a
 * paid marker. Built on BaseViewModels, every property except Id and Created_Date raises
 * OnPropertyChanged with its own name on set, so bound views track edits.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Event_Register : BaseViewModels
    {
        private string _Event_Name;
        private int? _Id_Customer;
        private int? _Id_Event;
        private int? _Id_Staff;
        private int? _Event_Price;
        private byte? _Paid_Or_No;

        public int Id { get; set; }
        public int? Id_Customer
        {
            get { return _Id_Customer; }
            set
            {
                _Id_Customer = value;
                OnPropertyChanged("Id_Customer");
            }
        }
        /// <summary>
        /// Id_Customer and Id_Event are nullable, so a registration object can exist before it is
        /// linked to a customer or an event.
        /// </summary>
        public int? Id_Event
        {
            get { return _Id_Event; }
            set
            {
                _Id_Event = value;
                OnPropertyChanged("Id_Event");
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
        public string Event_Name
        {
            get { return _Event_Name; }
            set
            {
                _Event_Name = value;
                OnPropertyChanged("Event_Name");
            }
        }
        public int? Event_Price
        {
            get { return _Event_Price; }
            set
            {
                _Event_Price = value;
                OnPropertyChanged("Event_Price");
            }
        }
        /// <summary>
        /// A nullable byte rather than a bool; this class gives its values no meaning and stores
        /// whatever the caller sets.
        /// </summary>
        public byte? Paid_Or_No
        {
            get { return _Paid_Or_No; }
            set
            {
                _Paid_Or_No = value;
                OnPropertyChanged("Paid_Or_No");
            }
        }
        /// <summary>
        /// Plain auto-property; setting it raises no change notification.
        /// </summary>
        public DateTime? Created_Date { get; set; }
    }
}
