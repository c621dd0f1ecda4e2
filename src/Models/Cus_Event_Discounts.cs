/*
 * Row wrapper pairing an Event_Discounts record with a row number and event type text.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_Event_Discounts
    {
        public int Stt { get; set; }
        public Event_Discounts Event_Discount { get; set; }
        public string Event_Type { get; set; }
    }
}
