/*
 * Row type that pairs an Accumulate record with staff, customer, table and event names, a note, a
 * paid flag and a row number.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    public class Cus_Accumulates : BaseViewModels
    {
        private Accumulate _Accumulate;

        public int Stt { get; set; }
        /// <summary>
        /// Only Accumulate calls OnPropertyChanged when set; the other properties are plain
        /// auto-properties, so changing them raises nothing.
        /// </summary>
        public Accumulate Accumulate
        {
            get => _Accumulate;
            set
            {
                _Accumulate = value;
                OnPropertyChanged("Accumulate");
            }
        }
        public bool Type_Paid { get; set; }
        public string Staff_Name { get; set; }
        public string Customer_Name { get; set; }
        public string Table_Name { get; set; }
        public string Event_Name { get; set; }
        public string Note { get; set; }
    }
}
